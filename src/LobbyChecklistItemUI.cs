/*
 * Displays one checklist row: sets its label and chooses the completed or pending sprite from the
 * status. Any reference left unassigned is skipped.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LobbyChecklistItemUI : MonoBehaviour
{
    [SerializeField] private Image statusIcon;
    [SerializeField] private TextMeshProUGUI itemText;

    [SerializeField] private Sprite completedIcon;
    [SerializeField] private Sprite pendingIcon;

    public void SetItem(string text, bool completed)
    {
        if (itemText != null)
        {
            itemText.text = text;
        }

        if (statusIcon != null)
        {
            statusIcon.sprite = completed ? completedIcon : pendingIcon;
        }
    }

    private void Start()
    {
        
    }

    private void Update()
    {
        
    }
}
