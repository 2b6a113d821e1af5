/*
 * Moves and turns a weapon object every frame around an owner transform, either trailing the owner
 * at a cached offset or swinging out toward a target taken from the weapon definition.
 * CacheOffsets records the weapon's starting offset, height, radius and relative rotation against
 * the owner, and the follow and target modes rebuild positions from those values. Update reads
 * currentTarget each frame and picks one of three modes. All modes share one rotation
 * interpolation (_startRotation, _targetRotation, _rotateT) and one vertical damping velocity, so
 * switching modes continues from the current pose instead of jumping.
 */
using UnityEngine;

public class WeaponPositioner : MonoBehaviour
{
    /// <summary>
    /// Reference frame for every cached offset; the follow and target modes position the weapon
    /// relative to this transform's position and rotation.
    /// </summary>
    [SerializeField] private Transform ownerTransform;
    /// <summary>
    /// Source of the aim target; currentTarget reads its currentTarget field every time it is
    /// accessed.
    /// </summary>
    [SerializeField] private WeaponDefinitionBase weaponDefinition;

    [SerializeField] private bool positionWhenHasTarget = true;
    /// <summary>
    /// Seconds for the Slerp toward an aim rotation; zero or less snaps straight to it.
    /// </summary>
    [SerializeField, Min(0f)] private float rotateDuration = 0.4f;

    /// <summary>Если true — направление и смещение считаются по XZ, Y сглаживается отдельно.</summary>
    [SerializeField] private bool horizontalOnly = true;

    /// <summary>Плавность перехода к позиции при движении к цели (если не ноль).</summary>
    [SerializeField, Min(0f)] private float moveSmoothTime = 0.12f;

    [SerializeField, Min(0f)] private float angularSpeedDeg = 180f;

    /// <summary>Плавность следования за владельцем (без цели).</summary>
    [SerializeField, Min(0f)] private float positionDampTime = 0.08f;

    /// <summary>Плавность по Y при следовании за владельцем (отдельно от положения руки по горизонтали, чтобы не &quot;дёргаться&quot; за плавной рукой).</summary>
    [SerializeField, Min(0f)] private float positionYDampTime = 0.08f;

    [SerializeField] private bool detachFromOwner = true;
    [SerializeField, Min(0f)] private float returnRotateDuration = 0.4f;
    /// <summary>
    /// Orbit radius around the owner while a target is held; zero falls back to the cached starting
    /// radius.
    /// </summary>
    [SerializeField, Min(0f)] private float distanceFromOwnerWhenTarget;
    /// <summary>
    /// Extra rotation multiplied after the look rotation; with horizontalOnly only its Y component
    /// is used.
    /// </summary>
    [SerializeField] private Vector3 aimRotationOffsetEuler = Vector3.zero;
    /// <summary>
    /// Fixed world rotation that replaces the computed look rotation when useRotationOverride is
    /// set.
    /// </summary>
    [SerializeField] private Vector3 aimRotationOverrideEuler = Vector3.zero;
    [SerializeField] private bool useRotationOverride;
    [SerializeField] private bool aimWhenPositionDisabled = true;
    /// <summary>
    /// Together with maxYRiseFromBase, bounds how far trackTargetY can move the weapon below or
    /// above the owner's base height.
    /// </summary>
    [SerializeField, Min(0f)] private float maxYDropFromBase = 1.5f;
    [SerializeField, Min(0f)] private float maxYRiseFromBase = 1.5f;

    [Header("Vertical Aiming (Y-tracking)")]
    [SerializeField] private bool trackTargetY = false;

    private Transform _transform;
    private Quaternion _startRotation;
    /// <summary>
    /// Rotation interpolation state shared by all modes: each frame _rotateT advances from 0 to 1
    /// and the rotation is slerped from _startRotation to this value.
    /// </summary>
    private Quaternion _targetRotation;
    private float _rotateT;
    /// <summary>
    /// Target last used for aiming; null means the rotation is currently heading back to the
    /// owner-relative pose.
    /// </summary>
    private Transform _lastTarget;
    /// <summary>
    /// Target last used for position smoothing in MoveToTarget, tracked apart from _lastTarget so a
    /// new target restarts the approach smoothing.
    /// </summary>
    private Transform _lastTargetMove;

