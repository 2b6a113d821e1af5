/*
 * Implements a trigger object that players use either by staying in range for a hold time or by
 * pressing to interact. A PlayerInteract first claims it with TryLock. Interact later checks the
 * price in press mode, records the team, and then takes one of two paths. In the network path,
 * RequestInteractRpc checks the sender's team on the server, spends the currency and raises
 * onInteractTeam. In the local path, onInteractLocalTeam is raised directly. Enabled state and
 * cost live in local fields before spawn and in server-written NetworkVariables after it. The cost
 * panel reads those values and OnCostChanged keeps it current.
 */
using System;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Триггер-взаимодействие для игрока:
///  - Вариант B: нужно удерживать рядом N сек (по умолчанию)
///  - Вариант A: срабатывает при нажатии (PressToInteract)
/// Поддерживает активные/деактивные состояния, прогресс удержания и UnityEvent'ы.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Collider))]
public partial class PlayerInteractable : MatchNetworkObject, IInteractable, IProductionProgress
{
    // ---- Mode ----
    public enum InteractionMode { HoldInRange, PressToInteract }

    /// <summary>
    /// HoldInRange drives hold events, the radius indicator and the production UI; PressToInteract
    /// is the only mode whose price Interact checks on the calling side.
    /// </summary>
    [Header("Simple Interactable")]
    [SerializeField] private InteractionMode mode = InteractionMode.HoldInRange;

    // ---- Invoke Mode ----
    public enum InteractionInvokeMode { NetworkRpc, LocalOnly }
    /// <summary>
    /// NetworkRpc routes activation through RequestInteractRpc, which is where currency is spent;
    /// LocalOnly raises onInteractLocalTeam without spending anything.
    /// </summary>
    [SerializeField]
    [Tooltip("Как обрабатывать активацию: через RPC или только локально (UI)")]
    private InteractionInvokeMode invokeMode = InteractionInvokeMode.NetworkRpc;

    [SerializeField] private ObjectHighlighter highlighter;

    [SerializeField] private Transform RadiusIndicator;

    [SerializeField] private string tooltipHeaderText;
    [SerializeField] private string tooltipDescriptionText;

    [Header("UI Hints (optional)")]
    [SerializeField] private HouseType _houseTypeForUI;

    // ---- Parameters ----
    [SerializeField, Tooltip("Время удержания рядом для срабатывания (только для HoldInRange)")]
    private float holdSeconds = 1f; // вариант B

    [SerializeField, Tooltip("Одноразовое срабатывание: после Interact отключается")]
    private bool oneShot = true;

