using UnityEngine;

/// <summary>
/// Расширенный контроллер анимаций для игрока.
/// Упрощён: убрана передача движения через MovementDirection/MovementSpeed.
/// Добавлена логика плавного изменения Movement и способностей (Ability1/Ability2).
/// </summary>
public class AnimatorHeroModule : AnimatorUnitModule
{
    [Header("Ability Bools")]
    [Tooltip("Bool параметр способности 1 (становится true на один кадр)")]
    public string ability1Bool = "ability1";
    [Tooltip("Bool параметр способности 2 (становится true на один кадр)")]
    public string ability2Bool = "ability2";

    public string movementSpeedFloat = "Movement";
    protected int _movementSpeedHash;

    [Header("Hero Movement Speed Param")]
    [Tooltip("Время (сек) выхода на более высокие значения (ускорение)")]
    public float accelSmoothTime = 0.12f;
    [Tooltip("Время (сек) затухания при снижении скорости (замедление/остановка)")]
    public float decelSmoothTime = 0.18f;
    [Tooltip("Максимальная производная для SmoothDamp (Infinity = без лимита)")]
    public float maxSmoothSpeed = Mathf.Infinity;
    [Tooltip("Пр принудительной смерти: устанавливать Movement=0")]
    public bool zeroMovementOnDeath = true;
    [Tooltip("Задержка (сек) перед принудительным обнулением Movement после полной остановки")]
    public float idleResetDelay = 1.0f;

    // внутренние хэши и состояние
    private int _ability1Hash;
    private int _ability2Hash;
    private float _movementParamCurrent = 0f;
    private float _movementParamVel = 0f;
    private float _lastMovementAboveZeroTime = 0f;
    private IMovementModule _controller;

    public string isSlidingBool = "isSliding";
    [Header("Sliding State")]
    [Tooltip("Порог скорости, ниже которого после выхода из слайда персонаж считается вставшим")]
    public float slideStandSpeedThreshold = 1.25f;

    private int _isSlidingHash;
    private FreeLookKinematicController _kinematicController;
    private Vector3 _lastPos;
    private float _lastPosTime;
    private float _derivedSpeed;
    private int _derivedSpeedFrame = -1;

    private bool _slideStateActive;
    private bool _slot0PersistentActive;
    private bool _slot1PersistentActive;

    protected override void Awake()
    {
        base.Awake();
        _movementSpeedHash = Animator.StringToHash(movementSpeedFloat);
        _ability1Hash = Animator.StringToHash(ability1Bool);
        _ability2Hash = Animator.StringToHash(ability2Bool);
        _isSlidingHash = Animator.StringToHash(isSlidingBool);
        TryCacheController();
    }

    /// <summary>
    /// A zero time makes GetDerivedSpeedFromPosition treat its next call as a baseline and return
    /// 0, instead of measuring across the time the object was disabled.
    /// </summary>
    private void OnEnable()
    {
        _lastPosTime = 0f;
        _lastPos = transform.position;
        _lastMovementAboveZeroTime = Time.time;
        _slideStateActive = false;
    }

    /// <summary>
    /// Looks in the owner's Movement first, then this object, then its parents. It runs every
    /// Update and returns early once both references are cached, so a module that appears later is
    /// still picked up.
    /// </summary>
    private void TryCacheController()
    {
        if (_controller != null && _kinematicController != null) return;

        // 1) Попробовать получить через владельца
        if (_owner != null)
        {
            var m = _owner.Movement;
            if (m != null)
            {
                _controller = m;
                if (_kinematicController == null)
                    _kinematicController = m as FreeLookKinematicController;
                return;
            }
        }

        // 2) Попробовать локально
        _controller = GetComponent<IMovementModule>();
        if (_kinematicController == null)
            _kinematicController = GetComponent<FreeLookKinematicController>();

        // 3) Попробовать на родителях
        if (_controller == null)
        {
            _controller = GetComponentInParent<IMovementModule>();
            if (_kinematicController == null)
                _kinematicController = GetComponentInParent<FreeLookKinematicController>();
        }
    }

