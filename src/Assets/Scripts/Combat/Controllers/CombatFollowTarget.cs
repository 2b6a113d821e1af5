using Unity.Entities;
using UnityEngine;

/// <summary>
/// ECS companion component holding a direct managed reference to the current combat pursue target.
///
/// Managed object — zero per-frame overhead when null (CY080 RULE 0074: managed refs are fine for reads).
/// Written by <see cref="EntityMovement.SetCombatTarget"/> and cleared by <see cref="EntityMovement.ClearCombatTarget"/>.
/// Read by <see cref="CombatFollowControllerSystem"/> to sync pursue destination to <see cref="FollowerEntity.destination"/>
/// without requiring a NetworkObject lookup on the RVO background thread.
/// </summary>
public class CombatFollowTarget : IComponentData
{
    // Intentionally a plain Transform (not NetworkObject) to allow setting non-networked follow targets too.
    public Transform target;
}
