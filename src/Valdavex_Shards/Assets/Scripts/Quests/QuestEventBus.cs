using System;

/// <summary>
/// Static event bus for quest-related gameplay events.
/// Publishers call the Raise* methods; quest tracking subscribes to the events.
/// </summary>
public static class QuestEventBus
{
    // ─── Events ───────────────────────────────────────────────────────────────

    /// <summary>Fired every time any entity dies (mob or boss).</summary>
    public static event Action<MobKilledArgs> OnMobKilled;

    /// <summary>
    /// Raises <see cref="OnMobKilled"/>.
    /// </summary>
    public static void RaiseMobKilled(string victimName, bool isBoss, string killerHeroId, WeaponType? killerWeapon, float bossSpawnSessionTime = -1f)
        => OnMobKilled?.Invoke(new MobKilledArgs(victimName, isBoss, killerHeroId, killerWeapon, bossSpawnSessionTime));

    /// <summary>Fired whenever a weapon reaches a new level inside the active session.</summary>
    public static event Action<WeaponLevelArgs> OnWeaponLevelReached;
    /// <summary>
    /// With no subscribers the ?. makes raising a no-op. A handler that throws propagates to the
    /// raiser and stops handlers later in the invocation list.
    /// </summary>
    public static void RaiseWeaponLevelReached(WeaponType weaponType, int newLevel)
        => OnWeaponLevelReached?.Invoke(new WeaponLevelArgs(weaponType, newLevel));

    /// <summary>Fired when a faction hero reaches a new level.</summary>
    public static event Action<HeroLevelArgs> OnHeroLevelReached;
    /// <summary>
    /// NewLevel is the level just reached, not an increment.
    /// </summary>
    public static void RaiseHeroLevelReached(string factionId, int newLevel)
        => OnHeroLevelReached?.Invoke(new HeroLevelArgs(factionId, newLevel));

    /// <summary>Fired when a boost system reaches a new level.</summary>
    public static event Action<BoostLevelArgs> OnBoostLevelReached;
    /// <summary>
    /// NewLevel is the level just reached, not an increment.
    /// </summary>
    public static void RaiseBoostLevelReached(string boostSystemId, int newLevel)
        => OnBoostLevelReached?.Invoke(new BoostLevelArgs(boostSystemId, newLevel));

    /// <summary>
    /// Fired when an artifact is collected. Carries the artifact system identifier.
    /// </summary>
    public static event Action<ArtifactCollectedArgs> OnArtifactCollected;
    /// <summary>
    /// The id is passed through as given. No null or empty check is made here.
    /// </summary>
    public static void RaiseArtifactCollected(string artifactSystemId)
        => OnArtifactCollected?.Invoke(new ArtifactCollectedArgs(artifactSystemId));

    /// <summary>Fired when a map is cleared.</summary>
    public static event Action<MapClearedArgs> OnMapCleared;
    /// <summary>
    /// The id is passed through unchecked.
    /// </summary>
    public static void RaiseMapCleared(string mapId)
        => OnMapCleared?.Invoke(new MapClearedArgs(mapId));

    /// <summary>Fired on every chest opening, regardless of reward type.
    /// Carries the map id of the chest so cross-map progress can accumulate.</summary>
    public static event Action<ChestOpenedArgs> OnChestOpened;
    /// <summary>
    /// The default "" means the map is unknown, matching the ChestOpenedArgs contract.
    /// </summary>
    public static void RaiseChestOpened(string mapId = "")
        => OnChestOpened?.Invoke(new ChestOpenedArgs(mapId));

    /// <summary>Fired only when the player opens an XP chest specifically.</summary>
    public static event Action OnXpChestOpened;
    public static void RaiseXpChestOpened() => OnXpChestOpened?.Invoke();

    /// <summary>Fired whenever the player uses a fox.</summary>
    public static event Action OnFoxUsed;
    public static void RaiseFoxUsed() => OnFoxUsed?.Invoke();

    /// <summary>Fired whenever the player interacts with a bell.</summary>
    public static event Action OnBellRung;
    public static void RaiseBellRung() => OnBellRung?.Invoke();

    /// <summary>Fired when the player clears a lair.</summary>
    public static event Action OnLairCleared;
    public static void RaiseLairCleared() => OnLairCleared?.Invoke();

    /// <summary>Fired when the player interacts with the level-up shrine activator.</summary>
    public static event Action OnShrineActivated;
    public static void RaiseShrineActivated() => OnShrineActivated?.Invoke();

    /// <summary>Fired when the player collects a treasure bag.</summary>
    public static event Action OnBagCollected;
    public static void RaiseBagCollected() => OnBagCollected?.Invoke();

