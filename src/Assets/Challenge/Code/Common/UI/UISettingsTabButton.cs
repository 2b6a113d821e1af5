/*
 * Tab button of a settings screen that registers itself with the screen under its tabId while
 * enabled and registers null when disabled. On enable it asks the screen for the active tab and
 * colors icon and text accordingly. It also makes the Button non-interactable when this is the
 * selected tab, so the current tab cannot be clicked again.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UISettingsTabButton : MonoBehaviour
{
    [SerializeField] private Image icon;
    [SerializeField] private TextMeshProUGUI text;
    [SerializeField] private GameObject selectedIndicator;

    [SerializeField] private Color selectedColor;
    [SerializeField] private Color neutralColor;

    [SerializeField] private UISettingsScreen screen;
    [SerializeField] private string tabId = "game";

    public void SetState(bool selected)
    {
        icon.color = selected ? selectedColor : neutralColor;
        text.color = selected ? selectedColor : neutralColor;
        selectedIndicator.SetActive(selected);
    }

    private void OnEnable()
    {
        if (screen == null)
        {
            return;
        }

        screen.RegisterTabButton(tabId, this);
        var selected = screen.GetActiveTabId() == tabId;
        SetState(selected);
        var btn = GetComponent<Button>();
        if (btn != null)
        {
            btn.interactable = !selected;
        }
    }

    private void OnDisable()
    {
        screen?.RegisterTabButton(tabId, null);
    }
}
