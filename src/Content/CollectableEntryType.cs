/// <summary>
/// Kind of unlockable content entry.
/// </summary>
public enum CollectableEntryType
{
    /// <summary>
    /// Underlying values follow declaration order from zero, so reordering changes stored integers.
    /// </summary>
    Faction,
    Skin,
    Artifact,
    Weapon,
    Tome
}
