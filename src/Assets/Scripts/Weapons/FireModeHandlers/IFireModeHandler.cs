using System.Collections;

/// <summary>
/// Fires one volley of a weapon (burst, simultaneous, fan spread or multi-target) through its fire context.
/// </summary>
public interface IFireModeHandler
{
    IEnumerator ExecuteShots(int shots, IDamageable target, IWeaponFireContext ctx);
}
