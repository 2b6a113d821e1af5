/// <summary>
/// A non-selectable section header row that shows only the title set by the base Setup.
/// </summary>
public class UISettingSectionHeaderEntry : UISettingEntry
{
    public override bool IsSelectableEntry => false;

    protected override void ApplyDefinition(UISettingDefinition definition, UISettingBinding binding)
    {
    }
}