    protected override void Update()
    {
        base.Update();

        if (_animator == null) return;

        TryCacheController();
        UpdateSlidingState();

        // определяем целевые скорости для Movement параметра (без передачи вектора движения)
        float targetMovementVal = 0f;

        if (_controller != null)
        {
            float speed;
            // The owner reads its simulated speed directly. It also keeps the position sample
            // fresh, so a later switch to derived speed does not measure one large jump.
            if (_owner != null && _owner.IsOwner)
            {
                speed = _controller.CurrentSpeed;
                _lastPos = transform.position;
                _lastPosTime = Time.time;
            }
            else
            {
                // Non-owners have no local simulation, so they estimate speed from the change in
                // transform position between frames.
                speed = GetDerivedSpeedFromPosition();
            }

            float baseSpeed = _controller.BaseMoveSpeed;
            float runSpeed = _controller.SprintMoveSpeed;

            // Worked example with base 4 and sprint 8: speed 2 maps to 0.25, 4 to 0.5, 6 to 0.75,
            // and 8 or more to 1. Speeds of 0.01 or less, or a base speed of 0 or less, give 0.
            if (speed <= 0.01f || baseSpeed <= 0f)
            {
                targetMovementVal = 0f;
            }
            else if (speed <= baseSpeed + 0.0001f)
            {
                // Линейно: 0 (стоит) -> 0.5 (низкая скорость)
                targetMovementVal = 0.5f * Mathf.Clamp01(speed / baseSpeed);
            }
            else
            {
                // Линейно: 0.5 (скорость = базовой) -> 1 (скорость = бег)
                float denom = Mathf.Max(0.0001f, runSpeed - baseSpeed);
                // With the floored denominator, a sprint speed at or below the base speed still
                // avoids division by zero, and any speed above base maps straight to 1.
                float t = (speed - baseSpeed) / denom;
                targetMovementVal = 0.5f + 0.5f * Mathf.Clamp01(t);
            }
        }
        else
        {
            // Если нет контроллера — ставим 0 или 0.5 в зависимости от _owner (фоллбек)
            targetMovementVal = (_owner != null && _owner.Movement != null && _owner.Movement.IsMoving) ? 0.5f : 0f;
        }

        // Плавно меняем Movement параметр (SmoothDamp для float). При ускорении используем accelSmoothTime, иначе decelSmoothTime.
        float current = _movementParamCurrent;
        float smoothTime = (targetMovementVal > current) ? accelSmoothTime : decelSmoothTime;
        // The floor stops a zero smooth time set in the inspector from reaching SmoothDamp.
        smoothTime = Mathf.Max(0.0001f, smoothTime);
        _movementParamCurrent = Mathf.SmoothDamp(current, targetMovementVal, ref _movementParamVel, smoothTime, maxSmoothSpeed, Time.deltaTime);
        // SmoothDamp only approaches 0 asymptotically. After idleResetDelay seconds of a zero
        // target, the value and its velocity are snapped to exactly 0.
        if (targetMovementVal > 0.01f) _lastMovementAboveZeroTime = Time.time;
        else
        {
            // если долго в "нуле" — принудительно обнуляем Movement (на случай, если мелкая дрожь не даёт сойти)
            if (Time.time - _lastMovementAboveZeroTime > idleResetDelay && _movementParamCurrent != 0f)
            {
                _movementParamCurrent = 0f;
                _movementParamVel = 0f;
            }
        }

        _animator.SetFloat(_movementSpeedHash, _movementParamCurrent);

        // Авто-сброс булевых действий (если не стоят в persist-режиме)
        int currentFrame = Time.frameCount;
        // Ability bools are one-shot. Each is cleared on the first Update in a frame later than
        // its trigger, unless it is persistent. A frame of -1 means it was never triggered.
        if (!_slot0PersistentActive && _animator.GetBool(_ability1Hash))
        {
            if (_slot0LastSetFrame >= 0 && currentFrame > _slot0LastSetFrame)
                _animator.SetBool(_ability1Hash, false);
        }

        if (!_slot1PersistentActive && _animator.GetBool(_ability2Hash))
        {
            if (_slot1LastSetFrame >= 0 && currentFrame > _slot1LastSetFrame)
                _animator.SetBool(_ability2Hash, false);
        }
    }

