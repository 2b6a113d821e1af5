using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(
    fileName = "WeaponOnHitEffect",
    menuName = "Torreto/On Hit Effects/Weapon On Hit Effect")]
public class OnHitExplosion : WeaponOnHitEffect, IDamageSource
{
    /// <summary>
    /// Reusable scratch list for explosion target gathering (server-only, single-threaded).
    /// GatherEnemiesNonAlloc and the per-target ApplyDamageFromProjectile call iteration are
    /// both fully sequential and complete before the next ApplyEffect call, so one shared
    /// buffer is safe here. Eliminates the per-explosion List&lt;IDamageable&gt; allocation
    /// that scaled with projectile hit count.
    /// </summary>
    private static readonly List<IDamageable> _explosionTargets = new List<IDamageable>(32);

    /// <summary>
    /// This radius is used both for the VFX size and for the damage query, so the two stay in step.
    /// </summary>
    public float ExplosionRadius = 5f;

    /// <summary>
    /// This asset is shared by every weapon that uses it. _weapon, and so SourceUnit and Team,
    /// reflect the most recent ApplyEffect call.
    /// </summary>
    private WeaponDefinitionBase _weapon;

    public string SourceName => EffectName;
    public Unit SourceUnit => _weapon.Owner;
    public PlayerTeam Team => _weapon.Team;

    public override void ApplyEffect(IDamageable target, WeaponDefinitionBase weapon)
    {
        _weapon = weapon;
        // The VFX plays before the ownership check so every peer sees the explosion. Only the
        // weapon owner goes on to deal damage.
        target.Owner.VFXModule.PlayVFX(vfx, -1, ExplosionRadius);
        if (weapon == null || !weapon.IsOwner)
            return;

        SpatialGridQuery.GatherEnemiesNonAlloc(
            target.Transform.position,
            ExplosionRadius,
            weapon.Owner.Team,
            _explosionTargets,
            target);
        // Each enemy takes 20% of the weapon's damage, so a weapon with 50 damage deals 10 per
        // enemy. Passing this as the source reports EffectName as the source name.
        foreach (var enemy in _explosionTargets)
            weapon.ApplyDamageFromProjectile(enemy, weapon.WeaponStats.Damage * 0.2f, this);
    }

    public void PlayAttackSound() { }
    public void PlayHitSound(Vector3? position = null) { }
}
