/// <summary>
/// Kind of a settings row; picks the row template the settings screen spawns.
/// </summary>
public enum UISettingEntryType
{
    TMPRODropdown,
    Flag,
    Slider,
    ButtonsSwitcher,
    KeyBinding,
    SectionHeader,
    InfoEntry
}
