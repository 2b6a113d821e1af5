/*
 * Drives a networked hero on a KinematicCharacterMotor: the motor calls back into this component
 * each tick for rotation and velocity, and the owner feeds it camera-relative input through
 * SetInputs. SetInputs only records intent (move and look vectors, a jump request, sprint and
 * slide holds); UpdateVelocity then applies, in order, any queued launch, the slide state machine,
 * sprint stamina, ground or air movement, jumps and decaying knockback. AfterCharacterUpdate
 * resets jump counters on ground, starts the landing carry and raises animator flags. Launches and
 * knockback arrive from outside calls as stored fields and only act inside the next velocity
 * update. Movement and slide flags reach other peers through owner-written network variables,
 * while animator flags go through RPCs that act only on the server.
 */
using UnityEngine;
using KinematicCharacterController;
using Unity.Netcode;
using Unity.Netcode.Components;
using System;

[RequireComponent(typeof(KinematicCharacterMotor))]
public class FreeLookKinematicController : NetworkBehaviour, ICharacterController, IStaminaSource, IMovementModule, IUnitModule, IPlayerLaunchReceiver
{
    /// <summary>
    /// Owner-written mirrors so non-owner instances can answer IsMoving and IsSliding; Update
    /// writes them only when the local value differs.
    /// </summary>
    private readonly NetworkVariable<bool> _isMovingNet = new NetworkVariable<bool>(
        writePerm: NetworkVariableWritePermission.Owner
    );
    private readonly NetworkVariable<bool> _isSlidingNet = new NetworkVariable<bool>(
        writePerm: NetworkVariableWritePermission.Owner
    );
    [Header("Stable Movement")]
    public float StableMovementSharpness = 15f;
    public float OrientationSharpness = 10f;

    [Header("Air Movement")]
    public float MaxAirMoveSpeed = 10f;
    public float AirAccelerationSpeed = 5f;
    /// <summary>
    /// Air-only damping: velocity is divided by (1 + Drag * dt) each tick, so 0.1 at 60 fps scales
    /// it by about 0.998.
    /// </summary>
    public float Drag = 0.1f;
    /// <summary>
    /// Scales AirAccelerationSpeed while a launch has limited air control; the limit is lifted in
    /// AfterCharacterUpdate once ground is found.
    /// </summary>
    [Range(0f, 1f)] public float LaunchAirControlMultiplier = 0.2f;
    public bool LimitAirControlAfterLaunchUntilGrounded = true;
    /// <summary>
    /// Used only while the vertical velocity is zero or downward.
    /// </summary>
    [Min(0f)] public float FallGravityMultiplier = 1f;
    /// <summary>
    /// Replaces the fall multiplier while falling, EnableJumpHoldGlide is on and jump is held.
    /// </summary>
    [Range(0f, 1f)] public float GlideGravityMultiplier = 0.25f;
    [Header("Launch Landing Carry")]
    public float LaunchLandingCarryDuration = 0.75f;
    /// <summary>
    /// Share of a launch's horizontal speed above base move speed that is kept as extra ground
    /// speed after landing.
    /// </summary>
    [Range(0f, 1f)] public float LaunchLandingCarryExcessMultiplier = 0.35f;
    [Header("Falling / Glide")]
    public bool EnableJumpHoldGlide = false;

    [Header("Jumping")]
    public bool AllowJumpingWhenSliding = false;
    public bool AllowWallJump = false;
    public float JumpSpeed = 10f;
    /// <summary>
    /// How long an unused jump request survives; at 0 it is dropped at the end of the tick it was
    /// first checked.
    /// </summary>
    public float JumpPreGroundingGraceTime = 0f;
    /// <summary>
    /// Seconds after losing ground during which a first jump is still accepted.
    /// </summary>
    public float JumpPostGroundingGraceTime = 0f;
    /// <summary>
    /// Also gives the downhill direction for slides and the plane in which air steering acts.
    /// </summary>
    public Vector3 Gravity = new Vector3(0, -30f, 0);
    [Tooltip("Слои, которые считаются нестабильной опорой: по ним можно скользить, но нельзя стоять")]
    public LayerMask UnstableGroundLayers;
    [Tooltip("Слои, с которыми KCC НЕ разрешает столкновения (игнорируются при вытеснении). Используйте для слоёв мобов/NPC")]
    public LayerMask IgnoredCollisionLayers;

    [Header("Under-Map Recovery")]
    [Tooltip("Максимальная дистанция рейкаста вверх для определения, что персонаж под картой")]
    public float RecoveryUpwardRayDistance = 50f;

    [Header("Rotation")]
    public float MaxRotationSpeed = 360f; // Швидкість обертання в градусах на секунду
    [Range(-1f, 1f)] public float BackwardNoRotateDot = -0.2f;
    public bool UseMovementAsLookDirection = true; // Напрям повороту = напрям руху (WASD)
    public Vector3 OverrideLookDirection = Vector3.zero;
    [Header("Misc")]
    public bool RotationObstruction;
    public Transform MeshRoot;
    public bool EnableOverrideLookDirection;

    public bool TiltMeshToGround = true; // Покажчик: накренювати меш від землі
    public float MeshTiltSharpness = 10f; // Плавність зміни нахилу меша
    public bool FaceCameraForwardWhenIdle = true;

    [Header("Free Look Camera")]
    public Transform CameraTransform; // Transform камеры для плоскостного forward

    [Header("Sprint / Stamina")]
    public bool allowSprint = true;
    public float sprintSpeedMultiplier = 1.6f; // Приріст швидкості отримуємо з Stats; тут - множник
    public float staminaDrainPerSecond = 1f;   // Витрата витривалості в секунду при русі і спринті
    public float staminaRegenPerSecond = 0.75f;   // Регеннерація витривалості в секунду без спринту
    /// <summary>
    /// Sprint starts only when stamina is strictly above this share; with MaxStamina 100 and 0.15
    /// it must exceed 15.
    /// </summary>
    [Range(0f, 1f)] public float minFractionToStartSprint = 0.15f; // Мінімум для початку спринту (як частка від MaxStamina)
    public float regenDelayAfterSprint = 0.5f;  // Затримка перед початком регену після спринту

    [Header("Sliding")]
    public bool EnableSliding = true;
    public float SlideMinStartSpeed = 4f;
    public float SlideStartSpeedBoost = 1.1f;
    public float SlideSlopeAcceleration = 20f;
    public float SlideFlatDeceleration = 6f;
    public float SlideUphillDeceleration = 12f;
    public float SlideStopSpeed = 0.5f;
    /// <summary>
    /// After the slide button is released, a slide started within this many seconds gets no start
    /// boost.
    /// </summary>
    public float SlideReleaseBoostGuardDuration = 0.75f;
    [Tooltip("Скорость рулёжки во время слайда (0 = без управления)")]
    public float SlideSteerRate = 3f;

    private Unit _owner;
    public Unit owner => _owner;
    public KinematicCharacterMotor Motor;

