/*
 * Fills a stats panel for the local player's team: hero name, level and icons, elapsed time,
 * kills, weapon and passive slot levels, owned item icons, and one row per damage source, sorted
 * by damage, with its DPS. OnEnable reads how many extra slots are unlocked, subscribes to static
 * statistics, buff and timer events and to instance events on the game data and faction managers,
 * then calls Refresh. OnDisable reverses this and destroys the generated rows and icons. Handlers
 * ignore other teams and redraw only their own section, except damage and team-buff changes, which
 * rerun Refresh.
 */
using System.Collections.Generic;
using DamageNumbersPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;
using TorreTo;
using System;

public class GameStatsPanel : MonoBehaviour
{
    /// <summary>
    /// Prefab cloned once per damage source by RebuildRows; if it or statsContainer is unassigned,
    /// no rows appear at all.
    /// </summary>
    [SerializeField] private StatDebugEntryText statEntryPrefab;
    [SerializeField] private Transform statsContainer;
    [SerializeField] private Image heroIcon;
    [SerializeField] private TextMeshProUGUI heroNameText;
    [SerializeField] private TextMeshProUGUI timeLastedText;
    [SerializeField] private TextMeshProUGUI killsText;
    [SerializeField] private TextMeshProUGUI heroLevelText;
    [SerializeField] private ScrollRect statsScrollRect;
    /// <summary>
    /// Content units scrolled per second at full stick deflection; ScrollWithRightStick divides it
    /// by the scrollable height to get a normalized step.
    /// </summary>
    [SerializeField] private float rightStickScrollSpeed = 600f;
    /// <summary>
    /// Right-stick Y values with an absolute size below this are ignored, so a resting stick does
    /// not make the list drift.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float rightStickDeadzone = 0.2f;

    /// <summary>
    /// Maps a damage source name to its row; filled by RebuildRows and emptied by ClearRows, so it
    /// only refers to rows that still exist under statsContainer.
    /// </summary>
    private readonly Dictionary<string, StatDebugEntryText> _rows = new Dictionary<string, StatDebugEntryText>();

    /// <summary>
    /// Slot views in display order; slots 3 and 4 of each band take part in filling only when the
    /// matching bonus has unlocked them.
    /// </summary>
    [SerializeField] private UIBuffPresetVision buffWeapon1;
    [SerializeField] private UIBuffPresetVision buffWeapon2;
    [SerializeField] private UIBuffPresetVision buffWeapon3;
    [SerializeField] private UIBuffPresetVision buffWeapon4;
    [SerializeField] private UIBuffPresetVision buffPassive1;
    [SerializeField] private UIBuffPresetVision buffPassive2;
    [SerializeField] private UIBuffPresetVision buffPassive3;
    [SerializeField] private UIBuffPresetVision buffPassive4;

    /// <summary>
    /// Cloned under itemIconsParent once per owned item with a positive level; all children of that
    /// parent are destroyed on each refresh.
    /// </summary>
    [SerializeField] private UIItemIcon itemIconPrefab;
    [SerializeField] private Transform itemIconsParent;
    [SerializeField] private Image activeAbilityIcon;
    [SerializeField] private Image passiveAbilityIcon;

    // Слоты покупаются за дополнительный уровень своего бонуса
    // (Bonus_WeaponSlot / Bonus_BoostSlot): 0 — только первые два,
    // 1 — третий, 2 и выше — все четыре. Состояние фиксируется в OnEnable.
    private bool _hasWeaponSlot3;
    private bool _hasWeaponSlot4;
    private bool _hasPassiveSlot3;
    private bool _hasPassiveSlot4;