    /// <summary>
    /// Weapon position in the owner's local space, with Y zeroed when horizontalOnly; the original
    /// local Y is kept in _initialLocalY.
    /// </summary>
    private Vector3 _initialOffsetLocal;
    private float _initialLocalY;
    private Vector3 _followVelocity;
    /// <summary>
    /// Shared by follow and target modes, so the vertical damping keeps its speed when the mode
    /// changes.
    /// </summary>
    private float _followVelocityY;
    private Quaternion _initialRotationWorld;
    private float _initialRadius;
    /// <summary>
    /// Weapon rotation relative to the owner's yaw (or full rotation), reapplied when returning to
    /// the follow pose.
    /// </summary>
    private Quaternion _initialLocalRotOffset;

    private Vector3 _targetSmoothVelocity;
    private bool _targetSmoothActive;
    /// <summary>
    /// Last flattened aim direction, used when neither the target direction nor the owner's forward
    /// gives a usable direction.
    /// </summary>
    private Vector3 _lastNonZeroDirXZ;

    /// <summary>
    /// Null when the weapon definition, its target, or that target owner's VFX module is missing;
    /// otherwise the targeting transform that module returns.
    /// </summary>
    public Transform currentTarget
    {
        get
        {
            if (weaponDefinition == null || weaponDefinition.currentTarget == null)
                return null;
            return weaponDefinition.currentTarget.Owner.VFXModule?.GetTargetingTransform();
        }
    }

    /// <summary>
    /// Detaching keeps the world pose, so the weapon is then moved only by this script and not by
    /// its parent's motion.
    /// </summary>
    private void Awake()
    {
        _transform = transform;

        if (detachFromOwner && _transform.parent != null)
        {
            _transform.SetParent(null, worldPositionStays: true);
        }

        CacheOffsets();
    }

    /// <summary>
    /// Awake runs before the first OnEnable, so offsets are cached twice on the first enable. The
    /// reset makes the next target count as new and drops any leftover damping velocity.
    /// </summary>
    private void OnEnable()
    {
        CacheOffsets();

        _rotateT = 1f;
        _lastTarget = null;
        _lastTargetMove = null;
        _targetSmoothActive = false;
        _targetSmoothVelocity = Vector3.zero;
        _followVelocity = Vector3.zero;
        _followVelocityY = 0f;
    }

    public void RecacheOffsets()
    {
        CacheOffsets();
    }

    /// <summary>
    /// Example with an unrotated owner: weapon at owner-local (1, 1.2, 0) gives offset (1, 0, 0),
    /// _initialLocalY 1.2 and radius 1. Call it again after moving the weapon relative to its
    /// owner, or later modes rebuild the old pose.
    /// </summary>
    private void CacheOffsets()
    {
        if (_transform == null)
            _transform = transform;

        if (ownerTransform != null)
        {
            _initialOffsetLocal = ownerTransform.InverseTransformPoint(_transform.position);
            _initialLocalY = _initialOffsetLocal.y;
            if (horizontalOnly)
                _initialOffsetLocal.y = 0f;

            Vector3 toTarget = _transform.position - ownerTransform.position;
            if (horizontalOnly)
                toTarget.y = 0f;
            _initialRadius = toTarget.magnitude;

            Quaternion ownerRotation = horizontalOnly
                ? Quaternion.Euler(0f, ownerTransform.eulerAngles.y, 0f)
                : ownerTransform.rotation;
            _initialLocalRotOffset = Quaternion.Inverse(ownerRotation) * _transform.rotation;
        }

        _initialRotationWorld = _transform.rotation;
    }

    /// <summary>
    /// No target means follow the owner; with a target, positionWhenHasTarget chooses orbiting,
    /// otherwise aimWhenPositionDisabled chooses aiming in place, and with neither set the weapon
    /// just follows.
    /// </summary>
    private void Update()
    {
        if (currentTarget == null)
        {
            FollowOwner();
            return;
        }

        if (positionWhenHasTarget)
        {
            MoveToTarget();
            return;
        }

        if (aimWhenPositionDisabled)
        {
            FollowOwnerAimOnly();
            return;
        }

        FollowOwner();
    }

