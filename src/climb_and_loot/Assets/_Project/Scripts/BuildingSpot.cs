/*
 * Turns a networked placeholder into a built house and keeps its visibility, team and upgrade cost
 * in step with the match. The server alone writes the synced team, built and lock flags, and
 * clients follow them. On match start the spot first waits for the base layout to be resolved,
 * then hides itself if it is outside the layout or belongs to another team, caches its
 * interactable and cost, and may spawn a house. Interaction goes from Interact to a server RPC,
 * then to a client RPC that opens the build panel only for the matching team. Build requests end
 * in TrySpawnHouseServer, whose pooled-spawn callback sets the team, registers the house and
 * finally sets isBuilt, which switches the spot's GameObject off.
 */
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using UnityEngine.Rendering.Universal;
using System;
using Unity.Cinemachine;
using MoreMountains.Tools;

[RequireComponent(typeof(NetworkObject))]
public partial class BuildingSpot : MatchNetworkObject
{
    // ---- Team (initial value for server) ----
    [Header("Team (initial value for server)")]
    [SerializeField] PlayerTeam initialTeam = PlayerTeam.Player1;

    /// <summary>
    /// The server overwrites this default with initialTeam in OnMatchStarted; clients only read the
    /// synced value.
    /// </summary>
    NetworkVariable<PlayerTeam> team = new NetworkVariable<PlayerTeam>(
        PlayerTeam.Player1,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server);

    /// <summary>
    /// Set to true only at the end of the spawn callback and cleared only in ResetSpot; true hides
    /// the spot through ApplyBuiltState.
    /// </summary>
    NetworkVariable<bool> isBuilt = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    public NetworkVariable<bool> IsLocked = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    /// <summary>
    /// The spawn happens on the server in ApplyLayoutAndInitialize once the layout is resolved, not
    /// in OnEnable.
    /// </summary>
    public bool spawnOnEnable;

    [SerializeField] BuildingSize buildingSize;

    /// <summary>
    /// Re-read from the stats database each time housePrefabType changes; it is null when the
    /// database is absent, because of the null-conditional lookup.
    /// </summary>
    HouseStatsEntry statsEntry;

    [SerializeField] HouseType housePrefabType;
    [SerializeField] bool applyRotationOnSpawn;

    /// <summary>
    /// Deactivated once a house has spawned on this spot.
    /// </summary>
    [SerializeField] Unit parentUnit;

    [SerializeField] List<HouseStatsEntry> availableHouseEntries;

    [SerializeField] GameObject visual;

    public Unit ownerUnit => null;
    public PlayerTeam Team => team.Value;
    public PlayerTeam InitialTeam => initialTeam;
    public Transform Transform => transform;
    public BuildingSize BuildingSize => buildingSize;
    public bool IsTowerSpot => housePrefabType == HouseType.Tower;
    public bool IsBuilt => isBuilt.Value;

    // Кэшированная ссылка на PlayerInteractable child компонент.
    // Заполняется в ApplyLayoutAndInitialize и используется как для получения, так и для обновления cost.
    PlayerInteractable _interactable;
    public PlayerInteractable Interactable => _interactable;

    public PlayerBuilding PlayerBuilding;

    // Точка не участвует в активном layout? Тогда не настраиваем у неё popup/cost и не
    // спавним дом.
    bool _layoutInactive;
    public bool LayoutInactive => _layoutInactive;

	void OnEnable()
    {
        statsEntry = Database.I.HouseStatsDatabase?.GetStats(housePrefabType);

        // An existing collider is kept, so one set up in the inspector wins over the generated
        // trigger.
        if (GetComponent<CapsuleCollider>() == null)
		{
			CapsuleCollider collider = gameObject.AddComponent<CapsuleCollider>();
			collider.isTrigger = true;
			collider.radius = 3.78f;
		}

        AlignToTerreain();

        // Terrain can change between stages, so the spot re-snaps to the ground on each stage
        // change.
        GameStageManager.I.OnStageChanged += OnStageChanged;
    }

	void OnDisable()
	{
		GameStageManager.I.OnStageChanged -= OnStageChanged;
	}

	void OnStageChanged(int arg1, int arg2)
	{
		AlignToTerreain();
	}

