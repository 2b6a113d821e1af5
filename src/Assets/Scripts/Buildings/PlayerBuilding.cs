/*
 * Keeps a networked house building tied to its owning unit. The server sets the house type, and
 * every peer looks that type up in the house stats database to get its BuildingDefinition.
 * Registration with PlayerBaseManager follows the owner's team as it changes. On the server,
 * registering also grants the first level and asks the team's client for a buff pick. Later
 * upgrades travel from client to server by RPC and come back as a client RPC that queues the pick
 * in the buff selection panel. After the match starts, the server pays the owner's income once a
 * second.
 */
using System.Collections;
using System.Collections.Generic;
using TorreTo;
using Unity.Mathematics;
using Unity.Netcode;
using UnityEngine;

[RequireComponent(typeof(NetworkObject))]
[RequireComponent(typeof(LevelModule))]
[DisallowMultipleComponent]
public partial class PlayerBuilding : MatchNetworkObject, IUnitModule
{
    /// <summary>
    /// Used only on the server at spawn, and only while the networked house type is still None, so
    /// a value already synced from the server is kept.
    /// </summary>
    [Header("Building Config")]
    [SerializeField] private HouseType initialHouseType;

    /// <summary>
    /// Replaced whenever the house type changes or the match starts, with the definition from the
    /// stats entry of the current type (null if the database is missing).
    /// </summary>
    [Header("Building Definition")]
    [SerializeField] protected BuildingDefinition buildingDefinition;

    // IUnitModule implementation
    private Unit _owner;
    private LevelModule _levelModule;
    /// <summary>
    /// Unity's overloaded null check on the cached component means a destroyed LevelModule is
    /// looked up again instead of being reused.
    /// </summary>
    public LevelModule LevelModule => _levelModule ? _levelModule : (_levelModule = GetComponent<LevelModule>());
    /// <summary>
    /// Only the server writes it; clients see its changes through OnHouseTypeChanged.
    /// </summary>
    private NetworkVariable<HouseType> houseType = new( HouseType.None, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server );
    /// <summary>
    /// Lower bound on rarity for regular buff picks; it is read on the receiving client when the
    /// pick is queued.
    /// </summary>
    public NetworkVariable<TeamUnitBuffPreset.Rarity> MinRarity = new(
        TeamUnitBuffPreset.Rarity.Common,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server
    );

    public HouseType HouseType => houseType.Value;
    /// <summary>
    /// Null when Database or its HouseStatsDatabase has not been created yet, so callers must
    /// null-check.
    /// </summary>
    public HouseStatsEntry StatsEntry 
    {
        get 
        {
            if (Database.I == null)
                return null;
                
            return Database.I.HouseStatsDatabase?.GetStats(HouseType);
        }
    }

    /// <summary>
    /// With no owner the building counts as Neutral, which registration and income both refuse to
    /// use.
    /// </summary>
    public PlayerTeam Team => _owner ? _owner.Team : PlayerTeam.Neutral;
    public Unit Owner => _owner;

    private Coroutine _incomeRoutine;
    /// <summary>
    /// Fractions of a unit carried between one-second ticks, so per-minute rates below 60 still pay
    /// out over time.
    /// </summary>
    private float _expIncomeAccumulator;
    private float _goldIncomeAccumulator;
    private bool _isRegisteredInBaseManager;
    public BuildingSpot BuildingSpot;
    private PlayerInteractable interactable;
    /// <summary>
    /// Remembered so a team change can be told apart from a repeat call for the same team.
    /// </summary>
    private PlayerTeam _registeredTeam = PlayerTeam.None;

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();

        if (IsServer && houseType.Value == HouseType.None)
        {
            houseType.Value = initialHouseType;
        }

        // At spawn the owner may still be unset or teamless; this call then does nothing, and
        // registration is retried from Initialize, OnMatchStarted and owner team changes.
        TryRegisterWithFinalTeam();
        houseType.OnValueChanged += OnHouseTypeChanged;

        if (PlayerBaseManager.I != null)
        {
            PlayerBaseManager.I.BaseUpgradeCostChanged += OnPlayerBaseUpgradeCostChanged;
        }

