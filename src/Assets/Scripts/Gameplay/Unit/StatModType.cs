/// <summary>
/// Kind of a StatModifier. The value is the default order in which UnitStat applies the modifiers.
/// </summary>
public enum StatModType
{
    Flat,
    PercentAdd,
    PercentMult,
    IndependentMultiplicator
}
