/*
 * Moves a networked top-down character by acting as the controller that KinematicCharacterMotor
 * calls back each simulation step. SetInputs stores the latest move, look, jump and sprint input,
 * and UpdateRotation and UpdateVelocity turn that stored state into rotation and velocity.
 * AfterCharacterUpdate then expires old jump requests and restores jump allowances once the
 * character is grounded. Sprint and stamina advance inside UpdateVelocity and are rescaled by
 * OnStatsChanged when the stats module reports new values. The owner replicates a moving flag
 * through a network variable, while the jumping animation flag and ability casts travel through
 * RPCs that only act on the server and rely on Initialize having set the owning unit.
 */
using KinematicCharacterController;
using UnityEngine;
using UnityEngine.InputSystem;
using Pathfinding;
using Pathfinding.RVO;
using Unity.Netcode;

public class TopDownKinematicController : NetworkBehaviour, ICharacterController, IStaminaSource, IMovementModule, IUnitModule
{
    
    private Unit _owner;
    public Unit owner => _owner;
    /// <summary>
    /// Written only by the owning instance and readable by every peer; IsMoving reads it on
    /// non-owners.
    /// </summary>
    private readonly NetworkVariable<bool> _isMovingNet = new NetworkVariable<bool>(
        false,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Owner);

        public KinematicCharacterMotor Motor;

    [Header("Stable Movement")]
    public float MaxStableMoveSpeed = 10f;
    public float StableMovementSharpness = 15f;
    public float OrientationSharpness = 10f;

    [Header("Air Movement")]
    public float MaxAirMoveSpeed = 10f;
    public float AirAccelerationSpeed = 5f;
    public float Drag = 0.1f;
    public float JumpSpeed = 10f;
    /// <summary>
    /// Applied only while not stably grounded; air steering is projected off this direction, so
    /// changing it also changes which axis air control leaves untouched.
    /// </summary>
    public Vector3 Gravity = new Vector3(0, -30f, 0);
    /// <summary>
    /// ProcessHitStabilityReport tests each hit collider's layer bit against this mask, e.g. a
    /// collider on layer 8 matches when bit 256 is set.
    /// </summary>
    [Tooltip("Слои, которые считаются нестабильной опорой: по ним можно скользить, но нельзя стоять")]
    public LayerMask UnstableGroundLayers = 0;

    [Header("Jumping")]
    public bool AllowJumpingWhenSliding = false;
    public bool AllowDoubleJump = false;
    public bool AllowWallJump = false;
    /// <summary>
    /// How long a jump press stays queued; AfterCharacterUpdate drops the request once its age
    /// exceeds this, so at 0 a press survives only one velocity update.
    /// </summary>
    public float JumpPreGroundingGraceTime = 0f;
    /// <summary>
    /// A jump is still allowed while the time since last being able to jump is at most this; at 0
    /// only the step right after being grounded qualifies.
    /// </summary>
    public float JumpPostGroundingGraceTime = 0f;

    [Header("Misc")]
    public bool RotationObstruction = false;
    public Transform MeshRoot;

    [Header("Rotation")]
    public float MaxRotationSpeed = 360f;
    public bool  EnableOverrideLookDirection = false;
    [Range(-1f, 1f)]
    public float BackwardNoRotateDot = -0.2f;
    public bool  UseMovementAsLookDirection = true;
    public Vector3 OverrideLookDirection = Vector3.zero;

    [Header("Mouse Look")]
    public bool  EnableMouseLook = true;
    /// <summary>
    /// Degrees of yaw per unit of horizontal look delta: a delta of 50 turns the look target 10
    /// degrees.
    /// </summary>
    public float MouseYawSensitivityDeg = 0.2f;

    [Header("Sprint / Stamina")]
    public float sprintSpeedMultiplier = 1.6f;
    public float staminaDrainPerSecond = 1f;
    public float staminaRegenPerSecond = 0.75f;
    [Range(0f, 1f)]
    public float minFractionToStartSprint = 0.15f;
    public float regenDelayAfterSprint = 0.5f;
    
    private Vector3 _moveInputVector;
    private Vector3 _lookInputVector;
    private bool _sprintHeld;

