/*
 * Repeatedly spawns stationary damage zones: spheres sized by Size, or boxes sized by Size and
 * Range that face the owner's forward. Update counts down the cooldown between bursts and starts a
 * burst coroutine once it runs out. The coroutine spawns ProjectileCount zones ShotInterval apart,
 * then sets the cooldown and clears the busy flag. Each zone lasts for the Duration stat and deals
 * the module's Damage.
 */
using System.Collections;
using UnityEngine;
using Unity.Netcode;

public class StationaryWeaponDefinition : WeaponDefinitionBase
{
	[Header("Stationary Projectile")]
	[SerializeField]
	[Tooltip("Префаб стационарного снаряда (WeaponProjectile)")]
	private WeaponProjectileDamageZone stationaryProjectilePrefab;
	[SerializeField]
	private Transform spawnParentTransform;
	[SerializeField]
	[Tooltip("Дополнительный оффсет позиции спавна относительно дульного среза")]
	private Vector3 spawnOffset = Vector3.zero;
	[SerializeField]
	[Tooltip("Использовать BoxCollider вместо SphereCollider")]
	private bool useBoxCollider;

	// ---- Настройки сканирования ----
	protected override float ScanInterval => 0.2f;
	protected override LayerMask TargetMask => ~0;
	protected override bool IncludeTriggers => true;
	protected override float StickinessMultiplier => 1.05f;
	protected override float PreAcquireMultiplier => 1.10f;

	public override void Initialize(Unit owner)
	{
		base.Initialize(owner);

		// Инициализация модуля статов.
		weaponStatsModule.Initialize(_stats, weaponStats);
	}

	protected override void Update()
	{
		// Returning before the countdown keeps any remaining cooldown until the weapon is active
		// again.
		if (!IsActive)
			return;

		// Owner мёртв — сбросить цель, чтобы Update вошёл в ветку поиска новой цели.
		if (_owner != null && _owner.IsDead)
		{
			// The countdown is also skipped while the owner is dead, so the cooldown pauses
			// instead of running out.
			_currentTarget = null;
			return;
		}

		// Кулдаун между очередями — гарантированный минимум паузы.
		if (_cooldownLeft > 0f)
			_cooldownLeft -= Time.deltaTime;

		// Пока идет запуск очереди — ждём.
		if (_burstActive)
			return;

		// Пауза кулдауна вышла — запускаем следующую очередь.
		if (_cooldownLeft <= 0f)
			ShootStationaryBurst();
	}

	private void ShootStationaryBurst()
	{
		if (!_burstActive)
			StartCoroutine(StationaryBurstRoutine());
	}

	private IEnumerator StationaryBurstRoutine()
	{
		_burstActive = true;

		// Fires at least one zone per burst, even when ProjectileCount is zero.
		int shots = Mathf.Max(1, weaponStatsModule.ProjectileCount);

		for (int i = 0; i < shots; i++)
		{
			if (useBoxCollider)
			{
				SpawnStationaryBoxProjectile(
					GetMuzzlePosition() + spawnOffset,
					GetLifetime(),
					weaponStatsModule.Size,
					weaponStatsModule.Range
				);
			}
			else
			{
				SpawnStationaryProjectile(
					GetMuzzlePosition() + spawnOffset,
					GetLifetime()
				);
			}

			// There is no wait after the last shot, so the cooldown begins right after the final
			// spawn.
			if (i < shots - 1)
				yield return new WaitForSeconds(ShotInterval);
		}

		_cooldownLeft = GetInterBurstCooldown();
		_burstActive = false;
	}

	protected override float GetInterBurstCooldown()
	{
		// A negative cooldown is clamped to zero, so a new burst starts on the frame after one
		// ends.
		return Mathf.Max(0f, weaponStatsModule.Cooldown);
	}

	private float GetLifetime()
	{
		// Длительность стационарного снаряда задается статом Duration.
		return weaponStatsModule.Duration;
	}

	private void SpawnStationaryProjectile(Vector3 startPos, float lifetime)
	{
		InvokeAttackCast();

		WeaponProjectileDamageZone projectile;
		if (spawnParentTransform != null)
		{
			// Спавн под Unity-родителем (например, Hips).
			projectile = GameObjectSpawner.I.SpawnObject(
				stationaryProjectilePrefab.gameObject,
				spawnParentTransform.position,
				spawnParentTransform.rotation,
				true
			).GetComponent<WeaponProjectileDamageZone>();
			projectile.transform.SetParent(spawnParentTransform, worldPositionStays: true);
			projectile.transform.localPosition = Vector3.zero;
		}
		else
		{
			projectile = GameObjectSpawner.I.SpawnObject(
				stationaryProjectilePrefab.gameObject,
				startPos,
				Quaternion.identity,
				true
			).GetComponent<WeaponProjectileDamageZone>();
		}

		// Активируем зону урона.
		projectile.Activate(
			_owner,
			weaponStatsModule.Size,
			lifetime,
			weaponStatsModule.Damage,
			IsDamageAuthority,
			this
		);
	}

	private void SpawnStationaryBoxProjectile(Vector3 startPos, float lifetime, float scaleX, float scaleZ)
	{
		InvokeAttackCast();

		WeaponProjectileDamageZone projectile;
		if (spawnParentTransform != null)
		{
			projectile = GameObjectSpawner.I.SpawnObject(
				stationaryProjectilePrefab.gameObject,
				spawnParentTransform.position,
				spawnParentTransform.rotation,
				true
			).GetComponent<WeaponProjectileDamageZone>();
			projectile.transform.SetParent(spawnParentTransform, worldPositionStays: true);
			projectile.transform.localPosition = Vector3.zero;
		}
		else
		{
			projectile = GameObjectSpawner.I.SpawnObject(
				stationaryProjectilePrefab.gameObject,
				startPos,
				Quaternion.identity,
				true
			).GetComponent<WeaponProjectileDamageZone>();
		}

		// The box takes its direction from the owner's forward at spawn time; Size is passed as
		// scaleX and Range as scaleZ.
		Vector3 forwardDir = _owner.transform.forward;

		projectile.ActivateBox(
			_owner,
			scaleX,
			scaleZ,
			lifetime,
			weaponStatsModule.Damage,
			IsDamageAuthority,
			forwardDir,
			this
		);
	}
}
