/*
 * Serializable data for one settings row: its id, kind, title and description, plus a default for
 * each kind. Each entry reads only the fields for its own type, such as the option list for
 * dropdowns and switchers.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class UISettingDefinition
{
    [Header("Common")] 
    public string id = "setting_id";
    public UISettingEntryType type;
    public string title = "Setting";

    [TextArea]
    public string description; 
    
    [Header("TMPRO Dropdown")]
    public List<string> dropdownOptions = new();
    public int dropdownDefaultIndex;

    [Header("Flag")]
    public bool flagDefaultValue;

    [Header("Slider")]
    public float sliderMin;
    public float sliderMax = 100f;
    public float sliderDefaultValue = 50f;
    public bool sliderWholeNumbers = true;
}