    private bool  _jumpRequested = false;
    private bool  _jumpConsumed = false;
    private bool  _jumpedThisFrame = false;
    /// <summary>
    /// Starts at infinity so no request looks fresh; SetInputs zeroes it on a press and
    /// UpdateVelocity ages it each step.
    /// </summary>
    private float _timeSinceJumpRequested = Mathf.Infinity;
    /// <summary>
    /// Reset in AfterCharacterUpdate while on jumpable ground and compared with
    /// JumpPostGroundingGraceTime when a jump is requested.
    /// </summary>
    private float _timeSinceLastAbleToJump = 0f;
    private bool  _doubleJumpConsumed = false;

    private bool _canWallJump = false;
    private Vector3 _wallJumpNormal;

    // stamina kernel
    private IStatsModule _stats;
    private float _currentStamina;
    /// <summary>
    /// Max stamina as of the last stats event; OnStatsChanged compares against it to adjust current
    /// stamina, and UpdateSprint uses it when no stats module exists.
    /// </summary>
    private float _lastKnownMaxStamina;
    private float _regenCooldownTimer;
    private bool  _isSprinting;

    public float CurrentStamina => _currentStamina;

    public float MaxStamina
    {
        get
        {
            if (_stats == null) return 0f;
            return _stats.MaxStamina;
        }
    }

    public bool  IsSprinting  => _isSprinting;

    private Vector3 _lastPosition;
    /// <summary>
    /// Horizontal speed measured from the actual position change at the end of each UpdateVelocity,
    /// not from the requested velocity.
    /// </summary>
    private float _currentSpeed;

    public float CurrentSpeed => _currentSpeed;

    
    private Transform _transform;

    private void Start()
    {
         _transform = transform;

        // Registering as the motor's controller is what makes the motor call UpdateRotation,
        // UpdateVelocity and the other callbacks below.
        Motor = GetComponent<KinematicCharacterMotor>();
        Motor.CharacterController = this;

        
        _wasGrounded = Motor != null && Motor.GroundingStatus.IsStableOnGround;
        
        // Stats are searched on this object first, then up the hierarchy; without them speed falls
        // back to MaxStableMoveSpeed and stamina stays at 0.
        _stats = GetComponent<IStatsModule>();
        if (_stats == null)
            _stats = GetComponentInParent<IStatsModule>();

        if (_stats != null)
        {
            // Subscribed here and removed in OnDestroy so stat changes keep current stamina in
            // step with max stamina.
            _stats.StatsChanged += OnStatsChanged;
            // На старте запас = текущему MaxStamina (для юнитов, которые сразу прокачаны)
            _currentStamina       = _stats.MaxStamina;
            _lastKnownMaxStamina  = _currentStamina;
        }

        // Seeds the speed measurement so the first UpdateVelocity does not measure distance from
        // the origin.
        _lastPosition = transform.position;

    }

    private void Update()
    {
        // A character below height 0 loses its input and is placed at the nearest walkable
        // pathfinding node to its current position.
        if (_transform.position.y < 0)
        {
            Stop();
            Vector3 GroundPosition = AstarPath.active.GetNearest(_transform.position, NearestNodeConstraint.Walkable).position;
            Motor.SetPosition(GroundPosition);
        }

        // Сетевой флаг движения: реплицируем только без спама.
        if (base.IsOwner)
        {
            // The same 0.0001 squared-magnitude threshold is used by IsMoving and UpdateSprint, so
            // all three agree on what counts as moving.
            bool moving = _moveInputVector.sqrMagnitude > 0.0001f;
            if (_isMovingNet.Value != moving)
                _isMovingNet.Value = moving;
        }
    }

