using Unity.Jobs;

/// <summary>
/// Runs after each grid rebuild scheduled by UnitSpatialManager: completes the rebuild so the grid's
/// entity data and sorted items are ready for SpatialGridQuery on the main thread.
/// </summary>
public class DeterministicTargetingService : System.IDisposable
{
    private SpatialGridService _grid;

    public DeterministicTargetingService(SpatialGridService grid)
    {
        _grid = grid;
    }

    public void Update(JobHandle gridHandle)
    {
        gridHandle.Complete();
    }

    public void Dispose()
    {
        _grid = null;
    }
}
