/*
 * A row in a selectable list that swaps its background sprite when selected and reports presses
 * through the PointerDown event. Both pointer presses on the row and clicks on any child Button
 * raise PointerDown. Child buttons are gathered and hooked on each enable and unhooked on disable.
 * Select and Deselect act only on a real state change and then call the virtual OnSelected and
 * OnDeselected hooks, while left and right moves default to clicking the assigned navigation
 * buttons.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UISelectableEntry : MonoBehaviour, IPointerDownHandler
{
    [SerializeField] private Image backgroundImage;
    [SerializeField] private Sprite normalSprite;
    [SerializeField] private Sprite selectedSprite;

    [Header("Navigation Buttons")]
    [Tooltip("Кнопка, вызываемая при D-Pad Left / стрелка влево.")]
    [SerializeField] private Button leftButton;

    [Tooltip("Кнопка, вызываемая при D-Pad Right / стрелка вправо.")]
    [SerializeField] private Button rightButton;

    private readonly List<Button> _childButtons = new List<Button>();

    public bool IsSelected { get; private set; }

    public event Action<UISelectableEntry> PointerDown;

    private void OnEnable()
    {
        // Includes inactive child buttons, so ones hidden at enable time still report clicks once
        // they are shown.
        GetComponentsInChildren<Button>(true, _childButtons);
        foreach (var b in _childButtons)
            b.onClick.AddListener(OnChildButtonClicked);
    }

    private void OnDisable()
    {
        foreach (var b in _childButtons)
        {
            // The null check skips buttons destroyed while the entry was enabled.
            if (b != null) b.onClick.RemoveListener(OnChildButtonClicked);
        }
        _childButtons.Clear();
    }

    private void OnChildButtonClicked()
    {
        PointerDown?.Invoke(this);
    }

    public void Select()
    {
        // Repeated calls do nothing, so OnSelected runs once per change of state; Deselect follows
        // the same rule.
        if (IsSelected) return;
        IsSelected = true;
        UpdateBackground();
        OnSelected();
    }

    public void Deselect()
    {
        if (!IsSelected) return;
        IsSelected = false;
        UpdateBackground();
        OnDeselected();
    }

    public void HandleLeft() => OnMoveLeft();
    public void HandleRight() => OnMoveRight();
    public void HandleSubmit() => OnSubmit();

    protected virtual void OnSelected() { }
    protected virtual void OnDeselected() { }
    /// <summary>
    /// With no button assigned, the move does nothing.
    /// </summary>
    protected virtual void OnMoveLeft() => leftButton?.onClick.Invoke();
    protected virtual void OnMoveRight() => rightButton?.onClick.Invoke();
    protected virtual void OnSubmit() { }

    private void UpdateBackground()
    {
        if (backgroundImage == null) return;
        backgroundImage.sprite = IsSelected ? selectedSprite : normalSprite;
    }

    void IPointerDownHandler.OnPointerDown(PointerEventData eventData)
    {
        PointerDown?.Invoke(this);
    }
}