    /// <summary>
    /// Handle user input inside of this function. This is called after Kinematic Character Controller has received a deltaTime value for its Simulation loop.
    /// </summary>
    public void SetInputs(ref PlayerCharacterInputs inputs)
    {
        // Clamping keeps diagonals from being faster: (1, 0, 1) has length about 1.41 and becomes
        // length 1, while analog input below 1 keeps its size.
        _moveInputVector = Vector3.ClampMagnitude(
            new Vector3(inputs.MoveAxisRight, 0f, inputs.MoveAxisForward),
            1f
        );

        // ---- ROTATION / LOOK DIRECTION ----
        
        Vector3 currentForward = (Motor != null)
            ? Motor.CharacterForward
            : transform.forward;
        
        // Look direction is chosen by priority: mouse yaw first, then a fixed override, then
        // movement direction; if none applies the current forward is kept.
        Vector3 newLookDir = currentForward;

        if (EnableMouseLook && Mathf.Abs(inputs.LookDelta.x) > 0.0001f)
        {
            float yawDeg = inputs.LookDelta.x * MouseYawSensitivityDeg;

            Vector3 up = (Motor != null)
                ? Motor.CharacterUp
                : Vector3.up;

            // Rotates the current forward about the character's up axis; the result is only a
            // target, and UpdateRotation still limits how fast the body turns.
            newLookDir = (Quaternion.AngleAxis(yawDeg, up) * currentForward).normalized;
        }
        else if (EnableOverrideLookDirection)
        {
            Vector3 flat = new Vector3(OverrideLookDirection.x, 0f, OverrideLookDirection.z);
            // A zero or purely vertical override has no flat direction and is ignored, keeping the
            // current forward.
            if (flat.sqrMagnitude > 0.0001f)
                newLookDir = flat.normalized;
        }
        else if (UseMovementAsLookDirection &&
                 _moveInputVector.sqrMagnitude > 0f &&
                 Vector3.Dot(_moveInputVector.normalized, currentForward) > BackwardNoRotateDot)
        {
            newLookDir = _moveInputVector;
        }

        _lookInputVector = newLookDir;
        if (inputs.JumpDown)
        {   
            _timeSinceJumpRequested = 0f;
            _jumpRequested = true;
            // The jumping flag is sent on every press, whether or not a jump fires;
            // AfterCharacterUpdate sends the grounding-based value whenever stable grounding
            // changes.
            SetIsJumpingServerRpc(true);
        }
        _sprintHeld = inputs.SprintHeld;
    }

    public void Teleport(Vector3 position)
    {
        if (owner != null && owner.IsDead)
            return;

        var netTransform = GetComponent<Unity.Netcode.Components.NetworkTransform>();
        // When this instance may write the networked transform, the move goes through it so the
        // new position is shared; otherwise only the local motor is moved.
        if (netTransform != null && netTransform.IsSpawned && netTransform.CanCommitToTransform)
        {
            netTransform.Teleport(position, transform.rotation, transform.localScale);
            return;
        }

        Motor.SetPosition(position, true);
    }

    private void HandleAbilityInput(int index, bool pressed)
    {
        if (!pressed) return;

        RequestCastServerRpc(index);
    }

    [Rpc(SendTo.Everyone, InvokePermission = RpcInvokePermission.Owner)]
    private void RequestCastServerRpc(int index)
    {
        // Sent to every peer, invocable only by the owner, and acted on only by the server
        // instance, so the cast is ordered once, on the server.
        if (!IsServer) return;

        _owner.OrderCastAbility(index);
    }

    public void BeforeCharacterUpdate(float deltaTime)
    {
    }

    /// <summary>
    /// (Called by KinematicCharacterMotor during its update cycle)
    /// This is where you tell your character what its rotation should be right now.
    /// This is the ONLY place where you should set the character's rotation
    /// </summary>
    public void UpdateRotation(ref Quaternion currentRotation, float deltaTime)
    {

        // Если нужно поворачиваться в сторону, куда смотрим
        if ((_lookInputVector != Vector3.zero) && (OrientationSharpness > 0f))
        {
            // Плавно поворачиваем направление к тому, куда повернули мышью/WASD
            

            Vector3 currentForward = (Motor != null)
                ? Motor.CharacterForward
                : transform.forward;

            Vector3 up = (Motor != null)
                ? Motor.CharacterUp
                : Vector3.up;

            // Frame-rate independent smoothing: with sharpness 10 and a 0.02 s step, the target
            // moves about 18% of the way toward the look direction.
            Vector3 target = Vector3.Slerp(
                currentForward,
                _lookInputVector,
                1 - Mathf.Exp(-OrientationSharpness * deltaTime)
            ).normalized;

            Quaternion lookOnly = Quaternion.LookRotation(target, up);

            // Caps the turn per step: 360 degrees per second at a 0.02 s step allows at most 7.2
            // degrees; negative speeds clamp to no turning.
            float maxTurnDeg = Mathf.Max(0f, MaxRotationSpeed) * deltaTime;

            // Важно: КОНТРОЛЛЕР ПОЛУЧАЕТ ROTATION ПО REF
            // и каждый вызов UpdateRotation должен присваивать currentRotation НОВЫЙ Quaternion
            currentRotation = Quaternion.RotateTowards(currentRotation, lookOnly, maxTurnDeg);
        }

    }

