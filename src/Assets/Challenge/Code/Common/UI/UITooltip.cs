/*
 * Fills the optional header and content texts and activates the object; hiding only deactivates it
 * and leaves the text in place.
 */
using TMPro;
using UnityEngine;

public class UITooltip : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI headerText;
    [SerializeField] private TextMeshProUGUI contentText;

    public void ShowTooltip(string header, string content)
    {
        if(headerText != null) headerText.text = header;
        if(contentText != null) contentText.text = content;
        gameObject.SetActive(true);
    }

    public void HideTooltip()
    {
        gameObject.SetActive(false);
    }
}