    public bool IsSlideStateActive => _slideStateActive;

    /// <summary>
    /// Sets the latch before the controller reports sliding. Only HasRecoveredFromSlide clears it.
    /// </summary>
    public void NotifySlideStarted()
    {
        _slideStateActive = true;
    }

    /// <summary>
    /// The animator's isSliding follows the controller every frame. The latched flag stays on until
    /// the character is stably grounded and slower than the stand threshold.
    /// </summary>
    private void UpdateSlidingState()
    {
        bool isSlidingNow = _kinematicController != null && _kinematicController.IsSliding;

        if (isSlidingNow)
        {
            _slideStateActive = true;
        }
        else if (_slideStateActive && HasRecoveredFromSlide())
        {
            _slideStateActive = false;
        }

        _animator.SetBool(_isSlidingHash, isSlidingNow);
    }

    private bool HasRecoveredFromSlide()
    {
        // Without a kinematic controller no slide can be tracked, so the latch is released at
        // once.
        if (_kinematicController == null) return true;
        if (_kinematicController.Motor == null || !_kinematicController.Motor.GroundingStatus.IsStableOnGround) return false;

        float speed;
        if (_owner != null && _owner.IsOwner && _controller != null)
        {
            speed = _controller.CurrentSpeed;
        }
        else
        {
            speed = GetDerivedSpeedFromPosition();
        }

        // The floor means a threshold set to 0 or below still lets a nearly still character count
        // as standing.
        float threshold = Mathf.Max(0.05f, slideStandSpeedThreshold);
        return speed <= threshold;
    }

    private float GetDerivedSpeedFromPosition()
    {
        int frame = Time.frameCount;
        // Cached per frame because Update and HasRecoveredFromSlide can both call this. A second
        // sample in the same frame would see a zero time step and return 0.
        if (frame == _derivedSpeedFrame) return _derivedSpeed;
        _derivedSpeedFrame = frame;
        _derivedSpeed = 0f;
        float now = Time.time;
        if (_lastPosTime <= 0f)
        {
            _lastPosTime = now;
            _lastPos = transform.position;
            return 0f;
        }
        float dt = now - _lastPosTime;
        if (dt <= 0.0001f) return 0f;
        Vector3 pos = transform.position;
        float dist = (pos - _lastPos).magnitude;
        _lastPos = pos;
        _lastPosTime = now;
        _derivedSpeed = dist / dt;
        return _derivedSpeed;
    }

    private int _slot0LastSetFrame = -1;
    private int _slot1LastSetFrame = -1;

    /// <summary>
    /// Only indices 0 and 1 are handled; any other index is ignored. A persistent trigger keeps its
    /// bool set until ResetAbility is called.
    /// </summary>
    public override void TriggerAbility(int index, bool persistent = false)
    {
        if (_animator == null) return;

        if (index == 0)
        {
            _animator.SetBool(_ability1Hash, true);
            _slot0PersistentActive = persistent;
            _slot0LastSetFrame = Time.frameCount;
        }
        else if (index == 1)
        {
            _animator.SetBool(_ability2Hash, true);
            _slot1PersistentActive = persistent;
            _slot1LastSetFrame = Time.frameCount;
        }
    }

    public override void ResetAbility(int index)
    {
        if (_animator == null) return;

        if (index == 0)
        {
            _animator.SetBool(_ability1Hash, false);
            _slot0PersistentActive = false;
        }
        else if (index == 1)
        {
            _animator.SetBool(_ability2Hash, false);
            _slot1PersistentActive = false;
        }
    }
}
