/*
 * Bleed buff asset whose periodic-damage settings are read through IPeriodicDamageBuff. In the
 * editor it forces a positive tick interval and non-negative damage, and it fills in a default
 * display name when none is set.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Torreto/Buffs/Bleed Buff", fileName = "BleedBuff")]
public class BleedBuffDefinition : BuffDefinition, IPeriodicDamageBuff
{
    [Header("Bleed Settings")]
    public float damagePerTick = 2f;
    public float tickIntervalSeconds = 1f;
    public bool damageAsPercentMaxHealth = false;

    // IPeriodicDamageBuff
    public float DamagePerTick => damagePerTick;
    public float TickIntervalSeconds => tickIntervalSeconds;
    public bool DamageAsPercentMaxHealth => damageAsPercentMaxHealth;

    void OnValidate()
    {
        // A zero or negative interval becomes 0.25 seconds, and negative damage becomes 0.
        if (tickIntervalSeconds <= 0) tickIntervalSeconds = 0.25f;
        if (damagePerTick < 0) damagePerTick = 0f;
    }
    
    private void OnEnable()
    {
        // Дефолтное отображаемое имя, если не задано
        if (string.IsNullOrEmpty(displayName))
            displayName = "Кровотечение";
    }
}
