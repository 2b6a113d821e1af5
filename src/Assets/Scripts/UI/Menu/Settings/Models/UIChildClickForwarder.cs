using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Added to child graphics of a settings row so a press on a label, background or nested control selects the row.
/// </summary>
public class UIChildClickForwarder : MonoBehaviour, IPointerDownHandler
{
    public void OnPointerDown(PointerEventData eventData)
    {
        var entry = GetComponentInParent<UISettingEntry>();
        if (entry != null)
        {
            entry.OnPointerDown(eventData);
        }
    }
}
