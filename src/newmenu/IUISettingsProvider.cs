using System.Collections.Generic;

/// <summary>
/// Source of the settings screen's rows: the setting definitions and the binding of each setting id.
/// </summary>
public interface IUISettingsProvider : IService
{
    IReadOnlyList<UISettingDefinition> GetSettingsDefinitions();
    /// <summary>
    /// Try pattern: false when no binding is registered for the id.
    /// </summary>
    bool TryGetBinding(string id, out UISettingBinding binding);
}
