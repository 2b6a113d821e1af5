/*
 * Plays charge and cast feedback players in response to the sibling weapon's OnAttackCharge and
 * OnAttackCast events, and stays subscribed only while enabled.
 */
using UnityEngine;
using MoreMountains.Feedbacks;
[RequireComponent(typeof(WeaponDefinitionBase))]
public class WeaponVFXModule : MonoBehaviour
{

	[SerializeField] private MMF_Player ChargeVFX;
	[SerializeField] private MMF_Player CastVFX;

	WeaponDefinitionBase _weapon;

	void Awake()
	{
		_weapon = GetComponent<WeaponDefinitionBase>();
	}


	void OnEnable()
	{
		// Initialization runs on every enable, before the events are hooked, so the players are
		// ready when the first event arrives.
		ChargeVFX?.Initialization(false);
		CastVFX?.Initialization(false);

		if (_weapon != null)
		{
			_weapon.OnAttackCharge += OnAttackCharge;
			_weapon.OnAttackCast += OnAttackCast;
		}
	}

	void OnDisable()
	{
		if (_weapon != null)
		{
			_weapon.OnAttackCharge -= OnAttackCharge;
			_weapon.OnAttackCast -= OnAttackCast;
		}
	}

	/// <summary>
	/// Frame stamps ensure repeated events within one frame play each effect at most once.
	/// </summary>
	private int _lastChargeFrame = -1;
	private int _lastCastFrame = -1;

	private void OnAttackCharge()
	{
		if (Time.frameCount == _lastChargeFrame)
			return;

		_lastChargeFrame = Time.frameCount;
		PlayChargeFFX();
	}

	private void OnAttackCast()
	{
		// A missing cast player skips the event without stamping the frame.
		if (Time.frameCount == _lastCastFrame || !CastVFX)
			return;

		_lastCastFrame = Time.frameCount;
		// The cast player is moved to the muzzle first, so the effect plays there.
		CastVFX.transform.position = _weapon.GetMuzzlePosition();
		PlayCastVFX();
	}

	public void PlayChargeFFX()
	{
		ChargeVFX?.PlayFeedbacks();
	}
	public void PlayCastVFX()
	{
		CastVFX?.PlayFeedbacks();
	}
}
