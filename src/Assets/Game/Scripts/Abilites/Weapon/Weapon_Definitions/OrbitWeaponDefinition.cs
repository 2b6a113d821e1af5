/*
 * Keeps stones orbiting the owner, with the count taken from ProjectileCount: up to
 * innerRingMaxStones go on the inner ring, the rest on the outer ring, and each ring is evenly
 * spaced. The server spawns its stones in Update and publishes the count through a network
 * variable; clients rebuild their local stones when that value changes. Stones are pooled local
 * objects. They are torn down when the owner dies, the weapon goes inactive, or damage or count
 * stats change, and they are respawned on the next eligible Update.
 */
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;

public class OrbitWeaponDefinition : WeaponDefinitionBase
{
	[Header("Orbit Projectile")]
	[SerializeField]
	[Tooltip("Префаб орбитального камня")]
	private OrbitProjectile orbitPrefab;

	[Header("Inner Ring")]
	[SerializeField]
	[Tooltip("Радиус внутреннего кольца")]
	private float innerRingRadius = 2f;
	[SerializeField]
	[Tooltip("Максимум камней во внутреннем кольце")]
	private int innerRingMaxStones = 9;

	[Header("Outer Ring")]
	[SerializeField]
	[Tooltip("Радиус внешнего кольца")]
	private float outerRingRadius = 3.5f;

	[Header("Center")]
	[SerializeField]
	[Tooltip("Смещение центра орбиты относительно владельца (локальные координаты)")]
	private Vector3 centerOffset = Vector3.zero;

	[Header("Damage")]
	[SerializeField]
	[Tooltip("Кулдаун повторного урона одного камня по одной цели, сек")]
	private float damageCooldown = 0.5f;

	/// <summary>
	/// Server-written stone count that clients mirror; 0 tells clients to return their stones to
	/// the pool.
	/// </summary>
	private readonly NetworkVariable<int> _netActiveStoneCount =
		new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

	private readonly List<OrbitProjectile> _clientInnerInstances = new List<OrbitProjectile>();
	private readonly List<OrbitProjectile> _clientOuterInstances = new List<OrbitProjectile>();

	/// <summary>
	/// True while local stones exist; it is cleared together with _lastSpawnedCount wherever stones
	/// are destroyed, so Update respawns them.
	/// </summary>
	private bool _orbitSpawned;
	/// <summary>
	/// Clamped count of the last spawn, compared on every Update against the current stat to catch
	/// count changes.
	/// </summary>
	private int _lastSpawnedCount;
	/// <summary>
	/// Raw stat snapshots taken at spawn time; OnStatsChanged uses them to choose between a speed
	/// update and a full respawn.
	/// </summary>
	private int _lastProjectileCount;
	private float _lastDamage;
	private float _lastCooldown;
	private float _lastModuleCooldown;

	// ---- Настройки сканирования ----
	protected override float ScanInterval => 999f;
	protected override LayerMask TargetMask => ~0;
	protected override bool IncludeTriggers => true;
	protected override float StickinessMultiplier => 1.0f;
	protected override float PreAcquireMultiplier => 1.0f;

	#region Initialization & Network

	public override void Initialize(Unit owner)
	{
		base.Initialize(owner);

		weaponStatsModule?.Initialize(_stats, weaponStats);
	}

	public override void OnNetworkSpawn()
	{
		base.OnNetworkSpawn();

		// Подписки только здесь (долгоживущий объект).
		if (weaponStatsModule != null)
			weaponStatsModule.StatsChanged += OnStatsChanged;

		_netActiveStoneCount.OnValueChanged += OnNetStoneCountChanged;
	}

	public override void OnNetworkDespawn()
	{
		base.OnNetworkDespawn();

		_netActiveStoneCount.OnValueChanged -= OnNetStoneCountChanged;

		// Only the server may write the variable, since its write permission is Server, so clients
		// skip the reset.
		if (IsServer)
			_netActiveStoneCount.Value = 0;

		// Отписки только здесь.
		if (weaponStatsModule != null)
			weaponStatsModule.StatsChanged -= OnStatsChanged;

		_orbitSpawned = false;
		DestroyAllLocal();
	}

	private void OnNetStoneCountChanged(int previous, int current)
	{
		// Сервер управляет спавном в Update — обработчик нужен только для клиентов.
		if (IsServer)
			return;

		// Spawns only on a change from no orbit to some orbit; a count change while stones already
		// exist is not handled here.
		if (current > 0 && !_orbitSpawned)
			SpawnLocalOrbit(current);
		else if (current <= 0 && _orbitSpawned)
		{
			DestroyAllLocal();
			_orbitSpawned = false;
			_lastSpawnedCount = 0;
		}
	}

	#endregion

	#region Update & Events

