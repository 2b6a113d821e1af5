/*
 * Base behaviour for one row in the settings menu. It stores the row's id and binding, shows the
 * title, tracks selection, and turns pointer, select, move and submit events into virtual hooks
 * for subclasses. Setup runs per row: it gives the row the shared title and description labels,
 * calls the subclass's ApplyDefinition, then adds click forwarders to child graphics. Selecting a
 * row swaps its background sprite, writes its texts into the shared labels and raises Selected.
 * Rows whose IsSelectableEntry is false ignore these events.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;

public abstract class UISettingEntry : MonoBehaviour, IPointerDownHandler, ISelectHandler, IDeselectHandler, IMoveHandler, ISubmitHandler
{
    [SerializeField] protected TMP_Text titleText;
    [FormerlySerializedAs("title2Text")]
    [SerializeField] TMP_Text selectedTitleText;
    [SerializeField] TMP_Text descriptionText;

    [Header("Selection Visual")]
    [SerializeField] protected Image backgroundImage;
    [SerializeField] private Sprite normalSprite;
    [SerializeField] private Sprite selectedSprite;

    /// <summary>
    /// Non-selectable entries (section header, info) have navigation and interaction turned off on UISettingEntry.
    /// </summary>
    public virtual bool IsSelectableEntry => true;

    public string Id { get; private set; }
    public bool IsSelected { get; private set; }

    protected UISettingBinding Binding { get; private set; }

    public event Action<UISettingEntry> ValueChanged;
    public event Action<UISettingEntry> Selected;

    protected virtual void Awake()
    {
        if (!IsSelectableEntry)
        {
            // Non-selectable rows get their Selectable disabled and taken out of navigation. Other
            // rows use vertical navigation, so up and down move between rows and left and right
            // stay free for OnMove.
            var selectable = GetComponent<Selectable>();
            if (selectable != null)
            {
                selectable.interactable = false;
                var nav = selectable.navigation;
                nav.mode = Navigation.Mode.None;
                selectable.navigation = nav;
            }

            return;
        }

        var sel = GetComponent<Selectable>();
        if (sel != null)
        {
            var nav = sel.navigation;
            nav.mode = Navigation.Mode.Vertical;
            sel.navigation = nav;
        }
    }

    /// <summary>
    /// The two label parameters are shared by all rows. Each row keeps only references to them and
    /// writes its own title and description into them when selected.
    /// </summary>
    public void Setup(UISettingDefinition definition, TextMeshProUGUI selectedTitleText, TextMeshProUGUI descriprionText, UISettingBinding binding = null)
    {
        Id = definition.id;
        Binding = binding;
        this.selectedTitleText = selectedTitleText;
        this.descriptionText = descriprionText;
        _sharedTitle = definition.title;
        _sharedDescription = definition.description;

        if (titleText != null)
        {
            titleText.text = definition.title;
        }

        // Forwarders are attached after ApplyDefinition, so children the subclass creates there,
        // such as instantiated images, are included.
        ApplyDefinition(definition, binding);

        AttachChildClickForwarders();
    }

    public void Select()
    {
        if (!IsSelectableEntry)
        {
            return;
        }

        // The state change, background swap and OnSelectionChanged happen only on the first
        // Select. The shared texts and the Selected event repeat on every call.
        if (!IsSelected)
        {
            IsSelected = true;
            UpdateBackground();
            OnSelectionChanged();
        }

        UpdateSharedTexts();
        
        Selected?.Invoke(this);
    }
    
    private void UpdateSharedTexts()
    {
        if (selectedTitleText != null)
        {
            selectedTitleText.text = _sharedTitle;
        }

        if (descriptionText != null)
        {
            var hasDescription = !string.IsNullOrWhiteSpace(_sharedDescription);
            // A null or whitespace description hides the label.
            descriptionText.gameObject.SetActive(hasDescription);
            descriptionText.text = _sharedDescription;
        }
    }

    public void Deselect()
    {
        if (!IsSelectableEntry)
        {
            return;
        }

        if (!IsSelected)
        {
            return;
        }

        IsSelected = false;
        UpdateBackground();
        OnSelectionChanged();
    }

    /// <summary>
    /// Invoked when this entry gains or loses keyboard selection. Subclasses decide how to present
    /// their own and nested controls (e.g. dropdown vs key rebinding). Use <see cref="IsSelected"/> to read state.
    /// </summary>
    protected virtual void OnSelectionChanged()
    {
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (!IsSelectableEntry)
        {
            return;
        }

        Select();
    }

    public void OnSelect(BaseEventData eventData)
    {
        if (!IsSelectableEntry)
        {
            return;
        }

        Select();
    }

    public void OnDeselect(BaseEventData eventData)
    {
        // No selectability check is needed here, because Deselect returns early for non-selectable
        // rows.
        Deselect();
    }

    public void OnMove(AxisEventData eventData)
    {
        if (!IsSelectableEntry)
        {
            return;
        }

        // Only left and right are consumed. Up and down are left to the navigation system, which
        // moves to the neighbouring row.
        switch (eventData.moveDir)
        {
            case MoveDirection.Left:
                OnMoveLeft();
                eventData.Use();
                break;
            case MoveDirection.Right:
                OnMoveRight();
                eventData.Use();
                break;
        }
    }

    public void OnSubmit(BaseEventData eventData)
    {
        if (!IsSelectableEntry)
        {
            return;
        }

        OnSubmitPressed();
        eventData.Use();
    }

    protected virtual void OnMoveLeft()
    {
    }

    protected virtual void OnMoveRight()
    {
    }

    protected virtual void OnSubmitPressed()
    {
    }

    protected abstract void ApplyDefinition(UISettingDefinition definition, UISettingBinding binding);

    private void UpdateBackground()
    {
        if (backgroundImage == null)
        {
            return;
        }

        backgroundImage.sprite = IsSelected ? selectedSprite : normalSprite;
    }

    /// <summary>
    /// Adds a click forwarder to every raycast-target <see cref="Graphic"/> child (or its nearest
    /// selectable ancestor below this entry) so clicks on labels, backgrounds, etc. reach the entry.
    /// </summary>
    private void AttachChildClickForwarders()
    {
        var allGraphics = GetComponentsInChildren<Graphic>(true);
        foreach (var graphic in allGraphics)
        {
            if (graphic.gameObject == gameObject)
            {
                continue;
            }

            // Skip graphics that do not receive raycasts.
            if (!graphic.raycastTarget)
            {
                continue;
            }

            // Prefer the nearest selectable owner (e.g. toggle child for label/background).
            var target = GetChildSelectableAncestor(graphic.transform) ?? graphic.gameObject;
            if (target.GetComponent<UIChildClickForwarder>() == null)
            {
                target.AddComponent<UIChildClickForwarder>();
            }
        }
    }

    private GameObject GetChildSelectableAncestor(Transform child)
    {
        // The walk starts at the parent and stops before this entry's own transform, so the entry
        // itself is never returned. Null means there is no selectable in between.
        var t = child.parent;
        while (t != null && t != transform)
        {
            if (t.GetComponent<Selectable>() != null)
            {
                return t.gameObject;
            }

            t = t.parent;
        }

        return null;
    }

    protected void NotifyValueChanged()
    {
        ValueChanged?.Invoke(this);
    }

    /// <summary>
    /// Copied from the definition in Setup and written into the shared labels on every Select.
    /// </summary>
    private string _sharedTitle;
    private string _sharedDescription;
}
