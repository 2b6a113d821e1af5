using System.Collections;
using TorreTo;
using Unity.Mathematics;
using Unity.Netcode;
using UnityEngine;

[RequireComponent(typeof(NetworkObject))]
[RequireComponent(typeof(LevelModule))]
[DisallowMultipleComponent]
public partial class PlayerBuilding : MatchNetworkObject, IUnitModule
{
    [Header("Building Config")]
    [SerializeField] private HouseType initialHouseType;

    [Header("Building Definition")]
    [SerializeField] protected BuildingDefinition buildingDefinition;

    // IUnitModule implementation
    private Unit _owner;
    private LevelModule _levelModule;
    public LevelModule LevelModule => _levelModule ? _levelModule : (_levelModule = GetComponent<LevelModule>());
    private NetworkVariable<HouseType> houseType = new( HouseType.None, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server );
    public NetworkVariable<TeamUnitBuffPreset.Rarity> MinRarity = new(
        TeamUnitBuffPreset.Rarity.Common,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server
    );

    public HouseType HouseType => houseType.Value;
    public HouseStatsEntry StatsEntry 
    {
        get 
        {
            if (Database.I == null)
                return null;
                
            return Database.I.HouseStatsDatabase?.GetStats(HouseType);
        }
    }

    public PlayerTeam Team => _owner ? _owner.Team : PlayerTeam.Neutral;
    public Unit Owner => _owner;

    private Coroutine _incomeRoutine;
    private float _expIncomeAccumulator;
    private float _goldIncomeAccumulator;
    private bool _isRegisteredInBaseManager;
    public BuildingSpot BuildingSpot;
    private PlayerInteractable interactable;
    private PlayerTeam _registeredTeam = PlayerTeam.None;

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();

        if (IsServer && houseType.Value == HouseType.None)
        {
            houseType.Value = initialHouseType;
        }

        TryRegisterWithFinalTeam();
        houseType.OnValueChanged += OnHouseTypeChanged;

        if (PlayerBaseManager.I != null)
        {
            PlayerBaseManager.I.BaseUpgradeCostChanged += OnPlayerBaseUpgradeCostChanged;
        }

        OnHouseTypeChanged(houseType.Value, houseType.Value);
    }

    public void SetCost(int cost)
    {
        if (interactable == null)
        {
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

        if (_owner != null)
        {
            _owner.TeamChanged -= OnOwnerTeamChanged;
        }

        if (IsServer && PlayerBaseManager.I != null)
        {
            PlayerBaseManager.I.UnregisterPlayerBuilding(this);
        }

        _isRegisteredInBaseManager = false;
        _registeredTeam = PlayerTeam.None;
    }

    private void OnPlayerBaseUpgradeCostChanged(PlayerTeam team, int arg2)
    {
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
            LevelModule.UpgradeLevel(initial: true);
        }

        // Request buff selection for the registered team
        EnqueueBuildingBuffSelectionClientRpc(resolvedTeam, houseType.Value, -1);
        return true;
    }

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

    private static PlayerTeam ResolveTeamFromClientId(ulong clientId)
    {
        return PlayerTeamResolver.ResolveTeam(NetworkManager.Singleton, clientId);
    }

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
        if (!IsServer)
        {
            return;
        }

        houseType.Value = type;
    }

    private void StartIncomeRoutine()
    {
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

            _expIncomeAccumulator += expIncomePerMinute / 60f;
            _goldIncomeAccumulator += goldIncomePerMinute / 60f;

            int expAmount = Mathf.FloorToInt(_expIncomeAccumulator);
            int goldAmount = Mathf.FloorToInt(_goldIncomeAccumulator);

            if (expAmount <= 0 && goldAmount <= 0)
            {
                continue;
            }

            PlayerTeam targetTeam = _owner.Team;
            if (targetTeam == PlayerTeam.None || targetTeam == PlayerTeam.Neutral)
            {
                continue;
            }

            if (expAmount > 0)
            {
                PlayerGameDataManager.I.AddExperience(targetTeam, expAmount);
                _expIncomeAccumulator -= expAmount;
            }

            if (goldAmount > 0)
            {
                PlayerCoinCounter.I.AddCoins(targetTeam, goldAmount);
                _goldIncomeAccumulator -= goldAmount;
            }
        }

        _incomeRoutine = null;
    }
}
