/*
 * Holds a building's buff configuration: a list of buff presets with an index-aligned list of
 * weights from 0 to 100 that is hidden in the inspector. GetRandomBuffPresets keeps presets that
 * have a positive weight, a high enough effective rarity and, when the service exists, are allowed
 * for the team. It then draws from them by weight without replacement. The normalize and equalize
 * helpers rewrite the weights so they sum to 100. EnsureProbabilitiesSize runs before the weights
 * are indexed by preset position, so the two lists stay the same length.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class BuildingDefinition
{
    /// <summary>
    /// The value is clamped on both read and write, so a serialized 5 reads as 3 and a 0 reads as
    /// 1.
    /// </summary>
    [Tooltip("Сколько баффов предлагать при активации здания (1-3).")] [Range(1, 3)] [SerializeField]
    private int buffsPerActivation = 2;

    public int BuffsPerActivation
    {
        get => Mathf.Clamp(buffsPerActivation, 1, 3);
        set => buffsPerActivation = Mathf.Clamp(value, 1, 3);
    }
    [Tooltip("Список бафф-пресетов, которые может предлагать это здание при активации.")]
    public List<TeamUnitBuffPreset> presets = new List<TeamUnitBuffPreset>();

    /// <summary>
    /// probabilities[i] is the weight for presets[i].
    /// </summary>
    [SerializeField, HideInInspector] private List<float> probabilities = new List<float>();

    /// <summary>
    /// Pads with zeros or trims the tail. For example, 4 presets with weights [10, 20] become [10,
    /// 20, 0, 0].
    /// </summary>
    private void EnsureProbabilitiesSize()
    {
        if (probabilities == null)
        {
            probabilities = new List<float>();
        }

        var count = presets != null ? presets.Count : 0;
        while (probabilities.Count < count)
        {
            probabilities.Add(0f);
        }

        if (probabilities.Count > count)
        {
            probabilities.RemoveRange(count, probabilities.Count - count);
        }
    }

    /// <summary>
    /// An out-of-range index returns 0 instead of throwing.
    /// </summary>
    public float GetProbability(int index)
    {
        if (index < 0) return 0f;
        if (probabilities == null || index >= probabilities.Count) return 0f;
        return probabilities[index];
    }

    public void SetProbability(int index, float value)
    {
        if (index < 0) return;
        if (probabilities == null)
        {
            probabilities = new List<float>();
        }
        // The list can grow past the preset count. EnsureProbabilitiesSize trims it on the next
        // call.
        while (probabilities.Count <= index)
        {
            probabilities.Add(0f);
        }
        probabilities[index] = Mathf.Clamp(value, 0f, 100f);
    }

    public bool HasAnyBuffs
    {
        get
        {
            if (presets == null || presets.Count == 0) return false;
            // The getter can resize the weight list as a side effect.
            EnsureProbabilitiesSize();
            for (var i = 0; i < presets.Count; i++)
            {
                if (presets[i] != null && probabilities[i] > 0f) return true;
            }
            return false;
        }
    }

    public List<TeamUnitBuffPreset> GetRandomBuffPresets(
        PlayerTeam team,
        int count,
        TeamUnitBuffPreset.Rarity minRarity = TeamUnitBuffPreset.Rarity.Common)
    {
        var result = new List<TeamUnitBuffPreset>();
        if (presets == null || presets.Count == 0 || count <= 0)
        {
            return result;
        }

        EnsureProbabilitiesSize();

        var service = TeamUnitBuffPresetService.I;
        var minRarityValue = TeamUnitBuffPreset.RarityToValue(minRarity);

        var validIndices = new List<int>();
        for (var i = 0; i < presets.Count; i++)
        {
            var preset = presets[i];
            if (preset == null) continue;
            if (probabilities[i] <= 0f) continue;
            // Effective rarity is computed with the requested minimum, and both rarities are
            // compared as numeric values.
            var effective = TeamUnitBuffPreset.RarityToValue(preset.GetEffectiveRarity(minRarity));
            if (effective < minRarityValue) continue;
            // When the service is missing, the team check is skipped and the preset stays a
            // candidate.
            if (service != null && !service.IsBuffCanBeApplied(team, preset))
            {
                continue;
            }

            validIndices.Add(i);
        }

        if (validIndices.Count == 0)
        {
            return result;
        }

        var toPick = Mathf.Clamp(count, 0, validIndices.Count);
        for (var pick = 0; pick < toPick; pick++)
        {
            // The total is summed again on each pick because the previous pick was removed from
            // the candidates.
            var total = 0f;
            for (var j = 0; j < validIndices.Count; j++)
            {
                total += Mathf.Max(0f, probabilities[validIndices[j]]);
            }

            if (total <= 0f)
            {
                break;
            }

            // This is a roulette draw. With weights 50, 30 and 20 and a roll of 65, the running
            // sums go 50, then 80, so the second candidate is chosen.
            var roll = Random.Range(0f, total);
            var chosen = 0f;
            var chosenIndex = -1;
            for (var j = 0; j < validIndices.Count; j++)
            {
                chosen += Mathf.Max(0f, probabilities[validIndices[j]]);
                if (roll <= chosen)
                {
                    chosenIndex = j;
                    break;
                }
            }

            // If float rounding leaves the roll above the last running sum, the last candidate is
            // taken.
            if (chosenIndex < 0)
            {
                chosenIndex = validIndices.Count - 1;
            }

            var presetIndex = validIndices[chosenIndex];
            var picked = presets[presetIndex];
            if (picked != null)
            {
                result.Add(picked);
            }

            // Removing the pick means no preset appears twice in the result.
            validIndices.RemoveAt(chosenIndex);

            if (validIndices.Count == 0)
            {
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Rescales the weights to sum to 100. With a valid fixedIndex, that weight is kept and only
    /// the others are scaled into the remainder. For example, with the fixed weight at 80 and the
    /// others at 20 and 20, the remainder is 20 and the scale is 0.5, giving 10 and 10.
    /// </summary>
    public void NormalizeProbabilities(int fixedIndex = -1)
    {
        if (presets == null || presets.Count == 0)
        {
            return;
        }

        EnsureProbabilitiesSize();
        for (var i = 0; i < presets.Count; i++)
        {
            if (probabilities[i] < 0f) probabilities[i] = 0f;
            if (presets[i] == null) probabilities[i] = 0f;
        }

        // A single preset gets 100, or 0 if it is null.
        if (presets.Count == 1)
        {
            probabilities[0] = presets[0] != null ? 100f : 0f;
            return;
        }

        if (fixedIndex >= 0 && fixedIndex < presets.Count)
        {
            var fixedValue = Mathf.Clamp(probabilities[fixedIndex], 0f, 100f);
            probabilities[fixedIndex] = fixedValue;

            var restSum = 0f;
            for (var i = 0; i < presets.Count; i++)
            {
                if (i == fixedIndex) continue;
                restSum += probabilities[i];
            }

            var remaining = 100f - fixedValue;
            // When the fixed weight is 100, every other weight becomes 0.
            if (remaining <= 0f)
            {
                for (var i = 0; i < presets.Count; i++)
                {
                    if (i == fixedIndex) continue;
                    probabilities[i] = 0f;
                }
                return;
            }

            if (restSum <= 0f)
            {
                // When all other weights are zero, the remainder is split evenly across the other
                // slots. For example, 3 presets with 40 fixed give 30 to each other slot, and null
                // slots get 0.
                var given = remaining / (presets.Count - 1);
                for (var i = 0; i < presets.Count; i++)
                {
                    if (i == fixedIndex) continue;
                    probabilities[i] = presets[i] != null ? given : 0f;
                }
                return;
            }

            var scale = remaining / restSum;
            for (var i = 0; i < presets.Count; i++)
            {
                if (i == fixedIndex) continue;
                probabilities[i] *= scale;
            }
            return;
        }

        var sum = 0f;
        for (var i = 0; i < presets.Count; i++)
        {
            sum += probabilities[i];
        }

        if (sum <= 0f)
        {
            // When no weight is positive, each non-null preset gets an equal share. With 4
            // presets, that is 25 each.
            var equal = 100f / Mathf.Max(1, presets.Count);
            for (var i = 0; i < presets.Count; i++)
            {
                probabilities[i] = presets[i] != null ? equal : 0f;
            }
            return;
        }

        // Weights of 20 and 30 sum to 50, so k is 2 and they become 40 and 60.
        var k = 100f / sum;
        for (var i = 0; i < presets.Count; i++)
        {
            probabilities[i] *= k;
        }
    }

    public void EqualizeProbabilitiesAll()
    {
        if (presets == null || presets.Count == 0) return;
        EnsureProbabilitiesSize();

        var activeCount = 0;
        for (var i = 0; i < presets.Count; i++)
        {
            if (presets[i] != null) activeCount++;
            else probabilities[i] = 0f;
        }

        if (activeCount <= 0) return;
        // The share is counted over non-null presets only. Three non-null presets out of four get
        // about 33.33 each.
        var given = 100f / activeCount;
        for (var i = 0; i < presets.Count; i++)
        {
            probabilities[i] = presets[i] != null ? given : 0f;
        }
    }
}