    private Vector3 _moveInputVector = Vector3.zero;
    private Vector3 _lookInputVector = Vector3.zero;
    private bool _jumpHeld = false;
    private bool _sprintHeld = false;
    private bool _slideHeld = false;
    private bool _prevSlideHeld = false;
    /// <summary>
    /// Set on the press frame only if the character was on stable ground then; consumed when a
    /// slide starts.
    /// </summary>
    private bool _slideBoostEligible = false;
    private bool _isSliding = false;
    /// <summary>
    /// Set when a slide decays below SlideStopSpeed so holding the button does not restart it;
    /// cleared on release.
    /// </summary>
    private bool _slideStopLatched = false;
    private Vector3 _slideDirection = Vector3.zero;
    private float _slideSpeed = 0f;
    /// <summary>
    /// Part of the slide speed that came from the start boost; while above zero no new boost is
    /// granted. It decays with the slide deceleration, or at SlideFlatDeceleration outside a slide.
    /// </summary>
    private float _slideBoostRemainingSpeed = 0f;
    private float _timeSinceJumpRequested = Mathf.Infinity;
    /// <summary>
    /// Compared against GetCurrentServerTime; zero means no guard.
    /// </summary>
    private double _slideReleaseGuardEndTime = 0.0;
    private bool _jumpRequested = false;
    /// <summary>
    /// True once the grounded jump or a launch has been used; later jumps in the air go through the
    /// counted air-jump path.
    /// </summary>
    private bool _jumpConsumed = false;
    private bool _jumpedThisFrame = false;
    private float _timeSinceLastAbleToJump = 0f;
    private bool _canWallJump = false;
    private Vector3 _wallJumpNormal;
    /// <summary>
    /// Replaced from stats in Start, Initialize and OnStatsChanged.
    /// </summary>
    private int _maxJumpCount = 2;
    private int _jumpsUsed = 0;
    /// <summary>
    /// One extra air jump granted by a launch beyond the counted jumps; cleared on ground or when
    /// used.
    /// </summary>
    private bool _launchAirJumpAvailable = false;

    private IStatsModule _stats;
    private float _currentStamina = 0f;
    /// <summary>
    /// MaxStamina as of the last stats change, so OnStatsChanged can tell growth from shrinkage.
    /// </summary>
    private float _lastKnownMaxStamina = 0f;
    /// <summary>
    /// Seconds left before regeneration resumes after a sprint ends.
    /// </summary>
    private float _regenCooldownTimer = 0f;
    private bool _isSprinting = false;

    // Публічний стан для UI/IStaminaSource
    public float CurrentStamina => _currentStamina;
    public float MaxStamina => _stats != null ? _stats.MaxStamina : 0f;
    public bool IsSprinting => _isSprinting;
    /// <summary>
    /// The owner reads its own state; other peers read the replicated flag.
    /// </summary>
    public bool IsSliding => IsOwner ? _isSliding : _isSlidingNet.Value;

    private Vector3 _lastPosition;
    /// <summary>
    /// Horizontal speed measured from actual displacement, not from the requested velocity.
    /// </summary>
    private float _currentSpeed;
    public float CurrentSpeed => _currentSpeed;
    
    private Transform _transform;
    private bool _wasGrounded;
    /// <summary>
    /// Previous airborne-and-rising state, so the isFlyup RPC is sent only on change.
    /// </summary>
    private bool _wasFlyup;

    private Vector3 _pendingLaunchVelocity;
    private bool _hasPendingLaunch;
    /// <summary>
    /// Applied with the queued launch velocity and cleared together with it.
    /// </summary>
    private bool _pendingResetPlanarVelocity;
    private bool _pendingResetVerticalVelocity;
    /// <summary>
    /// Server-time moment until which SetInputs ignores movement, jump, sprint and slide input.
    /// </summary>
    private double _launchControlLockEndTime;
    private bool _launchAirControlLimited;
    /// <summary>
    /// Carry speed computed at launch time, waiting for the next landing.
    /// </summary>
    private float _pendingLandingCarrySpeed;
    private float _activeLandingCarryStartSpeed;
    /// <summary>
    /// Server time at which the active carry ends; zero means none.
    /// </summary>
    private double _landingCarryEndTime;
    private Vector3 _knockbackVelocity;
    /// <summary>
    /// Knockback added to velocity on the previous tick; subtracted at the start of the next
    /// UpdateVelocity so the knockback never builds up inside the motor's stored velocity.
    /// </summary>
    private Vector3 _appliedKnockback;
    private bool _knockbackZeroVertical;
    /// <summary>
    /// Per-second exponential decay: knockback falls to about 5% of its start after half a second
    /// (e^-3).
    /// </summary>
    private const float KnockbackDecayRate = 6f;
    /// <summary>
    /// Also reused as the minimum base speed, the slide boost cap floor and the force-unground time
    /// for jumps.
    /// </summary>
    private const float KnockbackStopThreshold = 0.1f;

    public float BaseMoveSpeed => GetBaseMoveSpeed();
    public float SprintMoveSpeed => BaseMoveSpeed * sprintSpeedMultiplier;
    public bool ShouldShowStaminaBar => true;
    public Transform WorldTransform => transform;
    /// <summary>
    /// Same 0.0001 squared-length threshold that Update uses when writing the network flag.
    /// </summary>
    public bool IsMoving => IsOwner ? _moveInputVector.sqrMagnitude > 0.0001f : _isMovingNet.Value;

    void Start()
    {
        _transform = transform;
        Motor = GetComponent<KinematicCharacterMotor>();
        // Registering here is what makes the motor call the rotation, velocity and hit callbacks
        // below.
        Motor.CharacterController = this;
        _wasGrounded = Motor.GroundingStatus.IsStableOnGround;

        // Підхоплюємо основну камеру, якщо вона не призначена
        if (CameraTransform == null && Camera.main != null)
        {
            CameraTransform = Camera.main.transform;
        }

        // Підключення до модуля характеристик героя та підписка
        _stats = GetComponent<IStatsModule>();
        // The stats module may sit on this object or on a parent.
        if (_stats == null) _stats = GetComponentInParent<IStatsModule>();
        if (_stats != null)
        {
            _stats.StatsChanged += OnStatsChanged;
            // Stamina starts full, and the same value seeds the last known maximum for
            // OnStatsChanged.
            _currentStamina = _stats.MaxStamina; // старт з повної витривалості
            _lastKnownMaxStamina = _currentStamina;
            _maxJumpCount = GetMaxJumpCountFromOwner();
            // The jump height stat is used directly as the upward speed of a jump.
            JumpSpeed = GetJumpHeightFromOwner();
        }
        _lastPosition = transform.position;
    }

    public void Teleport(Vector3 position)
    {
        // Try with NetworkTransform component for proper state sync across network
        NetworkTransform netTransform = GetComponent<NetworkTransform>();
        // NetworkTransform is used only when it is spawned and this peer may commit the transform;
        // otherwise the motor position is set directly.
        if (netTransform != null && netTransform.IsSpawned && netTransform.CanCommitToTransform)
        {
            netTransform.Teleport(position, transform.rotation, transform.localScale);
        }
        else
        {
            Motor.SetPosition(position);
        }
    }

