using UnityEngine;

/// <summary>
/// Слой 3: On-Hit Effects.
/// ScriptableObject-эффект, который срабатывает при попадании снаряда в цель.
/// </summary>
public class WeaponOnHitEffect : ScriptableObject
{
    /// <summary>
    /// This class does not check Probability. ApplyEffect runs every time it is called.
    /// </summary>
    public VFXType vfx;
    
    /// <summary>
    /// Название эффекта; используется как имя источника урона.
    /// </summary>
    public string EffectName = "Explosion Hazzard";
    
    /// <summary>
    /// Вероятность (0..1) срабатывания эффекта при попадании.
    /// </summary>
    public float Probability = 1f;

    /// <summary>
    /// Применяет эффект к цели попадания.
    /// </summary>
    public virtual void ApplyEffect(IDamageable target, WeaponDefinitionBase weapon)
    {
    }
}
