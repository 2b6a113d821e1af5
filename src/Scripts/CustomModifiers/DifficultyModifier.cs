/*
 * Raises the enemy difficulty by Difficulty × rarity multiplier and shows that change along with
 * the total before and after it. For example, Difficulty 0.1 at multiplier 1.5 adds 0.15, so a
 * total of 1.0 becomes 1.15.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "DifficultyModifier", menuName = "Valdavex arena/CustomModifiers/DifficultyModifier")]
public class DifficultyModifier : CustomModifier
{
    public float Difficulty;

    public override void Apply(Unit targetUnit, float rarityMultiplier)
    {
        EnemyBuffService.I.IncreaseDifficulty(Difficulty * rarityMultiplier);
    }

    public override string ValueText(float rarityMultiplier)
    {
        return UIRanBuffCardDescriptionContainer.FormatSigned(Difficulty * rarityMultiplier);
    }

    public override string PrevValueText(Unit targetUnit)
    {
        return UIRanBuffCardDescriptionContainer.FormatSigned(EnemyBuffService.I.TotalDifficultyModifier);
    }

    public override string NextValueText(Unit targetUnit, float rarityMultiplier)
    {
        return UIRanBuffCardDescriptionContainer.FormatSigned(EnemyBuffService.I.TotalDifficultyModifier + Difficulty * rarityMultiplier);
    }
}
