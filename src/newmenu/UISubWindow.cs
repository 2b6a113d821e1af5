/*
 * Manages keyboard- or gamepad-style selection over a list of UISelectableEntry items with a
 * single selected index. Up and down navigation wraps around, a pointer press on an entry selects
 * it, and left, right and submit are forwarded to the current entry. Activate turns on the focused
 * objects, collects entries from dynamicListRoot (or the whole window) when the list is empty or
 * re-subscribes the existing ones, and restores the previous selection clamped into range. Every
 * selection deselects the previous entry, runs the OnEntrySelected hook, then raises
 * EntrySelected. PointerClicked fires on clicks on the window itself and on entries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public class UISubWindow : MonoBehaviour, IPointerClickHandler
{
    [SerializeField]
    private List<UISelectableEntry> entries = new List<UISelectableEntry>();

    [Tooltip("Объекты, которые включаются когда подокно получает фокус и выключаются когда фокус уходит.")]
    [SerializeField] private List<GameObject> focusedObjects = new List<GameObject>();

    [Tooltip("Корень динамического списка. Если задан, RefreshEntries ищет элементы внутри него, а не во всём подокне. Используйте для списков, заполняемых в рантайме.")]
    [SerializeField] private Transform dynamicListRoot;

    /// <summary>
    /// -1 means nothing is selected. Activate clamps it to 0, so the first activation selects the
    /// first entry.
    /// </summary>
    private int _selectedIndex = -1;

    public event Action<UISelectableEntry> EntrySelected;
    public event Action<UISubWindow> PointerClicked;

    protected UISelectableEntry CurrentEntry =>
        _selectedIndex >= 0 && _selectedIndex < entries.Count
            ? entries[_selectedIndex]
            : null;

    public virtual void Activate()
    {
        SetFocusedObjectsActive(true);
        if (entries.Count == 0)
            RefreshEntries();
        else
        {
            // Unsubscribing before subscribing keeps repeated activations from stacking duplicate
            // PointerDown handlers.
            UnsubscribeAll();
            SubscribeAll();
        }

        if (entries.Count > 0)
            SelectEntry(Mathf.Clamp(_selectedIndex, 0, entries.Count - 1));
    }

    public virtual void Deactivate()
    {
        CurrentEntry?.Deselect();
        SetFocusedObjectsActive(false);
    }

    public void NavigateUp()
    {
        if (entries.Count == 0) return;
        // For example, with 4 entries, index 0 wraps to 3. From -1, up gives 2 and down gives 0.
        SelectEntry((_selectedIndex - 1 + entries.Count) % entries.Count);
    }

    public void NavigateDown()
    {
        if (entries.Count == 0) return;
        SelectEntry((_selectedIndex + 1) % entries.Count);
    }

    public void PassLeft() => CurrentEntry?.HandleLeft();
    public void PassRight() => CurrentEntry?.HandleRight();
    public void PassSubmit() => CurrentEntry?.HandleSubmit();

    public void SetEntries(IEnumerable<UISelectableEntry> newEntries)
    {
        UnsubscribeAll();
        // The old current entry is deselected before the list is replaced; afterwards CurrentEntry
        // would point into the new list.
        CurrentEntry?.Deselect();
        entries = new List<UISelectableEntry>(newEntries);
        _selectedIndex = -1;
        SubscribeAll();

        // The first entry is auto-selected only while the window is active in the hierarchy.
        // Otherwise selection waits for Activate.
        if (gameObject.activeInHierarchy && entries.Count > 0)
            SelectEntry(0);
    }

    protected void RefreshEntries()
    {
        UnsubscribeAll();
        Transform root = dynamicListRoot != null ? dynamicListRoot : transform;
        // includeInactive also collects hidden entries, so entries can be found before they are
        // shown.
        entries = new List<UISelectableEntry>(root.GetComponentsInChildren<UISelectableEntry>(includeInactive: true));
        SubscribeAll();
    }

    protected void SelectEntry(int index)
    {
        // Out-of-range indices are ignored, and the current selection is left unchanged.
        if (index < 0 || index >= entries.Count) return;
        CurrentEntry?.Deselect();
        _selectedIndex = index;
        UISelectableEntry entry = entries[_selectedIndex];
        entry.Select();
        OnEntrySelected(entry);
        EntrySelected?.Invoke(entry);
    }

    protected virtual void OnEntrySelected(UISelectableEntry entry) { }

    private void OnEntryPointerDown(UISelectableEntry entry)
    {
        // Presses from entries that are no longer in the list are ignored.
        int index = entries.IndexOf(entry);
        if (index < 0) return;
        SelectEntry(index);
        PointerClicked?.Invoke(this);
    }

    private void SubscribeAll()
    {
        foreach (UISelectableEntry entry in entries)
            if (entry != null)
                entry.PointerDown += OnEntryPointerDown;
    }

    private void UnsubscribeAll()
    {
        foreach (UISelectableEntry entry in entries)
            if (entry != null)
                entry.PointerDown -= OnEntryPointerDown;
    }

    void IPointerClickHandler.OnPointerClick(PointerEventData eventData) => PointerClicked?.Invoke(this);

    private void SetFocusedObjectsActive(bool active)
    {
        foreach (GameObject go in focusedObjects)
            if (go != null)
                go.SetActive(active);
    }

    /// <summary>
    /// Detaches handlers so entries that outlive the window no longer call into it.
    /// </summary>
    private void OnDestroy() => UnsubscribeAll();
}
