/*
 * Shows a boolean setting as a Toggle. ApplyDefinition sets it from the binding or the default
 * without notifying, and any later change, by click or by submit, goes to the binding and raises
 * ValueChanged.
 */
using UnityEngine;
using UnityEngine.UI;

public class UISettingFlagEntry : UISettingEntry
{
    [SerializeField] private Toggle toggle;
    
    public bool Value => toggle != null && toggle.isOn;

    private void OnEnable()
    {
        if (toggle != null)
        {
            // Removing before adding keeps a single registration if the listener is still attached
            // when OnEnable runs.
            toggle.onValueChanged.RemoveListener(OnToggleValueChanged);
            toggle.onValueChanged.AddListener(OnToggleValueChanged);
        }
    }

    private void OnDisable()
    {
        if (toggle != null)
        {
            toggle.onValueChanged.RemoveListener(OnToggleValueChanged);
        }
    }

    protected override void OnSubmitPressed()
    {
        if (toggle != null)
        {
            // Setting isOn raises onValueChanged when the value changes, so a submit reaches
            // OnToggleValueChanged the same way a click does.
            toggle.isOn = !toggle.isOn;
        }
    }

    protected override void ApplyDefinition(UISettingDefinition definition, UISettingBinding binding)
    {
        if (toggle == null)
        {
            return;
        }
        var resolvedValue = definition.flagDefaultValue;
        if (binding != null && binding.TryGetBool(out var boolValue))
        {
            resolvedValue = boolValue;
        }

        toggle.SetIsOnWithoutNotify(resolvedValue);
    }

    private void OnToggleValueChanged(bool value)
    {
        Binding?.TrySetBool(value);
        NotifyValueChanged();
    }
}