    /// <summary>
    /// (Called by KinematicCharacterMotor during its update cycle)
    /// This is where you tell your character what its velocity should be right now.
    /// This is the ONLY place where you can set the character's velocity.
    /// </summary>
    public void UpdateVelocity(ref Vector3 currentVelocity, float deltaTime)
    {
        // Runs first so the sprint state used for this step's speed already reflects current input
        // and stamina.
        UpdateSprint(deltaTime);
        
        Vector3 targetMovementVelocity = Vector3.zero;

        if (Motor.GroundingStatus.IsStableOnGround)
        {
            // reorient velocity on slope
            currentVelocity =
                Motor.GetDirectionTangentToSurface(currentVelocity, Motor.GroundingStatus.GroundNormal) *
                currentVelocity.magnitude;

            // calculate target velocity
            Vector3 inputRight = Vector3.Cross(_moveInputVector, Motor.CharacterUp);
            // Rebuilds the input along the ground plane through two cross products while keeping
            // its length, so speed along a slope matches flat-ground speed.
            Vector3 reorientedInput =
                Vector3.Cross(Motor.GroundingStatus.GroundNormal, inputRight).normalized *
                _moveInputVector.magnitude;

            // Sprint multiplies the base speed, e.g. speed 5 with multiplier 1.6 gives 8.
            float baseSpeed = GetBaseMoveSpeed() * (IsSprinting ? sprintSpeedMultiplier : 1f);
            targetMovementVelocity = reorientedInput * baseSpeed;

            // smooth movement velocity
            currentVelocity = Vector3.Lerp(
                currentVelocity,
                targetMovementVelocity,
                1 - Mathf.Exp(-StableMovementSharpness * deltaTime)
            );
        }
        else
        {
            // air movement
            if (_moveInputVector.sqrMagnitude > 0f)
            {
                float maxAir = MaxAirMoveSpeed * (IsSprinting ? sprintSpeedMultiplier : 1f);
                targetMovementVelocity = _moveInputVector * maxAir;

                // prevent climbing on un-stable slopes with air movement
                if (Motor.GroundingStatus.FoundAnyGround)
                {
                    // Horizontal direction of the unstable slope underneath; removing the target's
                    // component along it stops air control from pushing up slopes the motor will
                    // not stand on.
                    Vector3 perpenObstructionNormal = Vector3.Cross(
                        Vector3.Cross(Motor.CharacterUp, Motor.GroundingStatus.GroundNormal),
                        Motor.CharacterUp
                    ).normalized;

                    targetMovementVelocity = Vector3.ProjectOnPlane(
                        targetMovementVelocity,
                        perpenObstructionNormal
                    );
                }

                // Only the part of the difference perpendicular to gravity is applied, so air
                // steering changes horizontal speed and never cancels falling.
                Vector3 velocityDiff = Vector3.ProjectOnPlane(
                    targetMovementVelocity - currentVelocity,
                    Gravity
                );

                currentVelocity += velocityDiff * AirAccelerationSpeed * deltaTime;
            }

            // gravity
            currentVelocity += Gravity * deltaTime;

            // drag
            currentVelocity *= 1 / (1 + Drag * deltaTime);
        }

        // handle jumping
        _jumpedThisFrame = false;
        // Ages the queued request; AfterCharacterUpdate compares this age with the pre-grounding
        // grace time.
        _timeSinceJumpRequested += deltaTime;

        if (_jumpRequested)
        {
            // double jump
             if (AllowDoubleJump)
            {
                // A second jump needs the first jump used, the double jump unused, and the
                // character off the ground: off any ground when sliding jumps are allowed,
                // otherwise off stable ground.
                if (_jumpConsumed && !_doubleJumpConsumed &&
                    (AllowJumpingWhenSliding
                        ? !Motor.GroundingStatus.FoundAnyGround
                        : !Motor.GroundingStatus.IsStableOnGround))
                {
                    // Ungrounds the motor for 0.1 s so ground snapping does not cancel the jump.
                    Motor.ForceUnground(0.1f);

                    // Replaces the upward velocity component with JumpSpeed: falling at 5 with
                    // JumpSpeed 10 leaves upward speed 10 and horizontal speed unchanged.
                    currentVelocity =
                        currentVelocity
                        + (Motor.CharacterUp * JumpSpeed)
                        - Vector3.Project(currentVelocity, Motor.CharacterUp);

                    _jumpRequested   = false;
                    _doubleJumpConsumed = true;
                    _jumpedThisFrame = true;
                }
            }

            // обычный или wall-jump
            if (_canWallJump ||
                (!_jumpConsumed &&
                    ((AllowJumpingWhenSliding
                        ? Motor.GroundingStatus.FoundAnyGround
                        : Motor.GroundingStatus.IsStableOnGround)
                    || _timeSinceLastAbleToJump <= JumpPostGroundingGraceTime)))
            {
                // Jump direction is the wall normal for wall jumps, the slope normal on unstable
                // ground, and the character's up otherwise.
                Vector3 jumpNormal = Motor.CharacterUp;

                if (_canWallJump)
                    jumpNormal = _wallJumpNormal;
                else if (Motor.GroundingStatus.FoundAnyGround && !Motor.GroundingStatus.IsStableOnGround)
                    jumpNormal = Motor.GroundingStatus.GroundNormal;

                Motor.ForceUnground(0.1f);

                // чистим компонент по jumpNormal и прибавляем импульс
                currentVelocity =
                    currentVelocity
                    + (jumpNormal * JumpSpeed)
                    - Vector3.Project(currentVelocity, Motor.CharacterUp);

                // _jumpConsumed blocks further ground jumps until AfterCharacterUpdate sees
                // jumpable ground again.
                _jumpRequested   = false;
                _jumpConsumed    = true;
                _jumpedThisFrame = true;
            }
        }

        // Cleared after the jump check, so a wall hit enables a wall jump only in the first
        // velocity update after it is reported.
        _canWallJump = false;
        
            // Horizontal displacement since the previous update: 0.1 units over a 0.02 s step
            // gives 5 units per second; the 0.0001 floor avoids dividing by zero.
            Vector3 deltaPos = Motor.Transform.position - _lastPosition;
            deltaPos.y = 0f; // только по земле
            _currentSpeed = deltaPos.magnitude / Mathf.Max(deltaTime, 0.0001f);
            _lastPosition = Motor.Transform.position;
    }

