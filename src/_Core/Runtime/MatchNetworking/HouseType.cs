/// <summary>
/// Kind of a house built on a building spot; key of the house databases. None: nothing built.
/// </summary>
public enum HouseType
{
    None,
    Tower,
    Barracks
}
