/*
 * Drives a clock-shaped damage zone whose two hand transforms rotate around the centre, each
 * acting as an oriented box hitbox with its own damage. LaunchClock stores the owner, damage and
 * timers, derives hand speeds from a cooldown, snaps to the follow target and sets hand angles and
 * size before enabling Update. Each frame Update advances both angles, polls each hand for targets
 * that newly touched it (one immediate hit each) and, on the fixed tick, hits everything under
 * each hand; LateUpdate then re-follows the target. Each hand keeps its own occupancy set, while
 * _gathered and _removeBuffer are scratch lists shared by both hands and refilled for each query.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Пассивный проджектайл-часы (Clock): аурная зона с двумя вращающимися стрелками.
/// Секундная стрелка — длинный хитбокс, крутится быстро. Минутная — короткий, крутится медленно,
/// но бьёт сильнее. Каждая стрелка наносит урон отдельно, со своим множителем.
/// Размер часов масштабируется полем Size.
///
/// Спавнится один раз, параметры обновляются через UpdateClockParameters.
/// </summary>
[DisallowMultipleComponent]
public class WeaponClockProjectile : WeaponProjectile
{
    [Header("Стрелки (Transform)")]
    [Tooltip("Transform быстрой (секундной) стрелки — напр. Clock_Hand_Hour_VFX")]
    [SerializeField] private Transform secondHandTransform;

    [Tooltip("Transform медленной (минутной) стрелки — напр. Clock_Hand_Minute_VFX")]
    [SerializeField] private Transform minuteHandTransform;

    [Header("Геометрия хитбокса — секундная стрелка")]
    [Tooltip("Длина секундной стрелки в локальном пространстве (тянется от центра вдоль +Z пивота).")]
    [SerializeField] private float secondHandLength = 1f;

    [Tooltip("Ширина (X) хитбокса секундной стрелки.")]
    [SerializeField] private float secondHandWidth = 0.25f;

    [Tooltip("Вертикальный полуразмер (Y) хитбокса секундной стрелки.")]
    [SerializeField] private float secondHandHeightHalf = 1.5f;

    [Header("Геометрия хитбокса — минутная стрелка")]
    [Tooltip("Длина минутной стрелки в локальном пространстве (тянется от центра вдоль +Z пивота).")]
    [SerializeField] private float minuteHandLength = 0.7f;

    [Tooltip("Ширина (X) хитбокса минутной стрелки.")]
    [SerializeField] private float minuteHandWidth = 0.4f;

    [Tooltip("Вертикальный полуразмер (Y) хитбокса минутной стрелки.")]
    [SerializeField] private float minuteHandHeightHalf = 1.5f;

    [Header("Скорость вращения")]
    [Tooltip("Во сколько раз секундная стрелка быстрее минутной.")]
    [SerializeField] private float minuteHandSpeedDivisor = 6f;

    [Header("Урон")]
    [Tooltip("Минутная стрелка наносит damagePerTick * этот множитель.")]
    [SerializeField] private float minuteHandDamageMultiplier = 1.5f;

    [Header("Тик урона")]
    [Tooltip("Фиксированный период тика урона (сек). Не зависит от кулдауна.")]
    [SerializeField] private float fixedTickPeriod = 0.5f;

    [Tooltip("Интервал проверки новых целей между тиками (урон при касании).")]
    [SerializeField] private float enterCheckInterval = 0.05f;

    [Header("Масштабирование размера")]
    [Tooltip("Корневой transform VFX-скейлера (VFXScaler). Size умножает его localScale.")]
    [SerializeField] private Transform vfxSizeRoot;

    /// <summary>
    /// Separate sets let one target be tracked independently under each hand, so touching both
    /// hands yields a hit from each.
    /// </summary>
    private readonly HashSet<IDamageable> _secondHandInside = new HashSet<IDamageable>();
    private readonly HashSet<IDamageable> _minuteHandInside = new HashSet<IDamageable>();
    private readonly List<IDamageable> _gathered = new List<IDamageable>(32);
    private readonly List<IDamageable> _removeBuffer = new List<IDamageable>(16);

    private Unit _owner;
    private float _damagePerTick;
    private bool _applyDamage;
    private float _endTime;
    private float _nextTickTime;
    private float _nextEnterCheckTime;
    private bool _initialized;

    /// <summary>
    /// Follow target, tilt source and offset are set at launch and reapplied every LateUpdate.
    /// </summary>
    private Transform _followTarget;
    private Transform _meshRootForTilt;
    private Vector3 _followOffset;

    private float _minuteDegreesPerSec;
    private float _secondDegreesPerSec;
    /// <summary>
    /// Wrapped with % 360 every frame so the angles stay bounded over long lifetimes.
    /// </summary>
    private float _secondAngle;
    private float _minuteAngle;

    public void LaunchClock(IDamageSource source, Unit owner, float size, float duration,
        float damagePerTick, bool applyDamage, float rotationCooldown,
        Transform followTarget, Transform meshRootForTilt, Vector3 followOffset)
    {
        sourceWeapon = source;
        _owner = owner;
        _damagePerTick = Mathf.Max(0f, damagePerTick);
        _applyDamage = applyDamage;

        // A non-positive duration makes the clock endless.
        _endTime = duration <= 0f ? float.MaxValue : Time.time + duration;
        _nextTickTime = Time.time + fixedTickPeriod;
        _nextEnterCheckTime = Time.time + enterCheckInterval;

        _followTarget = followTarget;
        _meshRootForTilt = meshRootForTilt;
        _followOffset = followOffset;

        UpdateRotationSpeed(rotationCooldown);
        // Angles and occupancy restart so a pooled instance begins at twelve o'clock and treats
        // everything as new.
        _secondAngle = 0f;
        _minuteAngle = 0f;
        _secondHandInside.Clear();
        _minuteHandInside.Clear();

        // Position and orientation are set before the hands are rotated, and _initialized is set
        // last so Update and LateUpdate do nothing until everything is configured.
        FollowOwner();
        ApplyRotations();
        ApplySize(size);
        PlayLaunchVfx();

        _initialized = true;
    }

    public void UpdateClockParameters(float size, float duration, float damagePerTick,
        bool applyDamage, float rotationCooldown)
    {
        _damagePerTick = Mathf.Max(0f, damagePerTick);
        _applyDamage = applyDamage;
        // A positive duration restarts the lifetime from now: at time 20 with duration 10 the
        // clock ends at 30. Angles and occupancy are kept, so the hands continue smoothly at the
        // new speed.
        if (duration > 0f)
        {
            _endTime = Time.time + duration;
        }
        UpdateRotationSpeed(rotationCooldown);
        ApplySize(size);
    }

    private void Update()
    {
        if (!_initialized)
        {
            return;
        }

        if (Time.time >= _endTime)
        {
            ReturnToPool();
            return;
        }

        float dt = Time.deltaTime;
        // Example: 350° + 360°/s × 0.05 s = 368°, which wraps to 8°.
        _secondAngle = (_secondAngle + _secondDegreesPerSec * dt) % 360f;
        _minuteAngle = (_minuteAngle + _minuteDegreesPerSec * dt) % 360f;
        ApplyRotations();

        // Enter checks run before the tick, so a target first touched on a tick frame gets both
        // its enter hit and the tick hit.
        if (Time.time >= _nextEnterCheckTime)
        {
            CheckNewEntrants();
            _nextEnterCheckTime = Time.time + enterCheckInterval;
        }

        if (Time.time >= _nextTickTime)
        {
            TickDamage();
            // Rescheduled from the current time, so a late frame shifts later ticks instead of
            // causing catch-up ticks.
            _nextTickTime = Time.time + fixedTickPeriod;
        }
    }

    private void LateUpdate()
    {
        if (!_initialized)
        {
            return;
        }
        // Done in LateUpdate so the position reflects movement made during this frame's Update
        // calls.
        FollowOwner();
    }

    private void FollowOwner()
    {
        if (_followTarget != null)
        {
            transform.position = _followTarget.position + _followOffset;
        }
        if (_meshRootForTilt != null)
        {
            // Наследует X/Z-наклон мешрута, но без его Y-вращения.
            Quaternion lookRot = _meshRootForTilt.rotation;
            // Normalising only the y and w components isolates the yaw part of the rotation;
            // multiplying by its inverse keeps only the tilt. A pure 90° yaw (0, 0.707, 0, 0.707)
            // therefore yields identity. A near-zero magnitude means no usable yaw, so identity is
            // used.
            float mag = Mathf.Sqrt(lookRot.y * lookRot.y + lookRot.w * lookRot.w);
            Quaternion yOnly = mag > 0.0001f
                ? new Quaternion(0f, lookRot.y / mag, 0f, lookRot.w / mag)
                : Quaternion.identity;
            transform.rotation = lookRot * Quaternion.Inverse(yOnly);
        }
        else
        {
            // Without a tilt source the clock is world-aligned, with no tilt and no yaw.
            transform.rotation = Quaternion.identity;
        }
    }

    private void UpdateRotationSpeed(float cooldown)
    {
        // The cooldown is floored at 0.1 s, capping the minute hand at 3600°/s; the minute hand
        // makes one turn per cooldown.
        float safeCooldown = Mathf.Max(0.1f, cooldown);
        _minuteDegreesPerSec = 360f / safeCooldown;
        _secondDegreesPerSec = _minuteDegreesPerSec * minuteHandSpeedDivisor;
    }

    private void CheckNewEntrants()
    {
        if (_owner == null)
        {
            return;
        }

        CheckNewEntrantsForHand(secondHandTransform, secondHandLength, secondHandWidth, secondHandHeightHalf,
            _secondHandInside, _damagePerTick);
        CheckNewEntrantsForHand(minuteHandTransform, minuteHandLength, minuteHandWidth, minuteHandHeightHalf,
            _minuteHandInside, _damagePerTick * minuteHandDamageMultiplier);
    }

    private void CheckNewEntrantsForHand(Transform hand, float length, float width, float heightHalf,
        HashSet<IDamageable> inside, float damage)
    {
        if (hand == null)
        {
            return;
        }

        GatherInHand(hand, length, width, heightHalf);

        for (int i = 0; i < _gathered.Count; i++)
        {
            IDamageable target = _gathered[i];
            // Only a target newly added to this hand's set is hit; removing targets that left lets
            // them be hit again when the hand sweeps back.
            if (inside.Add(target))
            {
                ApplyDamageTo(target, damage);
            }
        }

        _removeBuffer.Clear();
        foreach (IDamageable existing in inside)
        {
            if (!_gathered.Contains(existing))
            {
                _removeBuffer.Add(existing);
            }
        }
        for (int i = 0; i < _removeBuffer.Count; i++)
        {
            inside.Remove(_removeBuffer[i]);
        }
    }

    private void ApplyRotations()
    {
        if (secondHandTransform != null)
        {
            // Hands turn about their local Y axis; GatherInHand reads hand.rotation, so the
            // hitboxes sweep with the visuals.
            secondHandTransform.localEulerAngles = new Vector3(0f, _secondAngle, 0f);
        }
        if (minuteHandTransform != null)
        {
            minuteHandTransform.localEulerAngles = new Vector3(0f, _minuteAngle, 0f);
        }
    }

    private void ApplySize(float size)
    {
        if (vfxSizeRoot != null)
        {
            // Floored at 0.01. When the hands sit beneath vfxSizeRoot, their hitboxes scale too,
            // because GatherInHand uses lossyScale.
            vfxSizeRoot.localScale = Vector3.one * Mathf.Max(0.01f, size);
        }
    }

    private void PlayLaunchVfx()
    {
        if (mainVFX == null)
        {
            return;
        }
        // Only entries flagged playOnLaunch are started.
        for (int i = 0; i < mainVFX.Count; i++)
        {
            WeaponVFXEntry entry = mainVFX[i];
            if (entry != null && entry.playOnLaunch)
            {
                entry.vfxPlayer?.PlayFeedbacks();
            }
        }
    }

    private void TickDamage()
    {
        // Required because GatherInHand and ApplyDamageTo read _owner.Team without a null check.
        if (_owner == null)
        {
            return;
        }

        TickDamageHand(secondHandTransform, secondHandLength, secondHandWidth, secondHandHeightHalf,
            _secondHandInside, _damagePerTick);
        TickDamageHand(minuteHandTransform, minuteHandLength, minuteHandWidth, minuteHandHeightHalf,
            _minuteHandInside, _damagePerTick * minuteHandDamageMultiplier);
    }

    private void TickDamageHand(Transform hand, float length, float width, float heightHalf,
        HashSet<IDamageable> inside, float damage)
    {
        if (hand == null)
        {
            return;
        }

        GatherInHand(hand, length, width, heightHalf);

        // Syncs the hand's occupancy to the current contents, so a target hit by this tick is not
        // treated as a new entrant on the next poll.
        _removeBuffer.Clear();
        foreach (IDamageable existing in inside)
        {
            if (!_gathered.Contains(existing))
            {
                _removeBuffer.Add(existing);
            }
        }
        for (int i = 0; i < _removeBuffer.Count; i++)
        {
            inside.Remove(_removeBuffer[i]);
        }
        for (int i = 0; i < _gathered.Count; i++)
        {
            inside.Add(_gathered[i]);
        }

        for (int i = 0; i < _gathered.Count; i++)
        {
            ApplyDamageTo(_gathered[i], damage);
        }
    }

    private void GatherInHand(Transform hand, float length, float width, float heightHalf)
    {
        // The box runs from the pivot along local +Z. With length 1, width 0.25, half height 1.5
        // and scale 2, the half extents are (0.25, 3, 1) and the centre sits 1 world unit ahead of
        // the pivot.
        Vector3 halfExtents = Vector3.Scale(new Vector3(width * 0.5f, heightHalf, length * 0.5f), hand.lossyScale);
        Vector3 center = hand.TransformPoint(new Vector3(0f, 0f, length * 0.5f));
        _gathered.Clear();
        SpatialGridQuery.GatherEnemiesInBoxNonAlloc(center, halfExtents, hand.rotation, _owner.Team, _gathered);
    }

    private void ApplyDamageTo(IDamageable target, float damage)
    {
        // The UnityEngine.Object cast rejects destroyed objects and any damageable that is not a
        // Unity object.
        if (target == null || target as Object == null || !target.IsAlive)
        {
            return;
        }
        if (GameManager.isAlly(target.Team, _owner.Team))
        {
            return;
        }
        // Хит-звук и VFX попадания проигрываются независимо от _applyDamage.
        sourceWeapon?.PlayHitSound(DamageableAimPoint.Get(target));
        if (_applyDamage)
        {
            // Damage and attack reporting happen only when the source is a WeaponDefinitionBase.
            if (sourceWeapon is WeaponDefinitionBase weaponDef)
            {
                weaponDef.ApplyDamageFromProjectile(target, damage);
                weaponDef.ReportAttackPerformed(target);
            }
        }
        PlayHitOnEnemyVfx(target);
    }

    private void OnDisable()
    {
        // Clearing on disable makes a reused instance treat every target as a new entrant.
        _secondHandInside.Clear();
        _minuteHandInside.Clear();
    }

    protected override void ResetState()
    {
        base.ResetState();
        _initialized = false;
        _owner = null;
        _followTarget = null;
        _meshRootForTilt = null;
        _followOffset = Vector3.zero;
        _secondAngle = 0f;
        _minuteAngle = 0f;
        _minuteDegreesPerSec = 0f;
        _secondDegreesPerSec = 0f;
        _secondHandInside.Clear();
        _minuteHandInside.Clear();
        // Hands and size are returned to the zero-angle, unit-scale pose before the instance is
        // reused.
        if (secondHandTransform != null)
        {
            secondHandTransform.localEulerAngles = Vector3.zero;
        }
        if (minuteHandTransform != null)
        {
            minuteHandTransform.localEulerAngles = Vector3.zero;
        }
        if (vfxSizeRoot != null)
        {
            vfxSizeRoot.localScale = Vector3.one;
        }
    }
}
