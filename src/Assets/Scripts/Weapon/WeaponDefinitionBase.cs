/*
 * Shared core for networked weapons mounted on a Unit: it finds targets, times bursts, plays the
 * attack animation and routes damage. Each frame, Update rescans on its own timer and ticks the
 * cooldown. When a live target is in range and no burst runs, ShootBurst starts
 * ServerBurstRoutine, which fits the animation into the cooldown, waits a pre-delay, then hands
 * the shots to the multi-target handler or to the handler chosen by fireMode. Handlers call back
 * through the IWeaponFireContext members to read range, retarget and call DoSingleShot. The server
 * applies damage directly, while a client predicts the hit, shows it and sends the result to the
 * server by RPC.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

[RequireComponent(typeof(WeaponStatsModule))]
public abstract partial class WeaponDefinitionBase : NetworkBehaviour, IDamageSource, IWeaponFireContext, IUnitModule
{
    [SerializeField] protected WeaponStats weaponStats;

    [SerializeField] protected WeaponStatsModule weaponStatsModule;

    [SerializeField] protected WeaponsSoundPlayer soundPlayer;

    /// <summary>
    /// Simultaneous and FanSpread pick their own handlers; Burst and any other value fall back to
    /// the burst handler.
    /// </summary>
    private IFireModeHandler ActiveFireModeHandler => fireMode switch
    {
        ProjectileFireMode.Simultaneous => _simultaneousHandler,
        ProjectileFireMode.FanSpread => _fanSpreadHandler,
        _ => _burstHandler
    };

    /// <summary>
    /// With sourceNameFromOwner set, the owning unit's name is reported instead of the weapon's
    /// display name.
    /// </summary>
    public string SourceName => sourceNameFromOwner ? Owner.UnitName : weaponStats.DisplayName.ToString();
    public Unit SourceUnit => Owner;

    public PlayerTeam Team => Owner != null ? Owner.Team : PlayerTeam.None;
    public WeaponStats WeaponStats => weaponStats;
    public bool IsActive => _isActive.Value;

    [SerializeField] private GameObject weaponView;
    [SerializeField] bool sourceNameFromOwner;

    [Header("Projectile Distribution")]
    [SerializeField][Tooltip("Если включено, проджектайлы распределяются по разным целям, а не очередью в одну.")]
    protected bool distributeProjectilesAcrossTargets = false;
    [SerializeField][Tooltip("Атаковать случайного врага вместо ближайшего (приоритет элитников сохраняется)")]
    protected bool randomTargetSelection = false;
    [SerializeField][Tooltip("Форсировать выстрел даже если цель пропала или умерла (через fallback TryDoShotWithoutLiveTarget).")]
    protected bool forceShot = false;

    protected virtual bool UseMultiTargetDistribution => distributeProjectilesAcrossTargets;
    /// <summary>Override in subclasses to always fire exactly 1 projectile (e.g. Fireball).</summary>
    protected virtual bool ForceSingleProjectile => false;

    public float Range => weaponStatsModule.Range;
    public float WeaponKnockback => weaponStatsModule != null ? weaponStatsModule.Knockback : 0f;

    public IDamageable currentTarget => _currentTarget;
    public IDamageable LastTarget => _lastTarget;

    public event System.Action<IDamageable> AttackPerformed;
    public event System.Action<WeaponDefinitionBase, bool> ActiveStateChanged;

    public event System.Action OnAttackCharge;  // Начало замаха
    public event System.Action OnAttackCast;    // Момент выстрела (для анимации)

    public Unit Owner => _owner;

    /// <summary>
    /// Floored at 0.01 s, so a zero or negative burstShotDelay still spaces the shots.
    /// </summary>
    protected float ShotInterval => Mathf.Max(0.01f, burstShotDelay);

    // =========================
    // Fire Mode
    // =========================

    [Header("Burst")]
    [SerializeField][Tooltip("Режим выпуска снарядов: Burst — очередью с задержкой, Simultaneous — все одновременно")]
    protected ProjectileFireMode fireMode = ProjectileFireMode.Burst;
    [SerializeField][Tooltip("Интервал между берстами (сек). Если 0 или меньше и включено использование статов — берётся AttackCooldown из статов")]
    protected float burstInterval = 0f; // 0 => use stats cooldown

    /// <summary>
    /// Only the server writes this value and every peer reads it; changes reach OnActiveChanged on
    /// each peer.
    /// </summary>
    [SerializeField] private Unity.Netcode.NetworkVariable<bool> _isActive = new(false, Unity.Netcode.NetworkVariableReadPermission.Everyone, Unity.Netcode.NetworkVariableWritePermission.Server);

    // === ANIMATION INTEGRATION ===
    [Header("Animation")]
    [SerializeField][Tooltip("Компонент Animation для проигрывания клипа атаки (опционально)")]
    private IWeaponAnimationController attackAnimationClip;
    [SerializeField][Tooltip("Задержка перед выстрелом после старта анимации, сек")]
    private float attackAnimationDelay = 0f;

    protected Unit _owner;
    protected IDamageable _currentTarget;
    protected IDamageable _lastTarget;
    /// <summary>
    /// Damage authority follows network ownership of this object, not the server role.
    /// </summary>
    protected bool IsDamageAuthority => IsOwner;
    protected float _cooldownLeft;
    protected float _nextScanTime;
    protected IStatsModule _stats;

    [Header("Behavior")]
    [SerializeField][Tooltip("Сохранять текущую цель, пока она в радиусе")]
    protected bool stickToCurrentTarget = true;
    [SerializeField][Tooltip("Минимальная задержка между выстрелами в очереди, сек")]
    protected float burstShotDelay = 0.06f;

    public void Awake()
    {
        // Searches inactive children too and replaces whatever was serialized, so the field
        // becomes null when no child controller exists and HasAttackAnimation turns false.
        attackAnimationClip = GetComponentInChildren<IWeaponAnimationController>(true);
    }

    /// <summary>
    /// A positive burstInterval wins; otherwise the module's cooldown is used, then the stats
    /// asset's, then 0. Example: burstInterval 0 with module cooldown 1.5 gives 1.5; burstInterval
    /// 2 gives 2 whatever the stats say. Negative results clamp to 0.
    /// </summary>
    protected virtual float GetInterBurstCooldown()
    {
        // Prefer explicit burstInterval; else use stats module Cooldown; else weaponStats Cooldown; else 0.
        var baseCd = weaponStatsModule != null ? weaponStatsModule.Cooldown
            : weaponStats != null ? weaponStats.Cooldown : 0f;
        if (burstInterval <= 0f) return Mathf.Max(0f, baseCd);
        return Mathf.Max(0f, burstInterval);
    }

    protected abstract float ScanInterval { get; }
    protected abstract LayerMask TargetMask { get; }
    protected abstract bool IncludeTriggers { get; }
    protected abstract float StickinessMultiplier { get; }
    [SerializeField][Tooltip("Фактор приоритета элитных целей по радиусу")] protected float ElitePriorityRangeFactor = 0.75f;
    protected abstract float PreAcquireMultiplier { get; }
    protected const int BufferSize = 32;

    protected bool _burstActive;
    protected Coroutine _burstRoutine;

    public override void OnNetworkSpawn()
    {
        var owner = GetComponentInParent<Unit>();
        Initialize(owner);

        _isActive.OnValueChanged += OnActiveChanged;
        // Applied once by hand because OnValueChanged reports only later changes, so the view
        // matches the value synced at spawn.
        ApplyActiveVisual(_isActive.Value);

        soundPlayer = GetComponent<WeaponsSoundPlayer>();
    }

    public override void OnNetworkDespawn()
    {
        base.OnNetworkDespawn();
        _isActive.OnValueChanged -= OnActiveChanged;

        // The running burst is stopped and its flag reset here directly rather than left to the
        // routine.
        if (_burstRoutine != null)
        {
            StopCoroutine(_burstRoutine);
            _burstRoutine = null;
        }
        _burstActive = false;
    }

    private void OnActiveChanged(bool previous, bool current)
    {
        ActiveStateChanged?.Invoke(this, current);
        ApplyActiveVisual(current);
    }

    public void ForceStopBurst()
    {
        if (_burstRoutine != null)
        {
            StopCoroutine(_burstRoutine);
            _burstRoutine = null;
        }
        _burstActive = false;
        // Unlike despawn, this also drops the target, so the next scan picks one afresh.
        _currentTarget = null;
    }

    private void ApplyActiveVisual(bool active)
    {
        if (weaponView != null)
            weaponView.SetActive(active);
    }

    public void PositionWeaponView(Transform slot)
    {
        if (weaponView == null || slot == null) return;

        weaponView.transform.SetPositionAndRotation(slot.position, slot.rotation);

        // Пересчитать офсеты
        var positioner = weaponView.GetComponent<WeaponPositioner>();
        if (positioner != null) positioner.RecacheOffsets();
    }

    // === SOUND METHODS ===
    public void PlayAttackSound()
    {
        if (soundPlayer != null)
            soundPlayer.PlayAttack();
    }

    public void PlayHitSound(Vector3? position = null)
    {
        if (soundPlayer != null)
            soundPlayer.PlayImpact(position);
    }

    public void SetActive(bool active)
    {
        // Clients only log a warning; the value changes once the server writes it and the network
        // variable syncs.
        if (!IsServer)
        {
            Debug.LogWarning("[WeaponDefinitionBase] SetActive can only be called on server");
            return;
        }

        _isActive.Value = active;
    }

    public virtual void Initialize(Unit owner)
    {
        _owner = owner;
        // Stats come from any parent, and the serialized weaponStatsModule is then replaced with
        // the component on this object, which RequireComponent keeps present.
        _stats = GetComponentInParent<IStatsModule>();

        // Получаем ссылки на новые модули
        weaponStatsModule = GetComponent<WeaponStatsModule>();
    }

    public virtual void ApplyProjectileSettings(GameObject prefabGO, float flightTime, float arcH)
    {
        // Base implementation does nothing - override in derived classes
    }

    protected virtual void Update()
    {
        if (_owner != null && _owner.IsDead)
        {
            _currentTarget = null;
            return;
        }

        // Scanning runs even while the weapon is inactive, so a target is already held when it is
        // switched on; the interval is floored at 0.02 s.
        if (Time.time >= _nextScanTime)
        {
            ScanForTarget();
            _nextScanTime = Time.time + Mathf.Max(0.02f, ScanInterval);
        }

        if (!IsActive) return;
        // The cooldown only ticks while the weapon is active, so an inactive weapon keeps its
        // remaining cooldown.
        if (_cooldownLeft > 0f) _cooldownLeft -= Time.deltaTime;

        if (_burstActive) return;

        if (_currentTarget != null && _currentTarget.IsAlive)
        {
            float dist = Vector3.Distance(transform.position, DamageableAimPoint.Get(_currentTarget));
            var weaponRange = Range;

            bool isPlayer = _owner != null && _owner.isPlayerCharacter;
            // Non-player owners keep a target out to Range times StickinessMultiplier (at least 1)
            // but fire only within Range. Example: with Range 10 and multiplier 1.5, a target at
            // 12 is kept without firing, and at 16 it is dropped so the next scan can pick
            // another.
            if (stickToCurrentTarget && !isPlayer)
            {
                var maxR = weaponRange * Mathf.Max(1f, StickinessMultiplier);
                if (dist <= maxR)
                {
                    if (_cooldownLeft <= 0f)
                    {
                        if (dist <= Range)
                        {
                            ShootBurst(_currentTarget);
                        }
                    }
                }
                else _currentTarget = null;
            }
            else
            {
                // Players, and weapons without stickiness, drop a target as soon as it leaves
                // Range.
                if (dist <= Range)
                {
                    if (_cooldownLeft <= 0f)
                    {
                        ShootBurst(_currentTarget);
                    }
                }
                else
                {
                    _currentTarget = null;
                }
            }
        }
    }

    /// <summary>
    /// Explicit attack order: the target must be alive, on another team and within Range. It
    /// becomes both the current and the last target, and if the cooldown is ready, ShootBurst
    /// restarts any running burst at it.
    /// </summary>
    public virtual void Attack(IDamageable target)
    {
        // Проверяем статус юнита
        if (_owner != null && _owner.IsDead)
        {
            return;
        }

        if (!IsActive) return;
        if (target == null || !target.IsAlive) return;
        if (_owner != null && target.Team == _owner.Team) return;

        if (Vector3.Distance(transform.position, DamageableAimPoint.Get(target)) > Range) return;

        _currentTarget = target;
        _lastTarget = target;

        if (_cooldownLeft <= 0f)
            ShootBurst(_currentTarget);
    }

    // Meele units should force nearest NO STICK
    protected virtual void ScanForTarget(bool forceNearestNoStick = false)
    {

        // Проверяем статус юнита - не сканируем цели, если юнит мёртв
        if (_owner != null && _owner.IsDead)
        {
            _currentTarget = null;
            return;
        }

        // Candidates are searched out to Range times PreAcquireMultiplier (at least 1), beyond
        // firing range, so a target is held before it comes into reach.
        var preR = Range * Mathf.Max(1f, PreAcquireMultiplier);

        bool isPlayer = _owner != null && _owner.isPlayerCharacter;

        // forceNearestNoStick overrides the sticky system
        if (!forceNearestNoStick && !isPlayer && stickToCurrentTarget && _currentTarget != null && _currentTarget.IsAlive)
        {
            // A kept target may stay out to the largest of 1, StickinessMultiplier and
            // PreAcquireMultiplier, times Range, so a target just pre-acquired is not dropped on
            // the next scan.
            var maxR = Range * Mathf.Max(1f, StickinessMultiplier, PreAcquireMultiplier);
            var maxR2 = maxR * maxR;
            if ((DamageableAimPoint.Get(_currentTarget) - transform.position).sqrMagnitude <= maxR2)
                return;
            _currentTarget = null;
        }

        // Both queries prefer elites within this radius, which is 0.75 of Range by default.
        float eliteR = Range * ElitePriorityRangeFactor;
        Vector3 center = transform.position;

        if (randomTargetSelection)
        {
            _currentTarget = SpatialGridQuery.FindRandomEnemyWithElitePriority(center, preR, eliteR, _owner.Team);
        }
        else
        {
            _currentTarget = SpatialGridQuery.FindNearestEnemyWithElitePriority(center, preR, eliteR, _owner.Team);
        }

        // _lastTarget keeps the most recent non-null result, while _currentTarget may become null.
        if (_currentTarget != null)
            _lastTarget = _currentTarget;
    }

    protected void ShootBurst(IDamageable target)
    {
        // Only one burst runs at a time: a running one is stopped and its flags are reset here
        // rather than by the routine's finally block.
        if (_burstRoutine != null)
        {
            StopCoroutine(_burstRoutine);
            _burstRoutine = null;
            _burstActive = false;
        }

        _burstActive = true;
        _burstRoutine = StartCoroutine(ServerBurstRoutine(target));
    }

    private IEnumerator ServerBurstRoutine(IDamageable target)
    {
        // ForceSingleProjectile caps the burst at one shot; otherwise it fires ProjectileCount
        // shots, at least 1.
        int shots = ForceSingleProjectile
            ? 1
            : Mathf.Max(1, weaponStatsModule.ProjectileCount);

        float baseCooldown = GetInterBurstCooldown();

        // === CAST SPEED: сжать клип так, чтобы он укладывался в баланс-кулдаун ===
        float playbackDuration = 0f;
        float baseAnimLen = 0f;
        float speedFactor = 1f;

        if (HasAttackAnimation)
        {
            baseAnimLen = attackAnimationClip.GetAnimationDuration();
            if (baseAnimLen > 0f)
            {
                // The clip is sped up only when it is longer than the cooldown. Example: a 1.2 s
                // clip with a 0.8 s cooldown plays at 1.5x for 0.8 s, while a 0.5 s clip stays at
                // 1x.
                if (baseCooldown > 0f && baseAnimLen > baseCooldown)
                    speedFactor = baseAnimLen / baseCooldown;

                attackAnimationClip.SetAnimationSpeed(speedFactor);
                playbackDuration = baseAnimLen / Mathf.Max(0.0001f, speedFactor);

                // Waits one frame after setting the speed; this wait sits outside the try, and
                // _burstActive stays set through it.
                yield return null;
            }
        }

        // The cooldown is set once the burst begins and is never shorter than the played clip, so
        // the next burst cannot start before the animation ends.
        try
        {
            // КД боя = баланс, но не меньше длительности анимации
            _cooldownLeft = Mathf.Max(baseCooldown, playbackDuration);

            // ЕДИНАЯ пре-задержка перед началом берста, одинаковая для всех режимов
            if (HasAttackAnimation)
            {
                TryPlayAttackAnimation();

                OnAttackAnimationStarted(target);

                // Пре-задержка: используем фактическую delay из клипа (pre-cast bars) — AttackAnimationDelay
                // Масштабируем delay в соответствии с speedFactor анимации.
                // Если delay не задана, берем небольшой минимум (0.03с), чтобы не мигало.
                float z = 0f;
                // The pre-delay shrinks with the clip. Example: a 0.3 s delay with a 1.2 s clip
                // played in 0.8 s gives 0.3 × 0.8 / 1.2 = 0.2 s. Any wait is at least 0.03 s, and
                // with no delay set exactly 0.03 s is used.
                if (attackAnimationDelay > 0f)
                {
                    if (baseAnimLen > 0f)
                    {
                        // масштаб задержки в зависимости от изменённой длины анимации
                        z = attackAnimationDelay * (playbackDuration > 0f ? (playbackDuration / baseAnimLen) : 1f);
                    }
                    else
                    {
                        z = attackAnimationDelay;
                    }
                }

                if (z > 0f)
                    yield return new WaitForSeconds(Mathf.Max(0.03f, z));
                else
                    yield return new WaitForSeconds(0.03f);
            }

            // Берст режим закончил пре-задержку — проверяем, что владелец всё ещё жив
            if (_owner != null && _owner.IsDead)
            {
                // Death during the pre-delay cancels the burst before any shot, and finally still
                // clears the flags.
                yield break;
            }


            // Distribution across targets bypasses fireMode; the multi-target handler is called
            // once, and the routine does not wait on it.
            if (UseMultiTargetDistribution)
            {
                FireMultiTargetBurst(shots);
            }
            else
            {
                var handler = ActiveFireModeHandler;
                IEnumerator shotRoutine = handler.ExecuteShots(shots, target, this);
                // The handler's enumerator is stepped by hand instead of nested, so the owner's
                // death can be checked between every step it yields.
                while (shotRoutine.MoveNext())
                {
                    if (_owner != null && _owner.IsDead)
                    {
                        yield break;
                    }

                    yield return shotRoutine.Current;
                }
            }
        }
        finally
        {
            // Reached on normal end and on yield break, so Update can start the next burst once
            // the cooldown allows.
            _burstActive = false;
            _burstRoutine = null;
        }
    }

    /// <summary>
    /// The handlers are static and shared by every weapon instance; each call receives the weapon
    /// itself as its context.
    /// </summary>
    private static readonly BurstFireHandler _burstHandler = new BurstFireHandler();
    private static readonly SimultaneousFireHandler _simultaneousHandler = new SimultaneousFireHandler();
    private static readonly MultiTargetFireHandler _multiTargetHandler = new MultiTargetFireHandler();
    private static readonly FanSpreadFireHandler _fanSpreadHandler = new FanSpreadFireHandler();

    protected virtual void FireMultiTargetBurst(int shots)
    {
        _multiTargetHandler.Execute(shots, this);
    }

    /// <summary>
    /// Allocates a new list on each call, sized for BufferSize entries, and fills it with the
    /// owner's enemies within Range.
    /// </summary>
    protected List<IDamageable> GatherAvailableTargets()
    {
        // Собираем всех доступных врагов в радиусе
        List<IDamageable> availableTargets = new List<IDamageable>(BufferSize);
        SpatialGridQuery.GatherEnemiesNonAlloc(
            transform.position,
            Range,
            _owner.Team,
            availableTargets);
        return availableTargets;
    }

    Transform IWeaponFireContext.WeaponTransform => transform;
    Unit IWeaponFireContext.Owner => _owner;
    float IWeaponFireContext.Range => Range;
    float IWeaponFireContext.ShotInterval => ShotInterval;
    bool IWeaponFireContext.HasAttackAnimation => HasAttackAnimation;

    /// <summary>
    /// The setter lets fire handlers switch or clear the target in the middle of a burst.
    /// </summary>
    IDamageable IWeaponFireContext.CurrentTarget
    {
        get => _currentTarget;
        set => _currentTarget = value;
    }

    void IWeaponFireContext.ScanForTarget(bool forceNearestNoStick) => ScanForTarget(forceNearestNoStick);
    void IWeaponFireContext.InvokeAttackCast() => InvokeAttackCast();
    void IWeaponFireContext.DoSingleShot(IDamageable target) => DoSingleShot(target);
    bool IWeaponFireContext.TryDoShotWithoutLiveTarget() => TryDoShotWithoutLiveTarget();
    List<IDamageable> IWeaponFireContext.GatherAvailableTargets() => GatherAvailableTargets();
    bool IWeaponFireContext.ForceShot => forceShot;

    /// <summary>
    /// A nullable end point that handlers can set through the context; null means no override.
    /// </summary>
    protected Vector3? _shotEndPositionOverride;

    Vector3? IWeaponFireContext.ShotEndPositionOverride
    {
        get => _shotEndPositionOverride;
        set => _shotEndPositionOverride = value;
    }
    float IWeaponFireContext.FanSpreadMaxAngle => fanSpreadMaxAngle;
    float IWeaponFireContext.FanSpreadAngleStep => fanSpreadAngleStep;
    [Header("Fan Spread")]
    [SerializeField][Tooltip("Максимальный угол дуги веера (градусы)")] protected float fanSpreadMaxAngle = 60f;
    [SerializeField][Tooltip("Желаемый угол между соседними снарядами (градусы). Уплотняется при превышении макс. дуги")] protected float fanSpreadAngleStep = 15f;

    /// <summary>
    /// Empty by default, so a burst that keeps this version goes through its timing but spawns
    /// nothing.
    /// </summary>
    protected virtual void DoSingleShot(IDamageable target)
    {
        // Базовая пустая реализация для классов-примесей (Directional и др.)
    }

    protected virtual void OnAttackAnimationStarted(IDamageable target)
    {
        // Выстрел должен произойти в конце pre-delay в ServerBurstRoutine
    }

    protected virtual bool TryDoShotWithoutLiveTarget()
    {
        return false;
    }

    protected void TryPlayAttackAnimation()
    {
        if (attackAnimationClip == null) return;

        // Вызываем событие начала замаха
        InvokeAttackCharge();

        // OnAttackCharge is raised before the clip starts, and the clip receives the current
        // target and Range.
        attackAnimationClip.PlayAttackAnimation(currentTarget, this.Range);
    }


    protected bool HasAttackAnimation => attackAnimationClip != null;
    protected float AttackAnimationDelay => attackAnimationDelay;

    public virtual Vector3 GetMuzzlePosition()
    {
        // The default muzzle sits 1.2 units above the weapon's pivot.
        return transform.position + Vector3.up * 1.2f;
    }

    // === NETWORK PACKET HELPERS ===

    // Helper: Получить NetworkObjectId из любого объекта, у которого есть такой компонент
    protected ulong GetNetId(object obj)
    {
        // ulong.MaxValue marks an object without a NetworkObject, and ResolveUnit treats it as no
        // unit.
        if (obj is Component c && c.TryGetComponent<NetworkObject>(out var no))
            return no.NetworkObjectId;
        return ulong.MaxValue;
    }

    // Helper: Найти Unit по ID в сцене
    protected Unit ResolveUnit(ulong id)
    {
        if (id == ulong.MaxValue) return null;
        // Looks only among spawned network objects, so it returns null when the id is unknown or
        // the object has no Unit.
        if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out var netObj))
            return netObj.GetComponent<Unit>();
        return null;
    }

    // === EVENT HELPERS ===
    protected void InvokeAttackPerformed(IDamageable target)
    {
        AttackPerformed?.Invoke(target);
    }

    /// <summary>Report an attack triggered externally (e.g. from Archer server-side impact).</summary>
    public void ReportAttackPerformed(IDamageable target)
    {
        // Null targets are ignored, so listeners never receive null from this path.
        if (target == null) return;
        InvokeAttackPerformed(target);
    }

    protected void InvokeAttackCharge()
    {
        OnAttackCharge?.Invoke();
    }

    protected void InvokeAttackCast()
    {
        OnAttackCast?.Invoke();
    }

    public void ApplyDamageFromProjectile(IDamageable target, float damage)
    {
        ApplyDamageFromProjectile(target, damage, null);
    }

    public void ApplyDamageFromProjectile(IDamageable target, float damage, IDamageSource sourceOverride)
    {
        if (target == null || !target.IsAlive) return;

        // With no override, this weapon is reported as the damage source.
        IDamageSource source = sourceOverride ?? this;

        // The server applies damage itself; a client only predicts and requests it below.
        if (IsServer)
        {
            target.TakeDamage(damage, source);
            return;
        }

        // РљР»РёРµРЅС‚: РїРѕРєР°Р·С‹РІР°РµРј VFX РјРіРЅРѕРІРµРЅРЅРѕ + РѕС‚РїСЂР°РІР»СЏРµРј РїСЂРµРґСЃРєР°Р·Р°РЅРЅРѕРµ Р·РЅР°С‡РµРЅРёРµ
        PredictAndRequestDamage(target, damage, source.SourceName);
    }

    private void PredictAndRequestDamage(IDamageable target, float baseDamage, string sourceNameOverride = null)
    {
        // Prediction covers only SimpleDamageable targets that have an owning unit; any other
        // target is skipped on the client.
        var simpleDamageable = target as SimpleDamageable;
        if (simpleDamageable == null) return;

        var victim = simpleDamageable.Owner;
        if (victim == null) return;

        // The client computes the hit itself, and the RPCs below send this same result to the
        // server.
        var result = DamageCalculator.CalculateDamage(victim, _owner, baseDamage, this);

        // РџСЂРѕРїСѓСЃРє вЂ” VFX СѓР¶Рµ РїРѕРєР°Р·Р°РЅ РІ CalculateDamage, РїСЂРѕСЃС‚Рѕ СѓРІРµРґРѕРјР»СЏРµРј СЃРµСЂРІРµСЂ
        if (result.Type == HitResultType.Evaded)
        {
            simpleDamageable.ShowHitResultLocally(result);
            if (sourceNameOverride != null)
                RequestPredictedDamageWithSourceServerRpc(target.NetId, result, sourceNameOverride);
            else
                RequestPredictedDamageServerRpc(target.NetId, result);
            // StatsModule РЅР° РєРѕР»СЊС†Р°С… РѕР±СЂР°Р±Р°С‚С‹РІР°РµС‚ dodge СЃР°РјРѕСЃС‚РѕСЏС‚РµР»СЊРЅРѕ
            return;
        }

        // The victim's damage reduction, clamped to 0..1, changes only the number shown locally;
        // the RPC still sends the unreduced result. Example: 50 damage with 0.2 reduction shows
        // 40.
        float finalDamage = result.FinalDamage;

        // Учитываем редукцию урона жертвы
        if (victim.stats != null)
        {
            float reduction = Mathf.Clamp01(victim.stats.DamageReduction);
            finalDamage *= (1f - reduction);
        }

        // A predicted killing blow on an ordinary mob (not a player, building or boss) raises the
        // quest event on this client, comparing the reduced damage with current health.
        if (!victim.isPlayerCharacter && !victim.isBuilding && !victim.isBoss && victim.Damageable.CurrentHealth > 0 && finalDamage >= victim.Damageable.CurrentHealth)
        {
            var playerFactionId = FactionManager.I?.GetLocalPlayerFaction()?.factionId;
            QuestEventBus.RaiseMobKilled(victim.UnitName, false, playerFactionId, weaponStats?.DisplayName);
        }

        simpleDamageable.ShowHitResultLocally(new HitResult(finalDamage, result.Type, 0f));

        // Р’РёР¶СѓР°Р»СЊРЅС‹Р№ С…РёР»РєР·С‘Р»
        if (result.LifestealAmount > 0f)
            (_owner.Damageable as SimpleDamageable)?.ShowLifestealLocally(result.LifestealAmount);

        // РћС‚РїСЂР°РІР»СЏРµРј РїРѕРґС‚РІРµСЂР¶РґРµРЅРёРµ СЃРµСЂРІРµСЂСѓ
        if (sourceNameOverride != null)
            RequestPredictedDamageWithSourceServerRpc(target.NetId, result, sourceNameOverride);
        else
            RequestPredictedDamageServerRpc(target.NetId, result);
    }

    // Server: apply the hit a client predicted (it ran CalculateDamage); the sender's own popup is not repeated.
    [Rpc(SendTo.Server)]
    private void RequestPredictedDamageServerRpc(ulong netId, HitResult result, RpcParams rpcParams = default)
    {
        // Ids that do not resolve to a SimpleDamageable are dropped.
        var target = Helper.ResolveDamageableById(netId) as SimpleDamageable;
        if (target == null) return;

        target.ApplyPredictedDamage(result, this, rpcParams.Receive.SenderClientId);
    }

    [Rpc(SendTo.Server)]
    private void RequestPredictedDamageWithSourceServerRpc(ulong netId, HitResult result, string sourceName, RpcParams rpcParams = default)
    {
        var target = Helper.ResolveDamageableById(netId) as SimpleDamageable;
        if (target == null) return;

        // The named source is wrapped together with this weapon's owner and team, so the hit
        // reports the given name.
        target.ApplyPredictedDamage(result, new DamageSourceProxy(sourceName, _owner, Team), rpcParams.Receive.SenderClientId);
    }
}
