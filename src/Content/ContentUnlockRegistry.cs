/*
 * Flattens five lists of content assets (factions, skins, items, weapons, tomes) into ContentEntry
 * records and looks up a record by content id. Every query rebuilds the full list, resolving each
 * display name again, and the lookups search it in order.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Реестр всех разблокируемых сущностей игры.
/// </summary>
[CreateAssetMenu(fileName = "ContentUnlockRegistry", menuName = "Valdavex arena/Content Unlock Registry")]
public class ContentUnlockRegistry : ScriptableObject
{
    [Header("Фракции")]
    [Tooltip("Все игровые фракции. isPlayable + ShardUnlockCondition определяет доступность.")]
    public List<FactionDefinition> factions = new List<FactionDefinition>();

    [Header("Скины")]
    [Tooltip("Все скины всех фракций (кроме default-скинов — они всегда открыты).")]
    public List<FactionSkinDefinition> skins = new List<FactionSkinDefinition>();

    [Header("Предметы (бусты / артефакты)")]
    [Tooltip("ItemBuffPreset-ы, участвующие в системе осколков.")]
    public List<ItemBuffPreset> items = new List<ItemBuffPreset>();

    [Header("Оружие")]
    [Tooltip("TeamUnitWeaponUnlockPreset-ы с условиями разблокировки.")]
    public List<TeamUnitWeaponUnlockPreset> weapons = new List<TeamUnitWeaponUnlockPreset>();

    [Header("Томы (пассивные баффы)")]
    [Tooltip("TeamUnitBuffPreset с buffType == Passive и флагом isTome = true.")]
    public List<TeamUnitBuffPreset> tomes = new List<TeamUnitBuffPreset>();

    /// <summary>
    /// Возвращает полный список записей всех реестров.
    /// </summary>
    public List<ContentEntry> GetAllEntries()
    {
        // Built fresh on every call, in a fixed order: factions, skins, items, weapons, tomes.
        // Entries without a shard condition are left out.
        var entries = new List<ContentEntry>();

        // Фракции
        foreach (var faction in factions)
        {
            // Factions that are not playable or have no unlock condition are left out.
            if (!faction.isPlayable || faction.unlockCondition == null)
            {
                continue;
            }

            entries.Add(new ContentEntry(
                faction.factionId,
                faction.icon,
                faction.HeroName,
                faction.HeroDescription,
                faction.unlockCondition,
                CollectableEntryType.Faction,
                TeamUnitBuffPreset.Rarity.Common,
                faction.bannable));
        }

        // Скины
        foreach (var skin in skins)
        {
            // The pattern match also rejects a null condition, so only skins with a shard
            // condition get an entry.
            if (skin.condition is not ShardUnlockCondition shardCondition)
            {
                continue;
            }

            entries.Add(new ContentEntry(
                skin.skinId,
                skin.preview,
                skin.DisplayName,
                string.Empty,
                shardCondition,
                CollectableEntryType.Skin,
                TeamUnitBuffPreset.Rarity.Common,
                skin.bannable));
        }

        // Предметы
        foreach (var item in items)
        {
            if (item.unlockCondition == null)
            {
                continue;
            }

            // Items are the only category that carries its own rarity and description; the other
            // categories use Common and, apart from factions, an empty description.
            entries.Add(new ContentEntry(
                item.SystemId,
                item.icon,
                item.GetLocalizedName(),
                item.CustomDescription,
                item.unlockCondition,
                CollectableEntryType.Artifact,
                item.rarity,
                item.bannable));
        }

        // Оружие
        foreach (var weapon in weapons)
        {
            if (weapon.unlockCondition == null)
            {
                continue;
            }

            entries.Add(new ContentEntry(
                weapon.SystemId,
                weapon.icon,
                weapon.GetLocalizedName(),
                string.Empty,
                weapon.unlockCondition,
                CollectableEntryType.Weapon,
                TeamUnitBuffPreset.Rarity.Common,
                weapon.bannable));
        }

        // Томы
        foreach (var tome in tomes)
        {
            // A tome needs four checks: not null, flagged as a tome, passive buff type and an
            // unlock condition.
            if (tome == null)
            {
                continue;
            }

            if (!tome.isTome)
            {
                continue;
            }

            if (tome.buffType != RandBuffType.Passive)
            {
                continue;
            }

            if (tome.unlockCondition == null)
            {
                continue;
            }

            entries.Add(new ContentEntry(
                tome.SystemId,
                tome.icon,
                tome.GetLocalizedName(),
                string.Empty,
                tome.unlockCondition,
                CollectableEntryType.Tome,
                TeamUnitBuffPreset.Rarity.Common,
                tome.bannable));
        }

        return entries;
    }

    /// <summary>
    /// Возвращает condition по contentId из всех реестров.
    /// </summary>
    public bool TryGetCondition(string contentId, out ShardUnlockCondition condition)
    {
        foreach (var entry in GetAllEntries())
        {
            if (entry.ContentId == contentId)
            {
                condition = entry.Condition;
                return true;
            }
        }

        condition = null;
        return false;
    }

    /// <summary>
    /// Возвращает Icon по contentId (спрайт из SO-реестров).
    /// </summary>
    public bool TryGetIcon(string contentId, out Sprite icon)
    {
        foreach (var entry in GetAllEntries())
        {
            if (entry.ContentId == contentId)
            {
                icon = entry.Icon;
                return true;
            }
        }

        icon = null;
        return false;
    }
}
