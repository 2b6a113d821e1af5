/*
 * Shows a settings row as a TextMesh Pro dropdown. ApplyDefinition fills it from the definition's
 * option strings and picks a starting index, and each later user change is written to the binding
 * and raised through ValueChanged.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class UISettingDropdownEntry : UISettingEntry
{
    [SerializeField] private TMP_Dropdown dropdown;

    public int Value => dropdown != null ? dropdown.value : 0;

    private void OnEnable()
    {
        if (dropdown != null)
        {
            dropdown.onValueChanged.AddListener(OnDropdownValueChanged);
        }
    }

    private void OnDisable()
    {
        if (dropdown != null)
        {
            dropdown.onValueChanged.RemoveListener(OnDropdownValueChanged);
        }
    }

    protected override void ApplyDefinition(UISettingDefinition definition, UISettingBinding binding)
    {
        if (dropdown == null)
        {
            return;
        }

        dropdown.ClearOptions();

        var options = new List<TMP_Dropdown.OptionData>();
        for (var i = 0; i < definition.dropdownOptions.Count; i++)
        {
            options.Add(new TMP_Dropdown.OptionData(definition.dropdownOptions[i]));
        }

        // A placeholder keeps the dropdown from being empty, so the clamped index 0 is always
        // valid.
        if (options.Count == 0)
        {
            options.Add(new TMP_Dropdown.OptionData("Option"));
        }

        dropdown.AddOptions(options);
        var maxIndex = Mathf.Max(0, options.Count - 1);
        var resolvedIndex = Mathf.Clamp(definition.dropdownDefaultIndex, 0, maxIndex);

        if (binding != null && binding.TryGetInt(out var intValue))
        {
            resolvedIndex = Mathf.Clamp(intValue, 0, maxIndex);
        }

        // Setting the value without notifying means loading neither writes back to the binding nor
        // raises ValueChanged.
        dropdown.SetValueWithoutNotify(resolvedIndex);
    }

    private void OnDropdownValueChanged(int value)
    {
        Binding?.TrySetInt(value);
        NotifyValueChanged();
    }
}
