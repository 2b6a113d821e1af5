using UnityEngine;

/// <summary>
/// Runtime access point for global project configs.
/// Use ConfigManager.I.IsInDemoMode to check whether the game is running in demo mode.
/// </summary>
public class ConfigManager : MonoBehaviour, IService
{
    /// <summary>
    /// If this is left unassigned, IsInDemoMode reads false instead of throwing.
    /// </summary>
    [SerializeField] private DemoConfig _demoConfig;

    public static ConfigManager I => ServiceLocator.I.GetService<ConfigManager>();

    /// <summary>True when the game is running as a demo build.</summary>
    public bool IsInDemoMode => _demoConfig != null && _demoConfig.isDemoMode;
}