    [SerializeField, Tooltip("Активен ли объект для взаимодействия")]
    private bool _enabled = true;
    /// <summary>
    /// Only the server writes this value; a client that calls SetEnabled reaches it through
    /// SetEnabledRpc.
    /// </summary>
    private NetworkVariable<bool> _enabledNV = new (true, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// Backs the cost property once spawned; OnCostChanged copies each new value into _localCost
    /// and the panel.
    /// </summary>
    private NetworkVariable<int> _costNV = new (0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// When true, server-side SetCost rejects any value lower than the current network cost.
    /// </summary>
    private NetworkVariable<bool> _costLockedNV = new(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    // ---- Events ----
    [Header("Events")]
    public UnityEvent<PlayerTeam>  onInteractTeam;
    /// <summary>
    /// Raised only in LocalOnly mode, on the machine that called Interact.
    /// </summary>
    public UnityEvent<PlayerTeam> onInteractLocalTeam;
    /// <summary>
    /// Fired by TryLock the first time a player locks a HoldInRange object; a repeated lock by the
    /// same player does not fire it again.
    /// </summary>
    public UnityEvent<PlayerTeam> onHoldStartTeam;
    /// <summary>
    /// Fired by Interact in HoldInRange mode before activation is dispatched.
    /// </summary>
    public UnityEvent<PlayerTeam> onHoldEndTeam;
    /// <summary>
    /// Fired by Unlock in HoldInRange mode when the release is not marked as a success.
    /// </summary>
    public UnityEvent<PlayerTeam>  onHoldCanceledTeam;

    // ---- State (read-only-ish) ----
    [HideInInspector] public float holdProgress01; // 0..1 прогресс удержания
    /// <summary>
    /// Unlock resets this to false; nothing here sets it to true or writes holdProgress01.
    /// </summary>
    [HideInInspector] public bool IsActivelyHeld;  // для HoldInRange - игрок внутри и НЕ F; для PressToInteract - нажат F

    // ---- Player/Team for display ----
    public PlayerInteract playerInteract { get; set; }

    /// <summary>
    /// TryLock and Interact set this, and Unlock leaves it as it is, so it keeps the last
    /// interactor's team.
    /// </summary>
    public PlayerTeam team { get; private set; } = PlayerTeam.None;

    public int teamInt => (int)team;

    public Unit ownerUnit => null;
    
    /// <summary>
    /// Reads the local _enabled field, which oneShot and ManualDisable clear without touching
    /// _enabledNV.
    /// </summary>
    public bool isEnabled { get => _enabled; }

    public Transform Transform => transform;
    
    [SerializeField] private String _interactionResult = "Interact";
    public bool ShowCostPanel = false;
    public Vector3 CostPanelOffset = Vector3.zero;
    private UICostPanel costPanel;

    [Header("Production Panel")]
    [Tooltip("Показывать ли панель прогресса производства для этого объекта")]
    public bool ShowProductionPanel = false;
    [Tooltip("Смещение панели прогресса относительно WorldTransform")]
    public Vector3 ProductionPanelOffset = Vector3.zero;

    /// <summary>
    /// When false, SetCostLockedRPC ignores its argument.
    /// </summary>
    public bool costLoclable = true;
    
    /// <summary>
    /// Before spawn this is the clamped local value; after spawn it is the replicated server value.
    /// </summary>
    public int cost => IsSpawned ? _costNV.Value : _localCost;

    public int initialCost;

    public bool IsFixedPrice = false;

    public enum CurrencyTypes
    {
        Gold,
        Tower,
        MetaCurrency
    }
    public CurrencyTypes CurrencyType = CurrencyTypes.Gold;

    /// <summary>
    /// Any client may call this; it runs on the server, so the IsServer check always holds there.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    public void SetCostLockedRPC(bool value)
    {
        if (!costLoclable)
            return;
        if (IsServer)_costLockedNV.Value = value;
    }

    /// <summary>
    /// Before spawn, only the local value and panel change. After spawn, only the server writes.
    /// The condition groups as (lower and locked) or (fixed and different). With cost 50 and
    /// locked, SetCost(30) is rejected and SetCost(70) is written. The network receives the
    /// argument as given; the clamp applies only to _localCost.
    /// </summary>
    public void SetCost(int cost)
    {
        _localCost = Mathf.Max(0, cost);
        if (!IsSpawned)
        {
            if (costPanel)
                costPanel.SetCost(_localCost, CurrencyType);
            return;
        }

        if (IsServer)
        {
            if (cost < _costNV.Value && _costLockedNV.Value || (IsFixedPrice && cost != initialCost))
                return;
            _costNV.Value = cost;
        }
    }

    /// <summary>
    /// Before spawn, the change is applied locally. After spawn, the server writes the variable
    /// directly and a client goes through the RPC; both then reach ApplyEnabled via
    /// OnEnabledChanged.
    /// </summary>
    public void SetEnabled(bool value)
    {
        _enabled = value;
        if (!IsSpawned)
        {
            ApplyEnabled(value);
            return;
        }

        if (IsServer)_enabledNV.Value = value;
        else SetEnabledRpc(value);
    }

    public HouseType housePrefabType
    {
        get => _houseTypeForUI;
        set => _houseTypeForUI = value;
    }

    public string interactionResult
    {
        get => _interactionResult;
        set => _interactionResult = value;
    }

    /// <summary>
    /// Writes without checking the sender, so any client can toggle availability.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void SetEnabledRpc(bool value, RpcParams rpcParams = default)
    {
        _enabledNV.Value = value;
    }

    public void Highlight(bool value)
    {
        if (highlighter != null)
        {
            highlighter.SetHighlighted(value);
        }
    }

    public InteractionMode Mode => mode;
    public InteractionInvokeMode InvokeMode => invokeMode;
    /// <summary>
    /// While locked, the hold time is divided by the lock owner's AltarChargeSpeed. For example,
    /// holdSeconds 2 with speed 2 gives 1 second. The result never drops below 0.01.
    /// </summary>
    public float HoldSeconds => Mathf.Max(0.01f, holdSeconds*(_lockOwner ? 1/_lockOwner.playerUnit.Stats.AltarChargeSpeed : 1));
    
    // ---- Engine ----
    private void Reset()
    {
        // Runs when the component is added or reset in the editor, so the required collider starts
        // as a trigger.
        var col = GetComponent<Collider>();
        if (col != null) col.isTrigger = true;
    }

    private void Awake()
    {
        // Seeds the pre-spawn cost so the cost property has a value before the network variable
        // exists.
        _localCost = Mathf.Max(0, initialCost);
    }

    /// <summary>
    /// The server first pushes the serialized _enabled into the network variable, so every peer
    /// applies the same state. initialCost is pushed only when it is positive. The sphere collider
    /// must be cached before the last call, because SetRadiusIndicatorActive returns early without
    /// it.
    /// </summary>
    protected override void OnMatchStarted()
    {
        base.OnMatchStarted();
        // Инициализируем сетевые значения и подписки
        if (IsServer)
        {
            _enabledNV.Value = _enabled;
        }
        _enabledNV.OnValueChanged += OnEnabledChanged;
        _costNV.OnValueChanged += OnCostChanged;
        ApplyEnabled(_enabledNV.Value);

        // Синхронизируем начальную стоимость, если задана
        if (initialCost > 0 && IsServer)
        {
            _costNV.Value = initialCost;
        }
        // Replaces any inspector-assigned highlighter with the one found on this object or a
        // parent.
        highlighter = GetComponentInParent<ObjectHighlighter>();
        _sphereCollider = GetComponent<SphereCollider>();
        SetRadiusIndicatorActive(false);
    }

    /// <summary>
    /// Removes the handlers added in OnMatchStarted so callbacks stop after despawn.
    /// </summary>
    public override void OnNetworkDespawn()
    {
        base.OnNetworkDespawn();
        _enabledNV.OnValueChanged -= OnEnabledChanged;
        _costNV.OnValueChanged -= OnCostChanged;
    }

    private void OnCostChanged(int previousValue, int newValue)
    {
        // Keeps _localCost in step, so a later despawn still reports the last synced price.
        _localCost = newValue;
        if (costPanel != null)
        {
            costPanel.SetCost(newValue, CurrencyType);
        }
    }

    /// <summary>
    /// Dropping the panel reference makes the next ShowCostPanelForLocal request a new panel from
    /// UIManager.
    /// </summary>
    private void OnEnabledChanged(bool previous, bool current)
    {
        ApplyEnabled(current);
        if (!current && costPanel != null)
        {
            costPanel.Hide();
            costPanel = null;
        }
    }

    /// <summary>
    /// Enabling shows nothing by itself; only TryLock turns the radius indicator on.
    /// </summary>
    private void ApplyEnabled(bool current)
    {
        _enabled = current;
        // Визуальные/логические обновления по доступности
        if (!current)
        {
            SetRadiusIndicatorActive(false);
        }
    }

    private SphereCollider _sphereCollider;
    private int _localCost;
    
    /// <summary>
    /// The indicator's scale is the diameter, using the largest absolute world scale axis. For
    /// example, radius 1.5 with lossyScale (2,1,1) gives world radius 3 and localScale 6.
    /// </summary>
    private void UpdateRadiusIndicatorScaleFromSphereCollider()
    {
        if (RadiusIndicator == null || _sphereCollider == null) return;

        float maxScale = Mathf.Max(
            Mathf.Abs(transform.lossyScale.x),
            Mathf.Abs(transform.lossyScale.y),
            Mathf.Abs(transform.lossyScale.z)
        );
        float worldRadius = _sphereCollider.radius * maxScale;

        // Устанавливаем диаметр (localScale = diameter)
        RadiusIndicator.localScale = Vector3.one * (worldRadius * 2f);
    }

    /// <summary>
    /// Does nothing without both an indicator and a SphereCollider. The indicator is resized only
    /// when shown.
    /// </summary>
    private void SetRadiusIndicatorActive(bool active)
    {
        if (RadiusIndicator == null || _sphereCollider == null)
            return;

        if (active)
            UpdateRadiusIndicatorScaleFromSphereCollider();

        RadiusIndicator.gameObject.SetActive(active);
    }

    // ---- Public API ----
    public bool showBuildingTooltip;

    /// <summary>
    /// The building tooltip is updated before the ShowCostPanel check, so it works even when the
    /// cost panel is off. Hiding keeps the panel reference, so the next show reactivates the same
    /// panel.
    /// </summary>
    public void ShowCostPanelForLocal(bool show)
    {
        ShowTooltip(show);
        
        if (!ShowCostPanel)
            return;
        if (!show)
        {
            if (costPanel)
                costPanel.Hide();
            return;
        }

        if (!_enabled)
            return;
        if (costPanel == null)
        {
            costPanel = UIManager.I.ShowCostPanel(Transform, cost, _interactionResult, CurrencyType, tooltipHeaderText, tooltipDescriptionText);
            costPanel.SetOffset(CostPanelOffset);
        }
        else costPanel.gameObject.SetActive(true);
    }

    /// <summary>
    /// Uses the HouseType of the nearest PlayerBuilding up the hierarchy; with none found it logs
    /// an error and shows nothing.
    /// </summary>
    private void ShowTooltip(bool show)
    {
        if (!showBuildingTooltip)
            return;

        PlayerBuilding building = GetComponentInParent<PlayerBuilding>();
        if (building == null)
        {
            Debug.LogError($"PlayerInteractable.ShowTooltip: no PlayerBuilding found in parents");
            return;
        }

        UIManager.I.ShowBuildingTooltip(show, building.HouseType);
    }
    
    /// <summary>
    /// In PressToInteract mode the price is checked against the interactor's balance. For example,
    /// with cost 100 and 80 coins, the lock is released and nothing fires. oneShot only clears the
    /// local flag. The final Unlock is a no-op after the LocalOnly path, which has already released
    /// the lock.
    /// </summary>
    public void Interact(PlayerInteract interactor)
    {
        if (!_enabled)
            return;
        
        // ---- Проверка стоимости ----
        if (mode == InteractionMode.PressToInteract && cost > 0)
        {
            float currentAmount = GetCurrencyValue(interactor);
            if (currentAmount < cost)
            {
                // Разлочиваем, чтобы дать другим игрокам захватить объект
                Unlock(interactor, false);
                return;
            }
        }
        

        team = interactor.team;

        if (mode == InteractionMode.HoldInRange)
        {
            onHoldEndTeam?.Invoke(team);
        }
        if (invokeMode == InteractionInvokeMode.NetworkRpc) RequestInteractRpc(team);
        else
        {
            // Локальное срабатывание: вызываем UI/локальный обработчик
            Unlock(interactor, true);
            onInteractLocalTeam?.Invoke(team);
        }
        
        if (oneShot)
        {
            _enabled = false;
            if (costPanel)
            {
                costPanel.Hide();
                costPanel = null;
            }
        }
        Unlock(interactor, true);
    }

    // ---- Server: spends the cost of the team and raises onInteractTeam ----
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void RequestInteractRpc(PlayerTeam interactTeam, RpcParams rpcParams = default)
    {
        // The server's own calls skip the team check; any other sender's resolved team must match
        // the team it claims.
        ulong sender = rpcParams.Receive.SenderClientId;
        if (!_enabled || (sender != NetworkManager.ServerClientId && PlayerTeamResolver.ResolveTeam(NetworkManager, sender) != interactTeam))
            return;

        // For HoldInRange objects this is the only price check, because Interact tests the price
        // only in PressToInteract mode.
        if (cost > 0 && !TrySpendCurrency(interactTeam, cost))
            return;

        onInteractTeam?.Invoke(interactTeam);
    }

    /// <summary>
    /// Disables the object locally, hides the panel and releases the lock as a success, so no
    /// cancel event fires.
    /// </summary>
    public void ManualDisable(PlayerInteract interactor)
    {
        _enabled = false;

        if (costPanel)
        {
            costPanel.Hide();
            costPanel = null;
        }

        Unlock(interactor, true);
    }

    /// <summary>
    /// Получает текущее значение валюты для игрока.
    /// </summary>
    private float GetCurrencyValue(PlayerInteract interactor)
    {
        // Gold reads the interactor team's coins, Tower reads the unit's reserve, and MetaCurrency
        // reads the service balance or 0 when no service exists.
        switch (CurrencyType)
        {
            case CurrencyTypes.Gold:
                var team = interactor.team;
                return PlayerCoinCounter.I.GetCoins(team);
            case CurrencyTypes.Tower:
                return interactor.playerUnit.TowerBuilderModule.CurrentTowerReserve;
            case CurrencyTypes.MetaCurrency:
                return MetaCurrencyService.I != null ? MetaCurrencyService.I.GetBalance() : 0;
            default:
                return 0f;
        }
    }

    /// <summary>
    /// Тратит валюту у команды по типу CurrencyType.
    /// </summary>
    public bool TrySpendCurrency(PlayerTeam team, int value)
    {
        // Resolves the team's playable unit; the overload below returns false when that unit is
        // null, except for MetaCurrency, which does not use it.
        var owner = PlayerGameDataManager.I.GetPLayableUnitForTeam(team);
        return TrySpendCurrency(owner, value);
    }

    /// <summary>
    /// Тратит валюту у данного юнита по типу CurrencyType.
    /// </summary>
    public bool TrySpendCurrency(Unit playerUnit, int value)
    {
        // The Tower branch calls TrySpendTower, which takes no amount, so value is used only for
        // Gold and MetaCurrency.
        switch (CurrencyType)
        {
            case CurrencyTypes.Gold:
                if (playerUnit == null)
                    return false;
                return PlayerCoinCounter.I.TrySpendCoins(playerUnit.Team, value);
            case CurrencyTypes.Tower:
                if (playerUnit == null || playerUnit.TowerBuilderModule == null)
                    return false;
                return playerUnit.TowerBuilderModule.TrySpendTower();
            case CurrencyTypes.MetaCurrency:
                return MetaCurrencyService.I != null && MetaCurrencyService.I.TrySpend(value);
            default:
                return false;
        }
    }

    // ---- IProductionProgress Implementation ----
    
    /// <summary>Находится ли объект сейчас "в производстве" (для UI прогресса)</summary>
    public bool IsProducing 
    { 
        get 
        { 
            // Only enabled HoldInRange objects report production. They count as producing while
            // held or while they are the focus of the assigned playerInteract.
            if (!_enabled || mode != InteractionMode.HoldInRange)
                return false;
            
            if (IsActivelyHeld)
                return true;
            if (playerInteract && playerInteract.CurrentInteractable == this)
                return true;
            return false;
        }
    }
    
    /// <summary>Прогресс производства 0..1</summary>
    public float Progress01 => Mathf.Clamp01(holdProgress01);
    
    /// <summary>Transform для позиционирования UI панели</summary>
    public Transform WorldTransform => Transform;
    
    /// <summary>Команда для отображения правильного цвета панели</summary>
    PlayerTeam IProductionProgress.Team => team;
    
    /// <summary>Общее время производства в секундах (для расчёта прогресса)</summary>
    public float TotalDurationSeconds => mode == InteractionMode.HoldInRange ? HoldSeconds : 0f;

    /// <summary>
    /// Fails when disabled or locked by someone else. A repeat lock by the same owner succeeds
    /// without re-firing onHoldStartTeam or reshowing the indicator.
    /// </summary>
    public bool TryLock(PlayerInteract interactor)
    {
        if (!_enabled)
            return false;
        // Если объект уже заблокирован другим игроком - отказ
        if (_isLocked && _lockOwner != interactor)
            return false;
        
        bool isAlreadyLocked = _isLocked && _lockOwner == interactor;
        // Блокируем за данным игроком
        _isLocked = true;
        _lockOwner = interactor;
        team = interactor.team;

        if (mode == InteractionMode.HoldInRange)
        {
            if (!isAlreadyLocked)
            {
                onHoldStartTeam?.Invoke(team);
                SetRadiusIndicatorActive(true);
            }
        }
        return true;
    }

    /// <summary>
    /// Only the current owner can release the lock; calls from anyone else do nothing.
    /// </summary>
    public void Unlock(PlayerInteract interactor, bool isSuccess = false)
    {
        if (_isLocked && _lockOwner == interactor)
        {
            _isLocked = false;
            _lockOwner = null;
            IsActivelyHeld = false;
            
            // Для HoldInRange оповещаем об отмене, если holding не завершился успешно
            
            if (mode == InteractionMode.HoldInRange)
            {
                SetRadiusIndicatorActive(false);
                if (!isSuccess)
                    onHoldCanceledTeam?.Invoke(team);
            }
        }
    }
    /// <summary>Заблокирован ли объект каким-либо игроком</summary>
    public bool IsLocked => _isLocked;

    /// <summary>Текущий владелец блокировки (PlayerInteract которого заблокировал)</summary>
    public PlayerInteract LockOwner => _lockOwner;

    /// <summary>
    /// Returns false for a null player or a disabled object; otherwise the player decides through
    /// TrySetFocus.
    /// </summary>
    public bool RequestFocus(PlayerInteract player)
    {
        if (player == null || !_enabled)
            return false;
        return player.TrySetFocus(this);
    }

    private bool _isLocked;
    private PlayerInteract _lockOwner;

    /// <summary>
    /// Writes the network cost directly and skips the lock and fixed-price checks in SetCost; it
    /// has no effect on clients.
    /// </summary>
    public void ResetCostToZero()
    {
        if (IsServer)
            _costNV.Value = 0;
    }

    /// <summary>
    /// Changes plain serialized fields on the server instance only; clients keep their own mode and
    /// holdSeconds.
    /// </summary>
    public void SetToInstantUse()
    {
        if (IsServer)
        {
            mode = InteractionMode.HoldInRange;
            holdSeconds = 0.01f;
        }
    }
}
