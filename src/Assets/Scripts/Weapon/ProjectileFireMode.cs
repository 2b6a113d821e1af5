/// <summary>
/// How a weapon releases the projectiles of one attack: one after another, all at once, or fanned out.
/// </summary>
public enum ProjectileFireMode
{
    Burst,
    Simultaneous,
    FanSpread
}