    /// <summary>
    /// (Called by KinematicCharacterMotor during its update cycle)
    /// This is called after the character has finished its movement update
    /// </summary>
    public void AfterCharacterUpdate(float deltaTime)
    {
        
        // Handle jump-related values
        {
            // Handle jumping pre-ground grace period
            if (_jumpRequested && _timeSinceJumpRequested > JumpPreGroundingGraceTime)
            {
                // With a 0.15 s grace, a press made 0.1 s before landing is still queued on
                // touchdown and fires in the next velocity update.
                _jumpRequested = false;
            }

            // Handle jumping while sliding
            if (AllowJumpingWhenSliding
                ? Motor.GroundingStatus.FoundAnyGround
                : Motor.GroundingStatus.IsStableOnGround)
            {
                // If we're on a ground surface, reset jumping values
                if (!_jumpedThisFrame)
                {
                    // Skipped on the step a jump fired, so a grounding status still reported
                    // during that step cannot hand the jump straight back.
                    _doubleJumpConsumed = false;
                    _jumpConsumed       = false;
                }
                _timeSinceLastAbleToJump = 0f;
            }
            else
            {
                // Keep track of time since we were last able to jump (for grace period)
                _timeSinceLastAbleToJump += deltaTime;
            }
        }

            // The jumping animation flag follows stable grounding only on changes; without an
            // owner holding an animator module no RPC is sent, but the remembered state still
            // updates.
            bool grounded = Motor.GroundingStatus.IsStableOnGround;
            if (grounded != _wasGrounded)
            {
                if (_owner != null && _owner.animatorUnitModule != null)
                    SetIsJumpingServerRpc(!grounded);

                _wasGrounded = grounded;
            }
    }

