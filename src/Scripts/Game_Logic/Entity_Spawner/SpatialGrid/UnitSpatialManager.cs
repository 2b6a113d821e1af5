/*
 * Owns the spatial grid and the targeting service built on top of it, and drives both once per
 * frame. Each LateUpdate schedules a grid rebuild, passes that job handle to the targeting update
 * and then copies positions back to the entities. Unit-death events from all clients are forwarded
 * so that the dead unit's entity is no longer a valid target.
 */
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Jobs;

public class UnitSpatialManager : MonoBehaviour, IService
{
    private SpatialGridService _spatialGrid;
    private DeterministicTargetingService _targetingService;

    public static UnitSpatialManager I => ServiceLocator.I.GetService<UnitSpatialManager>();

    public SpatialGridService SpatialGrid => _spatialGrid;
    public DeterministicTargetingService TargetingService => _targetingService;

    private void Awake()
    {
        _spatialGrid = new SpatialGridService();
        _targetingService = new DeterministicTargetingService(_spatialGrid);
    }

    private void OnEnable()
    {
        Unit.unitDiedAllClients += OnUnitDied;
    }

    private void OnDisable()
    {
        Unit.unitDiedAllClients -= OnUnitDied;
    }

    private void LateUpdate()
    {
        JobHandle gridHandle = _spatialGrid.ScheduleRebuild();

        _targetingService.Update(gridHandle);

        _spatialGrid.SyncWorldPositionsBack();
    }

    private void OnDestroy()
    {
        // The targeting service is disposed before the grid it was constructed over.
        _targetingService?.Dispose();
        _spatialGrid?.Dispose();
        _targetingService = null;
        _spatialGrid = null;
    }

    private void OnUnitDied(Unit unit)
    {
        _spatialGrid?.HandleUnitDied(unit);
    }
}
