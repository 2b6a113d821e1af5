/*
 * Turns Input System action presses into UI button clicks and UnityEvent calls. Each Binding pairs
 * one action with an optional button and extra callbacks. While enabled, Update polls every
 * binding's action each frame and sends the ones pressed this frame to ExecuteBinding. It skips
 * all bindings on the enabling frame and while a key rebinding field or the any-key panel is
 * capturing input. On enable it also enables the bound actions and moves EventSystem focus to an
 * initial Selectable when a gamepad is present, and repeats that when a gamepad is added or
 * reconnected.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.Events;
using UnityEngine.EventSystems;

/// <summary>
/// Перекладывает кнопки контроллера (InputSystem) в клики UI-кнопок / вызов методов.
/// </summary>
public class UIControllerMapper : MonoBehaviour
{
    [Serializable]
    public class Binding
    {
        [Tooltip("Описание биндинга (только для читаемости в инспекторе)")]
        public string label;

        [Tooltip("Действие из Input Action Asset (например, Submit, Cancel, Jump…)")]
        public InputActionReference action;

        [Tooltip("Опционально: UI-кнопка, которая будет программно нажата")]
        public Button targetButton;

        [Tooltip("Дополнительные события, вызываемые при нажатии")]
        public UnityEvent onPressed;

        [Tooltip("Не выполнять, если текущий выделенный объект является UISettingEntry (например, South не должен закрывать окно, когда выбран элемент настроек)")]
        public bool skipWhenSettingEntrySelected;
    }

    [Header("Биндинги")]
    [SerializeField] List<Binding> bindings = new List<Binding>();

    [Header("Настройки")]
    [Tooltip("Активировать/деактивировать actions автоматически вместе с компонентом")]
    [SerializeField] bool autoEnableActions = true;

    [Header("Начальный фокус")]
    [Tooltip("Элемент, который получит фокус при OnEnable (оставьте пустым, чтобы не менять).")]
    [SerializeField] Selectable initialSelected;

    // -----------------------------------------------------------------------

    int readInputFromFrame;

    /// <summary>
    /// Sets a frame gate that Update checks: enabled in frame N, readInputFromFrame becomes N+1, so
    /// a press still registered in frame N does not trigger a binding.
    /// </summary>
    void OnEnable()
    {
        // Пропускаем первый кадр, чтобы не поймать кнопку, с помощью которой открылось окно
        readInputFromFrame = Time.frameCount + 1;

        if (autoEnableActions)
            SetActionsEnabled(true);

        // Отслеживаем подключение Gamepad-устройств, чтобы выставить фокус.
        InputSystem.onDeviceChange += OnDeviceChange;

        TryFocusInitialSelected();
    }

    void OnDisable()
    {
        if (autoEnableActions)
            SetActionsEnabled(false);

        // Pairs with the subscription in OnEnable; without it the static event would keep calling
        // into this component after it is disabled or destroyed.
        InputSystem.onDeviceChange -= OnDeviceChange;
    }

    // Контроллер подключён или переподключён → устанавливаем фокус.
    void OnDeviceChange(InputDevice device, InputDeviceChange change)
    {
        // Only gamepad add or reconnect events move focus; keyboard, mouse and other device
        // changes are ignored.
        if (!(device is Gamepad)) return;

        if (change == InputDeviceChange.Added || change == InputDeviceChange.Reconnected)
        {
            TryFocusInitialSelected();
        }
    }

    void TryFocusInitialSelected()
    {
        if (initialSelected == null) return;
        // Without a current gamepad nothing is selected, so only gamepad sessions get the initial
        // focus.
        if (Gamepad.current == null) return;

        EventSystem.current?.SetSelectedGameObject(initialSelected.gameObject);
    }

    void Update()
    {
        if (Time.frameCount < readInputFromFrame) return;

        // Пока поле переназначения клавиш ждёт ввода — биндинги не выполняем
        if (UISettingKeyBindingEntry.IsAnyEntryWaitingForInput) return;

        // UIAnyKeyPanel перехватывает ввод — биндинги не выполняем
        if (UIAnyKeyPanel.I != null && UIAnyKeyPanel.I.IsWaitingForKey) return;

        foreach (var binding in bindings)
        {
            if (binding.action == null) continue;
            // A reference can exist without a resolved action, so both levels are checked before
            // polling.
            if (binding.action.action == null) continue;

            // Each pressed binding runs on its own; if two bindings share one action, both run in
            // list order in the same frame.
            if (binding.action.action.WasPressedThisFrame())
                ExecuteBinding(binding);
        }
    }

    void ExecuteBinding(Binding b)
    {
        if (b.skipWhenSettingEntrySelected && IsSettingEntrySelected()) return;

        // The click is forwarded only to a button that is active in the hierarchy and
        // interactable. onPressed below still fires when the button is skipped or unassigned.
        if (b.targetButton != null &&
            b.targetButton.gameObject.activeInHierarchy &&
            b.targetButton.interactable)
        {
            b.targetButton.onClick.Invoke();
        }

        b.onPressed?.Invoke();
    }

    static bool IsSettingEntrySelected()
    {
        var workInfo = EventSystem.current?.currentSelectedGameObject;
        // Searches upward from the selected object, so a selection on any child of a
        // UISettingEntry also counts.
        return workInfo != null && workInfo.GetComponentInParent<UISettingEntry>() != null;
    }

    void SetActionsEnabled(bool enable)
    {
        if (!enable) return;
        foreach (var b in bindings)
        {
            if (b.action == null) continue;
            if (b.action.action == null) continue;
            // Actions that are already enabled are left as they are.
            if (!b.action.action.enabled)
                b.action.action.Enable();
        }
    }
}
