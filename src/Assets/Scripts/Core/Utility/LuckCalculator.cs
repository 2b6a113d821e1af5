/*
 * Turns a luck value into rarity roll weights from LuckCalculatorSettings and keeps per-run
 * dynamic luck plus a luck penalty. Dynamic luck is rolled on enable, which also resets the
 * penalty; RollRarity adds to the penalty when it lands on Legendary, and that lowers
 * GetTotalLuck. RollRarity uses only the luck passed in, so callers combine base and dynamic luck
 * through GetTotalLuck first.
 */
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

public class LuckCalculator : MonoBehaviour, IService
{
    public static LuckCalculator I => ServiceLocator.I.GetService<LuckCalculator>();

    private LuckCalculatorSettings Settings => Database.I.LuckCalculatorSettings;

    private float _dynamicLuck;
    private float _luckPenalty;

    public float DynamicLuck => _dynamicLuck;
    public float LuckPenalty => _luckPenalty;

    /// <summary>
    /// Never negative: base 3, dynamic 2 and penalty 6 give 0.
    /// </summary>
    public float GetTotalLuck(float baseLuck) => Mathf.Max(0f, baseLuck + _dynamicLuck - _luckPenalty);

    void OnEnable()
    {
        RollDynamicLuck();
    }

    public void RollDynamicLuck()
    {
        _dynamicLuck = Random.Range(Settings.DynamicLuckMin, Settings.DynamicLuckMax);
        _luckPenalty = 0;
    }

   public float GetDropWeight(TeamUnitBuffPreset.Rarity rarity)
    {
        var settings = Settings.RarityDropSettings;
        if (settings != null)
        {
            for (int i = 0; i < settings.Count; i++)
            {
                if (settings[i].rarity == rarity)
                    return Mathf.Max(0f, settings[i].weight);
            }
        }
        // A rarity missing from the settings, such as Common in the default asset, gets weight 1
        // and luck coefficient 0, so luck leaves it unchanged.
        return 1f;
    }

    private float GetLuckCoefficient(TeamUnitBuffPreset.Rarity rarity)
    {
        var settings = Settings.RarityDropSettings;
        if (settings != null)
        {
            for (int i = 0; i < settings.Count; i++)
            {
                if (settings[i].rarity == rarity)
                    return settings[i].luckCoefficient;
            }
        }
        return 0f;
    }

    public float GetLuckModifiedWeight(TeamUnitBuffPreset.Rarity rarity, float luck)
    {
        float baseWeight = GetDropWeight(rarity);
        if (luck <= 0f) return baseWeight;

        float k = Settings.LuckDecayK;
        // t rises from 0 towards 1: with luck 10 and K 10, t = 0.5, so Legendary (weight 2, c 2)
        // becomes 4 and Uncommon (80, c −0.7) becomes 52. A coefficient below −1/t clamps the
        // weight to 0.
        float t = luck / (luck + k);
        float c = GetLuckCoefficient(rarity);

        return Mathf.Max(0f, baseWeight * (1f + t * c));
    }

    public TeamUnitBuffPreset.Rarity RollRarity(IReadOnlyList<TeamUnitBuffPreset.Rarity> rarities, float luck = 0f)
    {
        if (rarities == null || rarities.Count == 0) return TeamUnitBuffPreset.Rarity.Common;

        int count = rarities.Count;
        float[] weights = new float[count];

        for (int i = 0; i < count; i++)
        {
            weights[i] = GetDropWeight(rarities[i]);
        }

        float t = luck > 0f ? luck / (luck + Settings.LuckDecayK) : 0f;
        float[] adjustedWeights = new float[count];

        for (int i = 0; i < count; i++)
        {
            if (t > 0f)
            {
                float c = GetLuckCoefficient(rarities[i]);
                adjustedWeights[i] = Mathf.Max(0f, weights[i] * (1f + t * c));
            }
            else
            {
                adjustedWeights[i] = weights[i];
            }
        }

        float totalWeight = 0f;
        for (int i = 0; i < count; i++)
        {
            totalWeight += adjustedWeights[i];
        }

        float[] probabilities = new float[count];
        // If every weight is 0, each rarity gets an equal share.
        if (totalWeight > 0f)
        {
            for (int i = 0; i < count; i++)
            {
                probabilities[i] = adjustedWeights[i] / totalWeight;
            }
        }
        else
        {
            float uniform = 1f / count;
            for (int i = 0; i < count; i++)
            {
                probabilities[i] = uniform;
            }
        }

        float roll = Random.Range(0f, 1f);
        float cumulative = 0f;
        // Defaults to the last rarity in case rounding leaves the cumulative sum just under a roll
        // of 1.
        TeamUnitBuffPreset.Rarity result = rarities[count - 1];

        for (int i = 0; i < count; i++)
        {
            cumulative += probabilities[i];
            if (roll <= cumulative)
            {
                result = rarities[i];
                break;
            }
        }

        if (result == TeamUnitBuffPreset.Rarity.Legendary &&
            Settings.LegendaryLuckPenaltyPercent > 0f)
        {
            // The penalty grows by this percent of the luck passed in, e.g. 0.1 × 8 = 0.8, and
            // builds up over Legendary rolls until RollDynamicLuck resets it.
            _luckPenalty += Settings.LegendaryLuckPenaltyPercent * luck;
        }

        return result;
    }
}
