using UnityEngine;

/// <summary>
/// What a unit sees: the nearest enemy within detectRadius, found in the spatial grid.
/// Lives on a child object whose layer Unit sets by team.
/// </summary>
public class UnitVisionModule : MonoBehaviour, IUnitModule
{
    [Tooltip("Radius in which enemies are detected, m")]
    public float detectRadius = 10f;

    private Unit _owner;

    public void Initialize(Unit owner)
    {
        _owner = owner;
    }

    /// <summary>Nearest living enemy of the owner's team within detectRadius, or null.</summary>
    public IDamageable AcquireNearestEnemy()
    {
        if (_owner == null) return null;
        return SpatialGridQuery.FindNearestEnemy(_owner.transform.position, detectRadius, _owner.Team, _owner.Damageable);
    }
}