	void AlignToTerreain()
	{
		// Raycast вертикально вниз к террейну (Terrain layer) и выравниваем height.
		// Сохраняем текущие X/Z. Делается и на клиенте, и на сервере для консистентности позиций.
		if (Physics.Raycast(transform.position + Vector3.up * 200f, Vector3.down,
				out RaycastHit hit, 1000f, LayerMask.GetMask("Terrain")))
		{
			transform.position = hit.point;
		}
	}

	
	protected override void OnMatchStarted()
    {
        base.OnMatchStarted();

        // Subscribing before applying the current value means a peer joining after the build still
        // hides the spot at once.
        isBuilt.OnValueChanged += OnBuiltChanged;
        ApplyBuiltState(isBuilt.Value);

        if (IsServer)
        {
            // The server writes only when the value differs, which avoids a needless network
            // update.
            if (team.Value != initialTeam)
                team.Value = initialTeam;
        }

        // Настройка popup-а / cost / spawn зависит от активного
        // layout. Если layout уже зарезолвен (есть активные игроки) — применяем сразу.
        // Иначе ждём PlayerBaseManager.BaseLayoutResolved.
        PlayerBaseManager pbm = PlayerBaseManager.I;
        // A positive active player count is taken to mean the layout is already resolved.
        if (pbm != null && pbm.ActivePlayerCount > 0)
        {
            ApplyLayoutAndInitialize(pbm);
        }
        else if (pbm != null)
        {
            // This is a one-shot subscription; OnBaseLayoutResolved removes itself before
            // initializing.
            pbm.BaseLayoutResolved += OnBaseLayoutResolved;
        }

        // Регистрация в общем реестре. Не зависит от layout.
        if (pbm != null)
            pbm.RegisterBuildingSpotForTeam(initialTeam, this);
    }

    void OnBaseLayoutResolved(int playerCount)
    {
        PlayerBaseManager pbm = PlayerBaseManager.I;
        if (pbm != null)
            pbm.BaseLayoutResolved -= OnBaseLayoutResolved;

        ApplyLayoutAndInitialize(pbm);
    }

    /// <summary>
    /// Применяет active-player layout check + popup/cost init + pending spawn. Вызывается
    /// либо когда layout уже зарезолвен, либо через OnBaseLayoutResolved.
    /// </summary>
    void ApplyLayoutAndInitialize(PlayerBaseManager pbm)
    {
        ApplyLayoutCheck(pbm);
        if (_layoutInactive)
            return;

        // если точка не башня и не принадлежит игроку - скрываем
        if (buildingSize != BuildingSize.Tower
            && initialTeam != PlayerGameDataManager.I.localPlayerTeam
            && !GameFlowManager.I.IsSinglePlayer)
        {
            if (visual == null)
                Debug.LogError(gameObject.name + " BuildingSpot: Visual GameObject reference is missing. Please assign it in the inspector.");

            SetShowState(false);
        }

        // Кэшируем child PlayerInteractable + подписываемся на BaseUpgradeCostChanged.
        _interactable = GetComponentInChildren<PlayerInteractable>();
        if (_interactable != null && pbm != null)
        {
            // OnNetworkDespawn removes this subscription again.
            pbm.BaseUpgradeCostChanged += OnBaseUpgradeCostChanged;
            // Только сервер должен писать NetworkVariable<Cost> — авторитативный writer.
            // Клиенты получают обновления через network sync.
            if (IsServer)
                _interactable.SetCost(pbm.GetCurrentBaseUpgradeCost(team.Value));
        }

        // Спавн дома, когда layout и interactable уже готовы.
        if (spawnOnEnable && IsServer)
            TrySpawnHouseServer();
    }

    void OnBaseUpgradeCostChanged(PlayerTeam changedTeam, int newCost)
    {
        // Принимаем обновление только для своего team.
        if (changedTeam == team.Value && _interactable != null)
        {
            _interactable.SetCost(newCost);
        }
    }

    /// <summary>
    /// Деактивирует точку, если она не входит в активный layout:
    /// точка прячется через SetShowState(false).
    /// </summary>
    void ApplyLayoutCheck(PlayerBaseManager pbm)
    {
        if (pbm == null)
            return;

        if (pbm.IsInActiveLayout(transform))
            return;

        _layoutInactive = true;
        SetShowState(false);
    }

    public void SetShowStateForAll(bool state)
    {
        // Whether to broadcast is decided from this peer's own visual state; a ClientRpc is
        // invoked from the server.
        if (visual && visual.activeSelf != state)
            SetShowStateClientRpc(state);
    }

    [ClientRpc]
    void SetShowStateClientRpc(bool state)
    {
        SetShowState(state);
    }

    void SetShowState(bool state)
    {
        // Turning off the collider also stops trigger-based interaction while the spot is hidden.
        Collider collider = GetComponent<Collider>();
        if(collider != null)
            collider.enabled = state;

        if(visual != null)
            visual.SetActive(state);
    }