	protected override void Update()
	{
		// Владелец мёртв — удалить камни.
		if (_owner != null && _owner.IsDead)
		{
			// Teardown runs once per death because _orbitSpawned is cleared; later dead frames
			// just return.
			if (_orbitSpawned)
			{
				if (IsServer)
					_netActiveStoneCount.Value = 0;

				DestroyAllLocal();
				_orbitSpawned = false;
				_lastSpawnedCount = 0;
			}
			return;
		}

		if (!IsActive)
		{
			if (_orbitSpawned)
			{
				if (IsServer)
					_netActiveStoneCount.Value = 0;

				DestroyAllLocal();
				_orbitSpawned = false;
				_lastSpawnedCount = 0;
			}
			return;
		}

		// Clamped to 1 so the orbit always has at least one stone; a mismatch with
		// _lastSpawnedCount triggers a respawn.
		int stonesCount = Mathf.Max(1, weaponStatsModule.ProjectileCount);

		// Проверяем нужно ли перерасставить орбиту (например, после смерти и Revive через Pickup).
		if (!_orbitSpawned || stonesCount != _lastSpawnedCount)
			SpawnOrbitLocal();
	}

	private void OnStatsChanged()
	{
		// Не пересоздавать если камни ещё не заспавнились (после смерти — UpgradeAbility сбросил
		// ability на базовые статы и StatsModifier перевычислит, хотя статы такие же как были).
		if (!IsActive || (_owner != null && _owner.IsDead))
		{
			// Удаляем камни если были, но не спавним новые.
			if (_orbitSpawned)
			{
				if (IsServer)
					_netActiveStoneCount.Value = 0;

				DestroyAllLocal();
				_orbitSpawned = false;
				_lastSpawnedCount = 0;
			}
			return;
		}

		if (!_orbitSpawned)
		{
			// Камни ещё не заспавнились — спавним с актуальными статами.
			SpawnOrbitLocal();
			return;
		}

		// Both the base and the module cooldown are compared, because rotation speed depends on
		// their ratio.
		bool cooldownChanged  = _lastCooldown != weaponStats.Cooldown ||
								_lastModuleCooldown != weaponStatsModule.Cooldown;
		bool damageChanged    = _lastDamage != weaponStatsModule.Damage;
		bool countChanged     = _lastProjectileCount != weaponStatsModule.ProjectileCount;

		// Если изменились только кулдаун/скорость — обновляем скорость на камнях напрямую.
		if (cooldownChanged && !damageChanged && !countChanged)
			UpdateSpeed();
		else
		{
			// Урон или количество — надёжнее перезаспавнить.
			DestroyAllLocal();
			_orbitSpawned = false;
		}
	}

	#endregion

	#region Orbit Spawning (Local)

	/// <summary>
	/// Пересоздаёт камни орбиты с актуальными статами; на сервере синхронизирует их количество по сети.
	/// </summary>
	private void SpawnOrbitLocal()
	{
		// 1. Уничтожаем предыдущие камни.
		DestroyAllLocal();

		// 2. Кэшируем текущие статы для дальнейшего сравнения.
		_lastProjectileCount = weaponStatsModule.ProjectileCount;
		_lastDamage = weaponStatsModule.Damage;
		_lastCooldown = weaponStats.Cooldown;
		_lastModuleCooldown = weaponStatsModule.Cooldown;

		// 3. Рассчитываем статы.
		int   stonesCount   = Mathf.Max(1, weaponStatsModule.ProjectileCount);
		float damage        = weaponStatsModule.Damage;

		// Both cooldowns are floored at 0.001, so the division below never divides by zero.
		float baseCooldown  = Mathf.Max(0.001f, weaponStats.Cooldown);
		float modCooldown   = Mathf.Max(0.001f, weaponStatsModule.Cooldown);
		float cdMultiplier  = baseCooldown / modCooldown;
		// Speed works out to baseCooldown squared over modCooldown, times 45. With base 1 and
		// module 0.5 the multiplier is 2 and the speed 90; with base 1 and module 2 the speed is
		// 22.5.
		float baseSpeed     = baseCooldown * cdMultiplier;
		float scaled        = baseSpeed * 45f;

		// 4. Синхронизируем количество камней по сети.
		if (IsServer)
			_netActiveStoneCount.Value = stonesCount;

		// The count is published before the prefab check, so clients learn it even when this
		// instance spawns nothing.
		if (orbitPrefab == null)
			return;

		// With innerRingMaxStones at 9, a count of 12 puts 9 stones on the inner ring 40 degrees
		// apart and 3 on the outer ring 120 degrees apart. Counts of 9 or less leave the outer
		// ring empty.
		int innerCount = Mathf.Min(stonesCount, innerRingMaxStones);
		int outerCount = Mathf.Max(0, stonesCount - innerRingMaxStones);
		// On peers that are not the network owner, stones are launched with applyDamage false and
		// no hit callback.
		bool applyDamage = IsOwner;

		for (int i = 0; i < innerCount; i++)
		{
			float angle = 360f / innerCount * i;
			var instance = SpawnSingleStone(angle, innerRingRadius, scaled, damage, applyDamage);
			_clientInnerInstances.Add(instance);
		}

		for (int i = 0; i < outerCount; i++)
		{
			float angle = 360f / outerCount * i;
			var instance = SpawnSingleStone(angle, outerRingRadius, scaled, damage, applyDamage);
			_clientOuterInstances.Add(instance);
		}

		_orbitSpawned = true;
		_lastSpawnedCount = stonesCount;
	}

