/// <summary>
/// Outcome of a hit; sent as a byte in the damage batches.
/// </summary>
public enum HitResultType
{
    Normal,
    Evaded,
    Crit,
    MegaCrit,
    Barrier,
    Blocked,
    DirectDamage,
    ShieldHit
}