    void Update()
    {
        // The under-map check runs only while not on stable ground, so normal walking never pays
        // for the raycasts.
        if (!Motor.GroundingStatus.IsStableOnGround && IsUnderMap())
        {
            TryRecoverFromUnderMap();
        }

        if (IsOwner)
        {
            // Network writes happen only on change to avoid sending every frame.
            bool moving = _moveInputVector.sqrMagnitude > 0.0001f;
            if (_isMovingNet.Value != moving) _isMovingNet.Value = moving;

            bool sliding = _isSliding;
            if (_isSlidingNet.Value != sliding)
            {
                // Sliding changes are also sent by RPC so the server can set the animator flag.
                _isSlidingNet.Value = sliding;
                SetIsSlidingServerRpc(sliding);
            }
        }
    }
    /// <summary>
    /// This is called every frame by MyPlayer in order to tell the character what its inputs are
    /// </summary>
    public void SetInputs(ref PlayerCharacterInputs inputs)
    {
        // While a launch lock is active every input below reads as released; the look override
        // still applies.
        bool launchControlLocked = IsLaunchControlLocked();
        Vector3 characterUp = Motor.CharacterUp;
        Vector3 cameraForwardPlanar = GetCameraPlanarForward(characterUp);
        // Right is up × forward, which lies in the ground plane because forward was already
        // flattened.
        Vector3 cameraRightPlanar = Vector3.Cross(characterUp, cameraForwardPlanar).normalized;
        float inputRight = launchControlLocked ? 0f : inputs.MoveAxisRight;
        float inputForward = launchControlLocked ? 0f : inputs.MoveAxisForward;

        Vector3 moveInputVector = cameraRightPlanar * inputRight + cameraForwardPlanar * inputForward;
        // Diagonal input such as (1, 1) has length about 1.41 and is scaled to 1; smaller analog
        // input keeps its length.
        if (moveInputVector.sqrMagnitude > 1f) moveInputVector.Normalize();
        _moveInputVector = moveInputVector;


        // Визначаємо напрям повороту: маэ бути ТІЛЬКИ примусовий напрям (ЛКМ)
        Vector3 lookDir = Motor.CharacterForward;
        bool hasLook = false;
        // An override look direction takes priority over movement; an override of near-zero planar
        // length leaves the look unchanged.
        if (EnableOverrideLookDirection)
        {
            Vector3 overridePlanar = Vector3.ProjectOnPlane(OverrideLookDirection, characterUp);
            if (overridePlanar.sqrMagnitude > 0.0001f)
            {
                lookDir = overridePlanar.normalized;
                hasLook = true;
            }
        }
        else if (UseMovementAsLookDirection && _moveInputVector.sqrMagnitude > 0f)
        {
            lookDir = _moveInputVector;
            hasLook = true;
        }

        // With no look source the previous look vector is kept, so the character keeps turning
        // toward its last target.
        if (hasLook) _lookInputVector = lookDir;

        // Стрибок тільки з клавіш миші/кнопок
        if (!launchControlLocked && inputs.JumpDown)
        {
            // A press restarts the pre-grounding grace timer; the request lives until
            // UpdateVelocity uses it or AfterCharacterUpdate drops it.
            _timeSinceJumpRequested = 0f;
            _jumpRequested = true;
            SetIsJumpingServerRpc(true);
        }

        _jumpHeld = !launchControlLocked && inputs.JumpHeld;

        _sprintHeld = !launchControlLocked && allowSprint ? inputs.SprintHeld : false;

        bool slideHeld = !launchControlLocked && inputs.SlideHeld;
        // Edge detection against the previous frame's held state gives press and release frames.
        bool slideHeldThisFrame = slideHeld && _prevSlideHeld == false;
        bool slideReleasedThisFrame = !slideHeld && _prevSlideHeld == true;

        if (slideHeldThisFrame)
        {
            // Boost eligibility is decided at the moment of pressing: pressing in the air never
            // grants a start boost.
            bool grounded = Motor.GroundingStatus.IsStableOnGround;
            _slideBoostEligible = grounded;
        }
        else if (!slideHeld)
        {
            // Releasing also clears the stop latch, so the next press can start a new slide.
            _slideBoostEligible = false;
            _slideStopLatched = false;
        }

        if (slideReleasedThisFrame)
        {
            // Opens the guard window that withholds the start boost from a quick re-press.
            _slideReleaseGuardEndTime = GetCurrentServerTime() + Mathf.Max(0f, SlideReleaseBoostGuardDuration);
        }

        _slideHeld = slideHeld;
        _prevSlideHeld = slideHeld;
    }

    private Vector3 GetCameraPlanarForward(Vector3 up)
    {
        // World forward stands in when no camera is assigned.
        Vector3 cameraForward = Vector3.forward;
        if (CameraTransform != null)
        {
            cameraForward = CameraTransform.forward;
        }

        Vector3 planarForward = Vector3.ProjectOnPlane(cameraForward, up);
        // A camera looking straight along up flattens to near zero, so world forward is flattened
        // instead.
        if (planarForward.sqrMagnitude < 0.0001f)
        {
            planarForward = Vector3.ProjectOnPlane(Vector3.forward, up);
        }

        return planarForward.normalized;
    }

    /// <summary>
    /// Prefers the owning Unit's stats, then the locally found stats module; the count is rounded
    /// with a floor of 1, so 2.6 gives 3 and 0 gives 1, and 2 is used when neither exists.
    /// </summary>
    private int GetMaxJumpCountFromOwner()
    {
        var unitStats = _owner != null ? _owner.Stats : null;
        if (unitStats != null)
        {
            return Mathf.Max(1, Mathf.RoundToInt(unitStats.JumpsCount));
        }

        if (_stats != null)
        {
            return Mathf.Max(1, Mathf.RoundToInt(_stats.JumpsCount));
        }

        return 2;
    }

    /// <summary>
    /// Same lookup order; the result becomes JumpSpeed with a floor of 1, and 14 when no stats
    /// exist.
    /// </summary>
    private float GetJumpHeightFromOwner()
    {
        var unitStats = _owner != null ? _owner.Stats : null;
        if (unitStats != null)
        {
            return Mathf.Max(1f, unitStats.JumpHeight);
        }

        if (_stats != null)
        {
            return Mathf.Max(1f, _stats.JumpHeight);
        }

        return 14f;
    }

    /// <summary>
    /// Called before the character begins its movement update
    /// </summary>
    public void BeforeCharacterUpdate(float deltaTime)
    {
    }

    /// <summary>
    /// Called by the motor when it needs to know what the character's rotation should be right now.
    /// </summary>
    public void UpdateRotation(ref Quaternion currentRotation, float deltaTime)
    {
        // Поворот тільки якщо є напрям повороту
        if (_lookInputVector != Vector3.zero && OrientationSharpness > 0f)
        {
            // Зберігаємо стабільність ротації навколо гравітаційної осі персонажа
            Vector3 from = Motor != null ? Motor.CharacterForward : transform.forward;
            Vector3 up = Motor != null ? Motor.CharacterUp : Vector3.up;
            // First eases toward the look vector: with sharpness 10 at 60 fps about 15% of the
            // remaining angle per tick.
            Vector3 targetDirection = Vector3.Slerp(from, _lookInputVector, 1f - Mathf.Exp(-OrientationSharpness * deltaTime)).normalized;
            Quaternion targetRotation = Quaternion.LookRotation(targetDirection, up);
            float maxDegreesThisFrame = Mathf.Max(0f, MaxRotationSpeed) * deltaTime;
            // Then caps the actual turn at MaxRotationSpeed * dt, which is 6 degrees per tick at
            // 360 and 60 fps.
            currentRotation = Quaternion.RotateTowards(currentRotation, targetRotation, maxDegreesThisFrame);
        }

        // Накреслення МЕША за поверхнею (дотична ротация), БЕЗ позиційної легкості
        if (TiltMeshToGround && MeshRoot != null)
        {
            // Вибираємо UP як нормаль по землі, або гравітаційний UP, якщо не на землі
            Vector3 groundUp;
            // On stable ground the mesh follows the ground normal; in the air it straightens to
            // the character's up.
            if (Motor != null && Motor.GroundingStatus.IsStableOnGround)
            {
                groundUp = Motor.GroundingStatus.GroundNormal;
            }
            else
            {
                groundUp = Motor != null ? Motor.CharacterUp : Vector3.up;
            }

            // Напрям тангенциального повороту - споживаємо той же напрям, що і для повороту в ходовій
            Vector3 desiredDir = _lookInputVector != Vector3.zero ? _lookInputVector : (Motor != null ? Motor.CharacterForward : transform.forward);

            // Проектуємо напрям на в площину опори, щоб не було "втрати" через нахил
            Vector3 projectedDir = Vector3.ProjectOnPlane(desiredDir, groundUp).normalized;
            // Looking straight along the ground normal flattens to zero, so world forward is
            // projected instead.
            if (projectedDir.sqrMagnitude < 0.0001f)
            {
                projectedDir = Vector3.ProjectOnPlane(Vector3.forward, groundUp).normalized;
            }

            Quaternion targetTilt = Quaternion.LookRotation(projectedDir, groundUp);

            // Плавно змінюємо мішевий нахил до цільового, не змінюючи позицію/головну ротацію
            float t = 1f - Mathf.Exp(-MeshTiltSharpness * deltaTime);
            // Only MeshRoot is tilted, in world space, so the motor's capsule rotation stays
            // upright around gravity.
            MeshRoot.rotation = Quaternion.Slerp(MeshRoot.rotation, targetTilt, t);
        }
    }

