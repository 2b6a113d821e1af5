/// <summary>
/// A stat modifier a buff instance put on its target, kept so it can be removed again when the buff ends.
/// </summary>
public struct AppliedModifier
{
    public StatType stat;
    public StatModifier modifier;
}
