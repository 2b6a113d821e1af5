/// <summary>
/// How a WeaponStatModifier changes a weapon stat (same order as StatModType).
/// </summary>
public enum WeaponStatModifierMode
{
    Flat,
    PercentAdd,
    PercentMult,
    IndependentMultiplicator
}