    /// <summary>
    /// This is called after the motor has finished its ground probing, but before PhysicsMover/Velocity/etc.... handling.
    /// It is responsible for updating the character's velocity.
    /// </summary>
    public void UpdateVelocity(ref Vector3 currentVelocity, float deltaTime)
    {
        // Removing last tick's knockback first lets the base velocity evolve as if no knockback
        // had been added.
        currentVelocity = currentVelocity - _appliedKnockback;
        _appliedKnockback = Vector3.zero;
        // Queued launches go in before sliding and movement so those steps work with the launched
        // velocity.
        ApplyPendingLaunch(ref currentVelocity);

        if (!_isSliding && _slideBoostRemainingSpeed > 0f)
        {
            // Outside slides the boost record drains at the flat rate; a new boost waits until it
            // reaches zero.
            _slideBoostRemainingSpeed = Mathf.Max(0f, _slideBoostRemainingSpeed - Mathf.Max(0f, SlideFlatDeceleration) * deltaTime);
        }

        // A slide can only start while the button is held, on stable ground, and not after a slide
        // has just died out under the same hold.
        if (EnableSliding && _slideHeld && !_isSliding && !_slideStopLatched && Motor.GroundingStatus.IsStableOnGround)
        {
            bool releaseGuardActive = GetCurrentServerTime() < _slideReleaseGuardEndTime;
            Vector3 groundNormal = Motor.GroundingStatus.GroundNormal;
            // Direction comes from the current velocity along the ground, or from move input when
            // standing still; with neither, no slide starts.
            Vector3 tangentialInitial = Vector3.ProjectOnPlane(currentVelocity, groundNormal);
            Vector3 slideDir = tangentialInitial;
            if (slideDir.sqrMagnitude < 0.0001f)
            {
                slideDir = Vector3.ProjectOnPlane(_moveInputVector, groundNormal);
            }
            if (slideDir.sqrMagnitude > 0.0001f)
            {
                float cachedInitialSpeed = tangentialInitial.magnitude;
                // Boost cap is 1.5 times sprint speed; with a base speed of 7.2 and multiplier 1.6
                // it is 17.28.
                float boostSpeedCap = Mathf.Max(KnockbackStopThreshold, SprintMoveSpeed) * 1.5f;
                bool canGrantBoostNow = _slideBoostRemainingSpeed <= 0.0001f;
                // The boost needs press-time eligibility, no release guard, no boost still
                // draining, and an entry speed not above the cap.
                bool shouldApplyBoost = _slideBoostEligible && !releaseGuardActive && canGrantBoostNow && cachedInitialSpeed <= boostSpeedCap;
                float boostMultiplier = shouldApplyBoost ? 1f + Mathf.Max(0f, SlideStartSpeedBoost) : 1f;
                float boostedSpeedCandidate = shouldApplyBoost ? Mathf.Min(cachedInitialSpeed * boostMultiplier, boostSpeedCap) : cachedInitialSpeed;
                float minimumAllowedSpeed = Mathf.Max(SlideMinStartSpeed, cachedInitialSpeed);
                // Example: entering at 5 with SlideStartSpeedBoost 1.1 gives multiplier 2.1,
                // candidate 10.5 under the cap, slide speed 10.5; without a boost, entering at 2
                // still starts at SlideMinStartSpeed 4.
                _slideSpeed = Mathf.Max(SlideMinStartSpeed, boostedSpeedCandidate);
                _slideDirection = slideDir.normalized;
                _isSliding = true;
                _slideBoostEligible = false;
                // Records only the boosted excess over max(SlideMinStartSpeed, entry speed); 10.5
                // - 5 = 5.5 in the example above.
                _slideBoostRemainingSpeed = shouldApplyBoost ? Mathf.Max(0f, _slideSpeed - minimumAllowedSpeed) : _slideBoostRemainingSpeed;
                // Starting a slide ends any sprint and starts the regen delay as if the sprint had
                // been released.
                _isSprinting = false;
                _regenCooldownTimer = regenDelayAfterSprint;
                currentVelocity = _slideDirection * _slideSpeed;
            }
        }

        // A jump request ends the slide so this tick runs the regular movement and jump code.
        if (_isSliding && _jumpRequested)
        {
            _isSliding = false;
        }

        if (_isSliding && !_slideHeld)
        {
            _isSliding = false;
        }

        // The slide step only runs on stable ground; in the air a slide flag falls through to
        // regular air movement.
        if (_isSliding && Motor.GroundingStatus.IsStableOnGround)
        {
            Vector3 groundNormal = Motor.GroundingStatus.GroundNormal;
            // Re-projecting keeps the direction tangent when the ground normal changes between
            // ticks.
            _slideDirection = Vector3.ProjectOnPlane(_slideDirection, groundNormal);
            if (_slideDirection.sqrMagnitude < 0.0001f)
            {
                _slideDirection = Vector3.ProjectOnPlane(Motor.CharacterForward, groundNormal);
                if (_slideDirection.sqrMagnitude < 0.0001f)
                {
                    _slideDirection = Vector3.ProjectOnPlane(_moveInputVector, groundNormal);
                }
                if (_slideDirection.sqrMagnitude < 0.0001f)
                {
                    // With no usable direction the tick returns early, leaving velocity as
                    // computed so far.
                    return;
                }
            }

            _slideDirection.Normalize();

            if (SlideSteerRate > 0f && _moveInputVector.sqrMagnitude > 0.0001f)
            {
                Vector3 steerTarget = Vector3.ProjectOnPlane(_moveInputVector, groundNormal);
                if (steerTarget.sqrMagnitude > 0.0001f)
                {
                    steerTarget.Normalize();
                    _slideDirection = Vector3.Slerp(_slideDirection, steerTarget, 1f - Mathf.Exp(-SlideSteerRate * deltaTime)).normalized;
                }
            }

            Vector3 nextVelocity = _slideDirection * _slideSpeed;

            // Slope pull scales with steepness: gravity 30 on a 30° slope projects to 15, factor
            // 0.5, so SlideSlopeAcceleration 20 adds 10 units/s² downhill.
            Vector3 gravityProjected = Vector3.ProjectOnPlane(Gravity, groundNormal);
            if (gravityProjected.sqrMagnitude > 0.0001f && SlideSlopeAcceleration > 0f)
            {
                float gravityMagnitude = Gravity.magnitude;
                float slopeFactor = gravityProjected.magnitude / Mathf.Max(0.001f, gravityMagnitude);
                nextVelocity += gravityProjected.normalized * (SlideSlopeAcceleration * slopeFactor) * deltaTime;
            }

            // Projecting again keeps the summed velocity on the surface before splitting it into
            // direction and speed.
            nextVelocity = Vector3.ProjectOnPlane(nextVelocity, groundNormal);
            float nextSpeed = nextVelocity.magnitude;

            if (nextSpeed > 0.0001f)
            {
                _slideDirection = nextVelocity / nextSpeed;
                _slideSpeed = nextSpeed;
            }

            float slopeAlignment = 0f;
            if (gravityProjected.sqrMagnitude > 0.0001f)
            {
                // Alignment is the cosine between slide direction and downhill; on flat ground it
                // stays 0.
                slopeAlignment = Vector3.Dot(_slideDirection, gravityProjected.normalized);
            }

            float decel;
            // Any uphill component uses the full uphill rate; straight downhill (1) gives no
            // deceleration, across the slope or on flat ground gives SlideFlatDeceleration.
            if (slopeAlignment < 0f)
            {
                decel = SlideUphillDeceleration;
            }
            else
            {
                decel = SlideFlatDeceleration * (1f - slopeAlignment);
            }

            _slideSpeed = Mathf.Max(0f, _slideSpeed - Mathf.Max(0f, decel) * deltaTime);
            // The boost record drains at the same rate so a new boost can be granted once it is
            // used up.
            _slideBoostRemainingSpeed = Mathf.Max(0f, _slideBoostRemainingSpeed - Mathf.Max(0f, decel) * deltaTime);
            // Dying out latches the stop so the slide does not restart until the button is
            // released.
            if (_slideSpeed <= SlideStopSpeed)
            {
                _isSliding = false;
                _slideStopLatched = true;
            }

            currentVelocity = _slideDirection * _slideSpeed;

            // The jump timer and wall-jump flag are updated here because the jump code below is
            // skipped on slide ticks.
            _timeSinceJumpRequested += deltaTime;
            _canWallJump = false;

            // Same horizontal displacement measure as at the end of the regular path.
            Vector3 slideDelta = Motor.Transform.position - _lastPosition;
            slideDelta.y = 0f;
            _currentSpeed = slideDelta.magnitude / Mathf.Max(deltaTime, 0.0001f);
            _lastPosition = Motor.Transform.position;
            // Returning skips sprint, regular movement, jumping and knockback for this tick.
            return;
        }

        // Stamina drains and regenerates only on non-slide ticks.
        UpdateSprint(deltaTime);

        Vector3 targetMovementVelocity = Vector3.zero;
        // On ground the current velocity is first bent along the surface keeping its speed, so
        // slopes do not bleed it.
        if (Motor.GroundingStatus.IsStableOnGround)
        {
            // Повторна ходова на поверхні
            currentVelocity = Motor.GetDirectionTangentToSurface(currentVelocity, Motor.GroundingStatus.GroundNormal) * currentVelocity.magnitude;

            // Input is rebuilt on the slope: right = input × up, then normal × right gives a
            // vector along the ground with the input's length.
            Vector3 inputRight = Vector3.Cross(_moveInputVector, Motor.CharacterUp);
            Vector3 reorientedInput = Vector3.Cross(Motor.GroundingStatus.GroundNormal, inputRight).normalized * _moveInputVector.magnitude;

            float baseSpeed = GetBaseMoveSpeed();
            float targetSpeed = baseSpeed * (IsSprinting ? sprintSpeedMultiplier : 1f);
            targetMovementVelocity = reorientedInput * targetSpeed;

            // Landing carry adds a fading push along the look direction on top of normal walking
            // speed.
            float landingCarrySpeed = GetCurrentLandingCarrySpeed();
            if (landingCarrySpeed > 0f)
            {
                Vector3 landingCarryDirection = GetCurrentLandingCarryDirection(Motor.GroundingStatus.GroundNormal);
                if (landingCarryDirection.sqrMagnitude > 0.0001f)
                {
                    targetMovementVelocity += landingCarryDirection.normalized * landingCarrySpeed;
                }
            }

            currentVelocity = Vector3.Lerp(currentVelocity, targetMovementVelocity, 1 - Mathf.Exp(-StableMovementSharpness * deltaTime));
        }
        else
        {
            // Ходовая в воздухе
            if (_moveInputVector.sqrMagnitude > 0f)
            {
                Vector3 currentPlanarVelocity = Vector3.ProjectOnPlane(currentVelocity, Motor.CharacterUp);
                float currentPlanarSpeed = currentPlanarVelocity.magnitude;
                // Target planar speed is at least the current one, so steering at 15 when
                // MaxAirMoveSpeed is 10 redirects at 15 instead of braking.
                float targetPlanarSpeed = Mathf.Max(MaxAirMoveSpeed * (IsSprinting ? sprintSpeedMultiplier : 1f), currentPlanarSpeed);
                targetMovementVelocity = _moveInputVector * targetPlanarSpeed;

                // Prevent climbing on un-stable slopes with air movement
                if (Motor.GroundingStatus.FoundAnyGround && !Motor.GroundingStatus.IsStableOnGround)
                {
                    // Removes the part of the target that pushes into an unstable slope, so air
                    // control cannot climb it.
                    Vector3 perpenticularObstructionNormal = Vector3.Cross(Vector3.Cross(Motor.CharacterUp, Motor.GroundingStatus.GroundNormal), Motor.CharacterUp).normalized;
                    targetMovementVelocity = Vector3.ProjectOnPlane(targetMovementVelocity, perpenticularObstructionNormal);
                }

                // The difference is flattened against gravity, so air steering never changes
                // vertical speed.
                Vector3 velocityDiff = Vector3.ProjectOnPlane(targetMovementVelocity - currentVelocity, Gravity);
                currentVelocity += velocityDiff * GetEffectiveAirAccelerationSpeed() * deltaTime;
            }

            // Гравітація
            currentVelocity += GetEffectiveAirGravity(currentVelocity) * deltaTime;

            // Drag
            currentVelocity *= (1f / (1f + (Drag * deltaTime)));
        }

        // Handle jumping
        _jumpedThisFrame = false;
        // The timer advances every tick, and AfterCharacterUpdate compares it to the pre-grounding
        // grace.
        _timeSinceJumpRequested += deltaTime;
        if (_jumpRequested)
        {
            // Стрибок безпосереддя з землі
            
            bool grounded = AllowJumpingWhenSliding ? Motor.GroundingStatus.FoundAnyGround : Motor.GroundingStatus.IsStableOnGround;

            // See if we actually are allowed to jump
            if (_jumpConsumed && !grounded)
            {
                // Air jump: with _maxJumpCount 2 the ground jump sets _jumpsUsed to 1 and this
                // path allows one more; after that only a launch-granted jump remains.
                if (_jumpsUsed < _maxJumpCount || _launchAirJumpAvailable)
                {
                    // Gets around the issue where Unity does not like setting an AdditionalVelocity while being unstable
                    Motor.ForceUnground(KnockbackStopThreshold);
                    // The velocity along up is replaced, not added to, so a falling character
                    // still gets the full JumpSpeed upward.
                    currentVelocity += (Motor.CharacterUp * JumpSpeed) - Vector3.Project(currentVelocity, Motor.CharacterUp);
                    _jumpRequested = false;
                    if (_jumpsUsed < _maxJumpCount)
                    {
                        _jumpsUsed = Mathf.Min(_maxJumpCount, _jumpsUsed + 1);
                    }
                    else
                    {
                        _launchAirJumpAvailable = false;
                    }
                    _jumpedThisFrame = true;
                }
            }

            // Allow to jump while sliding as well
            if (_canWallJump ||
                !_jumpConsumed && ((AllowJumpingWhenSliding ? Motor.GroundingStatus.FoundAnyGround : Motor.GroundingStatus.IsStableOnGround) || _timeSinceLastAbleToJump <= JumpPostGroundingGraceTime))
            {
                // Wall jumps push along the stored wall normal, jumps from unstable ground along
                // its normal, others straight up.
                Vector3 jumpDirection = Motor.CharacterUp;
                if (_canWallJump)
                {
                    jumpDirection = _wallJumpNormal;
                }
                else if (Motor.GroundingStatus.FoundAnyGround && !Motor.GroundingStatus.IsStableOnGround)
                {
                    jumpDirection = Motor.GroundingStatus.GroundNormal;
                }

                // Tell motor to not snap to ground for a bit, which fixes the GJK error and increases intention:
                Motor.ForceUnground(KnockbackStopThreshold);

                // Handle vertical overshoot resetting
                currentVelocity += (jumpDirection * JumpSpeed) - Vector3.Project(currentVelocity, jumpDirection);

                _jumpRequested = false;
                _jumpConsumed = true;
                _jumpsUsed = Mathf.Max(_jumpsUsed, 1);
                _jumpedThisFrame = true;
                // A jump clears the slide release guard, so the next slide can be boosted again.
                _slideReleaseGuardEndTime = 0d;
            }
        }

        // The wall-jump flag lasts only until this velocity update; new hits must set it again.
        _canWallJump = false;

        // Knockback above 0.1 units/s is added this tick and then decayed; anything smaller is
        // cleared below.
        if (_knockbackVelocity.sqrMagnitude > KnockbackStopThreshold * KnockbackStopThreshold)
        {
            // The first knockback tick removes vertical velocity once, so the push is purely
            // horizontal.
            if (_knockbackZeroVertical)
            {
                currentVelocity = Vector3.ProjectOnPlane(currentVelocity, Motor.CharacterUp);
                _knockbackZeroVertical = false;
            }
            _appliedKnockback = _knockbackVelocity;
            currentVelocity += _appliedKnockback;
            _knockbackVelocity *= Mathf.Exp(-KnockbackDecayRate * deltaTime);
        }
        else if (_knockbackVelocity.sqrMagnitude > 0f)
        {
            _knockbackVelocity = Vector3.zero;
            _appliedKnockback = Vector3.zero;
            _knockbackZeroVertical = false;
        }

        // Аналитически вычисляем текущую горизонтальную скорость персонажа
        Vector3 delta = Motor.Transform.position - _lastPosition;
        // Vertical motion is ignored, so jumps and falls do not change CurrentSpeed.
        delta.y = 0f; // Игнорируем вертикальное движение
        _currentSpeed = delta.magnitude / Mathf.Max(deltaTime, 0.0001f);
        _lastPosition = Motor.Transform.position;
    }