    public void SetHouseTypeAndBuild(HouseType newType)
    {
        housePrefabType = newType;
        // TrySpawnHouseServer returns at once on a non-server, so a client call only changes the
        // local type.
        statsEntry = Database.I.HouseStatsDatabase?.GetStats(housePrefabType);

        TrySpawnHouseServer();
	}


    public void Interact(PlayerTeam playerTeam)
    {
        if (_layoutInactive)
            return;

        // This repeats the visibility rule on the client so hidden enemy spots cannot be used.
        if (buildingSize != BuildingSize.Tower && playerTeam != initialTeam && !GameFlowManager.I.IsSinglePlayer)
            return;

        InteractServerRpc(playerTeam);
    }

    // ---- Server: a player of playerTeam used the spot; its client opens the build panel ----
    [ServerRpc(RequireOwnership = false)]
    void InteractServerRpc(PlayerTeam playerTeam)
    {
        // The server rechecks these flags because the client-side check in Interact may be stale.
        if (isBuilt.Value || _layoutInactive)
            return;

        ShowBuildingPanelClientRpc(playerTeam);
    }

    [ClientRpc]
    void ShowBuildingPanelClientRpc(PlayerTeam playerTeam)
    {
        // The ClientRpc reaches every client, and only the client of the requesting team opens the
        // panel.
        if (playerTeam != PlayerGameDataManager.I.localPlayerTeam)
            return;

        UIBuildingPanel.I.SetTarget(this);
    }

    [ServerRpc(RequireOwnership = false)]
    void RequestBuildServerRpc(PlayerTeam playerTeam, HouseType houseType, ServerRpcParams rpcParams = default)
    {
        if (_layoutInactive)
            return;

        // The request is rejected unless the sender's resolved team matches the team it claims.
        if (PlayerTeamResolver.ResolveTeam(NetworkManager, rpcParams.Receive.SenderClientId) != playerTeam)
            return;

        TrySpawnHouseServer(playerTeam, houseType);
    }

    [ServerRpc(RequireOwnership = false)]
    void RequestSetTeamServerRpc(PlayerTeam newTeam, ServerRpcParams rpcParams = default)
    {
        if (PlayerTeamResolver.ResolveTeam(NetworkManager, rpcParams.Receive.SenderClientId) != newTeam)
            return;

        team.Value = newTeam;
    }

    public void Build()
    {
        // The current statsEntry supplies the type, so SetHouseTypeAndBuild or
        // Build(playerInteract, type) must have set it first if another type is wanted.
        RequestBuildServerRpc(PlayerGameDataManager.I.localPlayerTeam, statsEntry.prefabType);
    }

    public void Build(PlayerInteract playerInteract, HouseType newType)
    {
        // The new type reaches the server as statsEntry.prefabType and is then applied there as
        // overrideType.
        statsEntry = Database.I.HouseStatsDatabase?.GetStats(newType);
        Build(playerInteract);
    }

    public void Build(PlayerInteract playerInteract)
    {
        if (isBuilt.Value || _layoutInactive)
            return;

        // A host or server spawns directly, while a pure client has to ask the server.
        if (IsServer)
        {
            TrySpawnHouseServer(playerInteract.team, statsEntry.prefabType);
        }
        else if (IsClient)
        {
            RequestBuildServerRpc(playerInteract.team, statsEntry.prefabType);
        }
    }

    public string interactionResult
    {
        get { return _interactionResult; }
        set { _interactionResult = value; }
    }

    [SerializeField] string _interactionResult;

