/*
 * Asset describing one faction skin: its id, localized texts, preview and visual prefabs, unlock
 * condition and ban flags.
 */
using UnityEngine;
using UnityEngine.Localization;

[CreateAssetMenu(fileName = "Skin", menuName = "Torreto/Factions/Skin")]
public class FactionSkinDefinition : ScriptableObject
{
    [Tooltip("Уникальный ID скина. Используется как ключ в IUnlockRepository.")]
    public string skinId;

    /// <summary>
    /// Text is looked up on every read with the key "skin_" plus skinId. For example, skinId "red"
    /// gives "skin_red", and SkinDescription uses "skin_red_desc".
    /// </summary>
    public string DisplayName => new LocalizedString("Valdavex_lore", "skin_" + skinId).GetLocalizedString();

    public string SkinDescription => new LocalizedString("Valdavex_lore", "skin_" + skinId + "_desc").GetLocalizedString();

    [Tooltip("Превью-иконка скина для UI выбора.")]
    public Sprite preview;

    public bool defaultSkin;

    [Tooltip("Лёгкий визуальный префаб для лобби и UI. Null = использовать FactionDefinition.heroVisualPrefab.")]
    public GameObject heroVisualPrefab;

    public GameObject deathVisualPrefab;

    [Header("Unlock")]
    [Tooltip("Условие разблокировки. Null = всегда доступен.")]
    public UnlockCondition condition;

    [Header("Ban")]
    [Tooltip("Если true, игрок может отметить скин как забаненный, чтобы он не выпадал в игре.")]
    public bool bannable;

    [Tooltip("Забанен ли скин игроком.")]
    public bool isBanned;

    /// <summary>
    /// A skin with no condition counts as unlocked no matter what the repository holds, and the
    /// repository may then be null.
    /// </summary>
    public bool IsUnlocked(IUnlockRepository repository)
    {
        return condition == null || condition.IsMet(repository);
    }

    /// <summary>
    /// Returns an empty string for skins without a condition.
    /// </summary>
    public string GetUnlockDescription()
    {
        if (condition == null)
        {
            return string.Empty;
        }

        return condition.GetDescription();
    }
}
