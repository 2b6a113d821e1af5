/// <summary>
/// Apply / Cancel / Defaults actions of the settings screen's buttons.
/// </summary>
public interface IUISettingsActions
{
    void ApplySettings();
    void CancelSettings();
    void RestoreDefaultSettings();
}