	private OrbitProjectile SpawnSingleStone(float angleOffset, float radius,
											 float rotationSpeed, float damage, bool applyDamage)
	{
		// Stones start at the owner's visual, or at this weapon's position when there is no owner;
		// the orbit itself comes from the angle, radius and centerOffset passed below.
		Vector3 spawnPos = _owner != null ? _owner.UnitVisual.position : transform.position;

		GameObject stoneObj = GameObjectSpawner.I.SpawnObject(
			orbitPrefab.gameObject,
			spawnPos,
			Quaternion.identity,
			true
		);

		OrbitProjectile stone = stoneObj.GetComponent<OrbitProjectile>();
		stone.LaunchOrbit(
			this,
			_owner,
			angleOffset,
			radius,
			rotationSpeed,
			damage,
			damageCooldown,
			centerOffset,
			applyDamage,
			applyDamage ? (System.Action<IDamageable>)((hit) => InvokeAttackPerformed(hit)) : null
		);

		return stone;
	}

	/// <summary>
	/// Вызывается на клиентах при изменении _netActiveStoneCount.
	/// </summary>
	private void SpawnLocalOrbit(int totalStones)
	{
		DestroyAllLocal();

		if (orbitPrefab == null)
			return;

		// Clients take the count from the network variable but read speed and damage from their
		// own stat copies.
		float speed  = CalcRotationSpeed();
		float damage = weaponStatsModule != null ? weaponStatsModule.Damage : 0f;

		int innerCount = Mathf.Min(totalStones, innerRingMaxStones);
		int outerCount = Mathf.Max(0, totalStones - innerRingMaxStones);
		bool applyDamage = IsOwner;

		for (int i = 0; i < innerCount; i++)
		{
			float angle = 360f / innerCount * i;
			_clientInnerInstances.Add(SpawnSingleStone(angle, innerRingRadius, speed, damage, applyDamage));
		}

		for (int i = 0; i < outerCount; i++)
		{
			float angle = 360f / outerCount * i;
			_clientOuterInstances.Add(SpawnSingleStone(angle, outerRingRadius, speed, damage, applyDamage));
		}

		_orbitSpawned = true;
		_lastSpawnedCount = totalStones;
	}

	private float CalcRotationSpeed()
	{
		// Uses the same formula as SpawnOrbitLocal, with defaults when stats are missing: no
		// weaponStats means a cooldown of 1, and no module means a multiplier of 1, which gives
		// 45.
		float baseCooldown = Mathf.Max(0.001f, weaponStats != null ? weaponStats.Cooldown : 1f);
		float modCooldown  = weaponStatsModule != null ? Mathf.Max(0.001f, weaponStatsModule.Cooldown) : baseCooldown;
		float cdMultiplier = baseCooldown / modCooldown;
		return baseCooldown * cdMultiplier * 45f;
	}

	private void UpdateSpeed()
	{
		float scaled = CalcRotationSpeed();

		// Changes speed on the existing stones without respawning them, skipping null entries.
		for (int i = 0; i < _clientInnerInstances.Count; i++)
			if (_clientInnerInstances[i] != null)
				_clientInnerInstances[i].SetRotationSpeed(scaled);

		for (int i = 0; i < _clientOuterInstances.Count; i++)
			if (_clientOuterInstances[i] != null)
				_clientOuterInstances[i].SetRotationSpeed(scaled);
	}

	private void DestroyAllLocal()
	{
		// Returns stones to the pool and empties both lists; callers reset _orbitSpawned
		// themselves.
		for (int i = 0; i < _clientInnerInstances.Count; i++)
			if (_clientInnerInstances[i] != null)
				_clientInnerInstances[i].ReturnToPool();
		_clientInnerInstances.Clear();

		for (int i = 0; i < _clientOuterInstances.Count; i++)
			if (_clientOuterInstances[i] != null)
				_clientOuterInstances[i].ReturnToPool();
		_clientOuterInstances.Clear();
	}

	#endregion
}