    /// <summary>Fired when a quest is completed.</summary>
    public static event System.Action<string> OnQuestCompleted;
    /// <summary>
    /// Carries the questId string, compared ordinally by the progress repository.
    /// </summary>
    public static void RaiseQuestCompleted(string questId) => OnQuestCompleted?.Invoke(questId);

    /// <summary>
    /// Fired during a play session with the total elapsed play time in seconds.
    /// </summary>
    public static event Action<float> OnSessionTimeElapsed;
    /// <summary>
    /// The value is the running total since session start, not a per-tick delta. Handlers must not
    /// sum successive calls.
    /// </summary>
    public static void RaiseSessionTimeElapsed(float totalElapsedSeconds)
        => OnSessionTimeElapsed?.Invoke(totalElapsedSeconds);

    /// <summary>Fired when a game session ends.</summary>
    public static event Action OnSessionEnded;
    /// <summary>
    /// Static events keep their subscribers across scene loads. Subscribers should remove their
    /// handlers when they are destroyed.
    /// </summary>
    public static void RaiseSessionEnded() => OnSessionEnded?.Invoke();
}

/// <summary>Payload for <see cref="QuestEventBus.OnMobKilled"/>.</summary>
public readonly struct MobKilledArgs
{
    /// <summary>Name of the killed entity.</summary>
    public readonly string VictimName;
    /// <summary>True when the killed entity is a boss.</summary>
    public readonly bool IsBoss;
    /// <summary>Id of the hero active at the moment of the kill.</summary>
    public readonly string KillerHeroId;
    /// <summary>Weapon that landed the killing blow; null if unknown.</summary>
    public readonly WeaponType? KillerWeapon;
    /// <summary>Session time at boss spawn (-1 by default).</summary>
    public readonly float BossSpawnSessionTime;

    /// <summary>
    /// -1 is the "not set" marker, for example for regular mobs. Real session times are 0 or above.
    /// </summary>
    public MobKilledArgs(string victimName, bool isBoss, string killerHeroId, WeaponType? killerWeapon,
        float bossSpawnSessionTime = -1f)
    {
        VictimName = victimName;
        IsBoss     = isBoss;
        KillerHeroId = killerHeroId;
        // Null when the killing weapon is unknown.
        KillerWeapon = killerWeapon;
        BossSpawnSessionTime = bossSpawnSessionTime;
    }
}

/// <summary>Payload for <see cref="QuestEventBus.OnWeaponLevelReached"/>.</summary>
public readonly struct WeaponLevelArgs
{
    public readonly WeaponType WeaponType;
    public readonly int NewLevel;

    public WeaponLevelArgs(WeaponType weaponType, int newLevel)
    {
        WeaponType = weaponType;
        NewLevel   = newLevel;
    }
}

/// <summary>Payload for <see cref="QuestEventBus.OnHeroLevelReached"/>.</summary>
public readonly struct HeroLevelArgs
{
    /// <summary>Faction id of the hero.</summary>
    public readonly string FactionId;
    /// <summary>
    /// Level reached, not the amount gained.
    /// </summary>
    public readonly int NewLevel;

    public HeroLevelArgs(string factionId, int newLevel)
    {
        FactionId = factionId;
        NewLevel  = newLevel;
    }
}

/// <summary>Payload for <see cref="QuestEventBus.OnBoostLevelReached"/>.</summary>
public readonly struct BoostLevelArgs
{
    /// <summary>Identifier of the boost system.</summary>
    public readonly string BoostSystemId;
    /// <summary>
    /// Level reached, not the amount gained.
    /// </summary>
    public readonly int NewLevel;

    public BoostLevelArgs(string boostSystemId, int newLevel)
    {
        BoostSystemId = boostSystemId;
        NewLevel      = newLevel;
    }
}

/// <summary>Payload for <see cref="QuestEventBus.OnArtifactCollected"/>.</summary>
public readonly struct ArtifactCollectedArgs
{
    /// <summary>
    /// Stable artifact system identifier.
    /// </summary>
    public readonly string ArtifactSystemId;

    public ArtifactCollectedArgs(string artifactSystemId)
    {
        ArtifactSystemId = artifactSystemId;
    }
}

/// <summary>Payload for <see cref="QuestEventBus.OnMapCleared"/>.</summary>
public readonly struct MapClearedArgs
{
    public readonly string MapId;

    public MapClearedArgs(string mapId)
    {
        MapId = mapId;
    }
}

/// <summary>Payload for <see cref="QuestEventBus.OnChestOpened"/>.</summary>
public readonly struct ChestOpenedArgs
{
    /// <summary>Map the chest was opened on. Empty when unknown.</summary>
    public readonly string MapId;

    /// <summary>
    /// Null is stored as given. Only the RaiseChestOpened default produces "".
    /// </summary>
    public ChestOpenedArgs(string mapId)
    {
        MapId = mapId;
    }
}
