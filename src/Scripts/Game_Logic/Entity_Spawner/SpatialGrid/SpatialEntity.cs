using Unity.Mathematics;
using UnityEngine;

/// <summary>
/// Puts a unit into UnitSpatialManager's grid while it is enabled. Sizes are set in metres and handed to the
/// grid jobs in centimetres (the grid's integer unit); the collision shape is a cylinder around WorldPosition.
/// </summary>
[DisallowMultipleComponent]
public class SpatialEntity : MonoBehaviour
{
    [Tooltip("Range handed to the grid jobs, in centimetres")]
    [SerializeField] private int range;
    [Tooltip("Group handed to the grid jobs")]
    [SerializeField] private int group;
    [Tooltip("Radius of the collision cylinder, m")]
    [SerializeField] private float collisionRadius = 0.5f;
    [Tooltip("Half of the collision cylinder's height, m")]
    [SerializeField] private float collisionHalfHeight = 1f;
    [Tooltip("Height of the collision cylinder's centre above WorldPosition, m")]
    [SerializeField] private float collisionCenterY = 1f;

    private IDamageable _damageable;
    private Unit _owner;

    /// <summary>Index in the grid; -1 when not registered.</summary>
    public int Id { get; set; } = -1;
    public int Range => range;
    public int Group => group;
    public int CollisionRadius => Mathf.RoundToInt(collisionRadius * 100f);
    public int CollisionHeight => Mathf.RoundToInt(collisionHalfHeight * 100f);
    public float CollisionRadiusFloat => collisionRadius;
    public float CollisionHeightFloat => collisionHalfHeight;
    public float CollisionCenterYFloat => collisionCenterY;

    /// <summary>Height of the visual above the root (pseudo-flying units); included in WorldPosition.</summary>
    public float VerticalOffset { get; set; }

    public IDamageable Damageable => _damageable;
    public Unit Owner => _owner;
    public bool IsValidTarget { get; set; } = true;

    /// <summary>Position of the entity in the grid, as of the last rebuild.</summary>
    public Vector3 WorldPosition { get; private set; }

    private void Awake()
    {
        _damageable = GetComponent<IDamageable>();
        _owner = GetComponent<Unit>();
    }

    private void OnEnable()
    {
        WorldPosition = transform.position + Vector3.up * VerticalOffset;
        IsValidTarget = true;
        Register();
    }

    private void Start()
    {
        // The grid may not have existed yet when a scene object was enabled.
        if (Id < 0) Register();
    }

    private void OnDisable()
    {
        if (Id >= 0)
            Grid?.Unregister(this);
    }

    /// <summary>Called by SpatialGridService after a rebuild: the transform's position and the grid's position.</summary>
    public void SyncPositionFromGrid(Vector3 transformPosition, float3 gridPosition)
    {
        WorldPosition = new Vector3(gridPosition.x, gridPosition.y, gridPosition.z);
    }

    private void Register() => Grid?.Register(this);

    private static SpatialGridService Grid => ServiceLocator.I != null ? UnitSpatialManager.I?.SpatialGrid : null;
}
