/*
 * Moves a unit with a CharacterController toward a point or a followed transform in the XZ plane,
 * and handles vertical fall itself. Each Update stops a dead unit, refreshes speed from the stats
 * module and prefers the follow target over a fixed point. It then steps toward the target or
 * idles, and last updates vertical velocity for the next frame's Move. MoveTo, Follow and Stop
 * only set the target state that Update reads. LateUpdate reapplies a locked rotation after all
 * Update calls.
 */
using UnityEngine;

/// <summary>
/// Движение юнита через CharacterController.
/// - Движение по XZ, гравитация по Y.
/// - При изменении IStatsModule.StatsChanged — подтягиваем новую скорость.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(CharacterController))]
public class CharacterControllerMovement : MonoBehaviour, IMovementModule, IUnitModule
{
    /// <summary>
    /// Overwritten from the stats module, at least 0.1, whenever one is present; the serialized
    /// value is used only without stats.
    /// </summary>
    [Header("Movement")]
    [SerializeField] private float moveSpeed = 4f;

    /// <summary>
    /// Slerp factor per second: at 10 and 0.016-second frames, each frame turns 16% of the
    /// remaining angle.
    /// </summary>
    [SerializeField] private float rotationSpeed = 10f;
    /// <summary>
    /// Downward acceleration in units per second squared while airborne.
    /// </summary>
    [SerializeField] private float gravity = 20f;

    private CharacterController _cc;
    private Unit _owner;
    private IStatsModule _stats;

    // Цель/Фолловинг
    private Vector3 _targetPos;
    /// <summary>
    /// Set by MoveTo and cleared by Follow or Stop; a follow target takes priority over it.
    /// </summary>
    private bool _hasTarget;

    private Transform _followTarget;
    private Vector3 _followOffset;

    /// <summary>
    /// Only y carries over between frames; horizontal motion is recomputed from the target every
    /// frame.
    /// </summary>
    private Vector3 _velocity;

    /// <summary>
    /// While locked, MoveTowards skips turning and LateUpdate holds the stored rotation.
    /// </summary>
    private bool _rotationLocked;
    private Quaternion _lockedRotation;

    // --- IMovementModule props ---

    public float BaseMoveSpeed => _stats.MovementSpeed;
    /// <summary>
    /// Sprint speed is 1.5 times the stat, so 4 becomes 6.
    /// </summary>
    public float SprintMoveSpeed => _stats.MovementSpeed *1.5f;

    /// <summary>
    /// Horizontal part of the controller's velocity from its last Move, ignoring falling.
    /// </summary>
    public float CurrentSpeed =>
        new Vector3(_cc.velocity.x, 0f, _cc.velocity.z).magnitude;

    public bool IsMoving { get; private set; }

    // --- IUnitModule ---

    public void Initialize(Unit owner)
    {
        // Subscribes to stat changes and applies the speed at once so the first move already uses
        // it.
        _owner = owner;
        _stats = owner.Stats;
        if (_stats != null)
        {
            _stats.StatsChanged += OnStatsChanged;
            ApplySpeedFromStats();
        }
    }


    public void Teleport(Vector3 position)
    {
        // Нельзя переместить мертвого
        if (_owner != null && _owner.IsDead)
            return;

        // The controller is disabled around the position write because an enabled
        // CharacterController can override a direct transform change.
        _cc.enabled = false;
        transform.position = position;
        _cc.enabled = true;
    }

    private void Awake()
    {
        _cc = GetComponent<CharacterController>();
    }

    private void Update()
    {
        // ГЛАВНАЯ ПРОВЕРКА:
        if (_owner != null && _owner.IsDead)
        {
            Idle(); // Сброс скорости и флага IsMoving
            return;
        }
        // Speed is refreshed every frame as well as on StatsChanged.
        ApplySpeedFromStats();

        // Куда двигаемся
        Vector3? target = null;

        // Unity's object check treats a destroyed follow target as none, and Follow had cleared
        // the point target, so the unit then idles.
        if (_followTarget)
        {
            target = _followTarget.position + _followOffset;
        }
        else if (_hasTarget)
        {
            target = _targetPos;
        }

        if (target.HasValue)
        {
            MoveTowards(target.Value);
        }
        else
        {
            Idle();
        }

        // Гравитация
        ApplyGravity();
    }

    private void OnDestroy()
    {
        if (_stats != null)
        {
            _stats.StatsChanged -= OnStatsChanged;
        }
    }