    private void OnEnable()
    {
        int weaponUpgrades  = LocalBonusRepository.I.GetLevel("Bonus_WeaponSlot");
        int passiveUpgrades = LocalBonusRepository.I.GetLevel("Bonus_BoostSlot");

        _hasWeaponSlot3  = weaponUpgrades >= 1;
        _hasWeaponSlot4  = weaponUpgrades >= 2;
        _hasPassiveSlot3 = passiveUpgrades >= 1;
        _hasPassiveSlot4 = passiveUpgrades >= 2;

        // SetLockState gets true for a locked slot; the bool fields keep the same answer so
        // RefreshBuffPresetInfo can leave locked slots alone.
        buffWeapon3.SetLockState(!_hasWeaponSlot3);
        buffWeapon4.SetLockState(!_hasWeaponSlot4);
        buffPassive3.SetLockState(!_hasPassiveSlot3);
        buffPassive4.SetLockState(!_hasPassiveSlot4);

        // Each static subscription here is paired with a removal in OnDisable; without it, events
        // would keep calling into a disabled panel.
        PlayerStatisticsManager.KillsChanged += OnKillsChanged;
        PlayerStatisticsManager.DamageBySourceChanged += OnDamageBySourceChanged;
        PlayerStatisticsManager.WeaponLevelChanged += OnWeaponLevelChanged;
        PlayerStatisticsManager.PassiveLevelChanged += OnPassiveLevelChanged;
        PlayerStatisticsManager.ItemLevelChanged += OnItemLevelChanged;
        TeamUnitBuffPresetService.OnTeamBuffsChanged += OnTeamBuffsChanged;
        SessionTimerService.OnMinuteElapsed += OnMinuteElapsed;

        SubscribeManagerEvents(true);
        // Refresh runs after subscribing, so the panel starts fully drawn instead of waiting for
        // the first event.
        Refresh();
    }

    private void OnDisable()
    {
        PlayerStatisticsManager.KillsChanged -= OnKillsChanged;
        PlayerStatisticsManager.DamageBySourceChanged -= OnDamageBySourceChanged;
        PlayerStatisticsManager.WeaponLevelChanged -= OnWeaponLevelChanged;
        PlayerStatisticsManager.PassiveLevelChanged -= OnPassiveLevelChanged;
        PlayerStatisticsManager.ItemLevelChanged -= OnItemLevelChanged;
        TeamUnitBuffPresetService.OnTeamBuffsChanged -= OnTeamBuffsChanged;
        SessionTimerService.OnMinuteElapsed -= OnMinuteElapsed;

        SubscribeManagerEvents(false);
        // Generated rows and item icons are destroyed, so the next enable rebuilds them from
        // current data.
        ClearRows();
        ClearItemIcons();
    }

    private void Update()
    {
        // The timer text is rewritten every frame, so it stays current even between minute events.
        RefreshTimeInfo();
        ScrollWithRightStick();
    }

    private void ScrollWithRightStick()
    {
        if (statsScrollRect == null) return;

        var gamepad = Gamepad.current;
        if (gamepad == null) return;

        // Only the vertical axis is used; pushing the stick up raises verticalNormalizedPosition,
        // where 1 is the top of the content.
        float stickY = gamepad.rightStick.ReadValue().y;
        if (Mathf.Abs(stickY) < rightStickDeadzone) return;

        float contentHeight = statsScrollRect.content != null ? statsScrollRect.content.rect.height : 0f;
        // Falls back to the ScrollRect's own rect when no viewport is assigned.
        RectTransform viewport = statsScrollRect.viewport != null ? statsScrollRect.viewport : statsScrollRect.GetComponent<RectTransform>();
        float viewportHeight = viewport != null ? viewport.rect.height : 0f;
        float scrollableHeight = contentHeight - viewportHeight;
        // Content that fits in the viewport has nothing to scroll, and this check also keeps the
        // division below away from zero or negative heights.
        if (scrollableHeight <= 0f) return;

        // Converts a step in content units into a normalized one. Example: stick 1, speed 600 and
        // a 0.02 s frame give 12 units; with content 1400 and viewport 200 the scrollable height
        // is 1200, so the position moves by 0.01 per frame, clamped to 0..1. Unscaled time keeps
        // scrolling working when Time.timeScale is 0.
        statsScrollRect.verticalNormalizedPosition = Mathf.Clamp01(
            statsScrollRect.verticalNormalizedPosition
            + (stickY * rightStickScrollSpeed * Time.unscaledDeltaTime / scrollableHeight));
    }

