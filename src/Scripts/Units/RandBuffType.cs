/// <summary>
/// Kind of a random buff preset ("BuffType_{value}" is its localization key).
/// </summary>
public enum RandBuffType
{
    Weapon,
    Passive,
    Building
}