    // ---- Server: спавним префаб через пул ----
    void TrySpawnHouseServer(PlayerTeam requestedTeam = PlayerTeam.None, HouseType? overrideType = null)
    {
        if (!IsServer)
            return;

        if (isBuilt.Value)
            return;

        // Если клиент присылает команду, сначала синхронизируем её на сервере
        // (нужно для корректной проверки PlayerBaseManager.RegisterBuilt)
        if (requestedTeam != PlayerTeam.None)
            team.Value = requestedTeam;

        if (overrideType != null)
        {
            // The override changes housePrefabType permanently, so later spawns and stats use it
            // as well.
            housePrefabType = (HouseType)overrideType;
            statsEntry = Database.I.HouseStatsDatabase?.GetStats(housePrefabType);
        }

        GameObject houseAsset = Database.I.HousePrefabsDatabase.GetPrefab(housePrefabType);
        if (houseAsset == null)
            return;

        NetworkObject prefabNO = houseAsset.GetComponent<NetworkObject>();
        if (prefabNO == null)
            return;

        // Without applyRotationOnSpawn the house is spawned unrotated, whatever the spot's
        // rotation.
        Quaternion rotation = applyRotationOnSpawn ? transform.rotation : Quaternion.identity;

        var pool = NetworkObjectPool.I;
        if (pool == null)
            return;

        // The callback runs when the pool performs the spawn, and isBuilt becomes true only at its
        // end.
        pool.ScheduleSpawn(houseAsset, transform.position, rotation, houseNO =>
        {
            GameObject houseGO = houseNO != null ? houseNO.gameObject : null;

            if (houseGO == null)
                return;

            // Визуал кладём ПОСЛЕ создания сетевого объекта.
            if (overrideType != null)
            {
                var visualHandler = houseGO.GetComponent<HouseVisualHandler>();
                if (visualHandler != null)
                    visualHandler.SetHouseType(overrideType.Value);
            }

            Unit unit = houseGO.GetComponent<Unit>();
            if (unit == null)
                return;

            unit.SetTeam(Team);

            HouseType finalHouseType = overrideType ?? housePrefabType;
            if (finalHouseType == HouseType.Tower)
            {
                var visualHandler = houseGO.GetComponent<HouseVisualHandler>();
                if (visualHandler != null)
                {
                    // The tower takes the faction look of a randomly chosen connected client; with
                    // two clients, Random.Range(0, 2) picks index 0 or 1, because the integer
                    // maximum is exclusive.
                    var nm = NetworkManager.Singleton;
                    if (nm != null && nm.ConnectedClientsIds != null && nm.ConnectedClientsIds.Count > 0)
                    {
                        var ids = nm.ConnectedClientsIds;
                        ulong randomClientId = ids[UnityEngine.Random.Range(0, ids.Count)];
                        PlayerTeam randomTeam = PlayerTeamResolver.ResolveTeam(nm, randomClientId);
                        if (randomTeam != PlayerTeam.None)
                        {
                            visualHandler.SetVisualFactionTeam(randomTeam);
                        }
                    }
                }
            }

            PlayerBuilding building = houseGO.GetComponent<PlayerBuilding>();
            if (building)
            {
                // The back-link from the house to its spot, plus the spot's own reference to the
                // building.
                building.BuildingSpot = this;
                PlayerBuilding = building;
            }

            // регистрируем в PlayerBaseManager для подсчёта уровня базы
            PlayerBaseManager.I.RegisterBuilt(team.Value, finalHouseType);

            // если это ключевое здание - назначаем его серверу (сервер сам вызовет SetPlayerKeep на клиентах команды)
            if (unit.isKeyBuilding)
                PlayerGameDataManager.I.SetPlayerKeep(unit.NetworkObject);

            // includeInactive finds a nested spot even while it is disabled, and excluding this
            // prevents the spot from reassigning itself.
            BuildingSpot spot = houseGO.GetComponentInChildren<BuildingSpot>(true);
            if (spot != null && spot != this)
            {
                spot.SetTeam(Team);
            }

            if (parentUnit != null)
                parentUnit.gameObject.SetActive(false);

            // This is the last step; it triggers ApplyBuiltState on subscribed peers, which
            // disables this GameObject.
            isBuilt.Value = true;
        });
    }

    void OnBuiltChanged(bool previousValue, bool newValue)
    {
        ApplyBuiltState(newValue);
    }

    void ApplyBuiltState(bool built)
    {
        // The activeSelf check skips a redundant SetActive when the object is already off.
        if (built && gameObject.activeSelf)
        {
            // когда точка построена — выключаем её GameObject полностью
            // (удобно как часть замены плейсхолдера на дом)
            gameObject.SetActive(false);
        }
    }

    public void SetTeam(PlayerTeam newTeam)
    {
        if (IsServer)
        {
            team.Value = newTeam;
            return;
        }
        RequestSetTeamServerRpc(newTeam);
    }

    public override void OnNetworkDespawn()
    {
        base.OnNetworkDespawn();

        // Отписываемся только если объект инициализирован
        if (isBuilt != null)
            isBuilt.OnValueChanged -= OnBuiltChanged;

        PlayerBaseManager pbmOff = PlayerBaseManager.I;
        if (pbmOff != null)
        {
            // Removing a handler that was never added does nothing, so both events are released
            // unconditionally.
            pbmOff.BaseLayoutResolved -= OnBaseLayoutResolved;
            pbmOff.BaseUpgradeCostChanged -= OnBaseUpgradeCostChanged;
        }
    }

    public void ResetSpot()
    {
        // Writing NetworkVariables requires the server; clearing isBuilt does not reactivate the
        // GameObject, because ApplyBuiltState acts only on true.
        isBuilt.Value = false;
        IsLocked.Value = false;
        Interactable.SetEnabled(true);
	}
}