    /// <summary>
    /// (Called after the character has finished its movement update)
    /// </summary>
    public void AfterCharacterUpdate(float deltaTime)
    {
        // With grace 0 the request dies the tick it was made, because UpdateVelocity already moved
        // the timer above 0.
        if (_jumpRequested && _timeSinceJumpRequested > JumpPreGroundingGraceTime)
        {
            _jumpRequested = false;
        }

        // When sliding jumps are allowed, any ground counts; otherwise only stable ground.
        if (AllowJumpingWhenSliding ? Motor.GroundingStatus.FoundAnyGround : Motor.GroundingStatus.IsStableOnGround)
        {
            // A jump made this tick keeps its counters, since the character may still report
            // ground on the tick it leaves it.
            if (!_jumpedThisFrame)
            {
                _jumpsUsed = 0;
                _jumpConsumed = false;
                _launchAirJumpAvailable = false;
            }
            // Any ground contact ends the launch air-control limit and restarts the post-grounding
            // grace timer.
            _launchAirControlLimited = false;
            _timeSinceLastAbleToJump = 0f;
        }
        else
        {
            // Keep track of time since we were last able to jump (for grace period)
            _timeSinceLastAbleToJump += deltaTime;
        }

        bool grounded = Motor.GroundingStatus.IsStableOnGround;
        // Rising means not on stable ground with a positive world y velocity.
        bool flyup = grounded == false && Motor.Velocity.y > 0;
        if (grounded != _wasGrounded)
        {
            if (grounded)
            {
                // Landing turns a pending launch carry into an active one and plays landing
                // effects.
                ActivateLandingCarryIfNeeded();
                TryPlayLandingVfx();
            }

            // The isJumping flag follows stable grounding and is only sent when the owner has an
            // animator module.
            if (_owner != null && _owner.animatorUnitModule != null)
            {
                var hr_isJumping = !grounded;
                SetIsJumpingServerRpc(hr_isJumping);
            }
            _wasGrounded = grounded;
        }
        if (_wasFlyup != flyup)
        {
            SetIsFlyupServerRpc(flyup);
            _wasFlyup = flyup;
        }
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        // Unsubscribing stops the stats module from calling into a destroyed component.
        if (_stats != null)
        {
            _stats.StatsChanged -= OnStatsChanged;
        }
    }

