using Pathfinding;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Shared lookups for gameplay code: damageables by network id and spawn points around a position.
/// </summary>
public static class Helper
{
    /// <summary>IDamageable of the spawned network object with this id, or null.</summary>
    public static IDamageable ResolveDamageableById(ulong netId)
    {
        if (NetworkManager.Singleton == null) return null;
        if (!NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(netId, out var no) || no == null)
            return null;

        var damageable = no.GetComponent<IDamageable>();
        if (damageable == null)
            damageable = no.GetComponentInChildren<IDamageable>();
        return damageable;
    }

    /// <summary>
    /// Random point at minRadius..maxRadius from origin, snapped to the walkable graph.
    /// insideTerrainBounds: also reject points outside the terrain (TerrainBoundsProvider).
    /// </summary>
    public static bool TryFindSpawnCenter(Vector3 origin, float minRadius, float maxRadius, int attempts, out Vector3 position, bool insideTerrainBounds = false)
    {
        Bounds terrainBounds = default;
        bool checkBounds = insideTerrainBounds
            && TerrainBoundsProvider.I != null
            && TerrainBoundsProvider.I.TryGetBounds(out terrainBounds);

        for (int i = 0; i < attempts; i++)
        {
            float angle = Random.Range(0f, Mathf.PI * 2f);
            float distance = Random.Range(minRadius, maxRadius);
            Vector3 candidate = origin + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;

            if (checkBounds
                && (candidate.x < terrainBounds.min.x || candidate.x > terrainBounds.max.x
                    || candidate.z < terrainBounds.min.z || candidate.z > terrainBounds.max.z))
                continue;

            if (AstarPath.active != null)
            {
                var nn = AstarPath.active.GetNearest(candidate, NearestNodeConstraint.Walkable);
                if (nn.node == null) continue;
                candidate = nn.position;
            }

            position = candidate;
            return true;
        }

        position = origin;
        return false;
    }
}
