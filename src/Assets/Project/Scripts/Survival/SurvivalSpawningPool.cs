/*
 * Enemy pool asset: a weighted list of unit prefabs plus the difficulty step from which
 * SurvivalSpawnService may pick this pool at random. PickRandomPrefab rolls against the sum of the
 * valid weights. OnValidate rewrites the weights in the editor so they add up to 100.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "Valdavex arena/Survival Spawn Pool", fileName = "SurvivalSpawningPool")]
public class SurvivalSpawningPool: ScriptableObject
{
    [Header("Availability")]
    [Tooltip("Минимальный шаг сложности, с которого этот пул может участвовать в случайном выборе")]
    [Min(0)]
    public int minDifficultyStep;

    [System.Serializable]
    public class EnemyChanceEntry
    {
        [Tooltip("Префаб юнита")]
        public Unit prefab;

        [Tooltip("Шанс появления в процентах (0..100). Сумма всех в пуле = 100%.")]
        [Range(0f, 100f)]
        public float chancePercent;
    }

    [Header("Pool Content")]
    [Tooltip("Список врагов с шансами (сумма = 100%)")]
    public List<EnemyChanceEntry> entries = new List<EnemyChanceEntry>();

    public Unit PickRandomPrefab()
    {
        if (entries == null || entries.Count == 0) return null;

        var valid = new List<EnemyChanceEntry>();
        float total = 0f;

        for (int i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            // Entries without a prefab or with a non-positive weight are left out of both the
            // total and the roll.
            if (e == null || e.prefab == null) continue;
            if (e.chancePercent <= 0f) continue;
            valid.Add(e);
            total += e.chancePercent;
        }

        if (valid.Count == 0) return null;

        // The roll scales by the actual total, so the weights do not need to sum to 100. Example:
        // weights 50, 30 and 20 with Random.value 0.6 give a roll of 60. That passes 50 and stops
        // at 80, so the second entry is picked.
        float roll = Random.value * total;
        float acc = 0f;

        for (int i = 0; i < valid.Count; i++)
        {
            acc += valid[i].chancePercent;
            if (roll <= acc)
                return valid[i].prefab;
        }

        // Reached only when float rounding leaves the roll just above the final running sum.
        return valid[valid.Count - 1].prefab;
    }

    private void OnValidate()
    {
        if (entries == null || entries.Count == 0) return;
        
        int forcedIndex = -1;
        for (int i = 0; i < entries.Count; i++)
        {
            // The first entry above 100 takes over the whole pool: it becomes 100 and every other
            // entry becomes 0.
            if (entries[i].chancePercent > 100f)
            {
                forcedIndex = i;
                break;
            }
        }

        if (forcedIndex >= 0)
        {
            for (int i = 0; i < entries.Count; i++)
                entries[i].chancePercent = (i == forcedIndex) ? 100f : 0f;
            return;
        }
        
        float sum = 0f;
        for (int i = 0; i < entries.Count; i++)
            sum += Mathf.Max(0f, entries[i].chancePercent);

        if (sum <= 0f)
        {
            // Weights that are all zero or negative are spread evenly; four entries get 25 each.
            float even = 100f / entries.Count;
            for (int i = 0; i < entries.Count; i++)
                entries[i].chancePercent = even;
            return;
        }

        if (Mathf.Abs(sum - 100f) > 0.001f)
        {
            // Rescales the weights so they sum to 100: weights of 30 and 30 become 50 and 50.
            // Negative weights end up at 0 after the clamp.
            float k = 100f / sum;
            for (int i = 0; i < entries.Count; i++)
                entries[i].chancePercent = Mathf.Clamp(entries[i].chancePercent * k, 0f, 100f);
        }
    }
}