    /// <summary>
    /// Drops any target approach smoothing so the next target starts a fresh approach, then damps
    /// the weapon back to its cached offset and slerps to the cached relative rotation.
    /// </summary>
    private void FollowOwner()
    {
        if (_targetSmoothActive)
        {
            _targetSmoothActive = false;
            _targetSmoothVelocity = Vector3.zero;
        }

        if (ownerTransform == null)
            return;

        Quaternion ownerRotation = horizontalOnly
            ? Quaternion.Euler(0f, ownerTransform.eulerAngles.y, 0f)
            : ownerTransform.rotation;
        Vector3 ownerPosition = ownerTransform.position;
        // Example: owner at (5, 0, 5) with yaw 90 and offset (1, 0, 0) gives (5, y, 4), since a 90
        // degree yaw turns the X axis onto negative Z.
        Vector3 targetPosition = ownerPosition + ownerRotation * _initialOffsetLocal;
        if (horizontalOnly)
            targetPosition.y = 0f;

        Vector3 currentPosition = _transform.position;
        Vector3 targetPositionOnly = targetPosition;
        // Holding Y at the current value keeps the horizontal SmoothDamp from moving the height,
        // which is damped separately below.
        if (horizontalOnly)
            targetPositionOnly.y = currentPosition.y;

        Vector3 smoothed;
        if (positionDampTime <= 0f)
        {
            smoothed = targetPositionOnly;
        }
        else
        {
            smoothed = Vector3.SmoothDamp(currentPosition, targetPositionOnly, ref _followVelocity, positionDampTime);
        }

        if (horizontalOnly)
        {
            // Example: owner Y 0 and cached local Y 1.2 give a target height of 1.2.
            float targetY = ownerPosition.y + _initialLocalY;
            float smoothedY;
            if (positionYDampTime <= 0f)
                smoothedY = targetY;
            else
                smoothedY = Mathf.SmoothDamp(currentPosition.y, targetY, ref _followVelocityY, positionYDampTime);
            smoothed.y = smoothedY;
        }

        _transform.position = smoothed;

        Quaternion targetRotationOnly = ownerRotation * _initialLocalRotOffset;
        // Restarts the slerp from the current rotation when returning from a target or when the
        // owner's turning has moved the goal by more than 1 degree; clearing both target fields
        // makes the next target count as new.
        if (_lastTarget != null || Quaternion.Angle(_targetRotation, targetRotationOnly) > 1f)
        {
            _startRotation = _transform.rotation;
            _targetRotation = targetRotationOnly;
            _rotateT = 0f;
            _lastTarget = null;
            _lastTargetMove = null;
        }

        if (returnRotateDuration <= 0f)
        {
            _transform.rotation = _targetRotation;
            return;
        }

        // Example: with 0.4 seconds at 60 frames per second, _rotateT grows by about 0.042 per
        // frame and reaches 1 after about 24 frames.
        _rotateT += Time.deltaTime / returnRotateDuration;
        if (_rotateT >= 1f)
            _rotateT = 1f;
        _transform.rotation = Quaternion.Slerp(_startRotation, _targetRotation, _rotateT);
    }

