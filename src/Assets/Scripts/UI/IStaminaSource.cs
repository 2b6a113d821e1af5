using UnityEngine;

/// <summary>
/// Stamina of a hero controller, for the HUD's stamina bar.
/// </summary>
public interface IStaminaSource
{
    float CurrentStamina { get; }
    float MaxStamina { get; }
    bool IsSprinting { get; }
    bool ShouldShowStaminaBar { get; }
    Transform WorldTransform { get; }
}
