/*
 * Grants Bonus extra rerolls, skips and bans to the target's team through three client RPCs on the
 * buff selection panel.
 */
using UnityEngine;

[CreateAssetMenuAttribute(fileName = "RerollsModifier", menuName = "Valdavex arena/CustomModifiers/RerollsModifier")]
public class RerollsModifier : CustomModifier
{
    public int Bonus;

    public override void Apply(Unit targetUnit, float rarityMultiplier)
    {
        var panel = UIManager.I.randBuffSelectionPanel;
        panel.AddRerollClientRpc(targetUnit.Team, Bonus);
        panel.AddSkipClientRpc(targetUnit.Team, Bonus);
        panel.AddBanClientRpc(targetUnit.Team, Bonus);
    }

    public override string ValueText(float rarityMultiplier)
    {
        return UIRanBuffCardDescriptionContainer.FormatSigned(Bonus);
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
