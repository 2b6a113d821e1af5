/*
 * Immutable description of one unlockable piece of content (id, icon, texts, shard unlock
 * condition, category, rarity, ban flags), built by ContentUnlockRegistry for lookups and display.
 */
using System;
using UnityEngine;
using UnityEngine.Localization;

[Serializable]
public class ContentEntry
{
    public string ContentId { get; }
    public Sprite Icon { get; }
    public string DisplayName { get; }
    public string Description { get; }
    public ShardUnlockCondition Condition { get; }
    public CollectableEntryType EntryType { get; }
    public TeamUnitBuffPreset.Rarity Rarity { get; }
    public bool Bannable { get; }
    public bool ForceUnlocked { get; }

    /// <summary>
    /// Values are stored as given; no argument is checked for null. Omitted optionals mean a
    /// common, non-bannable, not force-unlocked faction entry.
    /// </summary>
    public ContentEntry(
        string contentId,
        Sprite icon,
        string displayName,
        string description,
        ShardUnlockCondition condition,
        CollectableEntryType entryType = CollectableEntryType.Faction,
        TeamUnitBuffPreset.Rarity rarity = TeamUnitBuffPreset.Rarity.Common,
        bool bannable = false,
        bool forceUnlocked = false)
    {
        ContentId = contentId;
        Icon = icon;
        DisplayName = displayName;
        Description = description;
        Condition = condition;
        EntryType = entryType;
        Rarity = rarity;
        Bannable = bannable;
        ForceUnlocked = forceUnlocked;
    }
}
