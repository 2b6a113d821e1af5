/*
 * Resolves one hit in a fixed order: evasion roll, crit roll, elite multiplier, armor reduction,
 * then lifesteal, which is healed onto the source at once. When the damage source is a weapon,
 * crit chance and weapon lifesteal come from its WeaponStatsModule; otherwise crit chance comes
 * from the source unit. CalculateDamage returns a HitResult with final damage, result type and
 * healed amount, and an evasion returns early with zero damage and no lifesteal.
 */
using UnityEngine;
using Random = UnityEngine.Random;

public class DamageCalculator : MonoBehaviour
{
    #region Const
    private const float ARMOR_CONSTANT = 0.004704f;
    private const float EVASION_CONSTANT = 0.005423f;
    #endregion

    #region Calculations

    public static HitResult CalculateDamage(Unit receiver, Unit source, float baseDamage, IDamageSource damageSource = null)
    {
        float evasion = receiver.stats.Evasion;
        float critChance = 0f;
        float weaponLifesteal = 0f;

        if (damageSource is WeaponDefinitionBase weapon)
        {
            WeaponStatsModule stats = weapon.GetComponent<WeaponStatsModule>();
            if (stats != null)
            {
                critChance = stats.CritChance;
                weaponLifesteal = stats.Lifesteal;
            }
        }
        else if(source != null)
        {
            critChance = source.stats.CritChance;
        }

        // A null source gives mastery 1, so crit bonuses then scale only by the crit count.
        float mastery = source ? 1 + source.stats.Mastery : 1;

        HitResultType resultType = HitResultType.Normal;

        // 1. Проверка уклонения (если нет, то пропускаем)
        if (evasion > 0)
        {
            // Saturating curve that stays below 1: evasion 100 gives 0.5423 / 1.5423 ≈ 0.35, a 35%
            // dodge.
            float evasionChance = EVASION_CONSTANT * evasion / (1 + EVASION_CONSTANT * Mathf.Abs(evasion));
            if (Random.value < evasionChance)
            {
                return new HitResult(0, HitResultType.Evaded, 0f);
            }
        }

        // 2. Проверка крита (если нет, то пропускаем)
        if (critChance > 0)
        {
            // A chance above 1 rolls only its fractional part. With base 10, Mastery 0 and chance
            // 1.3, the 30% success gives 10 + 10·1·2 = 30 as Crit, and a miss gives 10 + 10·1·1 =
            // 20 as Normal. A whole chance such as 2.0 rolls against 0, so it always takes the
            // else branch.
            if (Random.value < (critChance > 1f ? critChance % 1f : critChance)) // обычный крит
            {
                // Each MegaCrit stack is an independent 1% roll, so 3 stacks give about 1 − 0.99³
                // ≈ 3%; a mega crit multiplies by 50 without mastery.
                int megaCritCount = source != null ? source.Stats.MegaCrit : 0;
                bool isMega = false;

                // Каждый мега-крит даёт дополнительный шанс 1% на мега-крит.
                for (int i = 0; i < megaCritCount; i++)
                {
                    if (Random.value < 0.01f)
                    {
                        isMega = true;
                        break;
                    }
                }

                if (isMega)
                {
                    baseDamage *= 50f;
                    resultType = HitResultType.MegaCrit;
                }
                else
                {
                    baseDamage += baseDamage * mastery * (int)(critChance + 1f);
                    resultType = HitResultType.Crit;
                }
            }
            else // гарантированные криты, если шанс крита больше 100%
            {
                // A chance below 1 floors to 0 here, leaving damage unchanged.
                baseDamage += baseDamage * mastery * (int)critChance;
            }
        }

        if (receiver.isEliteUnit && source != null)
        {
            baseDamage *= source.stats.ElitesDamage;
        }

        // 3. Применение брони (только при положительном значении)
        float armor = receiver.stats.Armor;
        if (armor > 0)
        {
            // Armor 100 scales damage by 1 − 0.4704 / 1.4704 ≈ 0.68; the floor of 1 applies only
            // when armor is positive.
            baseDamage *= 1f - ARMOR_CONSTANT * armor / (1f + ARMOR_CONSTANT * Mathf.Abs(armor));
            baseDamage = Mathf.Max(1f, baseDamage);
        }
        float actualLifesteal = 0;
        if (baseDamage > 0)
        {
            actualLifesteal = ApplyLifestealAmount(source);
            actualLifesteal += LifestealFromWeapon(source, weaponLifesteal, baseDamage);
            // A positive total means the helpers found a non-null source and Damageable, because
            // both return 0 otherwise.
            if (actualLifesteal > 0)
                source.Damageable.RestoreHealth(actualLifesteal);
        }

        return new HitResult(baseDamage, resultType, actualLifesteal);
    }

    /// <summary>
    /// Heals a fraction of the final damage, e.g. 50 damage with 0.1 weapon lifesteal heals 5;
    /// nothing when the source is already at full health.
    /// </summary>
    private static float LifestealFromWeapon(Unit source, float weaponLifesteal, float damage)
    {
        if (weaponLifesteal <= 0 || source == null || source.Damageable == null || source.Damageable.CurrentHealth == source.Damageable.MaxHealth)
        {
            return 0;
        }

        float heal = damage * weaponLifesteal;
        return heal;
    }

    /// <summary>
    /// Flat heal of 1 + Mastery per proc. Chance 2.4 rolls 40% for three procs and otherwise gives
    /// two; chance 0.4 gives one proc on 40% and otherwise none.
    /// </summary>
    private static float ApplyLifestealAmount(Unit source)
    {
        if (source == null || source.Damageable == null || source.Damageable.CurrentHealth == source.Damageable.MaxHealth)
        {
            return 0;
        }

        float lifestealChance = source.stats.LifestealChance;
        float lifestealAmount = 1 + source.stats.Mastery;

        if (lifestealAmount <= 0 || lifestealChance <= 0)
        {
            return 0;
        }

        // Общая вероятность: сначала бросаем с дробной вероятностью, потом детерминированно умножаем на floor(прокаст).
        if (Random.value <= (lifestealChance > 1f ? lifestealChance % 1f : lifestealChance))
            lifestealAmount *= (int)(lifestealChance + 1);
        else
            lifestealAmount *= (int)lifestealChance;

        return lifestealAmount;
    }

    #endregion

}
