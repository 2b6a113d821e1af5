/*
 * Launches kinematic character motors that enter its trigger along a direction set in the pad's
 * local space, so rotating the pad rotates the launch. Each entry is filtered first by layer mask,
 * then by a per-motor cooldown measured in network server time. The launch data goes to the
 * motor's character controller, and the cooldown is recorded only if the controller accepts the
 * launch. On the server, a successful launch also sends an RPC that plays the pad's sound. When
 * the pad is selected, the editor draws its launch direction as an arrow.
 */
using System.Collections.Generic;
using TorreTo.Audio;
using Unity.Netcode;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Collider))]
[RequireComponent(typeof(NetworkObject))]
public class JumpPad : NetworkBehaviour
{
	[Header("Launch")]
	[SerializeField] private Vector3 localLaunchDirection = new Vector3(0f, 0.64f, 0.77f);
	[SerializeField] private float launchSpeed = 15f;
	[SerializeField] private float controlLockDuration = 0.2f;
	[SerializeField] private float forceUngroundTime = 0.1f;
	[SerializeField] private bool resetPlanarVelocity = true;
	[SerializeField] private bool resetVerticalVelocity = true;

	[Header("Filtering")]
	[SerializeField] private LayerMask targetMask = ~0;
	[SerializeField] private float reapplyCooldown = 0.25f;

	[Header("Gizmos")]
	[SerializeField] private Color gizmoColor = new Color(0.2f, 0.9f, 1f, 0.9f);
	[SerializeField] private float gizmoLength = 2f;
	[SerializeField] private float gizmoArrowHeadLength = 0.35f;
	[SerializeField] private float gizmoArrowHeadAngle = 25f;
	[SerializeField] private FmodSoundEventPlayer fmodSoundEventPlayer;


	/// <summary>
	/// Keyed by motor instance ID, this holds the earliest server time at which that motor may be
	/// launched again.
	/// </summary>
	private readonly Dictionary<int, double> _nextTriggerTimeByMotor = new();

	/// <summary>
	/// Editor reset callback that makes the required collider a trigger, so OnTriggerEnter fires.
	/// </summary>
	private void Reset()
	{
		Collider col = GetComponent<Collider>();
		col.isTrigger = true;
	}

	private void OnTriggerEnter(Collider other)
	{
		// Tests the collider's layer bit against the mask; with the default ~0 every layer passes.
		if ((targetMask.value & (1 << other.gameObject.layer)) == 0)
			return;

		// Searches up the hierarchy, so touching any child collider of a character still finds its
		// motor.
		KinematicCharacterController.KinematicCharacterMotor motor = other.GetComponentInParent<KinematicCharacterController.KinematicCharacterMotor>();
		if (motor == null)
			return;

		int motorId = motor.GetInstanceID();
		double now = GetCurrentServerTime();
		if (_nextTriggerTimeByMotor.TryGetValue(motorId, out double nextAllowedTime) && now < nextAllowedTime)
			return;

		PlayerLaunchData launchData = new PlayerLaunchData(
			GetWorldLaunchVelocity(),
			controlLockDuration,
			forceUngroundTime,
			resetPlanarVelocity,
			resetVerticalVelocity);

		if (!motor.CharacterController.TryApplyPlayerLaunch(launchData))
			return;

		// Example: at now 10.0 with a cooldown of 0.25, this motor is blocked until 10.25. A
		// negative cooldown is treated as 0.
		_nextTriggerTimeByMotor[motorId] = now + Mathf.Max(0f, reapplyCooldown);

		// Only the server sends the sound RPC, and SendTo.Everyone makes every peer, server
		// included, play it.
		if (IsServer)
			PlaySoundClientRpc();

	}

	[Rpc(SendTo.Everyone)]
	private void PlaySoundClientRpc(RpcParams rpcParams = default)
	{
		if (fmodSoundEventPlayer != null)
			fmodSoundEventPlayer.PlayManual();
	}
	
	private double GetCurrentServerTime()
	{
		// Falls back to local game time when no NetworkManager exists, so the cooldown still works
		// offline.
		return NetworkManager.Singleton != null ? NetworkManager.Singleton.ServerTime.Time : Time.timeAsDouble;
	}

	private Vector3 GetWorldLaunchVelocity()
	{
		// A near-zero direction falls back to local forward. The default (0, 0.64, 0.77)
		// normalizes to about itself, and at speed 15 gives roughly (0, 9.6, 11.5) before rotation
		// into world space. A negative speed is clamped to 0.
		Vector3 localDirection = localLaunchDirection.sqrMagnitude > 0.0001f
			? localLaunchDirection.normalized
			: Vector3.forward;
		return transform.TransformDirection(localDirection) * Mathf.Max(0f, launchSpeed);
	}

	private void OnDrawGizmosSelected()
	{
		Vector3 worldDirection = GetWorldLaunchVelocity();
		// A zero launch speed leaves no direction to draw.
		if (worldDirection.sqrMagnitude <= 0.0001f)
			return;

		worldDirection.Normalize();

		Vector3 start = transform.position;
		Vector3 end = start + worldDirection * Mathf.Max(0.1f, gizmoLength);
		Gizmos.color = gizmoColor;
		Gizmos.DrawSphere(start, 0.08f);
		Gizmos.DrawLine(start, end);

		// Each head line is the arrow direction turned back by 180 degrees plus or minus the head
		// angle around its up axis, so the two lines splay behind the tip.
		Quaternion left = Quaternion.LookRotation(worldDirection) * Quaternion.Euler(0f, 180f + gizmoArrowHeadAngle, 0f);
		Quaternion right = Quaternion.LookRotation(worldDirection) * Quaternion.Euler(0f, 180f - gizmoArrowHeadAngle, 0f);

		Vector3 leftHead = end + left * Vector3.forward * gizmoArrowHeadLength;
		Vector3 rightHead = end + right * Vector3.forward * gizmoArrowHeadLength;

		Gizmos.DrawLine(end, leftHead);
		Gizmos.DrawLine(end, rightHead);
	}
}