    /// <summary>
    /// Places the weapon on a circle around the owner facing the target, then turns it toward the
    /// target; positioning may be skipped, but aiming still runs.
    /// </summary>
    private void MoveToTarget()
    {
        Vector3 ownerPosition = ownerTransform.position;

        // A changed target restarts the approach smoothing from zero velocity; it is active only
        // when moveSmoothTime is positive.
        bool isNewTargetMove = currentTarget != _lastTargetMove;
        if (isNewTargetMove)
        {
            _targetSmoothActive = moveSmoothTime > 0f;
            _targetSmoothVelocity = Vector3.zero;
            _lastTargetMove = currentTarget;
        }

        Vector3 targetDirection = currentTarget.position - ownerPosition;
        if (horizontalOnly)
            targetDirection.y = 0f;

        Vector3 dir = targetDirection;
        bool hasDirection = true;
        // The owner-to-target direction vanishes when the target stands on the owner (or, with
        // horizontalOnly, straight above or below), so the owner's flattened forward is tried,
        // then the last good direction.
        if (dir.sqrMagnitude <= 1e-12f)
        {
            Vector3 forward = ownerTransform.forward;
            if (horizontalOnly)
                forward = new Vector3(forward.x, 0f, forward.z);
            if (forward.sqrMagnitude <= 1e-12f && _lastNonZeroDirXZ.sqrMagnitude > 1e-12f)
                forward = _lastNonZeroDirXZ;
            if (forward.sqrMagnitude <= 1e-12f)
            {
                hasDirection = false;
                // With no direction at all the weapon follows the owner this frame; the aiming
                // code below still runs.
                FollowOwner();
            }
            else
            {
                dir = forward;
            }
        }

        if (hasDirection)
        {
            if (horizontalOnly)
                dir.y = 0f;

            dir.Normalize();

            float radius = distanceFromOwnerWhenTarget > 0f ? distanceFromOwnerWhenTarget : _initialRadius;

            Vector3 targetPosition = ownerPosition + dir * radius;

            // Example: owner Y 0 and local Y 1.2 give base 1.2; a target at Y 4 gives offset 2.8,
            // clamped to 1.5, so the weapon sits at 2.7.
            if (trackTargetY)
            {
                float baseY = ownerPosition.y + _initialLocalY;
                float yOffset = currentTarget.position.y - baseY;
                yOffset = Mathf.Clamp(yOffset, -maxYDropFromBase, maxYRiseFromBase);
                targetPosition.y = baseY + yOffset;
            }
            else
            {
                // Without tracking, the height is the owner's Y plus 1 (plus dir.y times the
                // radius when not horizontalOnly).
                targetPosition.y += 1f;
            }

            Vector3 currentPosition = _transform.position;
            Vector3 newPosition = targetPosition;
            // Smoothing runs only during the approach after a new target; once off, the weapon
            // snaps to the orbit position every frame.
            if (_targetSmoothActive && moveSmoothTime > 0f)
            {
                Vector3 targetPositionUsed = targetPosition;
                if (horizontalOnly)
                    targetPositionUsed.y = currentPosition.y;
                newPosition = Vector3.SmoothDamp(currentPosition, targetPositionUsed, ref _targetSmoothVelocity, moveSmoothTime);
                if (horizontalOnly)
                    newPosition.y = currentPosition.y;
                float distToTargetSqr = horizontalOnly
                    ? (new Vector3(targetPosition.x - newPosition.x, 0f, targetPosition.z - newPosition.z)).sqrMagnitude
                    : (targetPosition - newPosition).sqrMagnitude;
                // Within 0.01 units of the orbit position (squared 0.0001) the approach counts as
                // finished and smoothing stops.
                if (distToTargetSqr < 0.0001f)
                    _targetSmoothActive = false;
            }

            if (horizontalOnly)
            {
                float targetY = targetPosition.y;
                float smoothedY;
                if (positionYDampTime <= 0f)
                    smoothedY = targetY;
                else
                    smoothedY = Mathf.SmoothDamp(currentPosition.y, targetY, ref _followVelocityY, positionYDampTime);
                newPosition.y = smoothedY;
            }

            _transform.position = newPosition;
            // Stored flattened so it can stand in for the target direction later.
            _lastNonZeroDirXZ = new Vector3(dir.x, 0f, dir.z);
        }

        // Measured from the weapon's new position, so the aim matches where the weapon now sits.
        Vector3 toTarget = currentTarget.position - _transform.position;
        if (horizontalOnly && !trackTargetY)
            toTarget.y = 0f;

        // Closer than 0.001 units the look direction is undefined, so the rotation is left as it
        // is.
        if (toTarget.sqrMagnitude < 1e-6f)
            return;

        Quaternion targetLookRotation;
        if (useRotationOverride)
        {
            targetLookRotation = Quaternion.Euler(aimRotationOverrideEuler);
        }
        else
        {
            // Adding one unit up pitches the aim upward; a flattened toTarget of (3, 0, 4) becomes
            // (3, 1, 4), about 11.3 degrees above horizontal.
            targetLookRotation = Quaternion.LookRotation(toTarget + Vector3.up, Vector3.up);
            Quaternion offset = horizontalOnly
                ? Quaternion.Euler(0f, aimRotationOffsetEuler.y, 0f)
                : Quaternion.Euler(aimRotationOffsetEuler);
            targetLookRotation = targetLookRotation * offset;
        }

        // The 1 degree threshold keeps a slowly moving target from restarting the slerp every
        // frame.
        if (isNewTargetMove || Quaternion.Angle(_targetRotation, targetLookRotation) > 1f)
        {
            // With horizontalOnly the new slerp starts from the current yaw alone, dropping any
            // pitch or roll.
            _startRotation = horizontalOnly ? Quaternion.Euler(0f, _transform.eulerAngles.y, 0f) : _transform.rotation;
            _targetRotation = targetLookRotation;
            _rotateT = 0f;
            _lastTarget = currentTarget;
        }

        if (rotateDuration <= 0f)
        {
            _transform.rotation = _targetRotation;
        }
        else
        {
            _rotateT += Time.deltaTime / rotateDuration;
            if (_rotateT >= 1f)
                _rotateT = 1f;
            _transform.rotation = Quaternion.Slerp(_startRotation, _targetRotation, _rotateT);
        }

    }