    void OnDestroy()
    {
        if (_stats != null)
            _stats.StatsChanged -= OnStatsChanged;
    }
    [Rpc(SendTo.Everyone, InvokePermission = RpcInvokePermission.Everyone)]
    private void SetIsJumpingServerRpc(bool value)
    {
        // Anyone may invoke this and every peer receives it, but only the server forwards the
        // value to the animator module's client RPC.
        if (!IsServer) return;

        if (_owner != null && _owner.animatorUnitModule != null)
            _owner.animatorUnitModule.SetBoolClientRPC("isJumping", value);
    }
    private void OnStatsChanged()
    {
        if (_stats == null) return;

        // Growth keeps the missing amount and shrinking clips: max 10 to 12 at 4 stamina gives 6;
        // max 10 to 8 at 9 gives 8, while 5 stays 5. A negative max counts as 0.
        float newMax = _stats.MaxStamina;
        if (newMax <= 0f)
            newMax = 0f;

        float oldMax = _lastKnownMaxStamina;

        if (newMax > oldMax)
        {
            float delta = newMax - oldMax;
            _currentStamina = Mathf.Min(newMax, _currentStamina + delta);
        }
        else if (newMax < oldMax)
        {
            if (_currentStamina > newMax)
                _currentStamina = newMax;
        }

        _lastKnownMaxStamina = newMax;
    }

    private void UpdateSprint(float dt)
    {
        // Means only that there is movement input; sprint can stay on while standing still, but
        // stamina drains only while moving.
        bool wantsSprint = _moveInputVector.sqrMagnitude > 0.0001f;
        // Read live from stats each step; the remembered max is used only when there is no stats
        // module.
        float maxStamina = _stats != null ? _stats.MaxStamina : _lastKnownMaxStamina;

        float minStartStamina = maxStamina * minFractionToStartSprint;
        bool sprintPressed = _sprintHeld;

        // --- старт спринта ---
        if (!_isSprinting)
        {
            // The 0.0001 margin requires stamina strictly above the start threshold.
            if (sprintPressed && _currentStamina > minStartStamina + 0.0001f)
            {
                _isSprinting = true;
            }
        }
        else
        {
            // если отпустили кнопку или запас совсем кончился — выключаем спринт
            if (!sprintPressed || _currentStamina <= 0f)
            {
                _isSprinting = false;
                _regenCooldownTimer = regenDelayAfterSprint;
            }
        }

        if (_isSprinting)
        {
            // тратим стамину только если реально двигаемся
            if (wantsSprint)
            {
                float drain = staminaDrainPerSecond * dt;
                _currentStamina = Mathf.Max(0f, _currentStamina - drain);

                if (_currentStamina <= 0f)
                {
                    _isSprinting = false;
                    _regenCooldownTimer = regenDelayAfterSprint;
                    // Returning here skips regeneration on the step stamina ran out.
                    return;
                }
            }
        }
        else
        {
            // регенерация с задержкой после спринта
            if (_regenCooldownTimer > 0f)
            {
                // With a 0.5 s delay and 0.75 per second regeneration, stamina stopped at 2 starts
                // rising after 0.5 s and reaches 2.75 one second later.
                _regenCooldownTimer -= dt;
                // пока таймер идёт — реген нет
                return;
            }

            if (_currentStamina < maxStamina)
            {
                float add = staminaRegenPerSecond * dt;
                _currentStamina = Mathf.Min(maxStamina, _currentStamina + add);
            }
        }
    }

    /// <summary>
    /// This is called after the motor has finished its ground probing, but before PhysicsMover/Velocity/etc.... handling.
    /// It is mainly used for extra non-physics-driven checks, like enhanced ground checks.
    /// </summary>
    public void PostGroundingUpdate(float deltaTime)
    {

    }

    public bool IsColliderValidForCollisions(Collider coll)
    {
        return true;
    }

    
    public void OnGroundHit(
        Collider hitCollider,
        Vector3 hitNormal,
        Vector3 hitPoint,
        ref HitStabilityReport hitStabilityReport
    )
    {
    }

