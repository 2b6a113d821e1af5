/*
 * Keeps a building's health in a networked variable that only the server writes, and turns it into
 * death, repair and invulnerability behaviour. TakeDamage runs the amount through
 * DamageCalculator, the incoming-damage listeners and the DamageReduction stat, while
 * TakeDirectDamage skips all three. OnNetHealthChanged watches for health crossing zero and calls
 * HandleDeathStateChanged for colliders, interaction, the repair panel and visuals. On the server
 * a death also goes through TryMarkDead, which raises Died once and then either runs a timed
 * repair coroutine or despawns the object. Invulnerability is recomputed from player-character and
 * key-building state before damage and when those states change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MoreMountains.Feedbacks;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Damageable для зданий: HP в [0..max], при 0 — смерть 1 раз, затем пауза и восстановление до 100%.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(ObjectHighlighter))]
public class BuildingDamageable
    : NetworkBehaviour
    , IDamageable
    , IUnitModule
    , IProductionProgress   // чтобы панель могла показывать прогресс восстановления
{
    [Header("Building Damageable")]
    [SerializeField, Tooltip("Задержка перед восстановлением здания после смерти, сек")]
    private const float respawnDelaySeconds = 25f;
    [SerializeField, Tooltip("VFX урона (как в SimpleDamageable)")]
    private MMF_Player damageFeedbackPlayer;

    [Header("Production Panel")]
    [Tooltip("Смещение панели прогресса относительно WorldTransform")]
    public Vector3 ProductionPanelOffset = Vector3.zero;

    // --- слушатели входящего урона до атаки/способностей ---
    [SerializeField] private List<IIncomingDamageListener> _incomingDamageListeners = new List<IIncomingDamageListener>();

    /// <summary>
    /// When true, a dead building is repaired by ServerRepairRoutine; when false, TryMarkDead
    /// despawns and destroys its network object instead.
    /// </summary>
    public bool IsAutoreapir = true;

    /// <summary>
    /// Raised on the server only, at most once per death; the once-only flag is cleared again when
    /// health returns above zero.
    /// </summary>
    public event Action<IDamageable> Died;

    private Unit _owner;
    private IStatsModule _stats;

    private PopUpsManager _popUpsManager;
    private HouseVisualHandler _houseVisualHandler;
    private PlayerInteractable _playerInteractable;
    private DamageBatchManager _damageBatch;
    private SpatialEntity _spatialEntity;

    // ----- Network State -----
    private NetworkVariable<float> _netHealth = new(
        0f,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server);

    // 0..1 — прогресс восстановления после смерти (для продюсера)
    private NetworkVariable<float> _netRepairProgress01 = new(
        0f,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server);

    /// <summary>
    /// Max health seen at the last stats update; OnStatsChanged compares the new max with it to
    /// know how much health to add or cut.
    /// </summary>
    private float _lastKnownMaxHealth;
    /// <summary>
    /// Handle of the running repair coroutine; while it is non-null no second one starts, and it is
    /// cleared when the routine ends or the object despawns.
    /// </summary>
    private Coroutine _repairRoutine;
    /// <summary>
    /// Only colliders this component itself turned off on death are stored, so revival re-enables
    /// those and leaves colliders that were already off untouched.
    /// </summary>
    private readonly List<Collider> _disabledColliders = new List<Collider>();
    private readonly List<Collider2D> _disabledColliders2D = new List<Collider2D>();

    // "Фаза" жизни для детекта переходов (клиент)
    private bool _isDeadLocal;
    /// <summary>
    /// Starts true and is set again on spawn; UpdateKeyBuildingInvulnerability returns early
    /// without an owner, so the building takes no damage until an owner is set and the state is
    /// recomputed.
    /// </summary>
    private bool invulnerable = true;

    // Только сервер: чтобы Died поднимался ровно 1 раз
    private bool _serverDeathRaised;

    // --- Debug ---
    [ContextMenu("Debug: нанести 10000 урона (убить)")]
    public void DebugDealDamage()
    {
        // Goes through the normal TakeDamage path, so invulnerability, the damage calculator,
        // listeners and reduction still apply and may stop the kill.
        TakeDamage(10000f, null); // null источник — будет обработано как Normal
    }

    #region IUnitModule, IDamageable properties

    public Unit Owner => _owner;
    public void Initialize(Unit owner) => _owner = owner;

    public Transform Transform => transform;
    public ulong NetId => NetworkObjectId;

    public bool isBuilding => true;
    public bool IsInvulnerable { get { return invulnerable; } set { invulnerable = value; } }

    /// <summary>
    /// Health of exactly 0 is the dead state; the death and revive checks in this class use the
    /// same greater-than-zero rule.
    /// </summary>
    public bool IsAlive => _netHealth.Value > 0f;

    #endregion

    #region Unity lifecycle

    private void Awake()
    {
        _houseVisualHandler = GetComponent<HouseVisualHandler>();
        // Searches inactive children too, so an interaction component on a disabled child is still
        // found.
        _playerInteractable = GetComponentInChildren<PlayerInteractable>(true);
        _spatialEntity = GetComponent<SpatialEntity>();
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();

        // Stats are fetched at spawn; before that MaxHealth falls back to 1.
        _stats = GetComponent<IStatsModule>();

        if (_stats != null)
        {
            _stats.StatsChanged += OnStatsChanged;
        }

        if (IsServer)
        {
            // Health starts full, with MaxHealth clamped to at least 1 so a fresh building never
            // spawns dead.
            float max = Mathf.Max(1f, MaxHealth);
            _netHealth.Value = max;
            _netRepairProgress01.Value = 0f;

            _lastKnownMaxHealth = max;
            _serverDeathRaised = false;
        }

        // Health is written before OnValueChanged is subscribed, so the initial fill fires no
        // revive transition; the local phase flag is seeded from the current value instead.
        _isDeadLocal = !IsAlive;

        _netHealth.OnValueChanged += OnNetHealthChanged;

        _popUpsManager = PopUpsManager.I;
        _damageBatch = DamageBatchManager.I;

        // Player-character death and resurrection can switch key-building protection, so each
        // building listens to these static events.
        Unit.playerCharacterDied += HandlePlayerCharacterDied;
        Unit.playerCharacterResurrected += HandlePlayerCharacterResurrected;

        PlayerBaseManager playerBaseManagr = PlayerBaseManager.I;
        if (playerBaseManagr!=null)
        {
            playerBaseManagr.PlayerBuildingsStateChanged += HandlePlayerBuildingsStateChanged;
        }

        invulnerable = true;
        // Recomputes the real protection state at once; without an owner the building stays
        // invulnerable.
        UpdateKeyBuildingInvulnerability();
    }

    public override void OnNetworkDespawn()
    {
        base.OnNetworkDespawn();

        if (_stats != null)
        {
            _stats.StatsChanged -= OnStatsChanged;
        }
        _netHealth.OnValueChanged -= OnNetHealthChanged;

        Unit.playerCharacterDied -= HandlePlayerCharacterDied;
        Unit.playerCharacterResurrected -= HandlePlayerCharacterResurrected;

        PlayerBaseManager playerBaseManagr = PlayerBaseManager.I;
        if (playerBaseManagr != null)
        {
            playerBaseManagr.PlayerBuildingsStateChanged -= HandlePlayerBuildingsStateChanged;
        }

        // Hides the repair panel in case the building is removed while dead.
        UIManager.I.HidePersistentProductionPanel(this);

        // Stops repair so the coroutine does not keep writing network variables after despawn.
        if (_repairRoutine != null)
        {
            StopCoroutine(_repairRoutine);
            _repairRoutine = null;
        }
    }

    public override void OnDestroy()
    {
        base.OnDestroy();

        // Repeats the despawn unsubscriptions for objects destroyed without a despawn; removing a
        // handler that is no longer attached to a C# event does nothing.
        if (_stats != null)
        {
            _stats.StatsChanged -= OnStatsChanged;
        }
        _netHealth.OnValueChanged -= OnNetHealthChanged;

        Unit.playerCharacterDied -= HandlePlayerCharacterDied;
        Unit.playerCharacterResurrected -= HandlePlayerCharacterResurrected;

        PlayerBaseManager playerBaseManagr = PlayerBaseManager.I;
        if (playerBaseManagr != null)
        {
            playerBaseManagr.PlayerBuildingsStateChanged -= HandlePlayerBuildingsStateChanged;
        }
    }

    #endregion

    #region Damage / Health API

    /// <summary>
    /// Только сервер меняет HP.
    /// </summary>
    public void TakeDamage(float amount, IDamageSource source)
    {
        // The server refreshes invulnerability before checking it; clients skip the refresh and
        // return a few lines below anyway.
        if (IsServer)
        {
            UpdateKeyBuildingInvulnerability();
        }

        if (invulnerable)
            return;

        if (!IsServer)
        {
            return; // клиент урон не наносит
        }

        // Dead buildings ignore damage, so health cannot drop again while repair is running.
        if (!IsAlive)
        {
            return; // мёртвый ничего не получает
        }

        // Итоговый урон и тип попадания (в т.ч. уклонение) считает DamageCalculator
        HitResult hr = DamageCalculator.CalculateDamage(_owner, source?.SourceUnit, amount, source);
        // From here amount is the calculator's final damage, not the raw input.
        amount = hr.FinalDamage;
        // An evade is still reported to the hit batch with zero damage so it can be shown, while
        // health stays unchanged.
        if (hr.Type == HitResultType.Evaded)
        {
            _damageBatch?.EnqueueHit(NetworkObjectId, 0f, HitResultType.Evaded,
                true, source != null ? source.Team : PlayerTeam.Neutral, Team);
            return;
        }

        if (amount <= 0f)
        {
            return;
        }

        // 1) Пропускаем входящий урон через каждый слушатель.
        // Это позволяет механике ауры поглотить урон ДО снижения урона по статам.
        for (int i = 0; i < _incomingDamageListeners.Count; i++)
        {
            // Listeners run in registration order, each receiving what the previous one left, and
            // once one absorbs everything the rest are skipped; for example 100 incoming, one
            // listener absorbs 30, the next sees 70.
            amount = _incomingDamageListeners[i].OnIncomingDamage(amount, source?.SourceUnit, _owner);
            if (amount <= 0f)
                break;
        }

        // Full absorption by listeners is reported as a zero-damage Blocked hit.
        if (amount <= 0f)
        {
            _damageBatch?.EnqueueHit(NetworkObjectId, 0f, HitResultType.Blocked,
                true, source != null ? source.Team : PlayerTeam.Neutral, Team);
            return;
        }

        // 2) Снижение входящего урона (стата DamageReduction) — стакается с абилками.
        if (_stats != null)
        {
            // Reduction is clamped to 0..1, so a stat of 1.5 acts as 1 and removes all damage, and
            // a negative stat counts as 0; for example 70 with 0.25 reduction becomes 52.5.
            float reduction = Mathf.Clamp01(_stats.DamageReduction);
            amount = amount * (1f - reduction);
        }

        float cur = _netHealth.Value;
        // Health floors at 0, so overkill never drives it negative.
        float next = Mathf.Max(0f, cur - amount);

        // Damage that actually landed: with 40 health and 52.5 incoming, next is 0 and only 40
        // counts.
        float actuallyApplied = cur - next;

        // Writing the variable syncs it to clients and triggers OnNetHealthChanged, which starts
        // the death path when health reaches 0.
        _netHealth.Value = next;
        if (actuallyApplied > 0f)
        {
            // The hit batch gets the post-reduction amount (52.5 in the example), while statistics
            // below get only the applied part (40).
            _damageBatch?.EnqueueHit(NetworkObjectId, amount, hr.Type,
                true, source != null ? source.Team : PlayerTeam.Neutral, Team);
            // Only damage from a non-neutral team other than this building's is credited to the
            // attacker's statistics.
            if (source != null && source.Team != Team && source.Team != PlayerTeam.Neutral)
            {
                PlayerStatisticsManager.I?.AddDamage(source.Team, source.SourceName, actuallyApplied);
            }
        }
    }

    /// <summary>
    /// Applies raw damage that bypasses the calculator, listeners and DamageReduction; the optional
    /// flag lets it hit even an invulnerable building.
    /// </summary>
    public void TakeDirectDamage(float amount, IDamageSource source, bool isIgnoerInvulnerable =  false)
    {
        if (IsServer)
        {
            UpdateKeyBuildingInvulnerability();
        }

        if (invulnerable && !isIgnoerInvulnerable)
            return;

        if (!IsServer)
        {
            return; // клиент урон не наносит
        }

        if (!IsAlive)
        {
            return;
        }

        if (amount <= 0f)
        {
            return;
        }

        // DirectDamage игнорирует барьер и снижение урона (это урон "мимо" статов).
        float cur = _netHealth.Value;
        float next = Mathf.Max(0f, cur - amount);

        float actuallyApplied = cur - next;
        // A zero result means health was already 0, so nothing is written and no second death
        // transition can fire.
        if (actuallyApplied <= 0f)
        {
            return; // уже 0 — никаких повторных смертей
        }
        _netHealth.Value = next;
        if (actuallyApplied > 0f)
        {
            _damageBatch?.EnqueueHit(NetworkObjectId, amount, HitResultType.DirectDamage,
                true, source != null ? source.Team : PlayerTeam.Neutral, Team);
            if (source != null && source.Team != Team && source.Team != PlayerTeam.Neutral)
            {
                PlayerStatisticsManager.I?.AddDamage(source.Team, source.SourceName, actuallyApplied);
            }
        }
    }

    /// <summary>
    /// Server-only full heal used by the repair coroutine: it resets repair progress and clears the
    /// death flag so the next death raises Died again; on a dead building the write triggers the
    /// revive path in OnNetHealthChanged.
    /// </summary>
    public void RestoreFullHealth()
    {
        if (!IsServer)
            return;

        float max = Mathf.Max(1f, MaxHealth);
        _netHealth.Value = max;
        _netRepairProgress01.Value = 0f;

        _lastKnownMaxHealth = max;
        _serverDeathRaised = false;
    }

    /// <summary>
    /// Серверная регенерация.
    /// Прибавляет HP до MaxHealth. На мёртвом здании (0) — no-op.
    /// </summary>
    public void RestoreHealth(float amount)
    {
        // Heals only living buildings, since a dead one waits for RestoreFullHealth; the amount is
        // added and capped at max, so 90 plus 20 with max 100 gives 100.
        if (!IsServer) return;
        if (!IsAlive) return;

        float max = Mathf.Max(1f, MaxHealth);
        float next = Mathf.Min(max, _netHealth.Value + amount);
        _netHealth.Value = next;
    }

    public float CurrentHealth => _netHealth.Value;
    /// <summary>
    /// Falls back to 1 when no stats module is present.
    /// </summary>
    public float MaxHealth => _stats != null
                               ? _stats.MaxHealth
                               : 1f;

    
    /// <summary>
    /// Neutral until Initialize sets the owner.
    /// </summary>
    public PlayerTeam Team => _owner != null ? _owner.Team : PlayerTeam.Neutral;

    #endregion

    #region StatsChanged handling (server only)

    /// <summary>
    /// Keeps health in step with max-health changes on the server: a rise adds the same amount to
    /// current health, a fall only trims health above the new max. Example: max 100 to 150 at 60
    /// health gives 110, then 150 to 80 gives 80, while at 60 health a fall to 80 leaves 60.
    /// </summary>
    private void OnStatsChanged()
    {
        if (!IsServer)
            return;

        float newMax = MaxHealth;
        if (newMax <= 0f)
            newMax = 1f;

        // мёртвое — просто обновляем границу
        if (!IsAlive)
        {
            // A dead building only records the new max, because RestoreFullHealth reads MaxHealth
            // directly later.
            _lastKnownMaxHealth = newMax;
            return;
        }

        // If no max was recorded yet, the new max stands in as the old one, so no health is added.
        float oldMax = (_lastKnownMaxHealth > 0f) ? _lastKnownMaxHealth : newMax;

        if (newMax > oldMax)
        {
            float delta = newMax - oldMax;
            _netHealth.Value = Mathf.Min(newMax, _netHealth.Value + delta);
        }
        else if (newMax < oldMax)
        {
            if (_netHealth.Value > newMax)
            {
                _netHealth.Value = newMax;
            }
        }

        _lastKnownMaxHealth = newMax;
    }

    #endregion

    #region Repair routines (server only)

    /// <summary>
    /// Runs on the server after a death; progress is recomputed each frame from the start and end
    /// times rather than accumulated, so 10 seconds into a 25-second repair it reads 0.4 at any
    /// frame rate.
    /// </summary>
    private IEnumerator ServerRepairRoutine()
    {
        float duration = Mathf.Max(0.01f, respawnDelaySeconds);
        float startTime = Time.time;
        float endTime = startTime + duration;

        // The loop also exits early if something else revives the building or the object stops
        // being the server.
        while (IsServer && !IsAlive && Time.time < endTime)
        {
            float t = Mathf.InverseLerp(startTime, endTime, Time.time);
            _netRepairProgress01.Value = t;
            yield return null;
        }

        // Heals only if still dead, so an earlier revive is not followed by a second full heal.
        if (IsServer && !IsAlive)
        {
            RestoreFullHealth();
        }

        _repairRoutine = null;
    }

    #endregion

    #region Death / Respawn visuals+physics (clients & host)

    /// <summary>
    /// Runs for each alive/dead transition seen locally; the guard makes repeated calls with the
    /// same state do nothing, which also keeps the collider lists from being filled twice.
    /// </summary>
    private void HandleDeathStateChanged(bool isDeadNow)
    {
        if (_isDeadLocal == isDeadNow)
            return;

        _isDeadLocal = isDeadNow;

        if (_playerInteractable != null)
        {
            // Interaction is switched off while dead, so players cannot use a destroyed building.
            _playerInteractable.GetComponent<Collider>().enabled = !isDeadNow;
            _playerInteractable.SetEnabled(!isDeadNow); 
        }

        if (isDeadNow)
        {
            // --- УМЕРЛО ---
            _owner.PlayDeathSound();
            // Shows the repair progress panel, which reads this object's IProductionProgress
            // members.
            var panel = UIManager.I.ShowPersistentProductionPanel(this);
            if (panel != null)
            {
                panel.SetOffset(ProductionPanelOffset);
            }
            DisableChildColliders();
        }
        else
        {
            // --- ВОЗРОДИЛИСЬ ---
            if (IsServer)
            {
                // The server clears progress so the panel starts from 0 on the next death.
                _netRepairProgress01.Value = 0f;
            }

            if (_spatialEntity != null)
            {
                _spatialEntity.IsValidTarget = true;
            }

            if (_houseVisualHandler != null)
            {
                _houseVisualHandler.RespawnVisual();
            }

            EnableChildColliders();

            UIManager.I.HidePersistentProductionPanel(this);
        }

        // A building dying or reviving can flip key-building protection, so it is recomputed here.
        UpdateKeyBuildingInvulnerability();

        if (IsServer)
        {
            // The server notifies the base manager, whose PlayerBuildingsStateChanged event makes
            // subscribed buildings recompute invulnerability; this is how key buildings lose
            // protection once all non-key buildings are dead.
            PlayerBaseManager.I?.NotifyPlayerBuildingsStateChanged();
        }
    }

    private void DisableChildColliders()
    {
        // Отключаем все коллайдеры дочерних объектов, чтобы предотвратить
        // случайное столкновение со зданием во время анимации уничтожения
        var childColliders = GetComponentsInChildren<Collider>(true);
        foreach (var collider in childColliders)
        {
            // Colliders on the root object stay on; only enabled child colliders are turned off
            // and recorded.
            if (collider != null && collider.transform != transform && collider.enabled)
            {
                collider.enabled = false;
                _disabledColliders.Add(collider);
            }
        }

        var childColliders2D = GetComponentsInChildren<Collider2D>(true);
        foreach (var collider in childColliders2D)
        {
            if (collider != null && collider.transform != transform && collider.enabled)
            {
                collider.enabled = false;
                _disabledColliders2D.Add(collider);
            }
        }
    }

    private void EnableChildColliders()
    {
        // Null entries are skipped because a child collider may be destroyed while the building is
        // dead.
        foreach (var collider in _disabledColliders)
        {
            if (collider != null) collider.enabled = true;
        }
        _disabledColliders.Clear();

        foreach (var collider in _disabledColliders2D)
        {
            if (collider != null) collider.enabled = true;
        }
        _disabledColliders2D.Clear();
    }

    #endregion

    #region NetworkVariable callback

    private void OnNetHealthChanged(float oldVal, float newVal)
    {
        // Only crossings of zero matter; damage that leaves health positive causes no phase
        // change.
        bool wasAlive = oldVal > 0f;
        bool nowAlive = newVal > 0f;

        // переход жив -> мёртв
        bool died = wasAlive && !nowAlive;
        // переход мёртв -> жив
        bool revived = !wasAlive && nowAlive;

        if (died)
        {
            HandleDeathStateChanged(true);

            if (IsServer)
            {
                // Only the server raises Died and starts repair or despawn.
                TryMarkDead();
            }
        }
        else if (revived)
        {
            HandleDeathStateChanged(false);

            if (IsServer)
            {
                // Re-arms Died for the next death.
                _serverDeathRaised = false;
            }
        }
    }

    #endregion

    #region Hit / death surface effects

    /// <summary>
    /// Visual feedback only: positive damage of the damaging hit types spawns a number, plays a hit
    /// sound and the damage feedback, while evades, blocks, barrier hits and other types show
    /// nothing.
    /// </summary>
    public void ShowHitResultLocally(HitResult hitResult)
    {
        switch (hitResult.Type)
        {
            case HitResultType.Normal:
            case HitResultType.Crit:
            case HitResultType.DirectDamage:
            case HitResultType.MegaCrit:
                if(hitResult.FinalDamage>0)
                {
                    _popUpsManager.SpawnDamageNumber(transform, hitResult.FinalDamage);
                    _owner.PlayHitSound();
                    PlayDamageFeedback();
                }
                break;
            case HitResultType.Evaded:
            case HitResultType.Blocked:
            case HitResultType.Barrier:
            default:
                return;
        }
    }

    /// <summary>
    /// Looks up a child feedback player by object name and caches it; if none is found, the search
    /// repeats on every hit.
    /// </summary>
    private void EnsureDamageFeedback()
    {
        if (damageFeedbackPlayer != null)
            return;

        var players = GetComponentsInChildren<MMF_Player>(true);
        string expectedName = "Feel_Building_Damage";

        for (int i = 0; i < players.Length; i++)
        {
            var p = players[i];
            if (p != null && p.gameObject.name == expectedName)
            {
                damageFeedbackPlayer = p;
                break;
            }
        }
    }

    private void PlayDamageFeedback()
    {
        EnsureDamageFeedback();
        damageFeedbackPlayer?.PlayFeedbacks();
    }

    #endregion

    /// <summary>
    /// Rejects null and duplicate listeners; registration order is the order in which TakeDamage
    /// consults them.
    /// </summary>
    public void AddIncomingDamageListener(IIncomingDamageListener listener)
    {
        if (listener != null && !_incomingDamageListeners.Contains(listener))
            _incomingDamageListeners.Add(listener);
    }

    #region Helpers

    /// <summary>
    /// The guards make this run once per death on the server, and only while health is still 0.
    /// </summary>
    private void TryMarkDead()
    {
        if (!IsServer)
            return;
        if (_serverDeathRaised)
            return;
        if (IsAlive)
            return; // уже жив

        _serverDeathRaised = true;

        // Поднимаем Died один раз
        Died?.Invoke(this);

        // Died is raised before repair or despawn, so subscribers still see a live object.
        if (IsAutoreapir)
        {
            // Запускаем корутину восстановления (сервер только)
            if (_repairRoutine == null)
            {
                // Only one repair coroutine runs at a time.
                _repairRoutine = StartCoroutine(ServerRepairRoutine());
            } 
        } else
        {
            // Without auto-repair the network object is despawned and destroyed.
            this.NetworkObject.Despawn(true);
        }
    }


    private void HandlePlayerCharacterDied(Unit deadUnit)
    {
        UpdateKeyBuildingInvulnerability();
    }

    private void HandlePlayerCharacterResurrected(Unit resurrectedUnit)
    {
        UpdateKeyBuildingInvulnerability();
    }

    private void HandlePlayerBuildingsStateChanged()
    {
        UpdateKeyBuildingInvulnerability();
    }

    /// <summary>
    /// Decides protection in order: no owner leaves the flag unchanged; two living player
    /// characters make the building invulnerable; otherwise ordinary buildings are vulnerable, and
    /// key buildings are vulnerable only when the base manager reports all non-key buildings dead,
    /// staying protected if there is no manager.
    /// </summary>
    private void UpdateKeyBuildingInvulnerability()
    {
        if (_owner == null)
        {
            return;
        }

        if (AreBothPlayerCharactersAlive())
        {
            invulnerable = true;
            return;
        }

        if (!_owner.isKeyBuilding)
        {
            invulnerable = false;
            return;
        }

        PlayerBaseManager playerBuildingsManager = PlayerBaseManager.I;
        if (playerBuildingsManager == null)
        {
            invulnerable = true;
            return;
        }

        bool allNonKeyBuildingsDead = playerBuildingsManager.AreAllNonKeyBuildingsDead();
        invulnerable = !allNonKeyBuildingsDead;
    }

    /// <summary>
    /// True only with at least two player characters and none of them dead; a dead one returns
    /// false at once, so one alive and one dead gives false, and a single character also gives
    /// false.
    /// </summary>
    private bool AreBothPlayerCharactersAlive()
    {
        List<Unit> allPlayerUnits = PlayerGameDataManager.I.GetAllPlayerUnits();
        int aliveCount = 0;

        for (int i = 0; i < allPlayerUnits.Count; i++)
        {
            Unit unit = allPlayerUnits[i];
            if (unit == null || !unit.isPlayerCharacter)
            {
                continue;
            }

            if (unit.IsDead)
            {
                return false;
            }

            aliveCount++;
        }

        return aliveCount >= 2;
    }
    #endregion

    #region IProductionProgress (для панели восстановления здания)

    /// <summary>
    /// Drives the repair panel: active while dead and while progress is below 1.
    /// </summary>
    public bool IsProducing
        => !IsAlive && _netRepairProgress01.Value < 1f;

    /// <summary>
    /// Прогресс от 0 до 1 (сервер → синк в клиенты).
    /// 0 при смерти, 1 при восстановлении.
    /// </summary>
    public float Progress01
        => Mathf.Clamp01(_netRepairProgress01.Value);

    public Transform WorldTransform
        => transform;

    /// <summary>
    /// Explicit interface member that forwards to the owner-based Team.
    /// </summary>
    PlayerTeam IProductionProgress.Team => Team;

    /// <summary>
    /// Полная длительность восстановления, сек.
    /// </summary>
    public float TotalDurationSeconds
        => Mathf.Max(0.01f, respawnDelaySeconds);

    #endregion
}
