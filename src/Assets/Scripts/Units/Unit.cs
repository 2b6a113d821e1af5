/*
 * Acts as the networked hub of a unit, with no logic of its own beyond wiring and networking.
 * Awake caches the sibling and child modules, initializes every IUnitModule it finds (inactive
 * ones included) and hooks the damageable's Died event. The server-gated Order methods forward
 * commands to the movement, attack and ability modules. Death starts in OnDied on the server,
 * which sends OnDiedRPC to all peers; player characters turn into ghosts and wait for respawn,
 * while other units play death VFX and are despawned by a server coroutine. OnNetworkDespawn
 * resets the cached state so the same object can be spawned again.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using TorreTo.Audio;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

[RequireComponent(typeof(NetworkObject))]
public class Unit : NetworkBehaviour
{
    [SerializeField] private string unitName = "Unit";

    /// <summary>
    /// Only the server may write this value, through SetTeam. Every peer reads it, and each change
    /// runs the OnValueChanged handler set up in Awake.
    /// </summary>
    [SerializeField] NetworkVariable<PlayerTeam> team = new(PlayerTeam.Neutral, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    [SerializeField] public bool isPlayerCharacter;
    [SerializeField] private bool keyBuilding;
    [SerializeField] private Transform unitVisual;

    [SerializeField] private PlayerTeam initialTeam;
    /// <summary>Уничтожить объект после завершения эффектов смерти (для не-игровых юнитов)</summary>
    [SerializeField, Tooltip("Уничтожить объект после завершения эффектов смерти (для не-игровых юнитов)")]
    private bool destroyAfterDeathFeedback = true;
    /// <summary>Дополнительная пауза после завершения эффектов перед уничтожением, сек</summary>
    [SerializeField, Tooltip("Дополнительная пауза после завершения эффектов перед уничтожением, сек")]
    private float extraDeathDestroyDelay = 0.1f;
    /// <summary>Сколько монет выпадет при смерти этого юнита (суммарная стоимость)</summary>
    [SerializeField, Tooltip("Сколько монет выпадет при смерти этого юнита (суммарная стоимость)")]
    private int coinWorth = 0;
    [SerializeField] private bool isElite;

    public string UnitName => unitName;
    /// <summary>
    /// A unit counts as a building purely because it has no IMovementModule, so any unit without
    /// movement is treated as a building everywhere this flag is used.
    /// </summary>
    public bool isBuilding => _movement == null;
    public IStatsModule stats => _stats;

    public PlayerTeam Team => team.Value;

    private IMovementModule _movement;
    private ResurrectionModule _resurrection;
    private CoinPickupModule _coinPickup;
    private CollectablePickupModule _collectablePickup;
    private TowerBuilderModule _towerBuilderModule;

    private IAttackModule _attack;
    private IDamageable _damageable;
    private IStatsModule _stats;
    private AbilityModule _abilities;
    private AnimatorUnitModule _animatorModule;
    private IWeaponControlModule _weaponControl;

    private UnitVFXModule _vfxModule;
    
    private BossModule _bossModule;

    public ViewModule ViewModule;
    public UnitSoundPlayer soundPlayer;
    public VoiceModule voiceModule;

    private Coroutine _serverDeathRoutine;
    private bool _deathVfxPlayed;
    private bool? _playerControlledCached;
    private Collider _collider;

    public static event System.Action<Unit> playerCharacterDied;
    public static event System.Action<Unit> playerCharacterResurrected;
    public static event System.Action<Unit> unitSpawned;
    public static event System.Action<Unit, bool> unitActiveStateChanged;
    public static event System.Action<Unit, PlayerTeam, PlayerTeam> unitTeamChanged;
    public static event System.Action<PlayerTeam> keyBuildingDestroyed;

    public static event System.Action<Unit> unitDiedAllClients;
    public event System.Action<PlayerTeam, PlayerTeam> TeamChanged;

    private UnitVisionModule _vision;
    private PlayerInteract _playerInteract;
    private HeroMaterialSwitcher _heroMaterialSwitcher;
    private SpatialEntity _spatialEntity;

    public IMovementModule Movement => _movement;
    public IAttackModule Attack => _attack;
    public IDamageable Damageable => _damageable;
    public IStatsModule Stats => _stats;
    public AbilityModule Abilities => _abilities;
    public ResurrectionModule Resurrection => _resurrection;
    public AnimatorUnitModule animatorUnitModule => _animatorModule;
    public IWeaponControlModule WeaponControl => _weaponControl;
    public UnitVisionModule Vision => _vision;
    public PlayerInteract PlayerInteract => _playerInteract;
    public UnitVFXModule VFXModule => _vfxModule;
    public SpatialEntity SpatialEntity => _spatialEntity;
    public TowerBuilderModule TowerBuilderModule => _towerBuilderModule;
    public bool isKeyBuilding => keyBuilding;

    /// <summary>
    /// Dead when the damageable reports not alive, or once the death-feedback flag is set. The flag
    /// is set by OnDiedRPC for players and by PlayDeathFeedbackLocal for other units, and is
    /// cleared on enable, despawn, resurrection and RefreshDeathFeedbackPlayers.
    /// </summary>
    public bool IsDead => (_damageable != null && !_damageable.IsAlive) || _deathVfxPlayed;
    public bool isBoss => _bossModule != null;
    public bool isEliteUnit => isElite || isBoss;
    public int CoinWorth => coinWorth;
    /// <summary>
    /// A boss is also elite, so the boss check must come first: a boss gives 50, an elite non-boss
    /// gives 10 and any other unit gives 1.
    /// </summary>
    public float CoinValueByTier => isBoss ? 50 : (isEliteUnit ? 10 : 1);
    
    private Collider[] _colliders;
    private ObstacleAvoidanceType? _originalAvoidance;

    public Transform UnitVisual => unitVisual != null ? unitVisual : transform;

    public bool IsPlayerControlled
    {
        get
        {
            // Кэшируем — компонент не меняется в runtime, IsPlayerControlled вызывается
            // несколько раз за кадр (UpdatePlayerControllableRim, InteractionModule и т.д.)
            if (!_playerControlledCached.HasValue)
                _playerControlledCached = GetComponent<PlayerNetworkSetup>() != null;
            // The cached value is never reset, so adding or removing PlayerNetworkSetup after the
            // first read is not picked up.
            return _playerControlledCached.Value;
        }
    }

    public bool CanMove => _movement != null;
    public bool CanAttack => _attack != null;
    public bool CanBeDamaged => _damageable != null;

    Transform _lastFollowTarget;
    Vector3 _lastFollowOffset;
    Vector3? _lastMoveDestination;

    public Transform LastFollowTarget => _lastFollowTarget;
    public Vector3 LastFollowOffset => _lastFollowOffset;
    public Vector3? LastMoveDestination => _lastMoveDestination;

    Vector3? _castForwardOverride;
    float _spawnTime;

    /// <summary>Возраст юнита в секундах с момента спавна (Time.time - _spawnTime)</summary>
    public float Age => Time.time - _spawnTime;

    /// <summary>
    /// Stores a horizontal, unit-length direction for the next cast to consume.
    /// </summary>
    public void SetCastForwardOverride(Vector3 dir)
    {
        dir.y = 0;
        // Directions that are nearly vertical or zero are ignored and any earlier override is
        // kept. For example, (0, 5, 0.005) flattens to (0, 0, 0.005), whose squared length of
        // 0.000025 is below 0.0001.
        if (dir.sqrMagnitude < 0.0001f) return;
        _castForwardOverride = dir.normalized;
    }

    /// <summary>
    /// Works as a one-shot read: a successful call clears the override, so the next call returns
    /// false until SetCastForwardOverride is called again.
    /// </summary>
    public bool TryConsumeCastForwardOverride(out Vector3 dir)
    {
        if (_castForwardOverride.HasValue)
        {
            dir = _castForwardOverride.Value;
            _castForwardOverride = null;  // ← очищаем!
            return true;
        }
        dir = default;
        return false;
    }

    void Awake()
    {
        // Every module reference is cached before the Initialize loop, so modules can already use
        // the Unit's accessors while they initialize.
        _collider = GetComponent<Collider>();
        _movement = GetComponent<IMovementModule>();
        _attack = GetComponent<IAttackModule>();
        _damageable = GetComponent<IDamageable>();
        _stats = GetComponent<IStatsModule>();
        _abilities = GetComponent<AbilityModule>();
        _animatorModule = GetComponent<AnimatorUnitModule>();
        _weaponControl = GetComponent<IWeaponControlModule>();
        _vfxModule = GetComponent<UnitVFXModule>();
        _bossModule = GetComponent<BossModule>();
        _resurrection = GetComponentInChildren<ResurrectionModule>(true);
        _vision = GetComponentInChildren<UnitVisionModule>();
        _playerInteract = GetComponentInChildren<PlayerInteract>();
        _heroMaterialSwitcher = GetComponentInChildren<HeroMaterialSwitcher>(true);
        _spatialEntity = GetComponent<SpatialEntity>();
        _colliders = GetComponentsInChildren<Collider>(true);
        _coinPickup = GetComponentInChildren<CoinPickupModule>(true);
        _collectablePickup = GetComponentInChildren<CollectablePickupModule>(true);
        _towerBuilderModule = GetComponentInChildren<TowerBuilderModule>();
        RefreshDeathFeedbackPlayers();
        soundPlayer = GetComponent<UnitSoundPlayer>();
        voiceModule = GetComponent<VoiceModule>();
        foreach (var m in GetComponentsInChildren<IUnitModule>(true))
        {
            m.Initialize(this);
        }

        // Paired with the unsubscription in OnDestroy. A unit without IDamageable never enters the
        // death flow.
        if (_damageable != null)
            _damageable.Died += OnDied;

        // Applies the vision layer for the current team before the change handler exists, so a
        // unit that starts Neutral still gets the right layer.
        HandleLayerTeam();
        
        team.OnValueChanged += (previous, current) =>
        {
            HandleLayerTeam();
            TeamChanged?.Invoke(previous, current);
            unitTeamChanged?.Invoke(this, previous, current);
        };

        // Синхронизация начального значения
        if (team.Value != PlayerTeam.Neutral)
        {
            // Raises only the instance event, not the static unitTeamChanged, and only when the
            // team is not Neutral. It reports Neutral as the previous team.
            TeamChanged?.Invoke(PlayerTeam.Neutral, team.Value);
        }

        // Registration is repeated in OnNetworkSpawn, and the only unregistration is in
        // OnNetworkDespawn.
        UnitManager.I?.RegisterUnit(this, _collider);
    }

    /// <summary>
    /// Clearing the flag leaves IsDead depending on the damageable alone.
    /// </summary>
    public void RefreshDeathFeedbackPlayers()
    {
        _deathVfxPlayed = false;
    }

    public void UpdateVFXModule()
    {
        // Module references are refreshed only for buildings, but the death flag is cleared for
        // every unit.
        if (isBuilding) _vfxModule?.UpdateReferences(isBuilding);
        RefreshDeathFeedbackPlayers();
    }
    
    public void SetTeam(PlayerTeam newTeam)
    {
        // Calls made on clients are silently dropped. A server write replicates and triggers the
        // team handler on each peer.
        if (!IsServer)
        {
            return;
        }

        this.team.Value = newTeam;
    }

    private void HandleLayerTeam()
    {
        // Neutral maps to EnemyUnitVision and any other team maps to PlayerUnitVision. The layer
        // is set on the vision module's own GameObject only.
        string layerName = team.Value == PlayerTeam.Neutral ? "EnemyUnitVision" : "PlayerUnitVision";
        UnitVisionModule visionModule = GetComponentInChildren<UnitVisionModule>();
        if (visionModule != null){
            visionModule.gameObject.layer = LayerMask.NameToLayer(layerName);
        }
    }

    void OnEnable()
    {
        // Age counts from the last enable here, and again from OnNetworkSpawn, whichever happens
        // later.
        _spawnTime = Time.time;
        _deathVfxPlayed = false;
        unitActiveStateChanged?.Invoke(this, true);
        // If the manager does not exist yet when the unit is enabled, this unit never receives
        // level-up callbacks during that enable.
        if (PlayerGameDataManager.I != null)
        {
            PlayerGameDataManager.I.OnLevelUp += ProceedHeroLevelUp;
        }
    }

    void OnDisable()
    {
        unitActiveStateChanged?.Invoke(this, false);
        if (PlayerGameDataManager.I != null)
        {
            PlayerGameDataManager.I.OnLevelUp -= ProceedHeroLevelUp;
        }
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        _spawnTime = Time.time;
        UnitManager.I?.RegisterUnit(this,_collider);
        unitSpawned?.Invoke(this);
    }

    /// <summary>
    /// Undoes death and order state so a pooled object comes back alive: it clears flags and
    /// memories and re-enables every collider that OnDiedRPC disabled.
    /// </summary>
    public override void OnNetworkDespawn()
    {
        base.OnNetworkDespawn();
        UnitManager.I?.UnregisterUnit(this);
        _deathVfxPlayed = false;
        _serverDeathRoutine = null;
        _castForwardOverride = null;
        _lastFollowTarget = null;
        _lastFollowOffset = Vector3.zero;
        _lastMoveDestination = null;

        for (int i = 0; i < _colliders.Length; i++)
        {
            var c = _colliders[i];
            if (c != null)
                c.enabled = true;
        }
        
        var agent = GetComponent<NavMeshAgent>();
        // Avoidance is restored only if a value was saved earlier, and the saved value is then
        // cleared.
        if (agent != null && _originalAvoidance.HasValue)
        {
            agent.obstacleAvoidanceType = _originalAvoidance.Value;
        }

        _originalAvoidance = null;

        // Player characters keep their buffs across a despawn; every other unit loses them.
        if (!isPlayerCharacter && BuffService.I != null)
        {
            BuffService.I.RemoveBuffs(this);
        }
        // This also stops any pending death or despawn coroutine and any invulnerability timer.
        StopAllCoroutines();
    }

    public override void OnDestroy()
    {
        if (_damageable != null)
            _damageable.Died -= OnDied;
    }


    public void PlayAttackSound()
    {
        soundPlayer.PlayIfConfigured(soundPlayer.AttackEvent);
    }

    public void PlayHitSound()
    {
        // The sound methods do nothing when the unit has no UnitSoundPlayer.
        if (soundPlayer == null) return;

        soundPlayer.PlayIfConfigured(soundPlayer.HitEvent);
    }
    
    public void PlayDeathSound()
    {
        if (soundPlayer == null) return;
        
        soundPlayer?.PlayIfConfigured(soundPlayer.DeathEvent);
    }

    /// <summary>Серверный юнит телепортируется — всем клиентам показ VFX исчезновения.</summary>
    public void ServerPlayRelocationDespawnVFX()
    {
        // Does nothing on clients; on the server the RPC plays the VFX on every peer, host
        // included.
        if (!IsServer) return;
        PlayRelocationDespawnVFXRPC();
    }

    /// <summary>Серверный юнит появился после телепорта — всем клиентам показ VFX появления.</summary>
    public void ServerPlayRelocationSpawnVFX()
    {
        if (!IsServer) return;
        PlayRelocationSpawnVFXRPC();
    }

    /// <summary>
    /// VFX для автоматического переноса гарнизона в главную башню: без смерти на клиентах и без дохода монет.
    /// </summary>
    [Rpc(SendTo.Everyone)]
    private void PlayRelocationDespawnVFXRPC()
    {
        _vfxModule?.PlayDespawnVFX();
    }

    [Rpc(SendTo.Everyone)]
    private void PlayRelocationSpawnVFXRPC()
    {
        _vfxModule?.PlaySpawnVFX();
    }

    /// <summary>
    /// Each peer with a damageable gets this callback, but only the server acts on it. The RPC then
    /// carries the death to every peer, the server included.
    /// </summary>
    void OnDied(IDamageable dmg)
    {
        if (IsServer)
        {
            if (keyBuilding)
            {
                // The event reports the team that owned the destroyed key building.
                keyBuildingDestroyed?.Invoke(team.Value);
            }
            
            if (isPlayerCharacter)
            {
                playerCharacterDied?.Invoke(this);
                // Shows the owner's respawn timer at 1 second. ResurrectPlayerUnitRPC hides it
                // again.
                ServerSendRespawnTimer(1f, visible: true);
            }

            OnDiedRPC();
        }
    }

    [Rpc(SendTo.Everyone)]
    private void OnDiedRPC()
    {
        // Skips a repeated death, for example a second RPC, once feedback has played. For players
        // the flag stays set until ResurrectPlayerUnitRPC clears it.
        if (_deathVfxPlayed) return;
        
        unitDiedAllClients?.Invoke(this);
        
        // Towers are buildings whose damageable is a BuildingDamageable. They keep their colliders
        // and are not despawned here.
        bool isTower = isBuilding && _damageable is BuildingDamageable;
        if (!isTower)
        {
            for (int i = 0; i < _colliders.Length; i++)
            {
                // The main collider, the one registered with UnitManager, stays enabled; child
                // colliders are disabled.
                if (_collider == _colliders[i]) continue;

                _colliders[i].enabled = false;
            }
        }

        if (_movement != null)
        {
            _movement.Stop();
        }

        if (isPlayerCharacter)
        {
            // Setting the flag makes IsDead true on every peer while the player character is a
            // ghost.
            _deathVfxPlayed = true;

            // Важно: ghost-оболочку ставим на ВСЕХ клиентах, не только у owner.
            _heroMaterialSwitcher?.SwitchToGhostMaterial();
            
            if (_weaponControl != null)
                foreach (var w in _weaponControl.Weapons)
                    if (w != null) w.ForceStopBurst();

            var agent = GetComponent<NavMeshAgent>();

            var movement = GetComponent<IMovementModule>();
            // Movement is stopped only on the server and the owner, which are the peers that drive
            // it.
            if (IsServer || IsOwner)
                movement.Stop();

            // Runs on every peer that receives the RPC. A respawn is scheduled only when
            // TryRespawnFromItem returns true.
            if (PlayerRespawnManager.I.TryRespawnFromItem(this))
            {
                PlayerRespawnManager.I.SchedulePlayerRespawn(this);
            }

            return;
        }

        // Показываем VFX на всех клиентах (включая хоста) независимо от типа.
        PlayDeathFeedbackLocal();

        // Сервер удаляет юнит после эффектов смерти; башни здесь не удаляются.
        if (IsServer && destroyAfterDeathFeedback && !isTower)
        {
            // The server despawns the unit only when destroyAfterDeathFeedback is set; otherwise
            // the dead unit stays spawned.
            StartServerDeathDespawnSequence();
        }

    }

    /// <summary>
    /// Runs on every peer. Health, colliders and target validity come back everywhere, and clearing
    /// the flag makes IsDead false again.
    /// </summary>
    [Rpc(SendTo.Everyone)]
    public void ResurrectPlayerUnitRPC()
    {
        _damageable?.RestoreFullHealth();
        _deathVfxPlayed = false;
        
        // Возвращаем основной материал на ВСЕХ клиентах.
        _heroMaterialSwitcher?.SwitchToHeroMaterial();

        for (int i = 0; i < _colliders.Length; i++)
        {
            _colliders[i].enabled = true;
        }

        if (_spatialEntity != null)
            _spatialEntity.IsValidTarget = true;

        // Only the server's call goes through, and it hides the timer on the owner.
        ServerSendRespawnTimer(0f, visible: false);

        if (IsServer && isPlayerCharacter)
        {
            playerCharacterResurrected?.Invoke(this);
        }
        // Local control and the invulnerability timer belong to the owner only.
        if (!IsOwner)
        {
            return;
        }

        GetComponent<KinematicPlayer>().enabled = true;
        StartCoroutine(InvulnerableCoroutione(PlayerRespawnManager.I.InvulnerableDuration));
        
    }
    /// <summary>
    /// Makes the owner's damageable invulnerable for the given number of seconds, then clears the
    /// flag.
    /// </summary>
    IEnumerator InvulnerableCoroutione(float duration)
    {
        Damageable.IsInvulnerable = true;
        yield return new WaitForSeconds(duration);
        Damageable.IsInvulnerable = false;
    }

    /// <summary>
    /// Only the owning client runs this: visible false hides the timer, otherwise the remaining
    /// seconds are shown.
    /// </summary>
    [Rpc(SendTo.Owner)]
    private void RespawnTimerRPC(float timeLeftSeconds, bool visible)
    {
        if (!visible)
        {
           UIManager.I.HideRespawnTimer();
           return;
        }
        UIManager.I.UpdateRespawnTimer(timeLeftSeconds);
    }

    public void ServerSendRespawnTimer(float timeLeftSeconds, bool visible)
    {
        if (!IsServer)
        {
            return;
        }

        RespawnTimerRPC(timeLeftSeconds, visible);
    }


    public void OrderMoveTo(Vector3 destination)
    {
        // Orders are ignored on clients and on dead units.
        if (!IsServer || IsDead) return;
        _movement?.MoveTo(destination);
        // The destination is remembered even when the unit has no movement module. It does not
        // clear an earlier follow memory.
        _lastMoveDestination = destination;
    }

    public void OrderFollow(Transform target, Vector3 offset)
    {
        if (!IsServer || IsDead || target == null) return;
        _movement?.Follow(target, offset);
        _lastFollowTarget = target;
        // The follow memory stays until ClearFollowMemory or a network despawn.
        _lastFollowOffset = offset;
    }

    public void OrderStop()
    {
        if (!IsServer || IsDead) return;
        _movement?.Stop();
    }
    // Боевое преследование цели с дистанциями атаки NavMeshAgent (без точки-трас в форвардер команды).
    public void SetMoveTarget(Transform target)
    {
        if (!IsServer || IsDead) return;

        // EntityMovement chases the target at attack range. Any other movement falls back to a
        // plain Follow with zero offset.
        if (_movement is EntityMovement entityMovement)
        {
            entityMovement.SetCombatTarget(target);
        }
        else
        {
            // Для монстров и других нестандартных видов движения откат на Follow без близости.
            _movement?.Follow(target, Vector3.zero);
        }
    }

    /// <summary>
    /// Unlike SetMoveTarget, this runs on any peer and also when the unit is dead.
    /// </summary>
    public void ClearMoveTarget()
    {
        if (_movement is EntityMovement entityMovement)
        {
            entityMovement.ClearCombatTarget();
        }
        else
        {
            _movement?.Stop();
        }
    }

    public bool HasEntityMovement => _movement is EntityMovement;

    public void ClearFollowMemory()
    {
        _lastFollowTarget = null;
        _lastFollowOffset = Vector3.zero;
    }

    public void OrderAttack(IDamageable target)
    {
        if (!IsServer || IsDead || target == null) return;
        _attack?.Attack(target);
    }

    /// <summary>
    /// Выбирает боевой ритм боссов/врагов, который заметно отличается от простого tower-rush:
    /// soft pressure / perimeter pressure / main push.
    /// </summary>
    public void ServerSetCombatStrategy(AICombatStrategyController.CombatStrategy strategy)
    {
        // Does nothing when the unit has no AICombatStrategyController.
        if (!IsServer) return;
        var controller = GetComponent<AICombatStrategyController>();
        if (controller != null)
        {
            controller.ServerSetStrategy(strategy);
        }
    }

    public void OrderCastAbility(int index)
    {
        // Only a dead unit is blocked here; there is no IsServer check.
        if (IsDead) return;
        _abilities?.TryCast(index);
    }

    void PlayDeathFeedbackLocal()
    {
        _vfxModule?.PlayDeathVFX();
        // Setting the flag makes IsDead true at once, even before the damageable changes state.
        _deathVfxPlayed = true;
    }

    /// <summary>
    /// Removes the unit without the death flow: no OnDied, no death VFX and no
    /// keyBuildingDestroyed.
    /// </summary>
    public void ServerDespawn()
    {
        if (!IsServer) return;
        if (!NetworkObject.IsSpawned) return;

        // Немедленно останавливаем движение
        _movement?.Stop();

        // Any pending death despawn is replaced, so only one despawn coroutine runs at a time.
        if (_serverDeathRoutine != null)
        {
            StopCoroutine(_serverDeathRoutine);
            _serverDeathRoutine = null;
        }

        // Синхронное VFX-событие — клиенты успеют получить до despawn
        PlayRelocationDespawnVFXRPC();

        // Короткая задержка перед despawn — минимальное перекрытие с DESTROY-пакетом
        _serverDeathRoutine = StartCoroutine(ServerDespawnSequence());
    }

    IEnumerator ServerDespawnSequence()
    {
        // The 0.15 s wait gives the despawn-VFX RPC time to reach clients before the object is
        // destroyed.
        yield return new WaitForSeconds(0.15f);

        // Checked again after the wait, since the object may have been despawned in the meantime.
        if (IsServer && NetworkObject.IsSpawned)
        {
            NetworkObject.Despawn(true);
        }
        _serverDeathRoutine = null;
    }

    void StartServerDeathDespawnSequence()
    {
        if (!IsServer)
        {
            return;
        }

        // A death despawn already in progress is left running, so a second death does not start
        // another one.
        if (_serverDeathRoutine != null)
        {
            return;
        }

        _serverDeathRoutine = StartCoroutine(ServerDeathSequence());
    }

    IEnumerator ServerDeathSequence()
    {
        float deathFxDuration = 3f;

        if (deathFxDuration > 0f)
        {
            // The wait is 3 seconds plus the extra delay, clamped to at least 0. The default 0.1
            // gives 3.1 s, and an extra of -1 gives 3 s.
            yield return new WaitForSeconds(deathFxDuration + Mathf.Max(0f, extraDeathDestroyDelay));
        }

        if (IsServer)
            NetworkObject.Despawn(true);
        _serverDeathRoutine = null;
    }

    void ProceedHeroLevelUp(PlayerTeam team, int level)
    {
        // Reacts only for player characters on the team that leveled up, so every such character
        // on that team plays the effect.
        if (isPlayerCharacter && Team == team)
        {
            _vfxModule.PlayLevelUpVFX();
            soundPlayer.PlayLevelUp();
        }
    }
}
