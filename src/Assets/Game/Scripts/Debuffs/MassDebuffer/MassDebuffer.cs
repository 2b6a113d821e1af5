/*
 * Runs on the server and keeps a buff on up to targetCount enemy units near its owner. Each tick,
 * it drops tracked units that are destroyed, dead, allied or filtered out and reapplies the buff
 * to the rest. It then fills free slots from units inside the vision radius that are not tracked
 * and do not already carry the same buff. Ticks are timed with the session timer rather than Unity
 * time.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Pool;
using TorreTo;

[DisallowMultipleComponent]
public class MassDebuffer : NetworkBehaviour
{
	[Header("Debuff Settings")]
	[SerializeField]
	[Tooltip("Какой бафф/дебафф поддерживать на целях")]
	private BuffDefinition debuffDefinition;
	[SerializeField]
	[Tooltip("Сколько одновременно целей должны быть под дебаффом")]
	private int targetCount = 3;

	[Header("Filters")]
	[SerializeField]
	[Tooltip("Игнорировать здания (у юнитов без модуля перемещения)")]
	private bool skipBuildings = false;
	[SerializeField]
	[Tooltip("Не трогать героев (игровых персонажей)")]
	private bool excludeHeroes = false;
	[SerializeField]
	[Tooltip("Период обслуживания (сек): проверка целей и продление баффа")]
	private float tickPeriod = 1f;

	private Unit _owner;
	[SerializeField]
	private UnitVisionModule _vision;
	private double _nextTick;
	private readonly HashSet<Unit> _tracked = new HashSet<Unit>();
	private readonly HashSet<Unit> _nearbyUnits = new HashSet<Unit>();

	private void Awake()
	{
		_owner = GetComponentInParent<Unit>();
		if (_vision == null)
			_vision = _owner.Vision;
	}

	private void OnEnable()
	{
		// Zero makes the first server Update after enabling tick at once.
		_nextTick = 0;
	}

	private void Update()
	{
		if (!IsServer) return;
		if (debuffDefinition == null || _owner == null || _vision == null) return;

		double time = SessionTimerService.I.ElapsedTime;
		if (time < _nextTick) return;
		// The next tick is scheduled from the current time, so a late frame never causes catch-up
		// ticks.
		_nextTick = time + tickPeriod;

		ServerTick();
	}

	private void ServerTick()
	{
		PruneTracked();

		// Reapplied on every tick; with tickPeriod 1, each tracked unit gets ApplyBuff once a
		// second.
		foreach (Unit unit in _tracked)
		{
			if (unit == null) continue;
			BuffService.I.ApplyBuff(unit, debuffDefinition, this, TeamUnitBuffPreset.Rarity.Common);
		}

		FillTargets();
	}

	private void PruneTracked()
	{
		if (_tracked.Count == 0) return;

		// Removals are gathered in a pooled list because the set cannot be changed while it is
		// being enumerated.
		List<Unit> unitsToRemove = ListPool<Unit>.Get();

		foreach (Unit unit in _tracked)
		{
			if (unit == null)
			{
				unitsToRemove.Add(unit);
				continue;
			}
			if (excludeHeroes && unit.isPlayerCharacter)
			{
				unitsToRemove.Add(unit);
				continue;
			}
			if (skipBuildings && unit.isBuilding)
			{
				unitsToRemove.Add(unit);
				continue;
			}

			if (unit.Team == _owner.Team)
			{
				unitsToRemove.Add(unit);
				continue;
			}

			if (unit.Damageable == null || !unit.Damageable.IsAlive)
			{
				unitsToRemove.Add(unit);
				continue;
			}
		}

		if (unitsToRemove.Count > 0)
		{
			for (int i = 0; i < unitsToRemove.Count; i++)
				_tracked.Remove(unitsToRemove[i]);
		}

		ListPool<Unit>.Release(unitsToRemove);
	}

	private void FillTargets()
	{
		SpatialGridQuery.GatherNearbyUnitsNonAlloc(_owner.transform.position, _vision.detectRadius, _owner, _nearbyUnits);
		if (_nearbyUnits.Count == 0) return;

		List<Unit> candidates = ListPool<Unit>.Get();

		foreach (Unit unit in _nearbyUnits)
		{
			if (unit == null) continue;

			if (unit.Damageable == null || !unit.Damageable.IsAlive)
				continue;

			// These filters mirror PruneTracked, so a unit added here survives the next prune
			// unless its state changes.
			if (unit.Team == _owner.Team || (excludeHeroes && unit.isPlayerCharacter) || (skipBuildings && unit.isBuilding))
				continue;

			if (_tracked.Contains(unit))
				continue;

			IReadOnlyList<BuffInstance> active = BuffService.I.GetActiveBuffs(unit);
			bool hasSameBuff = false;
			for (int i = 0; i < active.Count; i++)
			{
				if (active[i].Definition == debuffDefinition)
				{
					hasSameBuff = true;
					break;
				}
			}

			// Units that already carry this buff definition are skipped, so free slots go to
			// enemies without it.
			if (hasSameBuff)
				continue;

			candidates.Add(unit);
		}

		if (candidates.Count == 0)
		{
			ListPool<Unit>.Release(candidates);
			return;
		}

		// Stops once the tracked set reaches targetCount, taking candidates in set enumeration
		// order. With 2 tracked and targetCount 3, only the first candidate is added; a negative
		// targetCount adds nothing.
		for (int i = 0; i < candidates.Count && _tracked.Count < Mathf.Max(0, targetCount); i++)
		{
			Unit unit = candidates[i];
			_tracked.Add(unit);
			BuffService.I.ApplyBuff(unit, debuffDefinition, this, TeamUnitBuffPreset.Rarity.Common);
		}

		ListPool<Unit>.Release(candidates);
	}
}
