using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// What a fire-mode handler reads from and asks of the weapon it fires for (WeaponDefinitionBase).
/// </summary>
public interface IWeaponFireContext
{
    Transform WeaponTransform { get; }
    Unit Owner { get; }
    float Range { get; }
    float ShotInterval { get; }
    bool HasAttackAnimation { get; }
    IDamageable CurrentTarget { get; set; }
    IDamageable LastTarget { get; }
    bool ForceShot { get; }
    Vector3? ShotEndPositionOverride { get; set; }
    float FanSpreadMaxAngle { get; }
    float FanSpreadAngleStep { get; }

    void ScanForTarget(bool force);
    void InvokeAttackCast();
    void DoSingleShot(IDamageable target);
    bool TryDoShotWithoutLiveTarget();
    List<IDamageable> GatherAvailableTargets();
}