    public void OnMovementHit(
    Collider hitCollider,
    Vector3 hitNormal,
    Vector3 hitPoint,
    ref HitStabilityReport hitStabilityReport
)
{
    // Only airborne hits on surfaces the motor reports as unstable, such as walls, record a
    // wall-jump normal for the next velocity update.
    if (AllowWallJump && !Motor.GroundingStatus.IsStableOnGround && !hitStabilityReport.IsStable)
    {
        _canWallJump    = true;
        _wallJumpNormal = hitNormal;
    }
}

    

    public void AddVelocity(Vector3 velocity)
    {
    }

    public void ProcessHitStabilityReport(
        Collider hitCollider,
        Vector3 hitNormal,
        Vector3 hitPoint,
        Vector3 atCharacterPosition,
        Quaternion atCharacterRotation,
        ref HitStabilityReport hitStabilityReport
    )
    {
        // Matching hits are marked unstable with no valid step, so the motor treats them as
        // surfaces to slide on rather than ground or stairs.
        if (hitCollider != null && (UnstableGroundLayers.value & (1 << hitCollider.gameObject.layer)) != 0)
        {
            hitStabilityReport.IsStable            = false;
            hitStabilityReport.ValidStepDetected   = false;
            hitStabilityReport.SteppedCollider     = null;
            
        }
    }


    public void OnDiscreteCollisionDetected(Collider hitCollider)
    {

    }


    
    /// <summary>
    /// These report configured speeds, not the measured CurrentSpeed.
    /// </summary>
    public float BaseMoveSpeed => GetBaseMoveSpeed();
    public float SprintMoveSpeed => BaseMoveSpeed * sprintSpeedMultiplier;
    public bool ShouldShowStaminaBar => true;
    public Transform WorldTransform => transform;
    public bool IsMoving
    {
        get
        {
            // The owner answers from local input without waiting for replication; other peers read
            // the replicated flag.
            if (IsOwner) return _moveInputVector.sqrMagnitude > 0.0001f;
            return _isMovingNet.Value;
        }
    }

    public void MoveTo(Vector3 destination)
    {
    }

    public void Follow(Transform target, Vector3 offset)
    {
    }

    public void Stop()
    {
        var zero = new PlayerCharacterInputs
        {
            MoveAxisForward = 0f,
            MoveAxisRight   = 0f,
            JumpDown        = false,
            SprintHeld      = false,
        };
        // Routed through SetInputs so sprint hold and movement are cleared like a normal input
        // frame; the look target is then forced to the current forward below.
        SetInputs(ref zero);

        _isSprinting = false;
        // Zeroing the cooldown lets stamina regenerate on the next step instead of waiting out the
        // post-sprint delay.
        _regenCooldownTimer = 0f;

        _jumpRequested    = false;
        _jumpConsumed     = false;
        _doubleJumpConsumed = false;
        _canWallJump      = false;

        _moveInputVector = Vector3.zero;
        _lookInputVector = Motor != null ? Motor.CharacterForward : transform.forward;

        // Only the owner may write the variable; other instances leave it to the owner's own
        // updates.
        if (IsOwner && _isMovingNet.Value)
            _isMovingNet.Value = false;
    }
   

    public void LockRotation(Quaternion rotation)
    {
    }

    public void UnlockRotation()
    {
    }

    public void ApplyKnockback(Vector3 direction, float force)
    {
    }

    public void  ApplyPull(Vector3 center, float force, float duration)
    {
    }
    private float GetBaseMoveSpeed()
    {
        // Without stats the inspector speed is used; with stats, a movement speed of 0 or less
        // still yields 0.1.
        if (_stats == null) return MaxStableMoveSpeed;
        return Mathf.Max(0.1f, _stats.MovementSpeed);
    }

    /// <summary>
    /// Last stable-grounding state seen, so the jumping animation flag is sent only when it
    /// changes.
    /// </summary>
    private bool _wasGrounded;
    public void Initialize(Unit owner)
    {
        // The unit set here is the one ability casts are ordered on and whose animator module
        // receives the jumping flag.
        _owner = owner;
    }
    

}
