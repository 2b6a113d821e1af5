/// <summary>
/// An ability whose cooldown depends on its last cast (e.g. shorter after a hit); AbilitiesManager applies
/// GetCooldownToApply() instead of cooldownSeconds.
/// </summary>
public interface IAbilityDynamicCooldown
{
    /// <summary>
    /// Read in place of cooldownSeconds whenever this ability's cooldown is applied.
    /// </summary>
    float GetCooldownToApply();
}
