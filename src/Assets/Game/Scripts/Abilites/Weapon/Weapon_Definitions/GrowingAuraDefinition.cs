/*
 * Fires growing aura projectiles on a cooldown and attaches each one to the owner's visual with a
 * local offset. Update drives the timer. While the owner is dead or the weapon is inactive, the
 * next burst time is held at the current time, so the first eligible frame fires at once. Each
 * aura is launched once with the stats of its burst, so stat changes need no handling.
 */
using UnityEngine;
using Unity.Netcode;

public class GrowingAuraDefinition : WeaponDefinitionBase
{
	[Header("Growing Aura")]
	[SerializeField]
	[Tooltip("Смещение спавна (локальные координаты родителя)")]
	private Vector3 localAuraOffset = Vector3.zero;
	[SerializeField]
	[Tooltip("Всегда запускать ровно 1 снаряд, игнорируя ProjectileCount из статов")]
	private bool forceSingleProjectile = false;
	[SerializeField]
	[Tooltip("Префаб расширяющейся ауры (GrowingAuraProjectile)")]
	private GrowingAuraProjectile growingAuraPrefab;

	private float _nextBurstTime;


	// ---- Настройки сканирования ----
	protected override float ScanInterval => 0.2f;
	protected override LayerMask TargetMask => ~0;
	protected override bool IncludeTriggers => true;
	protected override float StickinessMultiplier => 1.05f;
	protected override float PreAcquireMultiplier => 1.10f;
	protected override bool ForceSingleProjectile => forceSingleProjectile;

	// ---- Вычисление родителя спавна ----
	private Transform SpawnParent => Owner != null ? Owner.UnitVisual : transform;

	public override void Initialize(Unit owner)
	{
		base.Initialize(owner);

		// Инициализация модуля статов.
		weaponStatsModule.Initialize(_stats, weaponStats);
	}

	public override void OnNetworkSpawn()
	{
		base.OnNetworkSpawn();

		if (weaponStatsModule != null)
			weaponStatsModule.StatsChanged += OnStatsChanged;
	}

	public override void OnNetworkDespawn()
	{
		base.OnNetworkDespawn();

		if (weaponStatsModule != null)
			weaponStatsModule.StatsChanged -= OnStatsChanged;
	}

	protected override void Update()
	{
		// Сброс кулдауна при смерти, чтобы после возможного Revive не ждать остаток.
		if (_owner != null && _owner.IsDead)
		{
			_nextBurstTime = Time.time;
			return;
		}

		if (!IsActive)
		{
			// The same reset applies while inactive, so activating the weapon fires a burst on its
			// first active frame.
			_nextBurstTime = Time.time;
			return;
		}

		if (Time.time >= _nextBurstTime)
			FireBurst();
	}

	private void OnStatsChanged()
	{
		// Разовый спавн — не нужно переставлять существующие ауры.
	}

	private void FireBurst()
	{
		// The stat count is clamped to at least 1, so a zero or negative ProjectileCount still
		// spawns one aura; the override ignores the stat entirely.
		int projectileCount = ForceSingleProjectile ? 1 : Mathf.Max(1, weaponStatsModule.ProjectileCount);
		float size = weaponStatsModule.Size;
		float duration = weaponStatsModule.Duration;
		float damage = weaponStatsModule.Damage;
		float cooldown = weaponStatsModule.Cooldown;

		InvokeAttackCast();
		PlayAttackSound();

		for (int i = 0; i < projectileCount; i++)
			SpawnGrowingAura(size, duration, damage, cooldown);

		// The cooldown is measured from the burst itself: a cooldown of 3 at time 10 schedules the
		// next burst at 13.
		_nextBurstTime = Time.time + cooldown;
	}

	private void SpawnGrowingAura(float size, float duration, float damage, float cooldown)
	{
		GameObject auraObj = GameObjectSpawner.I.SpawnObject(
			growingAuraPrefab.gameObject,
			Vector3.zero,
			Quaternion.identity,
			true
		);

		GrowingAuraProjectile aura = auraObj.GetComponent<GrowingAuraProjectile>();

		// Falls back to this weapon's transform when the owner has no visual. SetParent with false
		// keeps local values, so localAuraOffset is relative to that parent.
		Transform parent = SpawnParent != null ? SpawnParent : transform;
		aura.transform.SetParent(parent, false);
		aura.transform.localPosition = localAuraOffset;

		aura.LaunchGrowingAura(this, _owner, size, duration, damage, IsDamageAuthority, cooldown);
	}
}