    /// <summary>
    /// Every peer receives this call, but only the server forwards the flag to the animator module;
    /// the same pattern holds for the two RPCs below.
    /// </summary>
    [Rpc(SendTo.Everyone)]
    private void SetIsJumpingServerRpc(bool value)
    {
        if (!IsServer) return;
        if (_owner != null && _owner.animatorUnitModule != null)
        {
            _owner.animatorUnitModule.SetBoolClientRPC("isJumping", value);
        }
    }

    [Rpc(SendTo.Everyone)]
    private void SetIsFlyupServerRpc(bool value)
    {
        if (!IsServer) return;
        if (_owner != null && _owner.animatorUnitModule != null)
        {
            _owner.animatorUnitModule.SetBoolClientRPC("isFlyup", value);
        }
    }

    [Rpc(SendTo.Everyone)]
    private void SetIsSlidingServerRpc(bool value)
    {
        if (!IsServer) return;
        if (_owner != null && _owner.animatorUnitModule != null)
        {
            _owner.animatorUnitModule.SetBoolClientRPC("isSliding", value);
        }
    }

    private void TryPlayLandingVfx()
    {
        // Landing effects are spawned only on the server and only when an owner is set.
        if (!IsServer || _owner == null)
        {
            return;
        }

        VFXSpawner.I.SpawnVFX(VFXType.HeroLanding, _owner.transform.position);
    }

    /// <summary>
    /// Keeps the stamina gap when the maximum grows and clamps when it shrinks: 80 of 100 becomes
    /// 100 of 120; 100 of 120 becomes 90 of 90.
    /// </summary>
    private void OnStatsChanged()
    {
        if (_stats == null) return;
        // Обновляем локальную витривалість в відповідь на зміну Stats.MaxStamina
        float newMax = _stats.MaxStamina;
        if (newMax <= 0f) newMax = 0f;
        float oldMax = _lastKnownMaxStamina;
        if (newMax > oldMax)
        {
            float delta = newMax - oldMax;
            _currentStamina = Mathf.Min(newMax, _currentStamina + delta);
        }
        else if (newMax < oldMax)
        {
            if (_currentStamina > newMax) _currentStamina = newMax;
        }
        _lastKnownMaxStamina = newMax;
        _maxJumpCount = GetMaxJumpCountFromOwner();
        JumpSpeed = GetJumpHeightFromOwner();
        // Clamping keeps the used count valid if the jump count stat dropped in mid-air.
        _jumpsUsed = Mathf.Clamp(_jumpsUsed, 0, _maxJumpCount);
    }

