/*
 * Colors a tab's background and label as active or inactive, and disables its button while active.
 * Start applies initialState, and later changes come only from SetActiveState calls. Each
 * reference may be left unassigned.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UITabState : MonoBehaviour
{
    [SerializeField] private bool initialState;

    [SerializeField] private Image bg;
    [SerializeField] private TextMeshProUGUI label;

    [SerializeField] private Color activeBGColor;
    [SerializeField] private Color inactiveBGColor;

    [SerializeField] private Color activeLabelColor;
    [SerializeField] private Color inactiveLabelColor;

    [SerializeField] private Button button;

    void Start()
    {
        SetActiveState(initialState);
    }

    public void SetActiveState(bool active)
    {
        if (bg != null)
            bg.color = active ? activeBGColor : inactiveBGColor;

        if (label != null)
            label.color = active ? activeLabelColor : inactiveLabelColor;

        if (button != null)
            button.interactable = !active;
    }
}
