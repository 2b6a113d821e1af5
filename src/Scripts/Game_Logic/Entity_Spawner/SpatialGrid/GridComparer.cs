using System.Collections.Generic;

/// <summary>
/// Orders grid items by cell hash; items of one cell by entity index, so the order is deterministic.
/// </summary>
public struct GridComparer : IComparer<GridItem>
{
    public int Compare(GridItem a, GridItem b)
    {
        int byHash = a.Hash.CompareTo(b.Hash);
        return byHash != 0 ? byHash : a.UnitIndex.CompareTo(b.UnitIndex);
    }
}
