// Stand-in for Unity's uGUI controls: Selectable, Navigation, Button, Toggle, ToggleGroup, Slider, ScrollRect, InputField.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        [field: SerializeField] public Mode mode { get; set; }
        [field: SerializeField] public Selectable selectOnUp { get; set; }
        [field: SerializeField] public Selectable selectOnDown { get; set; }
        [field: SerializeField] public Selectable selectOnLeft { get; set; }
        [field: SerializeField] public Selectable selectOnRight { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    [RequireComponent(typeof(RectTransform))]
    public class Selectable : UIBehaviour, IMoveHandler, IPointerDownHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        [field: SerializeField] public bool interactable { get; set; } = true;
        [field: SerializeField] public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        [field: SerializeField] public Graphic targetGraphic { get; set; }

        // Like Unity: a CanvasGroup above with interactable off disables the control.
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            // The walk always goes up to the root here, whereas Unity stops climbing at a
            // CanvasGroup that has ignoreParentGroups set.
            for (Transform t = transform; t != null; t = t.parent)
                foreach (CanvasGroup g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled) continue;
                    if (!g.interactable) return false;
                }
            return true;
        }

        public virtual void Select()
        {
            EventSystem es = EventSystem.current;
            if (es == null || es.alreadySelecting) return;
            es.SetSelectedGameObject(gameObject);
        }

        // Only explicit navigation is followed (no automatic geometric search).
        public virtual void OnMove(AxisEventData eventData)
        {
            Navigation n = navigation;
            Selectable next = n.mode != Navigation.Mode.Explicit ? null : eventData.moveDir switch
            {
                MoveDirection.Left => n.selectOnLeft, MoveDirection.Right => n.selectOnRight,
                MoveDirection.Up => n.selectOnUp, MoveDirection.Down => n.selectOnDown, _ => null
            };
            if (next != null && next.IsActive()) next.Select();
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) Select();
        }
        /// <summary>
        /// Empty here, while Unity's enter and exit handlers track the hover state that drives
        /// colour or sprite transitions.
        /// </summary>
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        [field: SerializeField] public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        private void Press() { if (IsActive() && IsInteractable()) onClick.Invoke(); }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Press(); }
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }
        [field: SerializeField] public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        [SerializeField] private bool on;
        [SerializeField] private ToggleGroup grp;

        public ToggleGroup group
        {
            get => grp;
            set
            {
                grp?.toggles.Remove(this);
                grp = value;
                if (grp != null) { grp.toggles.Add(this); if (on) grp.NotifyToggleOn(this); }
            }
        }
        public bool isOn { get => on; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        private void Set(bool value, bool notify)
        {
            if (on == value) return;
            on = value;
            if (grp != null && grp.isActiveAndEnabled && IsActive() && (on || (!grp.AnyTogglesOn() && !grp.allowSwitchOff)))
            {
                on = true;
                grp.NotifyToggleOn(this, notify);
            }
            if (notify) onValueChanged.Invoke(on);
        }

        protected override void OnEnable() { base.OnEnable(); if (grp != null && !grp.toggles.Contains(this)) grp.toggles.Add(this); }
        protected override void OnDestroy() { grp?.toggles.Remove(this); base.OnDestroy(); }

        private void Flip() { if (IsActive() && IsInteractable()) isOn = !isOn; }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Flip(); }
        public virtual void OnSubmit(BaseEventData eventData) => Flip();
    }

    public class ToggleGroup : UIBehaviour
    {
        internal readonly List<Toggle> toggles = new List<Toggle>();
        [field: SerializeField] public bool allowSwitchOff { get; set; }

        public void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
        {
            // There is no check here that toggle belongs to this group; Unity throws an
            // ArgumentException when it does not.
            foreach (Toggle t in toggles.ToArray())
            {
                if (t == toggle) continue;
                if (sendCallback) t.isOn = false; else t.SetIsOnWithoutNotify(false);
            }
        }
        public bool AnyTogglesOn() => toggles.Exists(t => t.isOn);
    }

    public class Slider : Selectable
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }
        [field: SerializeField] public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        [SerializeField] private float min, max = 1f, val;
        [SerializeField] private bool whole;

        public float minValue { get => min; set { min = value; Set(val, true); } }
        public float maxValue { get => max; set { max = value; Set(val, true); } }
        public bool wholeNumbers { get => whole; set { whole = value; Set(val, true); } }
        public virtual float value { get => val; set => Set(value, true); }
        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, Mathf.Min(min, max), Mathf.Max(min, max));
            if (whole) v = Mathf.Round(v);
            if (val == v) return;
            val = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }

    // No layout engine: the scroll position is kept as set (1 = top).
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        [field: SerializeField] public RectTransform content { get; set; }
        [field: SerializeField] public RectTransform viewport { get; set; }
        [field: SerializeField] public float verticalNormalizedPosition { get; set; } = 1f;
    }

    public class InputField : Selectable
    {
        /// <summary>
        /// A plain property here, whereas setting Unity's InputField text also raises
        /// onValueChanged.
        /// </summary>
        [field: SerializeField] public string text { get; set; } = "";
    }
}
