/*
 * Asset describing one playable faction: id, localized hero texts, abilities, starting weapon,
 * prefabs, unlock and ban settings, and skins. Most text properties build a localization key from
 * a field and resolve it on every read. The skin helpers combine the default skin with the
 * alternates, and the prefab resolver lets a skin override the faction's visual.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;

[CreateAssetMenu(fileName = "Faction", menuName = "Valdavex arena/Factions/Faction")]
public class FactionDefinition : ScriptableObject
{
    [Tooltip("Отображаемое имя фракции в редакторе.")]
    public string factionId;
    public bool ExcludeInDemo;

    [Tooltip("Иконка фракции (опционально).")]
    public Sprite icon;
    [SerializeField] private LocalizedString heroName;
    [SerializeField] private LocalizedString heroDescription;

    [Header("Abilities")]
    public AbilityDefinition primaryAbility;
    public PassiveAbilityDefinition passiveAbility;
    

    public TeamUnitWeaponUnlockPreset startingWeaponUnlock;

    public GameObject heroPrefab;
    [SerializeField] private GameObject heroVisualPrefab;

    /// <summary>
    /// Resolved on every read from the keys that OnValidate builds from factionId.
    /// </summary>
    public string HeroDescription => heroDescription.GetLocalizedString();
    public string HeroName => heroName.GetLocalizedString();
    /// <summary>
    /// The key is the starting weapon's weaponToUnlock value itself; the description key adds the
    /// weapon_description_ prefix.
    /// </summary>
    public string WeaponName => new LocalizedString("Valdavex_lore", $"{startingWeaponUnlock.weaponToUnlock}").GetLocalizedString();
    public string WeaponDescription => new LocalizedString("Valdavex_lore", $"weapon_description_{startingWeaponUnlock.weaponToUnlock}").GetLocalizedString();

    /// <summary>
    /// A missing ability gives an empty string; otherwise the key is ability_name_ or
    /// ability_description_ followed by the ability's displayName.
    /// </summary>
    public string PrimaryAbilityName =>  primaryAbility == null ? "" : new LocalizedString("Valdavex_lore", $"ability_name_{primaryAbility.displayName}").GetLocalizedString();
    public string PrimaryAbilityDescription => primaryAbility == null ? "" : new LocalizedString("Valdavex_lore", $"ability_description_{primaryAbility.displayName}").GetLocalizedString();
    public string PassiveAbilityName =>  passiveAbility == null ? "" : new LocalizedString("Valdavex_lore", $"ability_name_{passiveAbility.displayName}").GetLocalizedString();
    public string PassiveAbilityDescription => passiveAbility == null ? "" : new LocalizedString("Valdavex_lore", $"ability_description_{passiveAbility.displayName}").GetLocalizedString();
    
    public Sprite PrimaryAbilityIcon => primaryAbility == null ? null : primaryAbility.icon;
    public Sprite PassiveAbilityIcon => passiveAbility == null ? null : passiveAbility.icon;
    public Sprite WeaponIcon => startingWeaponUnlock == null ? null : startingWeaponUnlock.icon;
    /// <summary>
    /// ContentUnlockRegistry lists only playable factions.
    /// </summary>
    public bool isPlayable = true;
    public GameObject HeroVisualPrefab => heroVisualPrefab;

    [Tooltip("Цвет фракции (UI/иконки). Не обязателен.")]
    public Color color = Color.white;

    public float maxMana = 10f;

    [Header("Unlock")]
    [Tooltip("Условие разблокировки фракции через осколки. Null = всегда доступна.")]
    public ShardUnlockCondition unlockCondition;

    [Header("Ban")]
    [Tooltip("Если true, игрок может отметить фракцию как забаненную, чтобы она не выпадала в игре.")]
    public bool bannable;

    [Tooltip("Забанена ли фракция игроком (не выпадает в игре).")]
    public bool isBanned;

    [Header("Skins")]
    [Tooltip("Скин по умолчанию. Доступен всем игрокам.")]
    public FactionSkinDefinition defaultSkin;

    [Tooltip("Альтернативные скины с условиями разблокировки.")]
    public List<FactionSkinDefinition> alternateSkins = new List<FactionSkinDefinition>();

    /// <summary>
    /// Возвращает список скинов, доступных игроку (default + открытые alternate).
    /// </summary>
    /// <param name="repository">Репозиторий прогресса.</param>
    /// <returns>Разблокированные скины.</returns>
    public List<FactionSkinDefinition> GetUnlockedSkins(IUnlockRepository repository)
    {
        // The default skin is added first and without an unlock check; alternates follow in list
        // order and only when IsUnlocked returns true for this repository. Null entries are
        // skipped.
        var result = new List<FactionSkinDefinition>();

        if (defaultSkin != null)
        {
            result.Add(defaultSkin);
        }

        foreach (var skin in alternateSkins)
        {
            if (skin != null && skin.IsUnlocked(repository))
            {
                result.Add(skin);
            }
        }

        return result;
    }

    /// <summary>
    /// Возвращает все скины фракции (независимо от блокировки).
    /// </summary>
    /// <returns>Все скины фракции.</returns>
    public List<FactionSkinDefinition> GetAllSkins()
    {
        // Same order as GetUnlockedSkins, default first, skipping nulls, but with no unlock check.
        var result = new List<FactionSkinDefinition>();

        if (defaultSkin != null)
        {
            result.Add(defaultSkin);
        }

        foreach (var skin in alternateSkins)
        {
            if (skin != null)
            {
                result.Add(skin);
            }
        }

        return result;
    }

    /// <summary>
    /// Возвращает визуальный prefab героя для скина. Падает обратно на фракционный default.
    /// </summary>
    /// <param name="skin">Выбранный скин (может быть null).</param>
    /// <returns>Префаб визуала.</returns>
    public GameObject ResolveHeroVisualPrefab(FactionSkinDefinition skin)
    {
        // The skin's own prefab wins; otherwise the faction prefab is used, which can still be
        // null.
        if (skin != null && skin.heroVisualPrefab != null)
        {
            return skin.heroVisualPrefab;
        }

        return heroVisualPrefab;
    }

    /// <summary>
    /// Unity calls this in the editor when the asset loads or a value changes. It replaces both
    /// localized strings with keys built from factionId, so values set for them in the inspector
    /// are overwritten; an id of x gives faction_name_x and faction_description_x.
    /// </summary>
    private void OnValidate()
    {
        heroName = new LocalizedString("Valdavex_lore", $"faction_name_{factionId}");
        heroDescription = new LocalizedString("Valdavex_lore", $"faction_description_{factionId}");
    }
}
