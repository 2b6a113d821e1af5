/*
 * Renders a list of text and completion pairs as checklist rows. It grows a pool of rows by
 * cloning a template and hides extra rows instead of destroying them. The ItemData overload
 * converts its structs to tuples and calls the tuple overload.
 */
using System.Collections.Generic;
using UnityEngine;

public class LobbyChecklistUI : MonoBehaviour
{
    [System.Serializable]
    public struct ItemData
    {
        public string Text;
        public bool Completed;

        public ItemData(string text, bool completed)
        {
            Text = text;
            Completed = completed;
        }
    }

    [SerializeField] private LobbyChecklistItemUI checklistItemPrefab;

    /// <summary>
    /// Rows assigned here in the Inspector are reused before any clones are made.
    /// </summary>
    [SerializeField] private List<LobbyChecklistItemUI> checklistItems = new List<LobbyChecklistItemUI>();

    public void SetItems(List<(string Text, bool Completed)> items)
    {
        if (items == null)
        {
            items = new List<(string Text, bool Completed)>();
        }

        Transform itemParent = transform;
        if (checklistItemPrefab != null)
        {
            // Clones are placed under the template's parent, and the template itself is hidden so
            // it never shows as a row.
            itemParent = checklistItemPrefab.transform.parent != null ? checklistItemPrefab.transform.parent : transform;
            if (checklistItemPrefab.gameObject.activeSelf)
            {
                checklistItemPrefab.gameObject.SetActive(false);
            }
        }

        // Creates only the rows missing from the pool: 2 pooled rows and 5 items make 3 clones.
        // Without a template no rows are added, and items beyond the pool are not shown.
        for (int i = checklistItems.Count; i < items.Count; i++)
        {
            if (checklistItemPrefab == null) break;

            LobbyChecklistItemUI newItem = Instantiate(checklistItemPrefab, itemParent);
            newItem.gameObject.SetActive(true);
            checklistItems.Add(newItem);
        }

        // Rows past the item count are hidden but kept; a null pool entry is skipped and its item
        // is not shown, so indexes stay aligned.
        for (int i = 0; i < checklistItems.Count; i++)
        {
            bool shouldBeVisible = i < items.Count;
            if (checklistItems[i] == null) continue;

            checklistItems[i].gameObject.SetActive(shouldBeVisible);

            if (shouldBeVisible)
            {
                (string Text, bool Completed) item = items[i];
                checklistItems[i].SetItem(item.Text, item.Completed);
            }
        }
    }

    public void SetItems(List<ItemData> items)
    {
        if (items == null)
        {
            // A null list is treated as empty, which hides every row.
            items = new List<ItemData>();
        }

        List<(string Text, bool Completed)> converted = new List<(string Text, bool Completed)>(items.Count);
        foreach (ItemData item in items)
        {
            converted.Add((item.Text, item.Completed));
        }

        SetItems(converted);
    }
}
