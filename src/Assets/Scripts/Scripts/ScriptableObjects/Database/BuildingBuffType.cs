/// <summary>
/// Kind of buff a house offers (HouseStatsEntry.buffTypes); the build panel's buttons show one icon per kind.
/// The kinds themselves are data: src names none of them.
/// </summary>
public enum BuildingBuffType
{
}
