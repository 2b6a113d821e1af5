using System;
using UnityEngine;

/// <summary>
/// Something with health that takes damage and dies (units through SimpleDamageable, buildings through BuildingDamageable).
/// </summary>
public interface IDamageable
{
    event Action<IDamageable> Died;

    Unit Owner { get; }
    Transform Transform { get; }
    ulong NetId { get; }
    PlayerTeam Team { get; }
    bool IsAlive { get; }
    bool isBuilding { get; }
    bool IsInvulnerable { get; set; }
    float CurrentHealth { get; }
    float MaxHealth { get; }

    void TakeDamage(float amount, IDamageSource source);
    void TakeDirectDamage(float amount, IDamageSource source, bool ignoreInvulnerable = false);
    void RestoreFullHealth();
    void RestoreHealth(float amount);
    void ShowHitResultLocally(HitResult hitResult);
    void AddIncomingDamageListener(IIncomingDamageListener listener);
}
