/*
 * Lets the player rebind one control by capturing the next key or gamepad button press and storing
 * its control path as a string in the binding. BeginRebind runs from the button or a submit: it
 * picks keyboard or gamepad capture, shows a waiting message and hides the button. Update then
 * polls each frame until a press is stored or Escape cancels. Each exit path, including OnDisable
 * and ApplyDefinition, clears the waiting flags, hides the message and restores the button. The
 * static flag tells other code that some entry is capturing.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Localization;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Localization.Settings;

public class UISettingKeyBindingEntry : UISettingEntry
{
    [SerializeField] private Button rebindButton;
    [SerializeField] private TMP_Text valueText;
    [SerializeField] private TMP_Text systemMessageText;

    [Header("UI Localization")]
    [SerializeField] private string uiLocalizationTable = "Valdavex_ui";

    [SerializeField] private string waitingForInputLocalizationKey = "settings_control_waiting_for_input";
    [SerializeField] private string unassignedLocalizationKey = "settings_control_unassigned";

    /// <summary>
    /// Fallback texts, used when the localization table, key or lookup result is blank.
    /// </summary>
    [SerializeField] private string waitingForInputText = "Press key...";
    [SerializeField] private string unassignedText = "Unassigned";

    /// <summary>
    /// True while any key-binding entry is capturing input.
    /// </summary>
    public static bool IsAnyEntryWaitingForInput { get; private set; }

    private bool isWaitingForInput;
    /// <summary>
    /// The number of Update calls to skip after capture starts.
    /// </summary>
    private int ignoreInputFrames;
    private RebindDeviceTarget rebindDeviceTarget;

    private enum RebindDeviceTarget
    {
        Keyboard,
        Gamepad
    }

    private void OnEnable()
    {
        if (rebindButton != null)
        {
            rebindButton.onClick.AddListener(BeginRebind);
        }
    }

    private void OnDisable()
    {
        if (rebindButton != null)
        {
            rebindButton.onClick.RemoveListener(BeginRebind);
        }

        isWaitingForInput = false;
        IsAnyEntryWaitingForInput = false;
        ignoreInputFrames = 0;
        SetSystemMessage(null);
        SetRebindButtonVisible(true);
    }

    private void Update()
    {
        if (!isWaitingForInput)
        {
            return;
        }

        // BeginRebind sets this to 1. The press that started the rebind is still flagged as
        // pressed this frame, and skipping one Update keeps it from being taken as the new
        // binding.
        if (ignoreInputFrames > 0)
        {
            ignoreInputFrames--;
            return;
        }

        var keyboard = Keyboard.current;
        // Gamepad capture goes on without a keyboard; it only loses the Escape cancel.
        if (keyboard == null && rebindDeviceTarget == RebindDeviceTarget.Keyboard)
        {
            return;
        }

        // Escape cancels. The stored binding stays as it was, and ValueChanged is not raised.
        if (keyboard != null && keyboard.escapeKey != null && keyboard.escapeKey.wasPressedThisFrame)
        {
            isWaitingForInput = false;
            IsAnyEntryWaitingForInput = false;
            SetSystemMessage(null);
            SetRebindButtonVisible(true);
            RefreshValueText();
            return;
        }

        if (rebindDeviceTarget == RebindDeviceTarget.Keyboard)
        {
            // keyboard is non-null here because of the earlier check. The first pressed key in
            // allKeys order is stored, and Escape never gets this far.
            foreach (var key in keyboard.allKeys)
            {
                if (!key.wasPressedThisFrame)
                {
                    continue;
                }

                Binding?.TrySetString(key.path);
                isWaitingForInput = false;
                IsAnyEntryWaitingForInput = false;
                SetSystemMessage(null);
                SetRebindButtonVisible(true);
                RefreshValueText();
                NotifyValueChanged();
                return;
            }

            return;
        }

        var gamepad = Gamepad.current;
        if (gamepad == null)
        {
            return;
        }

        for (var i = 0; i < gamepad.allControls.Count; i++)
        {
            // Only ButtonControl entries count. The first one pressed this frame, in allControls
            // order, is stored.
            if (gamepad.allControls[i] is not ButtonControl button || !button.wasPressedThisFrame)
            {
                continue;
            }

            Binding?.TrySetString(button.path);
            isWaitingForInput = false;
            IsAnyEntryWaitingForInput = false;
            SetSystemMessage(null);
            SetRebindButtonVisible(true);
            RefreshValueText();
            NotifyValueChanged();
            return;
        }
    }

    protected override void OnSubmitPressed()
    {
        BeginRebind();
    }

    protected override void ApplyDefinition(UISettingDefinition definition, UISettingBinding binding)
    {
        // The definition's fields are not used. Loading only resets any capture in progress and
        // shows the current bound value.
        isWaitingForInput = false;
        IsAnyEntryWaitingForInput = false;
        ignoreInputFrames = 0;
        SetSystemMessage(null);
        SetRebindButtonVisible(true);
        RefreshValueText();
    }

    private void BeginRebind()
    {
        // Without a binding there is nowhere to store a capture, so rebinding does not start.
        if (Binding == null)
        {
            return;
        }

        rebindDeviceTarget = ResolveRebindDeviceTarget();
        isWaitingForInput = true;
        IsAnyEntryWaitingForInput = true;
        ignoreInputFrames = 1;
        SetSystemMessage(LocalizeUi(waitingForInputLocalizationKey, waitingForInputText));
        SetRebindButtonVisible(false);
    }

    private RebindDeviceTarget ResolveRebindDeviceTarget()
    {
        // Example: an Id of "jump_gamepad" selects gamepad capture whatever path is stored.
        // Otherwise a stored path that begins with "<Gamepad>" selects it, and anything else uses
        // the keyboard.
        if (!string.IsNullOrEmpty(Id) && Id.IndexOf("gamepad", System.StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return RebindDeviceTarget.Gamepad;
        }

        if (Binding != null && Binding.TryGetString(out var bindingPath) && !string.IsNullOrWhiteSpace(bindingPath) &&
            bindingPath.StartsWith("<Gamepad>", System.StringComparison.OrdinalIgnoreCase))
        {
            return RebindDeviceTarget.Gamepad;
        }

        return RebindDeviceTarget.Keyboard;
    }

    private void RefreshValueText()
    {
        if (valueText == null)
        {
            return;
        }

        // The stored path is shown unchanged. A missing or blank value shows the unassigned text.
        if (Binding != null && Binding.TryGetString(out var value) && !string.IsNullOrWhiteSpace(value))
        {
            valueText.text = value;
            return;
        }

        valueText.text = LocalizeUi(unassignedLocalizationKey, unassignedText);
    }

    private string LocalizeUi(string key, string fallback)
    {
        if (string.IsNullOrWhiteSpace(uiLocalizationTable) || string.IsNullOrWhiteSpace(key))
        {
            return fallback;
        }

        var localized = new LocalizedString(uiLocalizationTable, key).GetLocalizedString();
        return string.IsNullOrWhiteSpace(localized) ? fallback : localized;
    }

    private void SetSystemMessage(string message)
    {
        if (systemMessageText == null)
        {
            return;
        }

        var hasMessage = !string.IsNullOrWhiteSpace(message);
        // Blank messages hide the label.
        systemMessageText.gameObject.SetActive(hasMessage);
        systemMessageText.text = hasMessage ? message : string.Empty;
    }

    private void SetRebindButtonVisible(bool visible)
    {
        if (rebindButton != null)
        {
            rebindButton.gameObject.SetActive(visible);
        }
    }
}
