/*
 * Bounces kinematic character motors away from the center of its sphere collider, but only when
 * they touch its upper half. Layer filtering, the per-motor cooldown on server time, the
 * controller's accept check and the server-sent sound RPC follow the same steps as JumpPad. The
 * launch direction here runs from the sphere center toward the nearest point of the entering
 * collider. In the editor it draws the scaled sphere with an upward marker.
 */
using System.Collections.Generic;
using TorreTo.Audio;
using Unity.Netcode;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(SphereCollider))]
[RequireComponent(typeof(NetworkObject))]
public class SpringBouncer : NetworkBehaviour
{
	[Header("Launch")]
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
	[SerializeField] private FmodSoundEventPlayer fmodSoundEventPlayer;

	/// <summary>
	/// Cached in Awake for the trigger handler. The gizmo code fetches its own because Awake does
	/// not run in edit mode.
	/// </summary>
	private SphereCollider _sphereCollider;

	private readonly Dictionary<int, double> _nextTriggerTimeByMotor = new();

	private void Awake()
	{
		_sphereCollider = GetComponent<SphereCollider>();
	}

	private void Reset()
	{
		SphereCollider col = GetComponent<SphereCollider>();
		col.isTrigger = true;
	}

	private void OnTriggerEnter(Collider other)
	{
		if ((targetMask.value & (1 << other.gameObject.layer)) == 0)
			return;

		KinematicCharacterController.KinematicCharacterMotor motor = other.GetComponentInParent<KinematicCharacterController.KinematicCharacterMotor>();
		if (motor == null)
			return;

		int motorId = motor.GetInstanceID();
		double now = GetCurrentServerTime();
		if (_nextTriggerTimeByMotor.TryGetValue(motorId, out double nextAllowedTime) && now < nextAllowedTime)
			return;

		// World-space sphere center; ClosestPoint on the other collider then gives its point
		// nearest to that center.
		Vector3 center = transform.TransformPoint(_sphereCollider.center);
		Vector3 closestPoint = other.ClosestPoint(center);
		// Contacts below the center are ignored, so only the top half launches. A contact exactly
		// level with the center still counts.
		if (closestPoint.y < center.y)
			return;

		Vector3 launchDirection = closestPoint - center;
		// Example: center (0,0,0) and closest point (1,1,0) give direction (0.71,0.71,0), so speed
		// 15 launches at about (10.6,10.6,0). If the other collider contains the center,
		// ClosestPoint returns the center itself and the launch goes straight up.
		launchDirection = launchDirection.sqrMagnitude > 0.0001f ? launchDirection.normalized : Vector3.up;

		PlayerLaunchData launchData = new PlayerLaunchData(
			launchDirection * Mathf.Max(0f, launchSpeed),
			controlLockDuration,
			forceUngroundTime,
			resetPlanarVelocity,
			resetVerticalVelocity);

		if (!motor.CharacterController.TryApplyPlayerLaunch(launchData))
			return;

		// The cooldown is stored only after the controller accepts the launch, so a rejected entry
		// can try again on the next trigger entry.
		_nextTriggerTimeByMotor[motorId] = now + Mathf.Max(0f, reapplyCooldown);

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
		return NetworkManager.Singleton != null ? NetworkManager.Singleton.ServerTime.Time : Time.timeAsDouble;
	}

	private void OnDrawGizmosSelected()
	{
		SphereCollider sphere = GetComponent<SphereCollider>();
		if (sphere == null)
			return;

		Vector3 center = transform.TransformPoint(sphere.center);
		// Scales the radius by the largest absolute axis of lossyScale, matching how a sphere
		// collider grows under non-uniform scale.
		float scale = Mathf.Max(
			Mathf.Abs(transform.lossyScale.x),
			Mathf.Abs(transform.lossyScale.y),
			Mathf.Abs(transform.lossyScale.z));
		float radius = sphere.radius * scale;

		Gizmos.color = gizmoColor;
		Gizmos.DrawWireSphere(center, radius);

		// The marker and line use 40% of the gizmo alpha to show the upward bounce side.
		Gizmos.color = new Color(gizmoColor.r, gizmoColor.g, gizmoColor.b, gizmoColor.a * 0.4f);
		Gizmos.DrawSphere(center + Vector3.up * radius * 0.5f, radius * 0.15f);
		Gizmos.DrawLine(center, center + Vector3.up * radius);

	}
}
