using UnityEngine;

[CreateAssetMenuAttribute(fileName = "RerollsModifier", menuName = "Valdavex arena/CustomModifiers/RerollsModifier")]
public class RerollsModifier : CustomModifier
{
    public int Bonus;

    public override void Apply(Unit targetUnit, float rarityMultiplier)
    {
        var panel = UIManager.I.randBuffSelectionPanel;
        panel.AddRerollClientRpc();
        panel.AddSkipClientRpc();
        panel.AddBanClientRpc();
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