        // The handler is invoked by hand because subscribing after the value is set would
        // otherwise leave buildingDefinition unloaded for the current type.
        OnHouseTypeChanged(houseType.Value, houseType.Value);
    }

    public void SetCost(int cost)
    {
        if (interactable == null)
        {
            // The interactable child is looked up lazily on first use and cached.
            interactable = GetComponentInChildren<PlayerInteractable>();
        }
        interactable?.SetCost(cost);
    }

    public void ShowTooltip(PlayerTeam team)
    {
        if (team != PlayerGameDataManager.I.localPlayerTeam)
        {
            return;
        }

        Debug.LogError("PlayerBuilding.ShowTooltip is not implemented yet");
    }

    public override void OnNetworkDespawn()
    {
        base.OnNetworkDespawn();

        houseType.OnValueChanged -= OnHouseTypeChanged;

        if (PlayerBaseManager.I != null)
        {
            PlayerBaseManager.I.BaseUpgradeCostChanged -= OnPlayerBaseUpgradeCostChanged;
        }

        // Drops the owner's TeamChanged subscription that Initialize added.
        if (_owner != null)
        {
            _owner.TeamChanged -= OnOwnerTeamChanged;
        }

        if (IsServer && PlayerBaseManager.I != null)
        {
            PlayerBaseManager.I.UnregisterPlayerBuilding(this);
        }

        // Resetting both flags makes a later spawn register again instead of treating the building
        // as already registered.
        _isRegisteredInBaseManager = false;
        _registeredTeam = PlayerTeam.None;
    }

    private void OnPlayerBaseUpgradeCostChanged(PlayerTeam team, int arg2)
    {
        // Cost updates broadcast for other teams are ignored.
        if (_owner != null && team == _owner.Team)
        {
            SetCost(arg2);
        }
    }

    private void OnHouseTypeChanged(HouseType previous, HouseType current)
    {
        // HouseStatsDatabase может быть не инициализирован.
        buildingDefinition = Database.I != null ? Database.I.HouseStatsDatabase?.GetStats(current)?.buildingDefinition : null;
    }

    protected override void OnMatchStarted()
    {
        base.OnMatchStarted();
        buildingDefinition = StatsEntry?.buildingDefinition;

        TryRegisterWithFinalTeam();

        if (IsServer)
        {
            StartIncomeRoutine();
        }
    }

    private void OnOwnerTeamChanged(PlayerTeam previous, PlayerTeam current)
    {
        TryRegisterWithFinalTeam();
    }

    /// <summary>
    /// Registration is idempotent per team: a repeat call for the same team returns true with no
    /// side effects, and a new team first unregisters from the old one. Teams None and Neutral are
    /// never registered. Clients register locally but return false, and never do the server-only
    /// first level-up or buff request.
    /// </summary>
    private bool TryRegisterWithFinalTeam()
    {
        PlayerBaseManager baseManager = PlayerBaseManager.I;
        if (baseManager == null || _owner == null)
        {
            return false;
        }

        PlayerTeam resolvedTeam = _owner.Team;
        if (resolvedTeam == PlayerTeam.None || resolvedTeam == PlayerTeam.Neutral)
        {
            return false;
        }

        if (_isRegisteredInBaseManager && _registeredTeam == resolvedTeam)
        {
            return true;
        }

        if (_isRegisteredInBaseManager)
        {
            baseManager.UnregisterPlayerBuilding(this);
        }

        baseManager.RegisterPlayerBuilding(resolvedTeam, this);
        _isRegisteredInBaseManager = true;
        _registeredTeam = resolvedTeam;

        if (!IsServer)
        {
            return false;
        }

        // Initial level upgrade
        if (LevelModule != null)
        {
            // This is the building's own first level; the team base level is not raised.
            LevelModule.UpgradeLevel(increaseBaseLevel: false);
        }

        // Request buff selection for the registered team
        EnqueueBuildingBuffSelectionClientRpc(resolvedTeam, houseType.Value, -1);
        return true;
    }

    /// <summary>
    /// Checks on the client before sending the server RPC: the building must have buffs, must be
    /// below max level, and the request must come from the local player's own team.
    /// </summary>
    public void TryRequestBuildingBuffSelection(PlayerTeam team)
    {
        if (buildingDefinition == null || !buildingDefinition.HasAnyBuffs)
        {
            return;
        }

        if (LevelModule == null || LevelModule.IsMaxLevel)
        {
            return;
        }

        PlayerGameDataManager dataManager = PlayerGameDataManager.I;
        if (dataManager == null)
        {
            return;
        }

        if (team != dataManager.localPlayerTeam)
        {
            return;
        }

        RequestPaidBuildingUpgradeServerRpc(team);
    }

    /// <summary>
    /// Server: level-up requested by the team (paid at the building's interactable, or a builder upgrade
    /// with useBaseValue). A builder upgrade on a building waiting at a unique level opens that level's
    /// unique buffs; otherwise the building gains a level (a paid one also raises the team base level
    /// and cost) and the team gets another buff pick.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void RequestPaidBuildingUpgradeServerRpc(PlayerTeam team, bool useBaseValue = false, ServerRpcParams rpcParams = default)
    {
        // The sender's team is resolved from its client id, so a client cannot ask for upgrades on
        // another team's behalf.
        if (ResolveTeamFromClientId(rpcParams.Receive.SenderClientId) != team)
        {
            return;
        }

        if (LevelModule == null)
        {
            return;
        }

        if (useBaseValue && LevelModule.IsUniqueLevelNeedUpgrade())
        {
            if (LevelModule.UpgradeUniqueLevel())
            {
                EnqueueBuildingBuffSelectionClientRpc(team, houseType.Value, LevelModule.Level);
            }
            return;
        }

        // A paid upgrade (useBaseValue false) also raises the team base level; a builder upgrade
        // raises only this building. If the upgrade fails, no buff pick is sent.
        if (!LevelModule.UpgradeLevel(increaseBaseLevel: !useBaseValue))
        {
            return;
        }

        EnqueueBuildingBuffSelectionClientRpc(team, houseType.Value, -1);
    }

    /// <summary>
    /// The team's client queues a buff pick from this building: the unique buffs of buildingUniqueLevel
    /// when it is a unique level, otherwise random presets of the house's BuildingDefinition.
    /// </summary>
    [ClientRpc]
    private void EnqueueBuildingBuffSelectionClientRpc(PlayerTeam team, HouseType type, int buildingUniqueLevel)
    {
        // ClientRpc reaches every client; only the client of the named team goes on.
        if (PlayerGameDataManager.I == null || team != PlayerGameDataManager.I.localPlayerTeam)
        {
            return;
        }

        HouseStatsEntry entry = Database.I != null ? Database.I.HouseStatsDatabase?.GetStats(type) : null;
        if (entry == null)
        {
            return;
        }

        if (buildingUniqueLevel > 0)
        {
            // Unique presets are listed by level, and all of them are offered. For example, level
            // 5 looks for the entry whose Level is 5, and if none exists or it is empty, nothing
            // is queued.
            HouseStatsEntry.PresetsByLevel unique = entry.uniqueBuffPresetsByLevels.Find(v => v.Level == buildingUniqueLevel);
            if (unique != null && unique.Presets.Count > 0)
            {
                UIManager.I.randBuffSelectionPanel.EnqueueBuildingSelection(team, unique.Presets, unique.Presets.Count, type, buildingUniqueLevel);
            }
            return;
        }

        // Without a buildingDefinition the count is 0, and EnqueueBuildingBuffSelection then
        // queues nothing.
        int buffsCount = entry.buildingDefinition != null ? entry.buildingDefinition.BuffsPerActivation : 0;
        EnqueueBuildingBuffSelection(team, type, buffsCount, MinRarity.Value, buildingUniqueLevel);
    }

    /// <summary>
    /// The team's client queues a pick of buffsCount random presets of the house's BuildingDefinition
    /// of at least minRarity.
    /// </summary>
    [ClientRpc]
    public void EnqueueBuildingBuffClientRpc(PlayerTeam team, HouseType type, int buffsCount, TeamUnitBuffPreset.Rarity minRarity)
    {
        // A buildingUniqueLevel of 0 marks this as a regular, non-unique pick.
        EnqueueBuildingBuffSelection(team, type, buffsCount, minRarity, 0);
    }

    private void EnqueueBuildingBuffSelection(PlayerTeam team, HouseType type, int buffsCount, TeamUnitBuffPreset.Rarity minRarity, int buildingUniqueLevel)
    {
        if (PlayerGameDataManager.I == null || team != PlayerGameDataManager.I.localPlayerTeam)
        {
            return;
        }

        BuildingDefinition definition = Database.I != null ? Database.I.HouseStatsDatabase?.GetStats(type)?.buildingDefinition : null;
        if (definition == null || !definition.HasAnyBuffs || buffsCount <= 0)
        {
            return;
        }

        // The closure captures team, count and rarity. The panel gets both its first list and the
        // closure itself, so it can draw presets again with the same settings.
        System.Func<IReadOnlyList<TeamUnitBuffPreset>> generator = () => definition.GetRandomBuffPresets(team, buffsCount, minRarity);
        UIManager.I.randBuffSelectionPanel.EnqueueBuildingSelection(team, generator(), buffsCount, type, buildingUniqueLevel, generator);
    }

    private static PlayerTeam ResolveTeamFromClientId(ulong clientId)
    {
        return PlayerTeamResolver.ResolveTeam(NetworkManager.Singleton, clientId);
    }

    /// <summary>
    /// Moves the TeamChanged subscription from the previous owner to the new one, then retries
    /// registration against the new owner's team.
    /// </summary>
    public void Initialize(Unit owner)
    {
        if (_owner != null)
        {
            _owner.TeamChanged -= OnOwnerTeamChanged;
        }

        _owner = owner;

        if (_owner != null)
        {
            _owner.TeamChanged += OnOwnerTeamChanged;
        }

        TryRegisterWithFinalTeam();
    }

    // Method to set house type from handlers
    public void SetHouseTypeFromHandler(HouseType type)
    {
        // Clients may not write the variable, so the call is ignored on them; the change then
        // reaches every peer through OnHouseTypeChanged.
        if (!IsServer)
        {
            return;
        }

        houseType.Value = type;
    }

    private void StartIncomeRoutine()
    {
        // A running routine is never duplicated; the handle is cleared only when the coroutine
        // exits.
        if (_incomeRoutine != null)
        {
            return;
        }

        if (_owner == null || _owner.Stats == null)
        {
            return;
        }

        _incomeRoutine = StartCoroutine(IncomeCoroutine());
    }

    private IEnumerator IncomeCoroutine()
    {
        // The loop ends when the building is destroyed, the owner is cleared or the peer stops
        // being server. Dead owners and missing stats only skip a tick.
        while (IsServer && this != null && _owner != null)
        {
            yield return new WaitForSeconds(1f);

            if (!IsServer)
            {
                yield break;
            }

            if (_owner.IsDead)
            {
                continue;
            }

            IStatsModule stats = _owner.Stats;
            if (stats == null)
            {
                continue;
            }

            float expIncomePerMinute = stats.ExpIncome;
            float goldIncomePerMinute = stats.GoldIncome;

            if (expIncomePerMinute <= 0f && goldIncomePerMinute <= 0f)
            {
                continue;
            }

            // Rates are per minute, so each one-second tick adds one sixtieth. For example,
            // GoldIncome 90 adds 1.5: the first tick pays 1 and keeps 0.5, and the next reaches
            // 2.0 and pays 2.
            _expIncomeAccumulator += expIncomePerMinute / 60f;
            _goldIncomeAccumulator += goldIncomePerMinute / 60f;

            int expAmount = Mathf.FloorToInt(_expIncomeAccumulator);
            int goldAmount = Mathf.FloorToInt(_goldIncomeAccumulator);

            if (expAmount <= 0 && goldAmount <= 0)
            {
                continue;
            }

            PlayerTeam targetTeam = _owner.Team;
            // While the team is None or Neutral, nothing is subtracted, so the fractions keep
            // building up and are paid once the team resolves.
            if (targetTeam == PlayerTeam.None || targetTeam == PlayerTeam.Neutral)
            {
                continue;
            }

            if (expAmount > 0)
            {
                PlayerGameDataManager.I.AddExperience(targetTeam, expAmount);
                // Only the whole part paid out is removed, so the leftover fraction carries into
                // the next tick.
                _expIncomeAccumulator -= expAmount;
            }

            if (goldAmount > 0)
            {
                PlayerCoinCounter.I.AddCoins(targetTeam, goldAmount);
                _goldIncomeAccumulator -= goldAmount;
            }
        }

        // Clearing the handle lets StartIncomeRoutine start a new routine later.
        _incomeRoutine = null;
    }
}
