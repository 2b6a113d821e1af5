using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

public class PlayerBaseManager : MatchNetworkObject, IService
{
    public static PlayerBaseManager I
    {
        get
        {
            // Resolved through the ServiceLocator on every access rather than being cached.
            return ServiceLocator.I.GetService<PlayerBaseManager>();
        }
    }
    const int InitialBaseLevel = 1;


    [SerializeField] private int _initialUpgradeCost = 10; // base upgrade cost at level1

    [SerializeField] private int costIncreasePerUpgrade = 10; // how much each successful upgrade increases the cost for the upgrading team

    [SerializeField] private GameObject wallsObject; // assigned Walls object (GameObject in scene)
    [SerializeField] private GameObject playerBaseTerritoryObject; // assigned PlayerBaseTerritory object (GameObject in scene)
    [SerializeField] private int buildWallsOnLevel = 20; // level at which to enable walls

    NetworkVariable<int> baseLevel = new NetworkVariable<int>(InitialBaseLevel, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public int BaseLevel => baseLevel.Value;
    public event Action<int> BaseLevelChanged;

    /// <summary>
    /// The 5 holds only until the server's ResetUpgradeCosts sets _initialUpgradeCost on spawn.
    /// </summary>
    NetworkVariable<int> player1CurrentUpgradeCost = new NetworkVariable<int>(5, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    NetworkVariable<int> player2CurrentUpgradeCost = new NetworkVariable<int>(5, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    NetworkVariable<int> player3CurrentUpgradeCost = new NetworkVariable<int>(5, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    NetworkVariable<int> player4CurrentUpgradeCost = new NetworkVariable<int>(5, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    NetworkList<BuiltBuildingRecord> builtBuildings = new NetworkList<BuiltBuildingRecord>();
    readonly Dictionary<PlayerTeam, HashSet<HouseType>> builtBuildingsByTeam = new Dictionary<PlayerTeam, HashSet<HouseType>>();

    [Header("Base layouts by player count")]
    [Tooltip("Layouts for 1, 2, 3, and 4 players respectively. Unused layouts will be deactivated at match start.")]
    [SerializeField] GameObject[] baseLayoutsByPlayerCount = new GameObject[4];

    NetworkVariable<int> activePlayerCount = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    NetworkVariable<bool> wallsEnabled = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    NetworkVariable<bool> canHideBaseTerritoryAfterGeneration = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    public int ActivePlayerCount => activePlayerCount.Value;
    public event Action<int> BaseLayoutResolved;
    public bool WallsEnabled => wallsEnabled.Value;

    readonly Dictionary<PlayerTeam, List<BuildingSpot>> buildingSpotsByTeam = new Dictionary<PlayerTeam, List<BuildingSpot>>();
    readonly Dictionary<PlayerTeam, HashSet<PlayerBuilding>> playerBuildingsByTeam = new Dictionary<PlayerTeam, HashSet<PlayerBuilding>>();

    [Header("Auto towers by base level")]
    [SerializeField, Min(1)] private int baseLevelUpsPerAutoTower = 2; // every N base level ups add a new tower
    [SerializeField] private bool autoBuildTowersFromBaseLevel = true; // enable auto-build behavior of extra towers

    readonly Dictionary<PlayerTeam, List<BuildingSpot>> towerSpots = new Dictionary<PlayerTeam, List<BuildingSpot>>();
    int autoTowerBuildCount = 0; // tracks how many auto towers were built (even across all teams)
    readonly Dictionary<PlayerTeam, IStatsModule> _heroStatsByTeam = new Dictionary<PlayerTeam, IStatsModule>();
    readonly Dictionary<PlayerTeam, Action> _heroStatsHandlersByTeam = new Dictionary<PlayerTeam, Action>();

    /// <summary>
    /// Event raised when the base upgrade cost is changed.
    /// Parameters: team (PlayerTeam), newCost (int)
    /// </summary>
    public event Action<PlayerTeam, int> BaseUpgradeCostChanged;

    /// <summary>
    /// Event raised whenever any player building state changes (spawned, despawned).
    /// Used to trigger win/lose condition checks.
    /// </summary>
    public event Action PlayerBuildingsStateChanged;

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        builtBuildings.OnListChanged += OnBuiltListChanged;
        // Fills the lookup from list contents that were already replicated on spawn, which
        // OnListChanged does not report.
        RebuildDictionaryFromList();

        // server initialize upgrade costs
        if (IsServer)
        {
            baseLevel.Value = InitialBaseLevel;
            ResetUpgradeCosts();
            // With InitialBaseLevel 1 and the default threshold of 20, this starts false. It
            // becomes true only if buildWallsOnLevel is set to 1 or less.
            wallsEnabled.Value = InitialBaseLevel >= buildWallsOnLevel;
            canHideBaseTerritoryAfterGeneration.Value = false;
            PlayerGameDataManager.I.OnPlayerUnitRegistered += OnPlayerUnitRegistered;
            // Subscribed before OnBaseLevelChanged, so on the server this handler sees a level
            // change first. It still runs while wallsEnabled is false for the level that crosses
            // buildWallsOnLevel.
            baseLevel.OnValueChanged += HandleAutoTowerAutoBuild;
        }

        activePlayerCount.OnValueChanged += OnActivePlayerCountChanged;
        baseLevel.OnValueChanged += OnBaseLevelChanged;
        wallsEnabled.OnValueChanged += OnWallsEnabledChanged;
        canHideBaseTerritoryAfterGeneration.OnValueChanged += OnCanHideBaseTerritoryAfterGenerationChanged;

        // subscribe to individual change events for each team
        player1CurrentUpgradeCost.OnValueChanged += OnPlayer1CurrentUpgradeCostChanged;
        player2CurrentUpgradeCost.OnValueChanged += OnPlayer2CurrentUpgradeCostChanged;
        player3CurrentUpgradeCost.OnValueChanged += OnPlayer3CurrentUpgradeCostChanged;
        player4CurrentUpgradeCost.OnValueChanged += OnPlayer4CurrentUpgradeCostChanged;

        // for late-joining clients: if layout was already resolved, fire the event
        if (activePlayerCount.Value > 0)
        {
            BaseLayoutResolved?.Invoke(activePlayerCount.Value);
        }

        // Applies the replicated walls state on joining, because the change callback does not fire
        // for the initial value.
        ApplyWallsState(wallsEnabled.Value);
    }

    public override void OnNetworkDespawn()
    {
        base.OnNetworkDespawn();

        // Clean up cached state
        ClearAll();

        // unsubscribe from events
        builtBuildings.OnListChanged -= OnBuiltListChanged;
        activePlayerCount.OnValueChanged -= OnActivePlayerCountChanged;
        baseLevel.OnValueChanged -= OnBaseLevelChanged;

        wallsEnabled.OnValueChanged -= OnWallsEnabledChanged;
        canHideBaseTerritoryAfterGeneration.OnValueChanged -= OnCanHideBaseTerritoryAfterGenerationChanged;
        player1CurrentUpgradeCost.OnValueChanged -= OnPlayer1CurrentUpgradeCostChanged;
        player2CurrentUpgradeCost.OnValueChanged -= OnPlayer2CurrentUpgradeCostChanged;
        player3CurrentUpgradeCost.OnValueChanged -= OnPlayer3CurrentUpgradeCostChanged;
        player4CurrentUpgradeCost.OnValueChanged -= OnPlayer4CurrentUpgradeCostChanged;

        if (IsServer)
        {
            PlayerGameDataManager.I.OnPlayerUnitRegistered -= OnPlayerUnitRegistered;
            baseLevel.OnValueChanged -= HandleAutoTowerAutoBuild;
        }
    }

    void OnBuiltListChanged(NetworkListEvent<BuiltBuildingRecord> changeEvent)
    {
        RebuildDictionaryFromList();
    }

    void RebuildDictionaryFromList()
    {
        builtBuildingsByTeam.Clear();
        foreach (var b in builtBuildings)
        {
            if (!builtBuildingsByTeam.TryGetValue(b.Team, out var set))
            {
                set = new HashSet<HouseType>();
                builtBuildingsByTeam[b.Team] = set;
            }
            set.Add(b.HouseType);
        }
    }

    public void RegisterBuilt(PlayerTeam team, HouseType houseType)
    {
        if (team == PlayerTeam.None) return;

        if (!builtBuildingsByTeam.TryGetValue(team, out var set))
        {
            set = new HashSet<HouseType>();
            builtBuildingsByTeam[team] = set;
        }

        // On a client this local add lasts only until the next networked list change, because
        // RebuildDictionaryFromList clears the dictionary and refills it from builtBuildings
        // alone.
        if (!set.Add(houseType)) return; // already existed

        // Only the server writes to the networked list to avoid races.
        if (IsServer)
        {
            var rec = new BuiltBuildingRecord { Team = team, HouseType = houseType };
            if (!builtBuildings.Contains(rec)) // Contains uses IEquatable
            {
                builtBuildings.Add(rec);
            }
        }
    }

    public bool HasBuilt(PlayerTeam team, HouseType houseType)
    {
        if (team == PlayerTeam.None) return false;
        return builtBuildingsByTeam.TryGetValue(team, out var set) && set.Contains(houseType);
    }

    public IReadOnlyCollection<HouseType> GetBuilt(PlayerTeam team)
    {
        if (team == PlayerTeam.None) return Array.Empty<HouseType>();
        // The caller gets the live set, not a copy. A rebuild replaces the sets, so a reference
        // kept across a list change stops tracking later builds.
        return builtBuildingsByTeam.TryGetValue(team, out var set) ? (IReadOnlyCollection<HouseType>)set : Array.Empty<HouseType>();
    }

    /// <summary>
    /// Clears all registered buildings and resets state. Should be called between matches.
    /// </summary>
    public void ClearAll()
    {
        // Local state clean-up (safe for client & server)
        builtBuildingsByTeam.Clear();
        towerSpots.Clear();
        buildingSpotsByTeam.Clear();
        playerBuildingsByTeam.Clear();

        // Authority-side clean-up – only the server modifies NetworkLists / NetworkVariables
        if (IsServer)
        {
            builtBuildings.Clear();
            baseLevel.Value = InitialBaseLevel;
            ResetUpgradeCosts();
            autoTowerBuildCount = 0;

            // Disable walls at the start of each match
            wallsEnabled.Value = false;
            canHideBaseTerritoryAfterGeneration.Value = false;

            activePlayerCount.Value = 0;
        }

        // On a client, the territory still follows its replicated generation flag, because only
        // the server reset it above.
        ApplyWallsState(false);
    }

    protected override void OnMatchStarted()
    {
        base.OnMatchStarted();

        if (IsServer)
        {
            // reset base level for new match
            baseLevel.Value = InitialBaseLevel;
            ResetUpgradeCosts();
            autoTowerBuildCount = 0;
            wallsEnabled.Value = InitialBaseLevel >= buildWallsOnLevel;
        }
    }

    protected override void OnAllPlayersRegistered()
    {
        base.OnAllPlayersRegistered();

        // resolve the active player base layout from the connected player count
        if (IsServer)
        {
            // The layout is chosen from the number of connected clients at the moment all players
            // are registered.
            int count = NetworkManager.ConnectedClientsIds.Count;
            activePlayerCount.Value = count;

            // register tower spots only from the active layout
            RegisterAllTowerSpots();
            StartCoroutine(BuildInitialTowersCoroutine());
        }
    }

    /// <summary>
    /// Discovers all BuildingSpot objects in the active layout and routes them to the
    /// appropriate registry. BuildingSpots configured as tower spots are registered in
    /// the towerSpots list; all others are registered as general building spots keyed by
    /// their InitialTeam.
    /// </summary>
    void RegisterAllTowerSpots()
    {
        // Both registries are cleared first because RegisterTowerSpot does not skip duplicates and
        // repeated calls would otherwise double-register spots.
        towerSpots.Clear();
        buildingSpotsByTeam.Clear();

        var spots = FindObjectsByType<BuildingSpot>(FindObjectsSortMode.None);
        foreach (var spot in spots)
        {
            if (spot == null) continue;
            if (!IsInActiveLayout(spot.transform)) continue;

            if (spot.IsTowerSpot)
            {
                RegisterTowerSpot(spot);
            }
            else
            {
                RegisterBuildingSpotForTeam(spot.InitialTeam, spot);
            }
        }
    }

    void OnActivePlayerCountChanged(int previous, int current)
    {
        // A count of 0 comes from ClearAll and is not reported as a resolved layout.
        if (current > 0)
            BaseLayoutResolved?.Invoke(current);
    }

    /// <summary>
    /// Returns true if the given transform belongs to the currently active base layout.
    /// Always returns true if no layouts are configured.
    /// </summary>
    public bool IsInActiveLayout(Transform t)
    {
        if (baseLayoutsByPlayerCount == null || baseLayoutsByPlayerCount.Length == 0)
            return true;

        int count = activePlayerCount.Value;
        // While the count is unresolved, including after ClearAll sets it to 0, every object
        // passes. The server must set activePlayerCount before RegisterAllTowerSpots or spots from
        // every layout get registered.
        if (count <= 0)
            return true; // not yet resolved — allow all

        // Layout index is player count minus one, clamped into the array. Three players select
        // index 2, and six players with four layouts select index 3.
        int activeIndex = Mathf.Clamp(count - 1, 0, baseLayoutsByPlayerCount.Length - 1);

        // Find which layout this object belongs to
        for (int i = 0; i < baseLayoutsByPlayerCount.Length; i++)
        {
            var layout = baseLayoutsByPlayerCount[i];
            if (layout != null && t.IsChildOf(layout.transform))
            {
                return i == activeIndex;
            }
        }

        // not part of any layout — allow
        return true;
    }

    void OnBaseLevelChanged(int previous, int current)
    {
        // enable walls as soon as the replicated level reaches the configured threshold
        if (IsServer && current >= buildWallsOnLevel && !wallsEnabled.Value)
        {
            wallsEnabled.Value = true;
            ApplyWallsState(true);
        }

        BaseLevelChanged?.Invoke(current);
    }

    public void ServerIncreaseBaseLevel(PlayerTeam team, int delta = 1)
    {
        if (!IsServer || delta <= 0)
            return;

        // Base level is one shared value for all teams. Only the upgrade cost below is per team.
        baseLevel.Value += delta;
        // base level change will fire OnBaseLevelChanged which evaluates walls

        // each successful upgrade bumps the upgrading team's cost
        IncreaseRawUpgradeCost(team, costIncreasePerUpgrade);

        Debug.Log($"ServerIncreaseBaseLevel::{baseLevel.Value}");
    }

    public int GetCurrentUpgradeCost(PlayerTeam team)
    {
        return GetRawUpgradeCost(team);
    }

    void OnPlayerUnitRegistered(PlayerTeam team, Unit unit)
    {
        if (!IsServer || unit == null)
            return;

        IStatsModule stats = unit.Stats ?? unit.stats;
        if (stats == null)
            return;

        // The previous hero's handler is removed first, or its stat changes would keep
        // re-announcing this team's cost.
        if (_heroStatsByTeam.TryGetValue(team, out var oldStats) &&
            _heroStatsHandlersByTeam.TryGetValue(team, out var oldHandler))
        {
            if (oldStats != null && oldHandler != null)
                oldStats.StatsChanged -= oldHandler;
        }

        // The lambda captures team, and it is kept so that exactly this delegate can be
        // unsubscribed later.
        Action handler = () => OnHeroStatsChanged(team);
        _heroStatsByTeam[team] = stats;
        _heroStatsHandlersByTeam[team] = handler;
        stats.StatsChanged += handler;

        // A new hero can carry a different discount, so the effective cost is re-announced even
        // though the raw cost is unchanged.
        NotifyTeamCostChanged(team);
    }

    void HandleAutoTowerAutoBuild(int previous, int current)
    {
        if (!autoBuildTowersFromBaseLevel)
            return;

        // don't add new towers once walls are in effect
        if (wallsEnabled.Value)
            return;

        if (baseLevelUpsPerAutoTower <= 0)
            return;

        if (current <= previous)
            return;

        // Each level step counts as one level-up, and a tower is added when the level being left
        // is a multiple of baseLevelUpsPerAutoTower. With N = 2, going 2→3 or 4→5 adds a tower
        // while 1→2 and 3→4 do not, and a jump from 1 to 5 adds two (leaving levels 2 and 4).
        for (int levelUp = previous + 1; levelUp <= current; levelUp++)
        {
            int fromLevel = levelUp - 1;
            if (fromLevel <= 0) continue;
            if (fromLevel % baseLevelUpsPerAutoTower != 0) continue;

            // if no spot available to build a new tower (all used), enable walls as fallback
            bool built = TryAutoBuildNextTower();
            // Running out of free tower spots switches on walls, and the return stops any further
            // towers for the rest of this level jump.
            if (!built && !wallsEnabled.Value)
            {
                wallsEnabled.Value = true;
                ApplyWallsState(true);
                return; // nothing left to do this frame
            }
        }
    }

    /// <summary>
    /// Register a BuildingSpot (server only). The registry treats spot.IsTowerSpot as the flag
    /// that separates tower spots from general building spots.
    /// </summary>
    public void RegisterTowerSpot(BuildingSpot spot)
    {
        if (!NetworkManager.Singleton.IsServer) return;
        if (spot == null) return;

        // Tower spots are keyed by InitialTeam without filtering PlayerTeam.None. The
        // initial-tower pass covers every key, but auto-build only tries Player1..4.
        PlayerTeam team = spot.InitialTeam;

        if (!towerSpots.TryGetValue(team, out var list))
        {
            list = new List<BuildingSpot>();
            towerSpots[team] = list;
        }
        list.Add(spot);
    }

    public void RegisterBuildingSpotForTeam(PlayerTeam team, BuildingSpot spot)
    {
        if (spot == null || team == PlayerTeam.None) return;

        if (!buildingSpotsByTeam.TryGetValue(team, out var list))
        {
            list = new List<BuildingSpot>();
            buildingSpotsByTeam[team] = list;
        }

        if (!list.Contains(spot))
            list.Add(spot);
    }

    public void UnregisterBuildingSpot(BuildingSpot spot)
    {
        if (spot == null) return;

        // remove from any team that contains it
        foreach (var kv in buildingSpotsByTeam)
        {
            var list = kv.Value;
            // Only general building spots are removed, and tower spots in towerSpots are left as
            // they are.
            list.Remove(spot);
        }
    }

    /// <summary>
    /// Returns a read-only collection of all registered BuildingSpots for a given team.
    /// </summary>
    public IReadOnlyCollection<BuildingSpot> GetBuildingSpots(PlayerTeam team)
    {
        if (team == PlayerTeam.None) return System.Array.Empty<BuildingSpot>();
        if (!buildingSpotsByTeam.TryGetValue(team, out var list) || list == null) return System.Array.Empty<BuildingSpot>();
        // The live list is returned, so later registrations show up in a reference the caller
        // already holds.
        return list;
    }

    // --------------------------------------------------
    // Player building registry (win/lose condition support)
    // --------------------------------------------------

    /// <summary>
    /// Registers an alive PlayerBuilding for the given team.
    /// Called by PlayerBuilding.OnNetworkSpawn.
    /// </summary>
    public void RegisterPlayerBuilding(PlayerTeam team, PlayerBuilding building)
    {
        if (building == null || team == PlayerTeam.None) return;

        if (!playerBuildingsByTeam.TryGetValue(team, out var set))
        {
            set = new HashSet<PlayerBuilding>();
            playerBuildingsByTeam[team] = set;
        }

        // Building spawns raise PlayerBuildingsStateChanged only on the server, and a repeated
        // registration raises nothing.
        if (set.Add(building) && IsServer)
            NotifyPlayerBuildingsStateChanged();
    }

    /// <summary>
    /// Unregisters a PlayerBuilding from its team registry.
    /// Called by PlayerBuilding.OnNetworkDespawn.
    /// </summary>
    public void UnregisterPlayerBuilding(PlayerBuilding building)
    {
        if (building == null) return;

        foreach (var kv in playerBuildingsByTeam)
        {
            if (kv.Value.Remove(building))
            {
                NotifyPlayerBuildingsStateChanged();
                return;
            }
        }
    }

    /// <summary>
    /// Returns true if no non-key player buildings remain alive (not dead) across all teams.
    /// This is the natural lose condition: once all non-key buildings are dead, the match ends.
    /// </summary>
    public bool AreAllNonKeyBuildingsDead()
    {
        foreach (var kv in playerBuildingsByTeam)
        {
            var set = kv.Value;
            if (set == null) continue;

            foreach (var building in set)
            {
                if (building == null) continue;

                var unit = building.GetComponent<Unit>();
                if (unit == null) continue;

                // Only non-key buildings count as "remaining"
                if (!unit.isKeyBuilding && !unit.IsDead)
                    return false;
            }
        }

        // An empty registry also returns true. Buildings without a Unit component and key
        // buildings are ignored.
        return true;
    }

    /// <summary>
    /// Fires the PlayerBuildingsStateChanged event, triggering any registered win/lose
    /// condition checks. Called when a building spawns or despawns.
    /// </summary>
    public void NotifyPlayerBuildingsStateChanged()
    {
        PlayerBuildingsStateChanged?.Invoke();
    }

    /// <summary>
    /// Returns a read-only collection of all registered PlayerBuildings for a given team.
    /// </summary>
    public IReadOnlyCollection<PlayerBuilding> GetPlayerBuildings(PlayerTeam team)
    {
        if (team == PlayerTeam.None) return System.Array.Empty<PlayerBuilding>();
        if (!playerBuildingsByTeam.TryGetValue(team, out var set) || set == null) return System.Array.Empty<PlayerBuilding>();
        return set;
    }

    /// <summary>
    /// Server: Returns all registered PlayerBuildings across all teams.
    /// </summary>
    public System.Collections.Generic.IEnumerable<PlayerBuilding> GetAllPlayerBuildings()
    {
        // This is enumerated lazily over the live collections, so registering or unregistering
        // buildings while a caller iterates throws.
        foreach (var kv in playerBuildingsByTeam)
        {
            foreach (var building in kv.Value)
                yield return building;
        }
    }

    /// <summary>
    /// Server coroutine: builds exactly one tower automatically on each team's
    /// tower spot.
    /// </summary>
    IEnumerator BuildInitialTowersCoroutine()
    {
        // give one frame so all BuildingSpots have had their Awake/Start run
        yield return null;

        foreach (var kv in towerSpots)
        {
            var list = kv.Value;
            if (list == null || list.Count == 0) continue;

            // find the first unbuilt tower spot
            var spot = list.FirstOrDefault(s => s != null && !s.IsBuilt);
            if (spot != null)
            {
                spot.SetHouseTypeAndBuild(HouseType.Tower);
            }
        }
    }

    /// <summary>
    /// Returns true if a tower was built, false otherwise.
    /// </summary>
    bool TryAutoBuildNextTower()
    {
        // we expect four teams: Player1..4
        // pick the next team in round-robin order starting at the smallest team id
        if (towerSpots.Count == 0) return false;

        PlayerTeam[] teams = new PlayerTeam[] { PlayerTeam.Player1, PlayerTeam.Player2, PlayerTeam.Player3, PlayerTeam.Player4 };

        // find a team with available spots and starting from builder index
        bool builtAny = false;
        for (int i = 0; i < teams.Length; i++)
        {
            // The start team moves on only after a successful build, because autoTowerBuildCount
            // grows only then. With count 0, Player1 is tried first and count 1 starts at Player2.
            // If Player1 is full and Player2 gets the tower, the next call starts at Player2
            // again.
            int teamIdx = (autoTowerBuildCount + i) % teams.Length;
            PlayerTeam team = teams[teamIdx];

            if (!towerSpots.TryGetValue(team, out var candidates) || candidates == null || candidates.Count == 0)
            {
                Debug.LogError($"No tower spots available for team {team}");
                continue;
            }

            var available = candidates.Where(t => t != null && !t.IsBuilt).ToList();
            if (available.Count == 0) continue;

            // pick a random spot
            var spot = available[UnityEngine.Random.Range(0, available.Count)];
            if (spot == null)
            {
                candidates.RemoveAt(0);
                continue;
            }

            spot.SetHouseTypeAndBuild(HouseType.Tower);
            builtAny = true;
            break;
        }

        if (builtAny)
            autoTowerBuildCount++;

        return builtAny;
    }


    void OnWallsEnabledChanged(bool previous, bool current)
    {
        ApplyWallsState(current);
    }

    void OnCanHideBaseTerritoryAfterGenerationChanged(bool previous, bool current)
    {
        ApplyWallsState(wallsEnabled.Value);
    }

    public void ServerMarkInteractablesGenerated()
    {
        if (!IsServer)
            return;

        // Marks generation once per match. ClearAll resets the flag for the next one.
        if (canHideBaseTerritoryAfterGeneration.Value)
            return;

        canHideBaseTerritoryAfterGeneration.Value = true;
        ApplyWallsState(wallsEnabled.Value);
    }

    void ApplyWallsState(bool enabled)
    {
        if (wallsObject != null)
        {
            wallsObject.SetActive(enabled);
        }

        if (playerBaseTerritoryObject != null)
        {
            // The territory stays visible while walls are on or until interactables generation is
            // marked. It is hidden only when walls are off and generation has been marked.
            bool baseTerritoryVisible = enabled || !canHideBaseTerritoryAfterGeneration.Value;
            playerBaseTerritoryObject.SetActive(baseTerritoryVisible);
        }
    }

    /// <summary>
    /// Ensures the player base territory object is active (used around interactables generation).
    /// Returns whether the object was active before forcing activation.
    /// </summary>
    public bool ForceBaseTerritoryActiveForGeneration()
    {
        // With no territory object this reports "was active", so
        // RestoreBaseTerritoryAfterGeneration will not try to deactivate anything.
        if (playerBaseTerritoryObject == null)
            return true;

        bool wasActive = playerBaseTerritoryObject.activeSelf;
        if (!wasActive)
            playerBaseTerritoryObject.SetActive(true);

        return wasActive;
    }

    /// <summary>
    /// Restores player base territory to its state before forced generation activation.
    /// </summary>
    public void RestoreBaseTerritoryAfterGeneration(bool wasActive)
    {
        if (playerBaseTerritoryObject == null)
            return;

        // Only deactivates when ForceBaseTerritoryActiveForGeneration had to activate it, so pass
        // its return value back unchanged.
        if (!wasActive)
            playerBaseTerritoryObject.SetActive(false);
    }

    /// <summary>
    /// Called when player 1's current upgrade cost is changed.
    /// </summary>
    void OnPlayer1CurrentUpgradeCostChanged(int previousValue, int newValue)
    {
        NotifyTeamCostChanged(PlayerTeam.Player1);
    }

    /// <summary>
    /// Called when player 2's current upgrade cost is changed.
    /// </summary>
    void OnPlayer2CurrentUpgradeCostChanged(int previousValue, int newValue)
    {
        NotifyTeamCostChanged(PlayerTeam.Player2);
    }

    /// <summary>
    /// Called when player 3's current upgrade cost is changed.
    /// </summary>
    void OnPlayer3CurrentUpgradeCostChanged(int previousValue, int newValue)
    {
        NotifyTeamCostChanged(PlayerTeam.Player3);
    }

    /// <summary>
    /// Called when player 4's current upgrade cost is changed.
    /// </summary>
    void OnPlayer4CurrentUpgradeCostChanged(int previousValue, int newValue)
    {
        NotifyTeamCostChanged(PlayerTeam.Player4);
    }

    /// <summary>
    /// Called when a hero's stats change. Re-announces the team's discounted upgrade cost.
    /// </summary>
    void OnHeroStatsChanged(PlayerTeam team)
    {
        if (!IsServer) return;
        NotifyTeamCostChanged(team);
    }

    /// <summary>
    /// Triggers the BaseUpgradeCostChanged event for a specific team, applying discount calculations.
    /// </summary>
    void NotifyTeamCostChanged(PlayerTeam team)
    {
        int rawCost = GetRawUpgradeCost(team);
        int effectiveCost = ApplyBuildCostDiscount(team, rawCost);
        BaseUpgradeCostChanged?.Invoke(team, effectiveCost);
    }

    public int LocalBuildingCost(PlayerTeam team)
    {
        int raw = GetRawUpgradeCost(team);
        return ApplyBuildCostDiscount(team, raw);
    }

    /// <summary>
    /// Public method to get the current base upgrade cost for a team (with buildCostDiscount applied).
    /// </summary>
    public int GetCurrentBaseUpgradeCost(PlayerTeam team)
    {
        int raw = GetRawUpgradeCost(team);
        return ApplyBuildCostDiscount(team, raw);
    }

    /// <summary>
    /// Gets the raw upgrade cost from NetworkVariable without discount.
    /// </summary>
    int GetRawUpgradeCost(PlayerTeam team)
    {
        return team switch
        {
            PlayerTeam.Player1 => player1CurrentUpgradeCost.Value,
            PlayerTeam.Player2 => player2CurrentUpgradeCost.Value,
            PlayerTeam.Player3 => player3CurrentUpgradeCost.Value,
            PlayerTeam.Player4 => player4CurrentUpgradeCost.Value,
            _ => 0
        };
    }

    /// <summary>
    /// Server only: Increases the raw upgrade cost for a team by a delta value.
    /// </summary>
    void IncreaseRawUpgradeCost(PlayerTeam team, int delta)
    {
        if (delta <= 0) return;
        switch (team)
        {
            case PlayerTeam.Player1:
                player1CurrentUpgradeCost.Value += delta;
                break;
            case PlayerTeam.Player2:
                player2CurrentUpgradeCost.Value += delta;
                break;
            case PlayerTeam.Player3:
                player3CurrentUpgradeCost.Value += delta;
                break;
            case PlayerTeam.Player4:
                player4CurrentUpgradeCost.Value += delta;
                break;
        }
    }

    /// <summary>
    /// Resets every team's upgrade cost to the base value.
    /// </summary>
    void ResetUpgradeCosts()
    {
        player1CurrentUpgradeCost.Value = _initialUpgradeCost;
        player2CurrentUpgradeCost.Value = _initialUpgradeCost;
        player3CurrentUpgradeCost.Value = _initialUpgradeCost;
        player4CurrentUpgradeCost.Value = _initialUpgradeCost;
    }

    /// <summary>
    /// Applies the hero's buildCostDiscount to a base cost.
    /// Formula: finalCost = max(0, baseCost - buildCostDiscount)
    /// </summary>
    int ApplyBuildCostDiscount(PlayerTeam team, int baseCost)
    {
        // Teams outside Player1..4 have a raw cost of 0, which is returned unchanged without
        // looking up a hero.
        if (baseCost <= 0)
            return baseCost;

        IStatsModule stats = null;

        // _heroStatsByTeam is filled only on the server, so clients always resolve the hero
        // through PlayerGameDataManager here.
        if (_heroStatsByTeam.TryGetValue(team, out var cachedStats) && cachedStats != null)
        {
            stats = cachedStats;
        }
        else
        {
            // Cache missed (e.g. late server startup). Resolve via team→hero GUID mapping.
            Unit heroUnit = PlayerGameDataManager.I.GetTeamHeroUnit(team);
            if (heroUnit != null)
                stats = heroUnit.Stats ?? heroUnit.stats;
        }

        // A negative discount counts as zero, and the cost never goes below zero. Raw 30 with
        // discount 12 gives 18, and raw 30 with discount 40 gives 0.
        int discount = stats != null ? Mathf.Max(0, stats.BuildCostDiscount) : 0;
        return Mathf.Max(0, baseCost - discount);
    }

    /// <summary>
    /// Represents house type that is considered as built
    /// </summary>
    public struct BuiltBuildingRecord : INetworkSerializable, IEquatable<BuiltBuildingRecord>
    {
        public PlayerTeam Team;

        public HouseType HouseType;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref Team);
            serializer.SerializeValue(ref HouseType);
        }

        public bool Equals(BuiltBuildingRecord other)
        {
            return Team == other.Team && HouseType.Equals(other.HouseType);
        }
    }
}
