/*
 * Picks an aim point for a damageable target: the owner's spatial entity position, else its
 * transform position, else zero.
 */
using UnityEngine;

public static class DamageableAimPoint
{
    public static Vector3 Get(IDamageable target)
    {
        // The cast lets Unity's null check also catch destroyed objects.
        if (target == null || (UnityEngine.Object)target == null)
            return Vector3.zero;

        var owner = target.Owner;
        if (owner != null && owner.SpatialEntity != null)
            return owner.SpatialEntity.WorldPosition;

        var t = target.Transform;
        return t != null ? t.position : Vector3.zero;
    }
}