    private void UpdateSprint(float dt)
    {
        bool moving = _moveInputVector.sqrMagnitude > 0.0001f;

        float currentMax = _stats != null ? _stats.MaxStamina : _lastKnownMaxStamina;
        // Threshold for starting a sprint, e.g. 100 * 0.15 = 15.
        float minSprintStart = currentMax * minFractionToStartSprint;

        bool wantSprint = _sprintHeld;
        // Початок спринту: дозволено тільки якщо зараз не спринтую і після регена вистачає запасу
        if (!_isSprinting)
        {
            // Stamina must exceed the threshold only to start; an ongoing sprint runs until it
            // hits zero or the button is released.
            if (wantSprint && _currentStamina > (minSprintStart + 0.0001f))
            {
                _isSprinting = true;
            }
        }
        else
        {
            // Вже спринтую — зупиняємось, якщо відпустили кнопку або витратилась витривалість
            if (!wantSprint || _currentStamina <= 0f)
            {
                _isSprinting = false;
                _regenCooldownTimer = regenDelayAfterSprint;
            }
        }

        if (_isSprinting)
        {
            // Holding sprint while standing neither drains nor regenerates stamina.
            if (moving)
            {
                float drain = staminaDrainPerSecond * dt;
                _currentStamina = Mathf.Max(0f, _currentStamina - drain);
                if (_currentStamina <= 0f)
                {
                    _isSprinting = false;
                    _regenCooldownTimer = regenDelayAfterSprint;
                }
            }
            // Якщо стоїмо (навіть з затиснутим спринтом) — нічого не рухаємо
        }
        else
        {
            // Не спринтуємо — відновлення
            if (_regenCooldownTimer > 0f)
            {
                // The cooldown uses up the whole tick; regeneration starts on the next tick after
                // it runs out.
                _regenCooldownTimer -= dt;
                return;
            }
            if (_currentStamina < currentMax)
            {
                // Regenerates toward the current stats maximum, falling back to the last known one
                // without stats.
                _currentStamina = Mathf.Min(currentMax, _currentStamina + staminaRegenPerSecond * dt);
            }
        }
    }

    /// <summary>
    /// Rejects null colliders and any collider whose layer bit is set in IgnoredCollisionLayers,
    /// e.g. layer 8 tests bit 256.
    /// </summary>
    public bool IsColliderValidForCollisions(Collider coll)
    {
        if (coll == null) return false;
        return (IgnoredCollisionLayers.value & (1 << coll.gameObject.layer)) == 0;
    }

    public void OnGroundHit(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, ref HitStabilityReport hitStabilityReport)
    {
    }

    public void OnMovementHit(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, ref HitStabilityReport hitStabilityReport)
    {
        // Only an unstable hit while airborne offers a wall jump; the flag is read and cleared by
        // the next UpdateVelocity.
        if (AllowWallJump && !Motor.GroundingStatus.IsStableOnGround && !hitStabilityReport.IsStable)
        {
            _canWallJump = true;
            _wallJumpNormal = hitNormal;
        }
    }

    public void PostGroundingUpdate(float deltaTime)
    {
    }

    /// <summary>
    /// Calls add up until the next UpdateVelocity applies the sum once; zero vectors are ignored.
    /// </summary>
    public void AddVelocity(Vector3 velocity)
    {
        if (velocity.sqrMagnitude <= 0f) return;
        _pendingLaunchVelocity += velocity;
        _hasPendingLaunch = true;
    }

    public void ProcessHitStabilityReport(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, Vector3 atCharacterPosition, Quaternion atCharacterRotation, ref HitStabilityReport hitStabilityReport)
    {
        // Hits on unstable layers become non-standable and cannot be stepped onto, so the
        // character slides off them.
        if (hitCollider != null && (UnstableGroundLayers.value & (1 << hitCollider.gameObject.layer)) != 0)
        {
            hitStabilityReport.IsStable = false;
            hitStabilityReport.ValidStepDetected = false;
            hitStabilityReport.SteppedCollider = null;
        }
    }

    public void OnDiscreteCollisionDetected(Collider hitCollider)
    {
    }

    public void MoveTo(Vector3 destination)
    {
    }

    public void Follow(Transform target, Vector3 offset)
    {
    }

    public void Stop()
    {
        // Routing through SetInputs with zeroed axes also updates the slide-held and sprint-held
        // state the way a real input frame would.
        PlayerCharacterInputs emptyInputs = new PlayerCharacterInputs
        {
            MoveAxisForward = 0f,
            MoveAxisRight = 0f,
            JumpDown = false,
            SprintHeld = false
        };
        SetInputs(ref emptyInputs);

        _isSprinting = false;
        _isSliding = false;
        _slideSpeed = 0f;
        _slideDirection = Vector3.zero;
        _slideBoostRemainingSpeed = 0f;
        _slideReleaseGuardEndTime = 0d;
        _regenCooldownTimer = 0f;
        _jumpRequested = false;
        _jumpConsumed = false;
        _jumpsUsed = 0;
        _canWallJump = false;
        _hasPendingLaunch = false;
        _pendingLaunchVelocity = Vector3.zero;
        _pendingResetPlanarVelocity = false;
        _pendingResetVerticalVelocity = false;
        _launchControlLockEndTime = 0d;
        _pendingLandingCarrySpeed = 0f;
        _activeLandingCarryStartSpeed = 0f;
        _landingCarryEndTime = 0d;

        _moveInputVector = Vector3.zero;
        // Looking at the current forward keeps UpdateRotation from turning toward an old target.
        _lookInputVector = Motor.CharacterForward;

        // Only the owner may write the network flag.
        if (IsOwner && _isMovingNet.Value)
        {
            _isMovingNet.Value = false;
        }
    }

    public bool TryApplyPlayerLaunch(PlayerLaunchData launchData)
    {
        // Only the owner applies launches, because it runs the motor for this character.
        if (!IsOwner)
        {
            return false;
        }

        if (_owner != null && _owner.IsDead)
        {
            return false;
        }

        // The reset flags apply to the whole queued velocity, including any earlier AddVelocity
        // calls since the last update.
        _pendingResetPlanarVelocity = launchData.ResetPlanarVelocity;
        _pendingResetVerticalVelocity = launchData.ResetVerticalVelocity;
        AddVelocity(launchData.WorldVelocity);

        if (launchData.ControlLockDuration > 0f)
        {
            // A new lock can extend an existing one but never shortens it.
            _launchControlLockEndTime = Math.Max(_launchControlLockEndTime, GetCurrentServerTime() + launchData.ControlLockDuration);
        }

        if (launchData.ForceUngroundTime > 0f)
        {
            Motor.ForceUnground(launchData.ForceUngroundTime);
        }

        if (LimitAirControlAfterLaunchUntilGrounded)
        {
            _launchAirControlLimited = true;
        }

        // A launch uses up the ground jump but grants one extra air jump through
        // _launchAirJumpAvailable.
        _jumpConsumed = true;
        _jumpsUsed = Mathf.Max(_jumpsUsed, 1);
        _launchAirJumpAvailable = true;

        // The carry is computed now and only starts on the next landing.
        CachePendingLandingCarry(launchData.WorldVelocity);

        // Launching cancels any slide and clears its hold state, so the held button has to be
        // pressed again.
        _isSliding = false;
        _slideHeld = false;
        _prevSlideHeld = false;
        _slideSpeed = 0f;
        _slideDirection = Vector3.zero;
        _slideBoostRemainingSpeed = 0f;
        _slideReleaseGuardEndTime = 0d;
        return true;
    }

