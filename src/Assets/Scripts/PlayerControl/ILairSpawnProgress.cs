/// <summary>
/// Hold progress of a lair the hero activates by holding its zone; PlayerInteract cancels it when the hero
/// leaves the zone.
/// </summary>
public interface ILairSpawnProgress
{
    void CancelHold();
}
