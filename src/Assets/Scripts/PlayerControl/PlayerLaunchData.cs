/*
 * Describes a launch impulse for a player character and routes it to controllers that implement
 * IPlayerLaunchReceiver. A helper computes a radial launch velocity around an epicenter.
 * PlayerLaunchData clamps its durations when constructed. Both TryApply methods return false when
 * no receiving controller is found, and otherwise return the receiver's own result.
 */
using System;
using KinematicCharacterController;
using UnityEngine;

public struct PlayerLaunchData
{
    public Vector3 WorldVelocity;
    public float ControlLockDuration;
    public float ForceUngroundTime;
    public bool ResetPlanarVelocity;
    public bool ResetVerticalVelocity;

    public PlayerLaunchData(
        Vector3 worldVelocity,
        float controlLockDuration = 0f,
        float forceUngroundTime = 0.1f,
        bool resetPlanarVelocity = true,
        bool resetVerticalVelocity = true)
    {
        WorldVelocity = worldVelocity;
        // Negative durations become zero. The defaults apply only through this constructor;
        // default(PlayerLaunchData) leaves every field zero or false.
        ControlLockDuration = Mathf.Max(0f, controlLockDuration);
        ForceUngroundTime = Mathf.Max(0f, forceUngroundTime);
        ResetPlanarVelocity = resetPlanarVelocity;
        ResetVerticalVelocity = resetVerticalVelocity;
    }
}

public static class CharacterControllerLaunchExtensions
{
    public static bool TryApplyPlayerLaunch(this ICharacterController characterController, PlayerLaunchData launchData)
    {
        // A controller that does not implement the receiver interface reports false instead of
        // throwing.
        if (!(characterController is IPlayerLaunchReceiver launchReceiver))
            return false;

        return launchReceiver.TryApplyPlayerLaunch(launchData);
    }
}

public static class PlayerLaunchUtility
{
    public static Vector3 CalculateRadialLaunchVelocity(
        Vector3 sourcePosition,
        Vector3 targetPosition,
        Vector3 fallbackForward,
        float effectiveRadius,
        float edgeHorizontalSpeed,
        float centerHorizontalSpeed,
        float verticalSpeed,
        float epicenterDirectionFallbackDistance)
    {
        Vector3 horizontalOffset = Vector3.ProjectOnPlane(targetPosition - sourcePosition, Vector3.up);
        Vector3 radialDirection;

        // Comparing squared lengths avoids a square root. Within the fallback distance the
        // horizontal offset is too short to give a direction. fallbackForward flattened onto the
        // ground plane is used instead, or world forward if that projection is nearly zero.
        float fallbackDistanceSqr = epicenterDirectionFallbackDistance * epicenterDirectionFallbackDistance;
        if (horizontalOffset.sqrMagnitude > fallbackDistanceSqr)
        {
            radialDirection = horizontalOffset.normalized;
        }
        else
        {
            radialDirection = Vector3.ProjectOnPlane(fallbackForward, Vector3.up);
            if (radialDirection.sqrMagnitude <= 0.0001f)
                radialDirection = Vector3.forward;
            radialDirection.Normalize();
        }

        // The radius is floored at 0.01 so the division below never divides by zero or a negative
        // value.
        float safeRadius = Mathf.Max(0.01f, effectiveRadius);
        // Speed blends linearly from edge to center. With radius 10 and a target 2.5 away,
        // normalizedDistance is 0.25 and centerBlend 0.75, so edge 4 and center 12 give 10.
        // Targets beyond the radius get the edge speed.
        float normalizedDistance = Mathf.Clamp01(horizontalOffset.magnitude / safeRadius);
        float centerBlend = 1f - normalizedDistance;
        float currentHorizontalSpeed = Mathf.Lerp(edgeHorizontalSpeed, centerHorizontalSpeed, centerBlend);

        // Negative speeds are clamped to zero, so the result never points back toward the source
        // or downward.
        return radialDirection * Mathf.Max(0f, currentHorizontalSpeed) + Vector3.up * Mathf.Max(0f, verticalSpeed);
    }

    public static bool TryApplyLaunchToUnit(Unit targetUnit, PlayerLaunchData launchData)
    {
        // Only units flagged as player characters are affected, and only if they have a
        // KinematicCharacterMotor whose controller accepts launches. Every other case returns
        // false.
        if (targetUnit == null || !targetUnit.isPlayerCharacter)
            return false;

        KinematicCharacterMotor motor = targetUnit.GetComponent<KinematicCharacterMotor>();
        if (motor == null)
            return false;

        if (!(motor.CharacterController is IPlayerLaunchReceiver launchReceiver))
            return false;

        return launchReceiver.TryApplyPlayerLaunch(launchData);
    }
}
