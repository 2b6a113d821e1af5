/*
 * Computes and caches the world-space bounds of the playable terrain. It first takes the union of
 * every active collider on the "Terrain" layer; if there are none, it falls back to the active
 * Unity Terrain. Awake computes the bounds once, Refresh always recomputes, and TryGetBounds
 * recomputes only while no result has succeeded yet.
 */
using UnityEngine;

public class TerrainBoundsProvider : MonoBehaviour, IService
{
    private Bounds _worldBounds;

    private bool _ready;

    public static TerrainBoundsProvider I => ServiceLocator.I.GetService<TerrainBoundsProvider>();

    public Bounds WorldBounds => _worldBounds;

    /// <summary>
    /// The XZ helpers read the cached bounds even when IsReady is false, in which case they reflect
    /// default(Bounds), centred at zero with zero size.
    /// </summary>
    public Vector2 MinXZ => new Vector2(_worldBounds.min.x, _worldBounds.min.z);

    public Vector2 MaxXZ => new Vector2(_worldBounds.max.x, _worldBounds.max.z);

    public Vector2 SizeXZ => MaxXZ - MinXZ;

    public bool IsReady => _ready;

    private void Awake()
    {
        Refresh();
    }

    public bool Refresh()
    {
        _ready = TryComputeBounds(out _worldBounds);
        return _ready;
    }

    /// <summary>
    /// Lazy retry for callers that run before the terrain exists: each call recomputes until one
    /// attempt succeeds, and after that the cached bounds are returned.
    /// </summary>
    public bool TryGetBounds(out Bounds bounds)
    {
        if (!_ready)
        {
            _ready = TryComputeBounds(out _worldBounds);
        }
        bounds = _worldBounds;
        return _ready;
    }

    private static bool TryComputeBounds(out Bounds bounds)
    {
        bounds = default(Bounds);
        int num = LayerMask.NameToLayer("Terrain");
        if (num >= 0)
        {
            bool flag = false;
            Collider[] array = Object.FindObjectsByType<Collider>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            Collider[] array2 = array;
            foreach (Collider collider in array2)
            {
                if (!(collider == null) && collider.gameObject.layer == num)
                {
                    if (flag)
                    {
                        bounds.Encapsulate(collider.bounds);
                        continue;
                    }
                    // The first matching collider seeds the bounds, because encapsulating into
                    // default(Bounds) would always pull the origin into the result.
                    bounds = collider.bounds;
                    flag = true;
                }
            }
            if (flag)
            {
                return true;
            }
        }
        Terrain activeTerrain = Terrain.activeTerrain;
        if (activeTerrain != null && activeTerrain.terrainData != null)
        {
            Vector3 position = activeTerrain.transform.position;
            Vector3 size = activeTerrain.terrainData.size;
            // A Terrain's position is its corner, so the centre is offset by half the size; for
            // example, position (0,0,0) and size (500,60,500) give centre (250,30,250).
            bounds = new Bounds(position + size * 0.5f, size);
            return true;
        }
        Debug.LogWarning("[TerrainBoundsProvider] No colliders on \"Terrain\" layer and no active Unity Terrain found.");
        return false;
    }
}
