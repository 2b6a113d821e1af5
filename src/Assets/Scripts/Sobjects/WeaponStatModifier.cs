/// <summary>
/// Modifier of one weapon stat, applied by WeaponStatsModule (removed by reference).
/// </summary>
public class WeaponStatModifier
{
    public readonly WeaponStatType StatType;
    public readonly WeaponStatModifierMode Mode;
    public readonly float Value;

    public WeaponStatModifier(WeaponStatType statType, WeaponStatModifierMode mode, float value)
    {
        StatType = statType;
        Mode = mode;
        Value = value;
    }
}
