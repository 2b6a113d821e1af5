/*
 * Labels one building action with its number key: SetHotkeyNumber writes a positive number into
 * the hotkey text and shows it, and hides the label for zero or negative numbers.
 */
using TMPro;
using UnityEngine;

public class UIBuidingAction : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI titleText;
    [SerializeField] private TextMeshProUGUI descriptionText;
    [SerializeField] private UnityEngine.UI.Image iconImage;
    [SerializeField] private TextMeshProUGUI costText;
    [SerializeField] private TextMeshProUGUI hotkeyText;

    public void SetHotkeyNumber(int number)
    {
        if (hotkeyText == null)
            return;

        if (number > 0)
        {
            hotkeyText.text = number.ToString();
            hotkeyText.gameObject.SetActive(true);
        }
        else
        {
            hotkeyText.gameObject.SetActive(false);
        }
    }
}
