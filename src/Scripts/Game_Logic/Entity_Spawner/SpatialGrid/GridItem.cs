/// <summary>
/// One entry of the hash grid: the entity's cell hash and its index in SpatialGridService.
/// Sorted by Hash (<see cref="GridComparer"/>) so a cell's entries are contiguous.
/// </summary>
public struct GridItem
{
    public int Hash;
    /// <summary>
    /// Index only, so it is meaningful only with the SpatialGridService data it was built from.
    /// </summary>
    public int UnitIndex;
}
