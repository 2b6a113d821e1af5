/*
 * Visual state of a tab button driven by UITabPanel, plus a way to fire its click from code.
 * SetState picks selected or neutral colors for icon, text and background. A non-interactable
 * Button overrides that with disabled colors and a hidden indicator. Every graphic reference is
 * optional.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UITabButton : MonoBehaviour
{
    [SerializeField] private Image icon;
    [SerializeField] private TextMeshProUGUI text;

    [SerializeField] private GameObject selectedIndicator;

    [SerializeField] private Color selectedColor;
    [SerializeField] private Color neutralColor;
    [SerializeField] private Color disabledColor = Color.gray;

    [SerializeField] private Image bgImage;
    [SerializeField] private Color bgSelectedColor;
    [SerializeField] private Color bgNeutralColor;
    [SerializeField] private Color bgDisabledColor  = Color.gray;

    [SerializeField] private Button button;

    private void Awake()
    {
        EnsureButton();
    }

    /// <summary>
    /// Falls back to the Button on the same object; called from each entry point so it also works
    /// if SetState runs before Awake.
    /// </summary>
    private void EnsureButton()
    {
        if (button == null)
        {
            button = GetComponent<Button>();
        }
    }

    public void SetState(bool selected)
    {
        EnsureButton();
        // The disabled look wins over the selected flag, so even the selected tab greys out when
        // its button cannot be used.
        if (button != null && !button.interactable)
        {
            // Disabled visual: grey everything except the button itself
            if (icon) icon.color   = disabledColor;
            if (text) text.color   = disabledColor;
            if (bgImage) bgImage.color = bgDisabledColor;
            if (selectedIndicator) selectedIndicator.SetActive(false);
            return;
        }

        if (icon) icon.color   = selected ? selectedColor : neutralColor;
        if (text) text.color   = selected ? selectedColor : neutralColor;
        if (bgImage) bgImage.color = selected ? bgSelectedColor : bgNeutralColor;
        if (selectedIndicator) selectedIndicator.SetActive(selected);
    }

    public void Click()
    {
        EnsureButton();
        // Invokes the onClick listeners directly, which runs them even when the Button is not
        // interactable.
        button?.onClick.Invoke();
    }
}