    public void Initialize(Unit owner)
    {
        // Recomputes jump count and speed now that the owner's stats can be preferred.
        _owner = owner;
        _maxJumpCount = GetMaxJumpCountFromOwner();
        JumpSpeed = GetJumpHeightFromOwner();
    }

    public void LockRotation(Quaternion rotation)
    {
    }

    public void UnlockRotation()
    {
    }

    public void ApplyKnockback(Vector3 direction, float force)
    {
        // Knockback is horizontal; a vertical or zero direction falls back to world forward.
        direction.y = 0;
        if (direction.sqrMagnitude < 0.0001f)
            direction = Vector3.forward;
        else
            direction.Normalize();

        // A new knockback replaces the previous one instead of adding to it.
        _knockbackVelocity = direction * force;
        _knockbackZeroVertical = true;
    }

    public void ApplyPull(Vector3 center, float force, float duration)
    {
    }

    private bool IsLaunchControlLocked()
    {
        // Locks use server time so they line up with times sent from elsewhere.
        return GetCurrentServerTime() < _launchControlLockEndTime;
    }

    private double GetCurrentServerTime()
    {
        // Uses the network server time when a NetworkManager exists, else local time; every timer
        // here goes through it.
        if (NetworkManager != null)
        {
            return NetworkManager.ServerTime.Time;
        }

        return Time.timeAsDouble;
    }

    private float GetBaseMoveSpeed()
    {
        // 7.2 is used without stats, and the result is at least 0.1 so speeds and ratios never
        // reach zero.
        float baseSpeed = _stats != null ? _stats.MovementSpeed : 7.2f;
        return Mathf.Max(KnockbackStopThreshold, baseSpeed);
    }

    private float GetEffectiveAirAccelerationSpeed()
    {
        // The air-control limit only acts while not on stable ground.
        if (_launchAirControlLimited && !Motor.GroundingStatus.IsStableOnGround)
        {
            return AirAccelerationSpeed * Mathf.Clamp01(LaunchAirControlMultiplier);
        }

        return AirAccelerationSpeed;
    }

    private Vector3 GetEffectiveAirGravity(Vector3 currentVelocity)
    {
        float gravityMultiplier = 1f;
        // Zero vertical speed counts as falling, so apex frames already get the fall multiplier.
        bool isFalling = Vector3.Dot(currentVelocity, Motor.CharacterUp) <= 0f;

        if (isFalling)
        {
            gravityMultiplier = Mathf.Max(0f, FallGravityMultiplier);

            if (EnableJumpHoldGlide && _jumpHeld)
            {
                gravityMultiplier = Mathf.Clamp01(GlideGravityMultiplier);
            }
        }

        return Gravity * gravityMultiplier;
    }


    private void CachePendingLandingCarry(Vector3 worldVelocity)
    {
        Vector3 horizontalVelocity = Vector3.ProjectOnPlane(worldVelocity, Motor.CharacterUp);
        float horizontalSpeed = horizontalVelocity.magnitude;
        float baseSpeed = GetBaseMoveSpeed();
        float excessSpeed = horizontalSpeed - baseSpeed;
        // Example: a launch at 20 horizontal with base speed 7.2 keeps (20 - 7.2) * 0.35 = 4.48 as
        // carry speed.
        float carrySpeed = Mathf.Max(0f, excessSpeed * Mathf.Clamp01(LaunchLandingCarryExcessMultiplier));

        // Launches no faster than base speed, purely vertical launches, or a zero duration clear
        // any carry.
        if (carrySpeed <= 0f || horizontalVelocity.sqrMagnitude <= 0.0001f || LaunchLandingCarryDuration <= 0f)
        {
            _pendingLandingCarrySpeed = 0f;
            _activeLandingCarryStartSpeed = 0f;
            _landingCarryEndTime = 0d;
            return;
        }

        _pendingLandingCarrySpeed = carrySpeed;
        _activeLandingCarryStartSpeed = 0f;
        _landingCarryEndTime = 0d;
    }

    private void ActivateLandingCarryIfNeeded()
    {
        // Without a pending carry a landing leaves any active carry alone.
        if (_pendingLandingCarrySpeed <= 0f || LaunchLandingCarryDuration <= 0f)
        {
            return;
        }

        _activeLandingCarryStartSpeed = _pendingLandingCarrySpeed;
        _landingCarryEndTime = GetCurrentServerTime() + LaunchLandingCarryDuration;
        _pendingLandingCarrySpeed = 0f;
    }

    private float GetCurrentLandingCarrySpeed()
    {
        if (_activeLandingCarryStartSpeed <= 0f || _landingCarryEndTime <= 0d)
        {
            return 0f;
        }

        // Linear fade: a 4.48 carry over 0.75 s is 2.24 halfway through and zero at the end, when
        // the state is cleared.
        double remainingTime = _landingCarryEndTime - GetCurrentServerTime();
        if (remainingTime <= 0d)
        {
            _activeLandingCarryStartSpeed = 0f;
            _landingCarryEndTime = 0d;
            return 0f;
        }

        float remainingRatio = Mathf.Clamp01((float)(remainingTime / LaunchLandingCarryDuration));
        return _activeLandingCarryStartSpeed * remainingRatio;
    }

    private Vector3 GetCurrentLandingCarryDirection(Vector3 groundNormal)
    {
        // Falls back to the character's forward when no look vector is set.
        Vector3 lookDirection = _lookInputVector.sqrMagnitude > 0.0001f
            ? _lookInputVector
            : Motor.CharacterForward;

        return Vector3.ProjectOnPlane(lookDirection, groundNormal);
    }

    private void ApplyPendingLaunch(ref Vector3 currentVelocity)
    {
        if (!_hasPendingLaunch)
        {
            return;
        }

        Vector3 up = Motor.CharacterUp;

        // Planar and vertical resets happen before the launch velocity is added, so the launch
        // replaces rather than adds to those parts.
        if (_pendingResetPlanarVelocity)
        {
            currentVelocity -= Vector3.ProjectOnPlane(currentVelocity, up);
        }

        if (_pendingResetVerticalVelocity)
        {
            currentVelocity -= Vector3.Project(currentVelocity, up);
        }

        currentVelocity += _pendingLaunchVelocity;
        // All pending launch state is cleared so one launch is applied exactly once.
        _pendingLaunchVelocity = Vector3.zero;
        _hasPendingLaunch = false;
        _pendingResetPlanarVelocity = false;
        _pendingResetVerticalVelocity = false;
    }

    private bool IsUnderMap()
    {
        // Under the map means stable ground lies above within range and none lies below.
        return Physics.Raycast(_transform.position, Vector3.up, RecoveryUpwardRayDistance, Motor.StableGroundLayers, QueryTriggerInteraction.Ignore)
            && !Physics.Raycast(_transform.position, Vector3.down, RecoveryUpwardRayDistance, Motor.StableGroundLayers, QueryTriggerInteraction.Ignore);
    }

    private void TryRecoverFromUnderMap()
    {
        // Clears input, slide, jump and launch state before moving the character.
        Stop();

        RaycastHit hit;
        if (Physics.Raycast(_transform.position, Vector3.up, out hit, RecoveryUpwardRayDistance, Motor.StableGroundLayers, QueryTriggerInteraction.Ignore))
        {
            // Places the character one unit above the first stable surface hit by the upward ray.
            Motor.SetPosition(hit.point + Vector3.up, true);
        }
    }
}
