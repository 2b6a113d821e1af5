using System;
using Pathfinding;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

[RequireComponent(typeof(FollowerEntity))]
[RequireComponent(typeof(DirectionalAbilityTelegraph))]
public class TopDownController : NetworkBehaviour, IMovementModule, IUnitModule, IStaminaSource
{
    [Header("Movement Settings")]
    public bool movementEnabled = true; // Разрешить движение (инициализируем из Unit)
    [Tooltip("Скорость ручного ввода (м/с). Игнорирует скорость Agent при прямом управлении.")]
    public float moveSpeed = 5f; // Для mouse-to-move (FollowerEntity.destination/maxSpeed переопределим динамически)
    public float rotationSpeed = 10f; // Для вращения в направлении ввода/направления атаки

    [Header("Sprint / Stamina")]
    [Tooltip("Множитель скорости при спринте")]
    public float sprintSpeedMultiplier = 1.6f; // x для бега 
    [Tooltip("Всегда считать что персонаж спринтит (игнорирует ввод Shift и расход стамины)")]
    public bool AlwaysSprinting = true; // Глобально форсировать спринт
    [Tooltip("Скорость расхода выносливости в секунду при спринте")]
    public float staminaDrainPerSecond = 1f; // "тратиться быстро" (пример)
    [Tooltip("Скорость восстановления выносливости в секунду, когда не спринтим")]
    public float staminaRegenPerSecond = 0.75f; // "восстанавливается более медленно" (пример)
    [Tooltip("Минимум выносливости для начала спринта (доля от максимума)")]
    [Range(0f, 1f)] public float minFractionToStartSprint = 0.15f; // чтобы не спринтить на "почти пустом"
    [Tooltip("Пауза перед началом регенерации после спринта (сек)")]
    public float regenDelayAfterSprint = 0.5f; // пауза перед регеном после спринта
    private Unit _owner; // ссылка на владельца (для команд)

    // references
    [Header("References")]
    public IAstarAI ai;
    [Tooltip("Источник ввода (New Input System). Если не задан, будет найден на владельце.")]
    public PlayerInputModule input;
    private IStatsModule _stats;
    private Camera _mainCamera;

    // input state (WASD только; атаки обрабатываются по кнопкам)
    private Vector3 _inputPlanar;          // нормализованный вектор ввода (для движения)
    private bool _usingManualInput;        // были ли нажаты кнопки движения
    private bool _sprintHeld;              // зажат ли Left Shift (для будущих планов)

    // Усиленная форсировка направления движения (для лока во время анимации каста)
    private Vector3? _forcedMoveDir; // если задано — игнорируем WASD, двигаемся по направлению (горизонталь)

    // runtime stamina for sprint
    private float _currentStamina = 0f;
    private float _regenCooldownTimer = 0f;
    private bool _isSprinting;

