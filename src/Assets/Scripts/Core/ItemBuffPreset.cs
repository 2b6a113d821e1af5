using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "Torreto/Items/Item preset", fileName = "ItemBuffPreset")]
public class ItemBuffPreset : TeamUnitBuffPreset
{
    public TeamUnitBuffPreset.Rarity rarity;

    private BuffDefinition _runtimeItemBuff;

    [TextArea]
    public string CustomDescription;

    [SerializeField] private int addSecondChances;
    [SerializeField] private GameObject customPrefab;

    /// <summary>
    /// The buff is built once and cached, so later calls return the same instance whatever rarity
    /// is passed, and edits to this preset after the first call are not picked up.
    /// </summary>
    public override BuffDefinition GetRuntimeBuff(Rarity rarity)
    {
        if (_runtimeItemBuff != null)
        {
            return _runtimeItemBuff;
        }

        _runtimeItemBuff = ScriptableObject.CreateInstance<BuffDefinition>();

        // Basic metadata
        _runtimeItemBuff.displayName = name;

        // Preset duration (0 => infinite until cleared by source)
        _runtimeItemBuff.durationSeconds = 0f;

        // Create a stackable runtime BuffDefinition
        _runtimeItemBuff.stackable = true;
        _runtimeItemBuff.maxStacks = 0;

        // Copy on-hit effects and passives from the preset
        _runtimeItemBuff.onHitEffects = new List<WeaponOnHitEffect>(onHitEffects);
        _runtimeItemBuff.passiveAbilities = new List<PassiveAbilityDefinition>(passiveAbilities);

        // Copy stat modifiers into a fresh runtime modifier list to avoid accidental sharing
        _runtimeItemBuff.modifiers = new List<StatModifierDefinition>();

        _runtimeItemBuff.addSecondChances = addSecondChances;
        _runtimeItemBuff.customPrefab = customPrefab;

        if (modifiers != null)
        {
            for (int i = 0; i < modifiers.Count; i++)
            {
                var src = modifiers[i];
                // Each modifier is copied field by field, so changing a runtime value never
                // touches the preset's own entries.
                var mod = new StatModifierDefinition
                {
                    stat = src.stat,
                    type = src.type,
                    value = src.value,
                    order = src.order
                };
                _runtimeItemBuff.modifiers.Add(mod);
            }
        }

        // Copy custom stat modifiers if present (based on custom StatService keys)
        if (customModifiers != null)
        {
            for (int i = 0; i < customModifiers.Count; i++)
            {
                // Unlike the stat modifiers above, custom modifiers are added by reference, not
                // copied.
                _runtimeItemBuff.customModifiers.Add(customModifiers[i]);
            }
        }

        return _runtimeItemBuff;
    }

    public override void ApplyToUnit(Unit unit, Rarity rarity, string encodedMods = "")
    {
        // Ignore rarity and always apply as Common
        base.ApplyToUnit(unit, TeamUnitBuffPreset.Rarity.Common, encodedMods);
    }

    public override string GetDescription(Rarity rarity)
    {
        if (!string.IsNullOrEmpty(CustomDescription))
        {
            // A non-empty custom description replaces the generated one entirely.
            return GetLocalizedBuffName(CustomDescription);
        }

        return base.GetDescription(TeamUnitBuffPreset.Rarity.Common);
    }

    /// <summary>
    /// The rolled rarity is ignored.
    /// </summary>
    public override Rarity GetEffectiveRarity(Rarity rolled)
    {
        // Items always use the configured preset rarity
        return rarity;
    }
}
