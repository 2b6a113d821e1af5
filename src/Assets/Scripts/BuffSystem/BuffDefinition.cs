/*
 * Editor-created data asset describing a buff: identity, duration, stacking rules, and the
 * modifiers, on-hit effects, passives and visuals it grants. The editor gives an empty buffId a
 * fresh GUID so each asset keeps a non-empty id.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "Torreto/Buffs/Buff Definition", fileName = "BuffDefinition")]
public class BuffDefinition : ScriptableObject
{
    [Header("Meta")]
    public string buffId = System.Guid.NewGuid().ToString();
    public string displayName;
    [TextArea] public string description;

    [Header("Behavior")]
    [Tooltip("Длительность эффекта в секундах. <=0 — бесконечно (до снятия вручную).")]
    public float durationSeconds = 5f;

    [Tooltip("Можно ли стакать несколько копий этого баффа у одной цели?")]
    public bool stackable = false;

    /// <summary>
    /// Has an effect only together with stackable. A value of 0 or less means there is no limit.
    /// </summary>
    [Tooltip("Максимум стаков (если stackable=true). 0 или меньше = без лимита.")]
    public int maxStacks = 0;

    [Header("Stat changes")]
    public List<StatModifierDefinition> modifiers = new();
    public List<CustomModifier> customModifiers = new();
    public List<WeaponOnHitEffect> onHitEffects = new();
    public List<PassiveAbilityDefinition> passiveAbilities = new();

    public GameObject customPrefab;
    public HeroViewInternalVFXContainer.HeroVFXType vfxOnApply;
    public int addSecondChances;

    void OnValidate()
    {
        if (string.IsNullOrEmpty(buffId))
            buffId = System.Guid.NewGuid().ToString();
    }
}