    // текущие параметры (управление Astar)
    private readonly NetworkVariable<bool> _isMovingNet = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner); // Replicated movement state

    // current speed estimation from transform delta
    private Vector3 _lastPosition;
    private float _currentSpeed;

    // cache of max stamina at last frame to detect changes
    private float _lastKnownMaxStamina = 0f;

    private int _movementLockCount;
    private int _rotationLockCount;

    // Блокировки управления (движение/вращение)
    public void AddMovementLock() { _movementLockCount++; }
    /// <summary>
    /// Locks are counted so nested users can each add and remove their own. Removal is floored at
    /// zero, so an unmatched remove does not cancel a later add.
    /// </summary>
    public void RemoveMovementLock() { _movementLockCount = Mathf.Max(0, _movementLockCount - 1); }
    public void AddRotationLock() { _rotationLockCount++; }
    public void RemoveRotationLock() { _rotationLockCount = Mathf.Max(0, _rotationLockCount - 1); }
    public bool IsMovementLocked => _movementLockCount > 0;
    public bool IsRotationLocked => _rotationLockCount > 0;
    public PlayerTeam Team => (_owner != null) ? _owner.Team : PlayerTeam.Neutral;
    /// <summary>
    /// The owner reads its own input directly; other peers rely on the replicated flag that only
    /// the owner can write.
    /// </summary>
    public bool IsMoving => IsOwner ? (_inputPlanar.sqrMagnitude > 0.0001f) : _isMovingNet.Value;

    public void Initialize(Unit owner)
    {
        _owner = owner;
    }

    // directional targeting
    private bool _isTargetingDirectional;
    private int _targetingAbilityIndex = -1;
    private IDirectionalAbility _targetingDirectionalDef;

    // event for telegraph
    public event Action<int> DirectionalTargetingStarted;
    public event Action<int> DirectionalTargetingConfirmed;
    public event Action<int> DirectionalTargetingCancelled;

    DirectionalAbilityTelegraph telegraph; // ссылка на телеграф (создаём лениво)
    
    // Новый метод: жестко поставить юнит в позицию без импульса
    public void Teleport(Vector3 position)
    {
        // This is a hard placement that passes true, unlike the per-frame movement steps.
        ai.Teleport(position, true); // полная телепортация AI в мировую позицию
    }

    private void Awake()
    {
        // references
        if (ai == null) ai = GetComponent<IAstarAI>();
        if (ai == null) ai = GetComponentInParent<IAstarAI>();

        _mainCamera = Camera.main;
        _stats = GetComponent<IStatsModule>();
        if (_stats == null) _stats = GetComponentInParent<IStatsModule>();
        if (_stats != null) _stats.StatsChanged += OnStatsChanged;
        // Stamina starts full. The owner resets it again on spawn in case the stats changed
        // between Awake and spawn.
        _currentStamina = _stats != null ? _stats.MaxStamina : 0f;
        _lastKnownMaxStamina = _currentStamina;
        _lastPosition = transform.position;
        telegraph = GetComponent<DirectionalAbilityTelegraph>();
        // RequireComponent guarantees the telegraph exists, and it starts hidden until aiming
        // begins.
        telegraph.SetState(false);
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        if (IsOwner && _stats != null)
        {
            _currentStamina = _stats.MaxStamina;
            _lastKnownMaxStamina = _currentStamina;
        }
    }

    private void Update()
    {
        if (!IsOwner) return; // клиенты контролируют только себя
        // A disabled, locked or dead unit drops its input and replicated moving flag. UpdateSprint
        // still runs so the sprint state follows the cleared input.
        if (!movementEnabled || IsMovementLocked || (_owner != null && _owner.IsDead))
        {
            CancelManualIfAny();
            if (_isMovingNet.Value) _isMovingNet.Value = false;
            _sprintHeld = false;
            // Input is already zero at this point, so forced sprint turns off and normal sprint
            // releases because _sprintHeld is false.
            UpdateSprint(); // корректно сбросит спринт к нулю
            return;
        }
        
        EnsureInput();
        ReadInput();
        ReadAbilitiesInput();
        // if we're currently aiming a directional ability, check for cancellation
        if (_isTargetingDirectional)
        {
            // cancel if owner died or if the ability was deselected while we are targeting
            if (_owner != null && _owner.IsDead)
            {
                CancelDirectionalTargeting();
            }
            else
            {
                var method = AbilitiesManager.I?.GetAbility(_owner, _targetingAbilityIndex);
                // Targeting is cancelled when the slot no longer holds the exact ability instance
                // being aimed, compared by reference.
                if (method == null || (object)method != _targetingDirectionalDef)
                {
                    CancelDirectionalTargeting();
                }
            }
            UpdateDirectionalTargeting();
        }

        UpdateSprint();
        HandleMovementAndRotation();
        UpdateCurrentSpeed();
        bool isMovingNow = _inputPlanar.sqrMagnitude > 0.0001f;
        // The network variable is written only when the value actually changes.
        if (_isMovingNet.Value != isMovingNow) _isMovingNet.Value = isMovingNow;
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        if (_stats != null) _stats.StatsChanged -= OnStatsChanged;
    }

    private void OnStatsChanged()
    {
        if (_stats == null) return;
        float newMax = _stats.MaxStamina;
        // A negative max is treated as zero, so stamina can never be pushed below zero by a
        // shrinking max.
        if (newMax <= 0f) newMax = 0f;

        // Stamina follows a change in max by the same amount when max rises and is only clamped
        // when max falls. For example, max 10→12 with 6 current gives 8, and max 12→5 with 8
        // current gives 5.
        float delta = newMax - _lastKnownMaxStamina;
        if (delta > 0f)
        {
            _currentStamina = Mathf.Min(newMax, _currentStamina + delta);
        }
        else if (delta < 0f)
        {
            if (_currentStamina > newMax) _currentStamina = newMax;
        }
        _lastKnownMaxStamina = newMax;
    }

    // === Abilities input and handling === //
    private void ReadAbilitiesInput()
    {
        if (input == null) return;
        if (_isTargetingDirectional) return; // while aiming we ignore keys — cast only happens via RequestDirectionalCast
    }

    [Rpc(SendTo.Everyone, RequireOwnership = true)]
    private void RequestCastServerRpc(int index)
    {
        // The RPC runs on every peer, but only the server instance goes on to order the cast.
        if (!IsServer) return;
        // ВАЖНО: Owner-authoritative switching.
        // Сервер больше НЕ вызывает Use() и НЕ проверяет кулдауны — это делает владелец локально.
        _owner.OrderCastAbility(index);
    }

    // Повернуть персонажа в сторону курсора без ожидания синхронизации через NetworkVariable (владелец)
    private void FaceCursorOwner()
    {
        // Both the behaviour and its NetworkObject must report ownership before the local facing
        // is changed.
        if (!IsOwner || NetworkObject == null || !NetworkObject.IsOwner) return;
        var dir = GetCursorFacingDirection();
        LocalSnapFacing(dir);
    }

    // Общая обработка входа способности: либо запуск прицеливания, либо мгновенный каст
    private void HandleAbilityInput(int index, bool pressed)
    {
        if (!pressed) return;
        var def = AbilitiesManager.I?.GetAbility(_owner, index);
        if (def is IDirectionalAbility dirDef)
        {
            BeginDirectionalTargeting(index, dirDef);
            // A directional ability only starts aiming here; the cast is sent on confirmation.
            return; // no cast until confirmed
        }
        // мгновенный каст — поворачиваемся к курсору перед отправкой каста
        FaceCursorOwner();
        RequestCastServerRpc(index);
    }

    // ===== Input (WASD only) ===== //
    private void ReadInput()
    {
        if (_mainCamera == null)
        {
            _mainCamera = Camera.main; // с INIT'ом несколько капсул, может понадобиться?
        }

        // ВАЖНО: никаких автоматических fallback на left/right/fwd/back!
        ReadInputWASD();
        // The forced direction is applied after WASD is read so it always overrides keyboard input
        // while set.
        if (_forcedMoveDir.HasValue)
        {
            _inputPlanar = _forcedMoveDir.Value;
            _usingManualInput = true;
        }
    }

    private void ReadInputWASD()
    {
        Vector2 move = input != null ? input.Move : Vector2.zero;
        _sprintHeld = false;
        _usingManualInput = move.sqrMagnitude > 0.0001f;
        // второе — относительно камеры
        if (_usingManualInput)
        {
            if (_mainCamera != null)
            {
                // Camera axes are flattened onto the ground plane so camera pitch does not shorten
                // forward movement.
                Vector3 camForward = _mainCamera.transform.forward; camForward.y = 0f; camForward.Normalize();
                Vector3 camRight = _mainCamera.transform.right; camRight.y = 0f; camRight.Normalize();
                // The result is normalized, so a diagonal such as (1,1) moves at the same speed as
                // a single key.
                _inputPlanar = (camForward * move.y + camRight * move.x).normalized;
            }
            else
            {
                _inputPlanar = new Vector3(move.x, 0f, move.y).normalized;
            }
        }
        else
        {
            _inputPlanar = Vector3.zero;
        }
    }

    // ===== Cursor/face direction helpers ===== //
    /// <summary>
    /// Мировая позиция под курсором (raycast по камере), либо точка пересечения с плоскостью Y=игрок.
    /// </summary>
    public bool TryGetCursorWorldPoint(out Vector3 point)
    {
        point = transform.position;
        if (_mainCamera == null) return false;

        Vector2 screenPos = Mouse.current != null ? Mouse.current.position.ReadValue() : (Vector2)Input.mousePosition;
        Ray ray = _mainCamera.ScreenPointToRay(screenPos);

        // The first non-trigger collider on the default layers under the cursor wins. If nothing
        // is hit, the ray is intersected with a horizontal plane at the character's height.
        if (Physics.Raycast(ray, out var hit, Mathf.Infinity, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
        {
            point = hit.point;
            return true;
        }

        Plane plane = new Plane(Vector3.up, new Vector3(0, transform.position.y, 0));
        if (plane.Raycast(ray, out float enter))
        {
            point = ray.GetPoint(enter);
            return true;
        }

        // This fails only when the ray runs parallel to or away from that plane. point then stays
        // at the character position.
        return false;
    }

    /// <summary>
    /// Горизонтальное направление (нормализованное) из позиции персонажа в точку курсора.
    /// Fallback: transform.forward, если курсор недоступен или слишком близко.
    /// </summary>
    public Vector3 GetCursorFacingDirection()
    {
        if (_mainCamera == null) _mainCamera = Camera.main;
        if (TryGetCursorWorldPoint(out var cursorPoint))
        {
            var dir = cursorPoint - transform.position;
            dir.y = 0f;
            // A cursor within 0.01 m horizontally of the character gives no usable direction, so
            // transform.forward is returned.
            if (dir.sqrMagnitude > 0.0001f)
            {
                return dir.normalized;
            }
        }
        return transform.forward;
    }

    // ===== Movement (manual overrides Astar) ===== //
    // Мгновенный поворот локального персонажа к направлению (для исключения окна задержки до RPC)
    private void LocalSnapFacing(Vector3 dir)
    {
        if (dir.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.LookRotation(dir.normalized, Vector3.up);
        }
    }

    // ===== Sprint & Stamina ===== //
    private void UpdateSprint()
    {
        // --- принудительный спринт, если AlwaysSprinting ---
        if (AlwaysSprinting)
        {
            bool can = movementEnabled && (_owner == null || !_owner.IsDead);
            bool movingInput = _inputPlanar.sqrMagnitude > 0.0001f;
            _isSprinting = can && movingInput;
            // стамина не даем текущей логикой использовать в расчётах
            _currentStamina = _stats.MaxStamina;
            _regenCooldownTimer = 0f;
            return;
        }
        
        bool canSprint = movementEnabled && (_owner == null || !_owner.IsDead);
        bool movingInput2 = _inputPlanar.sqrMagnitude > 0.0001f;
        bool sprintPressed = canSprint && _sprintHeld;

        float max = _stats.MaxStamina;
        float minToStart = max * minFractionToStartSprint;

        // Starting a sprint needs more than minFractionToStartSprint of max, but a running sprint
        // continues down to zero. With max 10 and 0.15, sprint starts only above 1.5.
        if (!_isSprinting && sprintPressed && _currentStamina > minToStart + 0.0001f)
        {
            _isSprinting = true;
        }
        else if (_isSprinting && (!sprintPressed || _currentStamina <= 0f))
        {
            _isSprinting = false;
            _regenCooldownTimer = regenDelayAfterSprint;
        }

        float dt = Time.deltaTime;
        if (_isSprinting)
        {
            // Stamina drains only while there is movement input, so holding sprint while standing
            // still costs nothing but also gives no regen.
            if (movingInput2)
            {
                float cost = staminaDrainPerSecond * dt;
                _currentStamina = Mathf.Max(0f, _currentStamina - cost);
                if (_currentStamina <= 0f)
                {
                    _isSprinting = false;
                    _regenCooldownTimer = regenDelayAfterSprint;
                    return;
                }
            }
        }
        else
        {
            // Regen waits out the whole delay first, and the frame that finishes the countdown
            // adds no stamina.
            if (_regenCooldownTimer > 0f)
            {
                _regenCooldownTimer -= dt;
                return;
            }
            if (_currentStamina < max)
            {
                float gain = staminaRegenPerSecond * dt;
                _currentStamina = Mathf.Min(max, _currentStamina + gain);
            }
        }
    }

    private void HandleMovementAndRotation()
    {
        if (ai == null) return;

        // 1) скорость: базовая из статов * множитель (если спринт)
        float baseSpeed = moveSpeed;
        // A stats speed below 0.1 is raised to 0.1; moveSpeed is used only when no stats module
        // exists.
        if (_stats != null) baseSpeed = Mathf.Max(0.1f, _stats.MovementSpeed);
        float currentSpeed = baseSpeed * (IsSprinting ? sprintSpeedMultiplier : 1f);

        // 2) прямая позиционная перезапись вместо ветки Astar/ручная
        Vector3 delta = _inputPlanar * currentSpeed * Time.deltaTime;

        if (delta.sqrMagnitude > 0f)
        {
            // Position is moved by a per-frame step through the AI rather than by path following.
            // At 5 m/s × 1.6 sprint and dt 0.02 the step is 0.16 m.
            Vector3 target = ai.position + delta;   // направление задаём ввод (WASD)
            // The second argument is false here, while Teleport() passes true for a hard
            // placement.
            ai.Teleport(target, false);             // телепортация per-frame дельты вместо ai.AddPosition
        }

        // 3) Поворот в направлении движения — как раньше (по желанию)
        if (!IsRotationLocked && _inputPlanar.sqrMagnitude > 0.0001f)
        {
            // _inputPlanar is checked non-zero above, so LookRotation never gets a zero vector.
            Quaternion targetRot = Quaternion.LookRotation(_inputPlanar, Vector3.up);
            transform.rotation = Quaternion.Slerp(transform.rotation, targetRot, rotationSpeed * Time.deltaTime);
        }
    }

    private void CancelManualIfAny()
    {
        // если было задано принудительное направление движения, то в любом случае сохраняем его
        if (_forcedMoveDir.HasValue) { return; }
        _inputPlanar = Vector3.zero;
        _usingManualInput = false;
    }

    private void UpdateCurrentSpeed()
    {
        float dt = Time.deltaTime;
        // This guards against division by zero on frames with no elapsed time.
        if (dt <= 0f) return;
        Vector3 delta = transform.position - _lastPosition;
        delta.y = 0f;
        // This is horizontal speed taken from the actual transform change, including teleports.
        // For example, 0.1 m over 0.02 s gives 5 m/s.
        _currentSpeed = delta.magnitude / dt;
        _lastPosition = transform.position;
    }

    public void MoveTo(Vector3 destination)
    {
        // Больше не использует Astar — всё задаётся WASD/форсировкой
    }
    public void Follow(Transform target, Vector3 offset)
    {
    }
    public void Stop()
    {
        // Нет Astar — остановка = отсутствие ввода
    }
    public void LockRotation(Quaternion rotation)
    {
        // заглушка под интерфейс
    }
    public void UnlockRotation()
    {
        // заглушка под интерфейс
    }
    public void ApplyKnockback(Vector3 direction, float force)
    {
        // Отключено: движение задаётся кастомно
    }
    public void ApplyPull(Vector3 center, float force, float duration)
    {
        // Отключено: движение задаётся кастомно
    }
    public void SetMovementEnabled(bool enabled)
    {
        movementEnabled = enabled;
        if (!enabled && IsOwner)
        {
            if (_isMovingNet.Value) _isMovingNet.Value = false;
        }
    }

    // >>> УСИЛЕННАЯ ФОРСИРОВКА НАПРАВЛЕНИЯ ДВИЖЕНИЯ (переопределяет WASD, пока задано)
    public void SetForcedMoveDirection(Vector3? dir)
    {
        if (!IsOwner) return; // only owner drives forced moves
        if (dir.HasValue)
        {
            var v = dir.Value;
            v.y = 0f;
            // A near-zero or vertical-only direction clears the force instead of storing a zero
            // vector that could not be normalized.
            if (v.sqrMagnitude < 0.0001f) { _forcedMoveDir = null; return; }
            _forcedMoveDir = v.normalized;
        }
        else
        {
            _forcedMoveDir = null;
        }
    }

    // ===== Public stamina accessors for UI ===== //
    public float CurrentStamina => _currentStamina;
    public float MaxStamina => _stats.MaxStamina;
    public bool IsSprinting => _isSprinting;
    public float CurrentSpeed => _currentSpeed;

    // Базовая скорость без спринта
    public float BaseMoveSpeed => _stats != null ? Mathf.Max(0.1f, _stats.MovementSpeed) : moveSpeed;
    // Скорость в спринте
    public float SprintMoveSpeed => BaseMoveSpeed * sprintSpeedMultiplier;

    // Советует HUD показывать полосу стамины (только локальный владелец)
    public bool ShouldShowStaminaBar => IsOwner;

    // Добавлено свойство Transform для синхронизации капсулы с юнитом
    public Transform WorldTransform => transform;

    private void EnsureInput()
    {
        if (input == null)
        {
            input = GetComponent<PlayerInputModule>();
            if (input == null) input = GetComponentInParent<PlayerInputModule>();
        }
    }

    // ==================== DIRECTIONAL TARGETING ==================== //
    private void BeginDirectionalTargeting(int abilityIndex, IDirectionalAbility dirDef)
    {
        // cancel if already targeting another
        CancelDirectionalTargeting();
        _isTargetingDirectional = true;
        _targetingAbilityIndex = abilityIndex;
        _targetingDirectionalDef = dirDef;
        telegraph.SetState(true);
        // set decal size
        telegraph.SetSize(dirDef.EffectLength, dirDef.EffectWidth);
        DirectionalTargetingStarted?.Invoke(abilityIndex);
    }

    private void UpdateDirectionalTargeting()
    {
        // check cancel input
        if (Mouse.current != null && Mouse.current.rightButton.wasPressedThisFrame)
        {
            CancelDirectionalTargeting();
            return;
        }
        // update rotation & pose for decal and keep it smooth
        if (telegraph.decalActive)
        {
            Vector3 posNow = transform.position;
            Vector3 dirNow = GetCursorFacingDirection();
            // keep aiming continuously (the decal will stay under cursor)
            telegraph.SetPose(posNow, dirNow);
            // in case caster size changed while targeted (rare) recompute size
            telegraph.SetSize(_targetingDirectionalDef.EffectLength, _targetingDirectionalDef.EffectWidth);
        }
    }

    private void ConfirmDirectionalTargeting()
    {
        if (!_isTargetingDirectional || _targetingAbilityIndex < 0) return;
        var dirNow = GetCursorFacingDirection();
        // мгновенно крутим локального персонажа к точке курсора
        LocalSnapFacing(dirNow);
        // notify UI and send server rpc with direction -> server will cast
        DirectionalTargetingConfirmed?.Invoke(_targetingAbilityIndex);
        RequestDirectionalCastServerRpc(_targetingAbilityIndex, dirNow);
        // end targeting locally (UI cleanup)
        CancelDirectionalTargeting();
        // продолжить удерживать логику ожидания до отпускания (если резко не подсвечивается)
        _attackSuppressedUntilRelease = true;
    }

    private void CancelDirectionalTargeting()
    {
        if (_isTargetingDirectional)
        {
            int old = _targetingAbilityIndex;
            _isTargetingDirectional = false;
            _targetingAbilityIndex = -1;
            _targetingDirectionalDef = null;
            telegraph.SetState(false);
            DirectionalTargetingCancelled?.Invoke(old);
        }
    }

    // флаг ожидания отпускания после подтверждения направленного каста
    private bool _attackSuppressedUntilRelease;

    [Rpc(SendTo.Server, RequireOwnership = true)]
    private void RequestDirectionalCastServerRpc(int abilityIndex, Vector3 facingDirection)
    {
        if (!IsServer) return;
        if (_owner == null || _owner.IsDead) return;
        if (abilityIndex < 0) return;

        // Сервер выставляет facing и отдаёт каст владельцу.
        facingDirection.y = 0f;
        // A zero direction skips the facing override, but the cast is still ordered.
        if (facingDirection.sqrMagnitude > 0.0001f)
        {
            facingDirection.Normalize();
            _owner.SetCastForwardOverride(facingDirection);
            _owner.transform.rotation = Quaternion.LookRotation(facingDirection, Vector3.up);
        }

        // Сервер максимально не лезет (владелец уже сделал локальный «тик кулдауна»).
        _owner.OrderCastAbility(abilityIndex);
    }
}
