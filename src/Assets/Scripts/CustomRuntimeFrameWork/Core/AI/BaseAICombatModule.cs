/*
 * Drives a target-based combat unit on the server each frame. It drops a target that is dead,
 * destroyed or ignored, and rescans on a jittered timer through the subclass's AcquireTarget. It
 * then hands a live target to EngageTarget, or calls OnNoTarget when there is none. Update does
 * nothing until Initialize has set the owner. Subclasses supply targeting through the abstract
 * hooks and tune it through the virtual policy properties. UpdateAttackRangeFlag gives them a
 * range flag with hysteresis.
 */
using UnityEngine;

/// <summary>
/// Базовый мозг target-based боевого юнита: цикл ретаргета, гистерезис атаки,
/// проверки живости цели, хуки стратегии.
/// </summary>
public abstract class BaseAICombatModule : MonoBehaviour, IUnitModule
{
    [Tooltip("Интервал пересканирования целей, сек")]
    public float retargetInterval = 0.3f;

    [Header("Атака")]
    [Tooltip("Буфер выхода за пределы радиуса атаки (гистерезис)")]
    public float attackExitBuffer = 0.25f;
    [SerializeField] protected bool CanAttackBuildings;

    protected Unit _owner;
    protected IDamageable _currentTarget;
    protected float _retargetTimer;
    protected bool _isInAttackRange;

    protected UnitVisionModule _vision;
    protected AICombatStrategyController _strategyController;
    protected Transform _transform;
    protected readonly Collider[] _overlap = new Collider[64];

    // --- контракт наследника ---
    protected abstract IDamageable AcquireTarget();
    protected abstract void OnNoTarget();
    protected abstract void EngageTarget(IDamageable target);

    public IDamageable CurrentTarget => _currentTarget;

    // --- IUnitModule ---
    public void Initialize(Unit owner)
    {
        _owner = owner;
        _transform = owner.transform;
        _vision = owner.Vision;
        _strategyController = owner.GetComponent<AICombatStrategyController>();
        OnInitialized();
    }

    protected virtual void OnInitialized() { }

    public void SetStrategyEnabled(bool enabled)
    {
        // Returns early when the state already matches, so OnStrategyEnabled runs only on a real
        // change from off to on; turning it off makes Unity call OnDisable, which invokes
        // OnStrategyDisabled.
        if (enabled == this.enabled) return;
        this.enabled = enabled;
        if (enabled) OnStrategyEnabled();
    }

    protected virtual void OnStrategyEnabled() { }
    protected virtual void OnStrategyDisabled() { }

    // --- политика прав/входа ---
    protected virtual bool IsServerAuthoritative => _owner == null || _owner.IsServer;
    protected virtual bool ShouldRetargetEveryTick => true;
    protected virtual bool AllowAcquireTargetInUpdate => true;

    // --- хелперы ---
    protected IAttackModule Attack => _owner?.Attack;
    protected bool OwnerCanMove => _owner != null && _owner.CanMove;

    private void Update()
    {
        if (_owner == null) return;
        if (!IsServerAuthoritative) return;

        if (_owner.IsDead)
        {
            _currentTarget = null;
            return;
        }

        bool targetLost = false;

        // проверка, что текущая цель ещё годится
        if (_currentTarget != null)
        {
            // GetUnitFromDamageable may pass null to ShouldIgnoreUnit for a damageable without an
            // owner unit.
            if (!IsTargetAlive(_currentTarget) ||
                ShouldIgnoreUnit(GetUnitFromDamageable(_currentTarget)))
            {
                _currentTarget = null;
                targetLost = true;
            }
        }

        BeforeRetarget();

        // A lost target is replaced at once instead of waiting for the timer, and the timer
        // restarts at the full interval.
        if (targetLost && AllowAcquireTargetInUpdate)
        {
            _currentTarget = AcquireTarget();
            _retargetTimer = retargetInterval;
        }

        _retargetTimer -= Time.deltaTime;
        if (_retargetTimer <= 0f)
        {
            // The next interval is shortened at random by up to 20%: with retargetInterval 0.3 it
            // falls between 0.24 and 0.3 seconds, so units spread their rescans over different
            // frames.
            _retargetTimer = retargetInterval - 0.2f * retargetInterval * Random.value;
            if (AllowAcquireTargetInUpdate)
            {
                // When ShouldRetargetEveryTick is false, a scan runs only while no target is held,
                // so the current target is kept until it is lost.
                if (ShouldRetargetEveryTick || _currentTarget == null)
                    _currentTarget = AcquireTarget();
            }
        }

        // This check also covers a null or dead result from AcquireTarget, so EngageTarget only
        // receives a live target.
        if (IsTargetAlive(_currentTarget))
            EngageTarget(_currentTarget);
        else
        {
            _currentTarget = null;
            OnNoTarget();
        }
    }

    protected virtual void BeforeRetarget() { }

    protected virtual void OnOwnerDead() { }

    // --- helpers таргетинга ---
    protected virtual bool ShouldIgnoreUnit(Unit unit) => false;

    /// <summary>
    /// The cast to UnityEngine.Object uses Unity's overloaded null check, which also catches a
    /// destroyed component still held through the interface; every IDamageable passed in must be a
    /// UnityEngine.Object.
    /// </summary>
    protected bool IsTargetAlive(IDamageable dmg) =>
        dmg != null && (UnityEngine.Object)dmg != null && dmg.IsAlive;

    protected Unit GetUnitFromDamageable(IDamageable dmg)
    {
        if (dmg == null || (UnityEngine.Object)dmg == null) return null;
        return dmg.Owner;
    }

    /// <summary>
    /// Enters range at Attack.Range but leaves only beyond Range plus attackExitBuffer, using
    /// squared distances. With range 2 and buffer 0.25 the flag turns on at a sqrDistance of 4 or
    /// less and off only above 5.0625. With no attack module the range is 0, so only a distance of
    /// exactly 0 sets the flag.
    /// </summary>
    protected void UpdateAttackRangeFlag(float sqrDistance)
    {
        float range = Attack != null ? Attack.Range : 0f;
        float rangeSqr = range * range;
        float fallback = range + attackExitBuffer;
        float fallbackSqr = fallback * fallback;

        if (_isInAttackRange)
        {
            if (sqrDistance > fallbackSqr) _isInAttackRange = false;
        }
        else
        {
            if (sqrDistance <= rangeSqr) _isInAttackRange = true;
        }
    }

    private void OnDisable()
    {
        // This also runs when SetStrategyEnabled(false) disables the component, so re-enabling
        // starts with no target and out of range.
        _currentTarget = null;
        _isInAttackRange = false;
        _owner?.ClearMoveTarget();
        OnStrategyDisabled();
    }
}
