/// <summary>
/// Size class of a building spot; ToString with '_' as space is its label.
/// </summary>
public enum BuildingSize
{
    None,
    Large_building,
    Small_building,
    Tower
}