    private void OnStatsChanged()
    {
        ApplySpeedFromStats();
    }

    private void ApplySpeedFromStats()
    {
        // Подтягиваем текущую скорость из IStatsModule
        if (_stats != null)
        {
            moveSpeed = Mathf.Max(0.1f, _stats.MovementSpeed);
        }
    }

    // -------------------- Core locomotion --------------------

    private void MoveTowards(Vector3 target)
    {
        // Не дёргаем направление по отдельным осям, вычисляем полный вектор
        Vector3 toTarget = target - transform.position;
        toTarget.y = 0f; // XZ only

        float distance = toTarget.magnitude;
        // Within 0.05 units the unit counts as arrived and idles; the target stays set, so it
        // moves back if pushed away.
        if (distance < 0.05f)
        {
            Idle();
            return;
        }
        Vector3 dir = toTarget / Mathf.Max(0.0001f, distance);

        // Горизонтальное движение по XZ
        Vector3 planarStep = dir * moveSpeed * Time.deltaTime;
        // The horizontal step is speed times frame time, for example 4 × 0.02 = 0.08 units,
        // combined with the current vertical velocity in a single Move call.
        _cc.Move(new Vector3(planarStep.x, _velocity.y * Time.deltaTime, planarStep.z));

        // Поворот к цели
        if (!_rotationLocked && dir.sqrMagnitude > 0.0001f)
        {
            Quaternion lookRot = Quaternion.LookRotation(dir);
            transform.rotation = Quaternion.Slerp(
                transform.rotation,
                lookRot,
                rotationSpeed * Time.deltaTime
            );
        }


        IsMoving = true;
    }

    private void Idle()
    {
        IsMoving = false;

        // Горизонтальная скорость сброшена, по Y применяется только текущая вертикальная скорость.
        _velocity.x = 0f;
        _velocity.z = 0f;

        // Move is still called with vertical speed, so an idle unit keeps falling and isGrounded
        // stays current.
        _cc.Move(new Vector3(0f, _velocity.y * Time.deltaTime, 0f));
    }

    /// <summary>
    /// Runs after the frame's Move, so the updated vertical speed takes effect on the next frame.
    /// </summary>
    private void ApplyGravity()
    {
        // Гравитация
        if (_cc.isGrounded)
        {
            // A small constant downward speed keeps the controller pressed to the ground instead
            // of letting fall speed build while standing.
            if (_velocity.y < 0f)
            {
                // Лёгкое прижатие к земле
                _velocity.y = -2f;
            }
        }
        else
        {
            // Airborne fall speed grows by gravity times frame time, for example 20 × 0.02 = 0.4
            // per frame.
            _velocity.y -= gravity * Time.deltaTime;
        }
    }

    // -------------------- Sources of movement --------------------

    public void MoveTo(Vector3 destination)
    {
        if (gameObject.name == "pidor")
        {
            Debug.LogError(destination);
        }

        // Нельзя двигаться будучи мертвым
        if (_owner != null && _owner.IsDead)
            return;

        // A point target replaces any follow target.
        _followTarget = null;
        _hasTarget = true;
        _targetPos = destination;
    }

    public void Follow(Transform target, Vector3 offset)
    {
        if (_owner != null && _owner.IsDead)
            return;

        // Following replaces a point target; the followed position plus the offset is re-read
        // every frame.
        _followTarget = target;
        _followOffset = offset;
        _hasTarget = false;
    }

    /// <summary>
    /// Only clears the targets; the next Update idles and still applies vertical motion.
    /// </summary>
    public void Stop()
    {
        _hasTarget = false;
        _followTarget = null;
        IsMoving = false;
    }

    /// <summary>
    /// Held until UnlockRotation, and applied at once so this frame already faces the given
    /// rotation.
    /// </summary>
    public void LockRotation(Quaternion rotation)
    {
        _rotationLocked = true;
        _lockedRotation = rotation;

        // Немедленно применяем, чтобы не было "дрыга" в этом кадре
        transform.rotation = rotation;
    }

    public void UnlockRotation()
    {
        _rotationLocked = false;
    }

    public void ApplyKnockback(Vector3 direction, float force)
    {

    }

    public void ApplyPull(Vector3 center, float force, float duration)
    {
    
    }

    /// <summary>
    /// Runs after Update, so the locked rotation overrides any rotation set during Update.
    /// </summary>
    private void LateUpdate()
    {
        if (_rotationLocked)
        {
            transform.rotation = _lockedRotation;
        }
    }
}
