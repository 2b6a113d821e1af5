/// <summary>
/// Weapons a hero can carry (WeaponStats.DisplayName); the name is also the damage source name and the localization key.
/// Values follow the weapons' attack/hit sound events (TorreTo.Audio.SoundEvent).
/// </summary>
public enum WeaponType
{
    AzureFlame,
    Aura,
    Crossbow,
    Trident,
    Sword,
    Lightning,
    FrostWalk,
    Dagger,
    Tornado,
    Bow,
    Kameni,
    ScullCup,
    GreateSword,
    ToxicBomb,
    Niddle,
    Reaper,
    DoubleSoul,
    StormAnchor,
    Clock,
    HammerChaos,
    MonkeyKingBar,
    Soup,
    ElvenSword,
    AncientCube,
    Barrel
}
