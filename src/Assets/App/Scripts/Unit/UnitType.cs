/// <summary>
/// Kind of a faction unit; key of UnitsDatabase's prefab and visual entries. None: not resolved yet.
/// </summary>
public enum UnitType
{
    None,
    Soldier,
    Archer,
    Catapult
}