    private void SubscribeManagerEvents(bool subscribe)
    {
        // Each call fetches the singleton again; if it is missing at enable or disable time, that
        // subscription or removal is skipped.
        PlayerGameDataManager gameData = SafeManager();
        if (gameData != null)
        {
            if (subscribe)
            {
                gameData.OnLocalTeamResolved += OnLocalTeamResolved;
                gameData.OnExperienceChanged += OnExperienceChanged;
            }
            else
            {
                gameData.OnLocalTeamResolved -= OnLocalTeamResolved;
                gameData.OnExperienceChanged -= OnExperienceChanged;
            }
        }

        FactionManager factionManager = SafeFactionManager();
        if (factionManager != null)
        {
            if (subscribe)
            {
                factionManager.OnTeamFactionChanged += OnTeamFactionChanged;
            }
            else
            {
                factionManager.OnTeamFactionChanged -= OnTeamFactionChanged;
            }
        }
    }

    private void OnLocalTeamResolved(PlayerTeam localTeam)
    {
        // The local team has just become known, so every section is redrawn for it.
        Refresh();
    }

    private void OnExperienceChanged(PlayerTeam team, int playerLevel, float frictionEnergy)
    {
        // The level and energy arguments are not used; RefreshHeroInfo reads the level again from
        // the manager.
        PlayerGameDataManager gameDataSafe = SafeManager();
        if (gameDataSafe == null) return;
        
        if (team != gameDataSafe.localPlayerTeam) return;
        
        RefreshHeroInfo(gameDataSafe);
    }

    private void OnTeamFactionChanged(PlayerTeam team, FactionDefinition faction)
    {
        PlayerGameDataManager gameDataSafe = SafeManager();
        if (gameDataSafe == null) return;
        
        if (team != gameDataSafe.localPlayerTeam) return;
        
        RefreshHeroInfo(gameDataSafe);
    }

    private void OnKillsChanged(PlayerTeam team, int kills, int opponentKills)
    {
        // The kill counts in the arguments are ignored; RefreshKillsInfo reads them again from the
        // statistics manager.
        var gameData = SafeManager();
        if (gameData == null) return;
        if (team != gameData.localPlayerTeam) return;
        RefreshKillsInfo(gameData);
    }

    private void OnDamageBySourceChanged(PlayerTeam team, string sourceId, float damage, float previousDamage)
    {
        var gameData = SafeManager();
        if (gameData == null) return;
        if (team != gameData.localPlayerTeam) return;

        // A damage change can add a source or reorder the existing ones, so the whole panel, rows
        // included, is rebuilt.
        Refresh();
    }
    
    private void OnTeamBuffsChanged(PlayerTeam team, IReadOnlyList<TeamUnitBuffPreset> selectedBuffs)
    {
        var gameData = SafeManager();
        if (gameData == null) return;
        if (team != gameData.localPlayerTeam) return;
        // A changed buff selection affects slot icons and items, so the full Refresh runs instead
        // of a single section.
        Refresh();
    }

    private void OnWeaponLevelChanged(PlayerTeam team, string sourceId, int level, int previousLevel)
    {
        var gameData = SafeManager();
        if (gameData == null) return;
        if (team != gameData.localPlayerTeam) return;
        // Weapon and passive level changes share one redraw, which refills both slot bands.
        RefreshBuffPresetInfo(gameData);
    }

    private void OnPassiveLevelChanged(PlayerTeam team, string sourceId, int level, int previousLevel)
    {
        var gameData = SafeManager();
        if (gameData == null) return;
        if (team != gameData.localPlayerTeam) return;
        RefreshBuffPresetInfo(gameData);
    }

    private void OnItemLevelChanged(PlayerTeam team, string systemId, int level, int previousLevel)
    {
        PlayerGameDataManager gameData = SafeManager();
        if (gameData == null)
        {
            return;
        }

        if (team != gameData.localPlayerTeam)
        {
            return;
        }

        RefreshItemIcons(gameData);
    }

    private void OnMinuteElapsed(int minute)
    {
        RefreshTimeInfo();
    }

    private PlayerGameDataManager SafeManager()
    {
        // Any exception thrown while reading the singleton is swallowed and turned into null; the
        // other Safe helpers follow the same pattern, and callers treat null as not available.
        try { return PlayerGameDataManager.I; }
        catch { return null; }
    }

