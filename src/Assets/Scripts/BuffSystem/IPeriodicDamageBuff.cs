/// <summary>
/// A buff that deals damage over time (e.g. bleed): DamagePerTick every TickIntervalSeconds,
/// as a fraction of the target's max health when DamageAsPercentMaxHealth is set.
/// </summary>
public interface IPeriodicDamageBuff
{
    float DamagePerTick { get; }
    float TickIntervalSeconds { get; }
    bool DamageAsPercentMaxHealth { get; }
}