    /// <summary>
    /// Keeps the weapon at its owner-relative follow position but turns it toward the target; it
    /// has no null check on ownerTransform, unlike FollowOwner.
    /// </summary>
    private void FollowOwnerAimOnly()
    {
        if (_targetSmoothActive)
        {
            _targetSmoothActive = false;
            _targetSmoothVelocity = Vector3.zero;
        }

        Quaternion ownerRotation = horizontalOnly
            ? Quaternion.Euler(0f, ownerTransform.eulerAngles.y, 0f)
            : ownerTransform.rotation;
        Vector3 ownerPosition = ownerTransform.position;
        Vector3 targetPosition = ownerPosition + ownerRotation * _initialOffsetLocal;
        if (horizontalOnly)
            targetPosition.y = 0f;

        Vector3 currentPosition = _transform.position;
        Vector3 targetPositionOnly = targetPosition;
        if (horizontalOnly)
            targetPositionOnly.y = currentPosition.y;

        Vector3 smoothed;
        if (positionDampTime <= 0f)
            smoothed = targetPositionOnly;
        else
            smoothed = Vector3.SmoothDamp(currentPosition, targetPositionOnly, ref _followVelocity, positionDampTime);

        if (horizontalOnly)
        {
            float targetY = ownerPosition.y + _initialLocalY;
            float smoothedY;
            if (positionYDampTime <= 0f)
                smoothedY = targetY;
            else
                smoothedY = Mathf.SmoothDamp(currentPosition.y, targetY, ref _followVelocityY, positionYDampTime);
            smoothed.y = smoothedY;
        }

        _transform.position = smoothed;

        // Without a target the rotation returns to the owner-relative pose exactly as in
        // FollowOwner.
        if (currentTarget == null)
        {
            Quaternion targetRotationOnly = ownerRotation * _initialLocalRotOffset;
            if (_lastTarget != null || Quaternion.Angle(_targetRotation, targetRotationOnly) > 1f)
            {
                _startRotation = _transform.rotation;
                _targetRotation = targetRotationOnly;
                _rotateT = 0f;
                _lastTarget = null;
                _lastTargetMove = null;
            }
            if (returnRotateDuration <= 0f)
                _transform.rotation = _targetRotation;
            else
            {
                _rotateT += Time.deltaTime / returnRotateDuration;
                if (_rotateT >= 1f)
                    _rotateT = 1f;
                _transform.rotation = Quaternion.Slerp(_startRotation, _targetRotation, _rotateT);
            }
            return;
        }

        Vector3 toTarget = currentTarget.position - _transform.position;
        if (horizontalOnly && !trackTargetY)
            toTarget.y = 0f;
        if (toTarget.sqrMagnitude < 1e-6f)
            return;

        Quaternion targetLookRotation;
        if (useRotationOverride)
        {
            targetLookRotation = Quaternion.Euler(aimRotationOverrideEuler);
        }
        else
        {
            targetLookRotation = Quaternion.LookRotation(toTarget + Vector3.up, Vector3.up);
            Quaternion offset = horizontalOnly
                ? Quaternion.Euler(0f, aimRotationOffsetEuler.y, 0f)
                : Quaternion.Euler(aimRotationOffsetEuler);
            targetLookRotation = targetLookRotation * offset;
        }

        // New targets are detected through _lastTarget here, since this mode does no approach
        // smoothing and leaves _lastTargetMove untouched.
        if (_lastTarget != currentTarget || Quaternion.Angle(_targetRotation, targetLookRotation) > 1f)
        {
            _startRotation = horizontalOnly ? Quaternion.Euler(0f, _transform.eulerAngles.y, 0f) : _transform.rotation;
            _targetRotation = targetLookRotation;
            _rotateT = 0f;
            _lastTarget = currentTarget;
        }

        if (rotateDuration <= 0f)
        {
            _transform.rotation = _targetRotation;
            return;
        }
        _rotateT += Time.deltaTime / rotateDuration;
        if (_rotateT >= 1f)
            _rotateT = 1f;
        _transform.rotation = Quaternion.Slerp(_startRotation, _targetRotation, _rotateT);
    }
}