    private PlayerStatisticsManager SafeStats()
    {
        try { return PlayerStatisticsManager.I; }
        catch { return null; }
    }

    private TeamUnitBuffPresetService SafeBuffService()
    {
        try { return TeamUnitBuffPresetService.I; }
        catch { return null; }
    }

    private FactionManager SafeFactionManager()
    {
        try { return FactionManager.I; }
        catch { return null; }
    }

    private SessionTimerService SafeSessionTimerService()
    {
        try { return SessionTimerService.I; }
        catch { return null; }
    }

    private void Refresh()
    {
        // gameData may be null here; each Refresh method handles that by blanking its own section.
        var gameData = SafeManager();
        RefreshHeroInfo(gameData);
        RefreshTimeInfo();
        RefreshKillsInfo(gameData);
        RefreshBuffPresetInfo(gameData);
        RefreshItemIcons(gameData);
        PlayerStatisticsManager stats = SafeStats();
        if (gameData == null || stats == null)
        {
            ClearRows();
            return;
        }

        var entries = stats.GetLocalPlayerDamageBySourceStats();
        if (entries == null || entries.Count == 0)
        {
            ClearRows();
            return;
        }

        // Sorts the list in place by descending damage, so the highest-damage source gets the
        // first row.
        entries.Sort((a, b) => b.Damage.CompareTo(a.Damage));

        // Weapon levels keyed by WeaponType, used only on rows whose source name parses as a
        // weapon.
        var weaponLevels = GetLocalWeaponLevelsFromStats();
        float elapsedTime = GetElapsedTime();
        // Rows are destroyed and recreated each time with placeholder values, and the loop below
        // fills them. If two entries share a source name, the dictionary keeps the later row, so
        // both entries write to it and the earlier row keeps its placeholder values.
        RebuildRows(entries);

        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            var sourceName = entry.SourceName.ToString();

            if (!_rows.TryGetValue(sourceName, out StatDebugEntryText row))
            {
                // Reached when no rows were built, for example when the prefab or container is
                // unassigned.
                continue;
            }

            int? weaponLevel = null;
            // Case-insensitive parse. A source name that matches a WeaponType gets a level, which
            // defaults to 0 when that weapon has no level entry; all other sources keep null.
            if (Enum.TryParse<WeaponType>(sourceName, true, out var weaponType))
            {
                weaponLevels.TryGetValue(weaponType, out int level);
                weaponLevel = level;
            }

            // Negative damage counts as 0. Example: 1200 damage over 60 elapsed gives 20; with no
            // elapsed time the value is 0 instead of a division by zero.
            var dps = elapsedTime > 0f
                ? Mathf.Max(0f, entries[i].Damage) / elapsedTime
                : 0f;
            row.Setup(sourceName, entries[i].Damage, weaponLevel, dps);
        }
    }

    private float GetElapsedTime()
    {
        var sessionTimerService = SafeSessionTimerService();
        if (sessionTimerService == null) return 0f;

        var elapsedTime = sessionTimerService.ElapsedTime;
        // Non-positive time maps to 0, so callers need only one check before dividing.
        if (elapsedTime <= 0f) return 0f;

        return elapsedTime;
    }
    
    private void RefreshHeroInfo(PlayerGameDataManager gameData)
    {
        // Инициализация дефолтных значений, если данные кривые
        if (gameData == null)
        {
            if (heroNameText != null) heroNameText.text = string.Empty;
            if (heroLevelText != null) heroLevelText.text = string.Empty;
            if (heroIcon != null)
            {
                heroIcon.sprite = null;
                heroIcon.enabled = false;
            }

            SetupAbilityIcon(activeAbilityIcon, null);
            SetupAbilityIcon(passiveAbilityIcon, null);
            return;
        }

        PlayerTeam team = gameData.localPlayerTeam;
        
        int currentLevel = gameData.GetPlayerLevel(team); 
        
        // Faction is null when the faction manager is missing or has nothing for this team; every
        // field below then falls back to blank text or a hidden icon.
        var faction = SafeFactionManager()?.GetTeamFaction(team);

        // Отрисовка имени фракции (героя)
        if (heroNameText != null) 
            heroNameText.text = faction != null ? faction.HeroName : string.Empty;
            
        // Отрисовка текущего уровня
        if (heroLevelText != null) 
            heroLevelText.text = currentLevel.ToString();
            
        // Отрисовка иконки фракции
        if (heroIcon != null)
        {
            heroIcon.sprite = faction != null ? faction.icon : null;
            // An Image with no sprite is disabled, because Unity would otherwise draw it as a
            // plain rectangle.
            heroIcon.enabled = heroIcon.sprite != null;
        }

        SetupAbilityIcon(activeAbilityIcon, faction?.primaryAbility != null ? faction.primaryAbility.icon : null);
        SetupAbilityIcon(passiveAbilityIcon, faction?.passiveAbility != null ? faction.passiveAbility.icon : null);
    }

    /// <summary>
    /// Shared by both ability icons; a null sprite hides the Image instead of leaving the previous
    /// icon on screen.
    /// </summary>
    private static void SetupAbilityIcon(Image target, Sprite icon)
    {
        if (target == null)
        {
            return;
        }

        target.sprite = icon;
        target.enabled = icon != null;
    }

    private void RefreshTimeInfo()
    {
        if (timeLastedText == null)
        {
            return;
        }

        var sessionTimerService = SafeSessionTimerService();
        timeLastedText.text = sessionTimerService != null
            ? sessionTimerService.FormattedTime
            : "00:00";
    }

    private void RefreshKillsInfo(PlayerGameDataManager gameData)
    {
        if (killsText == null)
        {
            return;
        }

        var stats = SafeStats();
        if (gameData == null || stats == null)
        {
            killsText.text = "0";
            return;
        }

        killsText.text = stats.GetKills(gameData.localPlayerTeam).ToString();
    }

    private void RefreshBuffPresetInfo(PlayerGameDataManager gameData)
    {
        // Locked slots are replaced by null, so FillBuffSlots and ClearBuffSlots leave them, and
        // their locked look, untouched.
        UIBuffPresetVision[] weaponBuffSlots =
        {
            buffWeapon1,
            buffWeapon2,
            _hasWeaponSlot3 ? buffWeapon3 : null,
            _hasWeaponSlot4 ? buffWeapon4 : null
        };

        UIBuffPresetVision[] passiveBuffSlots =
        {
            buffPassive1,
            buffPassive2,
            _hasPassiveSlot3 ? buffPassive3 : null,
            _hasPassiveSlot4 ? buffPassive4 : null
        };

        var weaponIcons = new Dictionary<string, Sprite>(StringComparer.Ordinal);
        var passiveIcons = new Dictionary<string, Sprite>(StringComparer.Ordinal);
        // Icons are gathered from the team's selected presets before the stats check; icons and
        // levels are later joined by exact, case-sensitive string key.
        BuildLocalBuffIcons(gameData, weaponIcons, passiveIcons);

        var statsManager = SafeStats();
        if (gameData == null || statsManager == null)
        {
            ClearBuffSlots(weaponBuffSlots);
            ClearBuffSlots(passiveBuffSlots);
            return;
        }

        // Levels arrive in the order the statistics manager returns them, and that order decides
        // which slot each entry lands in.
        var weaponLevels = statsManager.GetWeaponLevelStats(gameData.localPlayerTeam);
        var passiveLevels = statsManager.GetPassiveLevelStats(gameData.localPlayerTeam);

        FillBuffSlots(weaponBuffSlots, weaponLevels, weaponIcons);
        FillBuffSlots(passiveBuffSlots, passiveLevels, passiveIcons);
    }

    private void RefreshItemIcons(PlayerGameDataManager gameData)
    {
        // Existing icons are cleared first, so every early return below leaves the strip empty
        // rather than stale.
        ClearItemIcons();

        if (itemIconPrefab == null || itemIconsParent == null)
        {
            return;
        }

        var statsManager = SafeStats();
        var buffService = SafeBuffService();
        if (gameData == null || statsManager == null || buffService == null)
        {
            return;
        }

        var itemPresets = buffService.GetItemBuffPresets();
        if (itemPresets == null || itemPresets.Count == 0)
        {
            return;
        }

        // Maps each trimmed SystemId to the first preset that has it; later presets with the same
        // id are ignored.
        var itemBySystemId = new Dictionary<string, ItemBuffPreset>(StringComparer.Ordinal);
        for (int i = 0; i < itemPresets.Count; i++)
        {
            var preset = itemPresets[i];
            if (preset == null)
            {
                continue;
            }

            var key = NormalizeKey(preset.SystemId);
            if (!itemBySystemId.ContainsKey(key))
            {
                itemBySystemId[key] = preset;
            }
        }

        var itemLevels = statsManager.GetItemLevelStats(gameData.localPlayerTeam);
        if (itemLevels == null || itemLevels.Count == 0)
        {
            return;
        }

        for (int i = 0; i < itemLevels.Count; i++)
        {
            var stat = itemLevels[i];
            // Items at level 0 or below are not shown.
            if (stat.Level <= 0)
            {
                continue;
            }

            // Both sides go through NormalizeKey, so surrounding whitespace does not prevent a
            // match, but a difference in case does.
            string key = NormalizeKey(stat.Key.ToString());
            if (!itemBySystemId.TryGetValue(key, out var preset) || preset == null)
            {
                continue;
            }

            // Icons are added in the order of the item level list.
            var iconUI = Instantiate(itemIconPrefab, itemIconsParent);
            iconUI.Setup(preset, stat.Level);
        }
    }

    /// <summary>
    /// Builds a WeaponType-to-level map from the local team's weapon stats; keys that do not parse
    /// as a WeaponType are dropped, and a repeated type keeps the last level seen.
    /// </summary>
    private Dictionary<WeaponType, int> GetLocalWeaponLevelsFromStats()
    {
        var weaponLevels = new Dictionary<WeaponType, int>();
        var gameData = SafeManager();
        var statsManager = SafeStats();
        if (gameData == null || statsManager == null)
        {
            return weaponLevels;
        }

        var stats = statsManager.GetWeaponLevelStats(gameData.localPlayerTeam);
        for (int i = 0; i < stats.Count; i++)
        {
            var stat = stats[i];
            if (Enum.TryParse<WeaponType>(stat.Key.ToString(), true, out var weaponType))
            {
                weaponLevels[weaponType] = stat.Level;
            }
        }

        return weaponLevels;
    }

    private void BuildLocalBuffIcons(PlayerGameDataManager gameData, Dictionary<string, Sprite> weaponIcons, Dictionary<string, Sprite> passiveIcons)
    {
        var buffService = SafeBuffService();
        if (gameData == null || buffService == null)
        {
            return;
        }

        var selectedBuffs = buffService.GetTeamSelectedBuffs(gameData.localPlayerTeam);
        if (selectedBuffs == null)
        {
            return;
        }

        // For each key the first preset with an icon wins; presets without an icon do not claim
        // the key, so a later preset can still supply it.
        foreach (var preset in selectedBuffs)
        {
            // Shrine modifiers never get a slot icon.
            if (preset == null || preset.isShrineModifier)
            {
                continue;
            }

            // Items contribute to neither weapon nor passive slot bands.
            if (preset is ItemBuffPreset)
            {
                continue;
            }

            // Unlock presets are keyed by the weapon they unlock, so their icon can fill the slot
            // for that weapon's level entry.
            if (preset is TeamUnitWeaponUnlockPreset unlockPreset)
            {
                var key = unlockPreset.weaponToUnlock.ToString();
                if (!weaponIcons.ContainsKey(key) && preset.icon != null)
                {
                    weaponIcons[key] = preset.icon;
                }

                continue;
            }

            if (preset is TeamUnitWeaponStatLevelPreset weaponPreset)
            {
                var key = weaponPreset.weaponType.ToString();
                if (!weaponIcons.ContainsKey(key) && preset.icon != null)
                {
                    weaponIcons[key] = preset.icon;
                }
                
            }
            else
            {
                // Every other preset type counts as a passive and is keyed by its SystemId, which
                // must equal the passive level entry's key exactly.
                var key = preset.SystemId;
                if (!passiveIcons.ContainsKey(key) && preset.icon != null)
                {
                    passiveIcons[key] = preset.icon;
                }
            }
        }
    }

    /// <summary>
    /// Assigns level entries to slots in order, one entry per slot. A null (locked) slot still uses
    /// up the entry at that position, so that entry is shown nowhere. Example with four unlocked
    /// slots and levels A, B, C, D, E: A to D fill the slots and E is dropped. A level with no
    /// matching icon is still shown, with a null sprite.
    /// </summary>
    private static void FillBuffSlots(
        UIBuffPresetVision[] slots,
        List<PlayerStatisticsManager.PresetLevelStatEntry> levels,
        Dictionary<string, Sprite> icons)
    {
        if (slots == null)
        {
            return;
        }

        int slotIndex = 0;
        if (levels != null)
        {
            for (int levelIndex = 0; levelIndex < levels.Count && slotIndex < slots.Length; levelIndex++)
            {
                var slot = slots[slotIndex];
                if (slot == null)
                {
                    slotIndex++;
                    continue;
                }

                var level = levels[levelIndex];
                string key = level.Key.ToString();
                icons.TryGetValue(key, out var icon);
                slot.Setup(icon, level.Level);
                slotIndex++;
            }
        }

        // Slots left over after the levels run out are reset to no icon and level 0, which also
        // clears values left from an earlier refresh.
        while (slotIndex < slots.Length)
        {
            var slot = slots[slotIndex];
            if (slot != null)
            {
                slot.Setup((Sprite)null, 0);
            }

            slotIndex++;
        }
    }

    /// <summary>
    /// Used when the managers are missing: every unlocked slot is reset, and locked (null) ones are
    /// left as they are.
    /// </summary>
    private static void ClearBuffSlots(UIBuffPresetVision[] slots)
    {
        if (slots == null)
        {
            return;
        }

        for (int i = 0; i < slots.Length; i++)
        {
            var slot = slots[i];
            if (slot != null)
            {
                slot.Setup((Sprite)null, 0);
            }
        }
    }

    /// <summary>
    /// Creates one placeholder row per entry in entry order, which Refresh has already sorted by
    /// damage; Refresh then fills each row through _rows.
    /// </summary>
    private void RebuildRows(List<PlayerStatisticsManager.DamageSourceStatEntry> entries)
    {
        ClearRows();

        if (statEntryPrefab == null || statsContainer == null)
        {
            return;
        }

        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            var sourceName = entry.SourceName.ToString();
            var row = Instantiate(statEntryPrefab, statsContainer);
            row.Setup(sourceName, 0f, null, null);
            _rows[sourceName] = row;
        }
    }

    private void ClearItemIcons()
    {
        if (itemIconsParent == null)
        {
            return;
        }

        // Iterates backwards because DestroyImmediate removes a child at once, which would shift
        // the remaining indices in a forward loop. Destroy is used in play mode and
        // DestroyImmediate otherwise, since Destroy cannot be used in edit mode.
        for (int i = itemIconsParent.childCount - 1; i >= 0; i--)
        {
            var child = itemIconsParent.GetChild(i);
            if (Application.isPlaying)
            {
                Destroy(child.gameObject);
            }
            else
            {
                DestroyImmediate(child.gameObject);
            }
        }
    }

    /// <summary>
    /// Example: "  abc " becomes "abc"; null, empty and whitespace-only ids all become "Unknown",
    /// so such presets and stats share one key.
    /// </summary>
    private static string NormalizeKey(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "Unknown";
        }

        return value.Trim();
    }
    
    private void ClearRows()
    {
        // The dictionary is cleared even when the container is unassigned, so _rows never outlives
        // the rows it refers to.
        _rows.Clear();
        if (statsContainer == null)
        {
            return;
        }

        // Uses the same backward destroy loop as ClearItemIcons.
        for (int i = statsContainer.childCount - 1; i >= 0; i--)
        {
            var child = statsContainer.GetChild(i);
            if (Application.isPlaying)
            {
                Destroy(child.gameObject);
            }
            else
            {
                DestroyImmediate(child.gameObject);
            }
        }
    }
}
