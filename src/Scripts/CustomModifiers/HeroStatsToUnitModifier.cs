/*
 * Starts a coroutine on the target that gives the spawner's soldiers a share of the hero's stats.
 * Every half second it computes Percent of each configured hero stat as a flat modifier. It then
 * swaps that modifier into every live soldier. Each Apply works on its own copies of the SyncStat
 * entries, so modifier state is not shared through the asset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenuAttribute(fileName = "HeroStatsToUnitModifier", menuName = "Valdavex arena/CustomModifiers/HeroStatsToUnitModifier")]
public class HeroStatsToUnitModifier : CustomModifier
{
    [Serializable]
    public class SyncStat
    {
        public StatType StatType;

        /// <summary>
        /// Runtime-only modifiers, kept out of asset serialization.
        /// </summary>
        [NonSerialized]
        public StatModifier OldStatModifier;
        [NonSerialized]
        public StatModifier NewStatModifier;
        /// <summary>
        /// Fraction of the hero stat passed to soldiers; the default 0.20 gives 20%.
        /// </summary>
        public float Percent = 0.20f;
    }

    public List<SyncStat> SyncStats;

    public override void Apply(Unit targetUnit, float rarityMultiplier)
    {
        // The coroutine lives on the target, so it runs only while Unity keeps that component
        // running it.
        targetUnit.StartCoroutine(SyncStatsCoroutine(targetUnit));
    }

    public IEnumerator SyncStatsCoroutine(Unit targetUnit)
    {
        // Realtime wait, so the interval ignores time scale.
        var wait = new WaitForSecondsRealtime(0.5f);
        var unitSpawner = targetUnit.GetComponent<UnitSpawner>();

        var playerUnit = PlayerGameDataManager.I.GetTeamHeroUnit(targetUnit.Team);

        List<SyncStat> updateSyncStats = new List<SyncStat>();
        // Свои модификаторы на каждый Apply: ассет общий для всех казарм и команд.
        List<SyncStat> syncStats = SyncStats.ConvertAll(s => new SyncStat { StatType = s.StatType, Percent = s.Percent });

        // Loops with no exit of its own.
        while (true)
        {
            updateSyncStats.Clear();

            for (int i = 0; i < syncStats.Count; i++)
            {
                var syncStat = syncStats[i];
                // Collects only the stats whose value moved this round.
                var isUpdated = TryUpdateStat(syncStat, playerUnit);

                if (isUpdated)
                {
                    updateSyncStats.Add(syncStat);
                }
            }

            foreach (var soldier in unitSpawner.MySoldiers)
            {
                if (soldier == null || 
                    soldier.gameObject.activeInHierarchy == false ||
                    soldier.NetworkObject == null ||
                    soldier.IsSpawned == false ||
                    soldier.IsDead == true)
                    continue;

                // The first stat's current modifier serves as a marker. A soldier lacking it, for
                // example one spawned since the last round, gets every stat; the others get only
                // the changed ones.
                if (soldier.Stats.GetStat(syncStats[0].StatType).IsContainsMoifier(syncStats[0].NewStatModifier) == false)
                {
                    UpdateUnitStats(soldier, syncStats);
                }
                else
                {
                    UpdateUnitStats(soldier, updateSyncStats);
                }
            }

            yield return wait;
        }
    }

    private void UpdateUnitStats(Unit unit, List<SyncStat> syncStats)
    {
        if (syncStats.Count == 0) return;

        unit.Stats.BeginBatchModifiers();

        for (int i = 0; i < syncStats.Count; i++)
        {
            var syncStat = syncStats[i];

            // Removing both the old and the current modifier before adding the current one keeps a
            // soldier from holding it twice, whichever round it last received.
            unit.Stats.RemoveStatModifier(syncStat.StatType, syncStat.OldStatModifier);
            unit.Stats.RemoveStatModifier(syncStat.StatType, syncStat.NewStatModifier);
            unit.Stats.AddStatModifier(syncStat.StatType, syncStat.NewStatModifier);
        }

        unit.Stats.EndBatchModifiers();
    }

    private bool TryUpdateStat(SyncStat syncStat, Unit playerUnit)
    {
        var playerValue = playerUnit.Stats.GetStat(syncStat.StatType).Value;
        // Although named for health, this is any stat: a hero value of 500 at Percent 0.2 gives
        // 100.
        var newHealth = playerValue * syncStat.Percent;


        // Changes under 0.01 keep the existing modifier, so soldiers are not touched for tiny
        // drifts.
        if (syncStat.NewStatModifier != null &&
            Mathf.Abs(newHealth - syncStat.NewStatModifier.Value) < 0.01f)
        {
            return false;
        }

        // The previous modifier is kept so UpdateUnitStats can remove it from soldiers that still
        // carry it.
        syncStat.OldStatModifier = syncStat.NewStatModifier;
        syncStat.NewStatModifier = new StatModifier(newHealth, StatModType.Flat);

        return true;
    }

    public override string ValueText(float rarityMultiplier)
    {
        return "";
    }

    public override string PrevValueText(Unit targetUnit)
    {
        return "";
    }

    public override string NextValueText(Unit targetUnit, float rarityMultiplier)
    {
        return "";
    }

}
