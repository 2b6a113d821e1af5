/*
 * Shows the unlockable content from the content registry by category, shows the chosen entry's
 * details and shard progress, and unlocks it through ShardService, asking for confirmation before
 * universal shards are spent. Refresh is the central rebuild: it returns shown views to pools,
 * builds either one hero grid per faction (hero plus skins) or a flat grid, selects the first
 * entry, wires explicit gamepad navigation and resets scrolling to the top. The selected entry is
 * shared state read by the detail panel, the unlock button, the unlock flow and gamepad focus.
 * Each frame, Update restores lost gamepad focus, applies right-stick scrolling and eases the
 * scroll toward a target set by ScrollToEntry.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.Localization;
using UnityEngine.EventSystems;
using System;
using TMPro;



public class UIUnlockableGrid : MonoBehaviour
{
    /// <summary>
    /// SetTypeByIndex casts an int to this enum, so declaration order fixes the index mapping: 0
    /// Faction, 1 Buff, 2 Skin, 3 Item, 4 Tome. The public Show methods map onto it as written:
    /// ShowWeapons picks Item and ShowItems picks Buff.
    /// </summary>
    private enum UnlockableType
    {
        Faction,
        Buff,
        Skin,
        Item,
        Tome
    }

    [SerializeField] private UIUnlockableEntry _entryPrefab;
    /// <summary>
    /// Used as the entry prefab on the Skin tab when assigned, and handed to every hero grid in the
    /// faction layout; it is cast to UIUnlockableEntry when chosen as a prefab.
    /// </summary>
    [SerializeField] private UIUnlockableHeroEntry _factionEntryPrefab;
    [SerializeField] private UIHeroesGrid _heroesGridPrefab;
    [SerializeField] private Transform _contentParent;
    [SerializeField] private Transform _factionContentParent;
    [SerializeField] private TextMeshProUGUI _selectedEntryNameText;
    [SerializeField] private TextMeshProUGUI _selectedEntryDescriptionText;
    [SerializeField] private Image _selectedEntryIconImage;
    /// <summary>
    /// Filled lazily from Database.I.ContentRegistry the first time a list is built, if left
    /// unassigned.
    /// </summary>
    [SerializeField] private ContentUnlockRegistry _registry;

    [SerializeField] private Button _unlockButton;
    /// <summary>
    /// Shown only when CheckCanUnlock reports ContentLocked for the selected locked entry.
    /// </summary>
    [SerializeField] private GameObject needQuestLabel;

    /// <summary>
    /// Margin in content units kept between the selected entry and the viewport edge when
    /// ScrollToEntry moves the view.
    /// </summary>
    [SerializeField] private float _scrollOffset = 100f;
    [SerializeField] private ScrollRect _scrollRect;
    [SerializeField] private ScrollRect _factionScrollRect;

    [Header("Dev debug")]
    [SerializeField] private Button devModeButton;

    [SerializeField] private Button universalShardSpendConfirmButton;
    [SerializeField] private Button universalShardSpendCancelButton;

    [SerializeField] private GameObject _selectedEntryShardsContainer;
    [SerializeField] private TextMeshProUGUI _selectedEntryShardsText;
    [SerializeField] private Image _selectedEntryShardsFillImage;
    [SerializeField] private TextMeshProUGUI _universalShardAmountText;
    [SerializeField] private GameObject universalShardSpendConfirmWindow;
    [SerializeField] private TextMeshProUGUI universalShardSpendConfirmWindowAmountText;

    /// <summary>
    /// Scroll speed in content units per second at full stick deflection; ScrollWithRightStick
    /// divides it by the scrollable height to get a normalized step.
    /// </summary>
    [SerializeField] private float _rightStickScrollSpeed = 600f;
    [SerializeField] private float _rightStickDeadzone = 0.2f;
    /// <summary>
    /// Rate fed to the per-frame Lerp in UpdateScrollAnimation; higher values reach the target
    /// faster.
    /// </summary>
    [SerializeField] private float _scrollSmoothSpeed = 8f;

    /// <summary>
    /// Every entry view on screen in either layout, including those owned by hero grids, in display
    /// order; selection, dev mode, focus and navigation all work over this list.
    /// </summary>
    private readonly List<UIUnlockableEntry> _spawnedEntries = new List<UIUnlockableEntry>();
    private readonly List<UIHeroesGrid> _spawnedHeroGrids = new List<UIHeroesGrid>();
    /// <summary>
    /// Deactivated views kept for reuse by the next Refresh; OnDestroy destroys whatever is still
    /// in the pools.
    /// </summary>
    private readonly List<UIUnlockableEntry> _entryPool = new List<UIUnlockableEntry>();
    private readonly List<UIHeroesGrid> _heroGridPool = new List<UIHeroesGrid>();
    private UnlockableType _currentType;
    private ContentEntry _selectedEntry;
    private bool _devMode;
    /// <summary>
    /// Normalized target (1 is the top) that UpdateScrollAnimation eases toward while
    /// _scrollAnimating is set; stick input and Refresh clear the flag.
    /// </summary>
    private float _targetScrollNormalized;
    private bool _scrollAnimating;

    private void OnEnable()
    {
        // Set directly rather than through SetType, because SetType skips the rebuild when the
        // type is unchanged; Refresh is called explicitly at the end instead, so every enable
        // opens on the faction tab.
        _currentType = UnlockableType.Faction;

        if (_unlockButton != null)
        {
            _unlockButton.onClick.AddListener(OnUnlockClicked);
        }

        if (devModeButton != null)
        {
            devModeButton.onClick.AddListener(ToggleDevMode);
        }

        universalShardSpendConfirmButton.onClick.AddListener(OnUniversalConfirmClicked);
        universalShardSpendCancelButton.onClick.AddListener(HideUniversalConfirmation);
        // The confirmation window is hidden on every enable, so a window left open when the panel
        // closed does not reappear.
        universalShardSpendConfirmWindow.SetActive(false);
        UpdateUniversalShardAmount();

        Refresh();
    }

    /// <summary>
    /// Removes exactly the listeners added in OnEnable, so enabling the panel again does not stack
    /// duplicate handlers.
    /// </summary>
    private void OnDisable()
    {
        if (_unlockButton != null)
        {
            _unlockButton.onClick.RemoveListener(OnUnlockClicked);
        }

        if (devModeButton != null)
        {
            devModeButton.onClick.RemoveListener(ToggleDevMode);
        }

        if (universalShardSpendConfirmButton != null)
        {
            universalShardSpendConfirmButton.onClick.RemoveListener(OnUniversalConfirmClicked);
        }

        if (universalShardSpendCancelButton != null)
        {
            universalShardSpendCancelButton.onClick.RemoveListener(HideUniversalConfirmation);
        }
    }

    public void ShowFactions()
    {
        SetType(UnlockableType.Faction);
    }

    public void ShowWeapons()
    {
        SetType(UnlockableType.Item);
    }

    public void ShowSkins()
    {
        SetType(UnlockableType.Skin);
    }

    public void ShowItems()
    {
        SetType(UnlockableType.Buff);
    }

    public void ShowTomes()
    {
        SetType(UnlockableType.Tome);
    }

    /// <summary>
    /// The cast is unchecked; a value outside the enum reaches the default branch of
    /// GetEntriesForCurrentType, which yields an empty list and so an empty grid.
    /// </summary>
    public void SetTypeByIndex(int index)
    {
        SetType((UnlockableType)index);
    }

    /// <summary>
    /// Choosing the tab already shown does nothing, so selection and scroll position are kept.
    /// </summary>
    private void SetType(UnlockableType type)
    {
        if (_currentType == type)
        {
            return;
        }

        _currentType = type;
        Refresh();
    }

    /// <summary>
    /// Checks in order: null is locked; ForceUnlocked is open; no condition is open; a condition
    /// needing zero shards is open; otherwise ShardService decides by the condition's contentId.
    /// </summary>
    private bool IsEntryOpened(ContentEntry entry)
    {
        if (entry == null)
            return false;
        if (entry.ForceUnlocked)
            return true;
        if (entry.Condition == null)
            return true;
        return entry.Condition.requiredShards == 0 || ShardService.I.IsUnlocked(entry.Condition.contentId);
    }

    private void UpdateUniversalShardAmount()
    {
        if (_universalShardAmountText != null)
        {
            _universalShardAmountText.text = ShardService.I.GetUniversalShards().ToString();
        }
    }

    /// <summary>
    /// Progress is shown only while the selected entry is locked; an opened entry or one without a
    /// condition hides the container.
    /// </summary>
    private void UpdateSelectedEntryShards()
    {
        if (_selectedEntry == null || _selectedEntry.Condition == null)
        {
            if (_selectedEntryShardsContainer != null)
                _selectedEntryShardsContainer.SetActive(false);
            return;
        }

        bool opened = IsEntryOpened(_selectedEntry);

        if (_selectedEntryShardsContainer != null)
            _selectedEntryShardsContainer.SetActive(!opened);

        if (opened)
            return;

        // Shards visible when locked
        int required = _selectedEntry.Condition.requiredShards;
        int remaining = ShardService.I.GetShardsRemaining(_selectedEntry.Condition);
        // Example: required 10 and remaining 3 give collected 7, so the text reads 7/10 and the
        // fill is 0.7; the required > 0 check below keeps the division from dividing by zero.
        int collected = required - remaining;

        if (_selectedEntryShardsText != null)
        {
            _selectedEntryShardsText.text = $"{collected}/{required}";
        }

        if (_selectedEntryShardsFillImage != null)
        {
            _selectedEntryShardsFillImage.fillAmount = required > 0 ? Mathf.Clamp01((float)collected / required) : 0f;
        }
    }

    /// <summary>
    /// With nothing selected or an opened entry, the button and quest label are hidden and the icon
    /// is shown in full colour; a locked entry is drawn black.
    /// </summary>
    private void UpdateUnlockButton()
    {
        if (_unlockButton == null) return;

        if (_selectedEntry == null || IsEntryOpened(_selectedEntry))
        {
            _unlockButton.gameObject.SetActive(false);

            if (needQuestLabel != null)
                needQuestLabel.SetActive(false);

            if (_selectedEntryIconImage != null)
                _selectedEntryIconImage.color = Color.white;

            return;
        }

        // Only Success shows the button and only ContentLocked shows the quest label; any other
        // result hides both.
        var result = ShardService.I.CheckCanUnlock(_selectedEntry.Condition);

        _unlockButton.gameObject.SetActive(result == UnlockResult.Success);

        if (needQuestLabel != null)
            needQuestLabel.SetActive(result == UnlockResult.ContentLocked);

        if (_selectedEntryIconImage != null)
            _selectedEntryIconImage.color = Color.black;
    }

    private void OnUnlockClicked()
    {
        if (_selectedEntry == null || IsEntryOpened(_selectedEntry))
        {
            return;
        }

        // A positive remaining count is passed on as the number of universal shards the
        // confirmation window shows; zero unlocks at once.
        int remaining = ShardService.I.GetShardsRemaining(_selectedEntry.Condition);

        if (remaining > 0)
        {
            // Series not yet complete — need universal shard confirmation
            ShowUniversalConfirmation(remaining);
            return;
        }

        PerformUnlock();
    }

    private void ShowUniversalConfirmation(int universalNeeded)
    {
        // Without a window nothing is shown, so a click with missing shards has no visible effect.
        if (universalShardSpendConfirmWindow == null) return;

        if (universalShardSpendConfirmWindowAmountText != null)
            universalShardSpendConfirmWindowAmountText.text = universalNeeded.ToString();

        universalShardSpendConfirmWindow.SetActive(true);
    }

    private void HideUniversalConfirmation()
    {
        if (universalShardSpendConfirmWindow != null)
            universalShardSpendConfirmWindow.SetActive(false);
    }

    /// <summary>
    /// The window is closed before the unlock request, so the result handling below works with the
    /// panel no longer covered.
    /// </summary>
    private void OnUniversalConfirmClicked()
    {
        HideUniversalConfirmation();
        PerformUnlock();
    }

    private void PerformUnlock()
    {
        if (_selectedEntry == null)
            return;
        
        // The result arrives in a callback. On Success, Refresh rebuilds the grid, which clears
        // the selection and selects the first entry again, so the updates that follow apply to
        // that entry rather than the one just unlocked; on failure the selection is kept and only
        // counts and button state are updated.
        ShardService.I.RequestUnlock(_selectedEntry.Condition, (result) =>
        {
            if (result == UnlockResult.Success)
            { 
                Refresh();
            }
            UpdateUniversalShardAmount();
            UpdateSelectedEntryShards();
            UpdateUnlockButton(); 
        });
    }

    /// <summary>
    /// The gamepad close action is layered: the first press closes an open confirmation window, the
    /// next deactivates the whole panel, which runs OnDisable.
    /// </summary>
    public void OnCloseGamepadButtonClick()
    {
        if (universalShardSpendConfirmWindow.activeSelf)
        {
            universalShardSpendConfirmWindow.SetActive(false);
        }
        else
        {
            gameObject.SetActive(false);
        }
    }


    /// <summary>
    /// Views created later pick the flag up at creation, through SetDevMode in RefreshNormalLayout
    /// or the hero grid's Initialize; this loop only updates the views already shown.
    /// </summary>
    private void ToggleDevMode()
    {
        _devMode = !_devMode;

        // Обновляем все существующие entries в гриде
        for (int i = 0; i < _spawnedEntries.Count; i++)
        {
            _spawnedEntries[i].SetDevMode(_devMode);
        }
    }

    /// <summary>
    /// Faction and Skin tabs get left padding 36, all others 18; only the left side changes. The
    /// offset is written back through the property so the layout group sees the change, and it also
    /// feeds the flexible column count in GetColumnsFromGrid.
    /// </summary>
    private void UpdateGridPadding()
    {
        var grid = _contentParent?.GetComponent<GridLayoutGroup>();
        if (grid == null) return;

        var pad = grid.padding;
        pad.left = _currentType == UnlockableType.Faction || _currentType == UnlockableType.Skin ? 36 : 18;
        grid.padding = pad;
    }

    /// <summary>
    /// The order matters: padding first, then views go back to the pools before new ones are taken,
    /// and the old selection is cleared before building. The first entry is selected once views
    /// exist, navigation is wired after spawning, and focus is set after selection so it lands on
    /// the selected view.
    /// </summary>
    private void Refresh()
    {
        UpdateGridPadding();
        ClearEntries();
        ClearSelection();

        bool isFactionMode = _currentType == UnlockableType.Faction;

        if (_factionScrollRect != null)
            _factionScrollRect.gameObject.SetActive(isFactionMode);

        if (_scrollRect != null)
            _scrollRect.gameObject.SetActive(!isFactionMode);

        if (isFactionMode)
        {
            RefreshFactionLayout();
        }
        else
        {
            RefreshNormalLayout();
        }

        // In faction mode index 0 is the first view of the first hero grid, since hero grids
        // append their views in order.
        if (_spawnedEntries.Count > 0)
        {
            OnEntrySelected(_spawnedEntries[0].Data);
        }

        if (isFactionMode)
            BuildFactionNavigation();
        else
            BuildGridNavigation();

        SetInitialGamepadFocus();

        var sr = ActiveScrollRect;
        if (sr != null)
        {
            // OnEntrySelected above may have started a scroll animation; clearing it here keeps
            // the jump to the top (normalized 1) from being undone on the next frames. The layout
            // is rebuilt first so the content height is current.
            _scrollAnimating = false;
            if (sr.content != null)
                LayoutRebuilder.ForceRebuildLayoutImmediate(sr.content);
            sr.verticalNormalizedPosition = 1f;
        }
    }

    /// <summary>
    /// Used for every tab except Faction. Views come from the pool only when their exact type
    /// matches the prefab, so hero-style skin views and plain entry views are never swapped.
    /// </summary>
    private void RefreshNormalLayout()
    {
        var entries = GetEntriesForCurrentType();
        var prefab = (_currentType == UnlockableType.Skin && _factionEntryPrefab != null)
            ? (UIUnlockableEntry)_factionEntryPrefab
            : _entryPrefab;

        foreach (var entry in entries)
        {
            var entryView = GetOrCreateEntry(prefab, _contentParent);
            entryView.Initialize(entry, OnEntrySelected);
            entryView.SetDevMode(_devMode);
            _spawnedEntries.Add(entryView);
        }
    }

    private void RefreshFactionLayout()
    {
        // Without either prefab the faction tab stays empty, with no entries, selection or
        // navigation.
        if (_heroesGridPrefab == null || _factionEntryPrefab == null)
            return;

        if (_registry == null)
            _registry = Database.I.ContentRegistry;

        bool demoMode = ConfigManager.I.IsInDemoMode;

        // Factions are filtered the same way as in GetFactionEntries: playable, with an unlock
        // condition, and not excluded in demo mode.
        foreach (var faction in _registry.factions)
        {
            if (faction == null || !faction.isPlayable || faction.unlockCondition == null)
                continue;
            if (demoMode && faction.ExcludeInDemo)
                continue;

            var heroEntry = new ContentEntry(
                faction.factionId,
                faction.icon,
                faction.HeroName,
                faction.HeroDescription,
                faction.unlockCondition,
                CollectableEntryType.Faction,
                TeamUnitBuffPreset.Rarity.Common,
                faction.bannable,
                demoMode);

            var skinEntries = new List<ContentEntry>();
            // Skins here come from each faction's own alternateSkins, not the registry-wide skin
            // list; default skins and skins without a ShardUnlockCondition are skipped, and
            // nothing is skipped for demo mode.
            foreach (var skin in faction.alternateSkins)
            {
                if (skin == null || skin.defaultSkin)
                    continue;

                if (skin.condition is not ShardUnlockCondition skinCondition)
                    continue;

                skinEntries.Add(new ContentEntry(
                    skin.skinId,
                    skin.preview,
                    skin.DisplayName,
                    skin.SkinDescription,
                    skinCondition,
                    CollectableEntryType.Skin,
                    TeamUnitBuffPreset.Rarity.Common,
                    skin.bannable,
                    demoMode));
            }

            var heroesGrid = GetOrCreateHeroesGrid();
            heroesGrid.Initialize(heroEntry, skinEntries, _factionEntryPrefab, OnEntrySelected, _devMode);

            _spawnedHeroGrids.Add(heroesGrid);

            // The grid's views are added to the shared list so selection, dev mode, focus and
            // scrolling treat them like flat grid entries.
            foreach (var child in heroesGrid.SpawnedEntries)
            {
                _spawnedEntries.Add(child);
            }
        }
    }

    /// <summary>
    /// Returns null for a null prefab. The pool is walked from the end so RemoveAt keeps the
    /// remaining indices valid; destroyed entries are pruned on the way. SetParent with false keeps
    /// the view's local layout values, and SetAsLastSibling makes layout order follow creation
    /// order.
    /// </summary>
    private UIUnlockableEntry GetOrCreateEntry(UIUnlockableEntry prefab, Transform parent)
    {
        if (prefab == null) return null;
        var prefabType = prefab.GetType();
        for (int i = _entryPool.Count - 1; i >= 0; i--)
        {
            var e = _entryPool[i];
            if (e == null) { _entryPool.RemoveAt(i); continue; }
            if (e.GetType() != prefabType) continue;
            _entryPool.RemoveAt(i);
            e.transform.SetParent(parent, false);
            e.transform.SetAsLastSibling();
            e.gameObject.SetActive(true);
            return e;
        }
        return Instantiate(prefab, parent);
    }

    /// <summary>
    /// Any pooled grid is reused, with no type check, and placed last under the faction content
    /// parent.
    /// </summary>
    private UIHeroesGrid GetOrCreateHeroesGrid()
    {
        for (int i = _heroGridPool.Count - 1; i >= 0; i--)
        {
            var g = _heroGridPool[i];
            if (g == null) { _heroGridPool.RemoveAt(i); continue; }
            _heroGridPool.RemoveAt(i);
            g.transform.SetParent(_factionContentParent, false);
            g.transform.SetAsLastSibling();
            g.gameObject.SetActive(true);
            return g;
        }
        return Instantiate(_heroesGridPrefab, _factionContentParent);
    }

    /// <summary>
    /// Hero grids are pooled whole. Entry views are pooled only when parented directly under
    /// _contentParent; views owned by a hero grid stay with that grid and return with it.
    /// </summary>
    private void ClearEntries()
    {
        foreach (var heroGrid in _spawnedHeroGrids)
        {
            if (heroGrid == null) continue;
            heroGrid.gameObject.SetActive(false);
            _heroGridPool.Add(heroGrid);
        }
        _spawnedHeroGrids.Clear();

        foreach (var entry in _spawnedEntries)
        {
            if (entry == null) continue;
            if (entry.transform.parent != _contentParent) continue;
            entry.gameObject.SetActive(false);
            _entryPool.Add(entry);
        }
        _spawnedEntries.Clear();
    }

    /// <summary>
    /// Ends with UpdateUnlockButton, which hides the button and quest label because nothing is
    /// selected.
    /// </summary>
    private void ClearSelection()
    {
        _selectedEntry = null;

        if (_selectedEntryNameText != null)
        {
            _selectedEntryNameText.text = string.Empty;
        }

        if (_selectedEntryDescriptionText != null)
        {
            _selectedEntryDescriptionText.text = string.Empty;
        }

        if (_selectedEntryIconImage != null)
        {
            _selectedEntryIconImage.sprite = null;
        }

        if (_selectedEntryShardsContainer != null)
        {
            _selectedEntryShardsContainer.SetActive(false);
        }
        if (_selectedEntryShardsText != null)
        {
            _selectedEntryShardsText.text = string.Empty;
        }
        if (_selectedEntryShardsFillImage != null)
        {
            _selectedEntryShardsFillImage.fillAmount = 0f;
        }

        UpdateUnlockButton();
    }

    /// <summary>
    /// The entry is dereferenced without a null check, so callers must pass a real entry. Each view
    /// is marked selected when its Data equals the entry by ==, and the last such view is the one
    /// scrolled into view.
    /// </summary>
    private void OnEntrySelected(ContentEntry entry)
    {
        _selectedEntry = entry;

        UIUnlockableEntry selectedUI = null;
        foreach (var spawned in _spawnedEntries)
        {
            bool isSelected = spawned.Data == entry;
            spawned.SetSelected(isSelected);
            if (isSelected)
                selectedUI = spawned;
        }

        if (_selectedEntryNameText != null)
        {
            _selectedEntryNameText.text = entry.DisplayName;
        }

        if (_selectedEntryDescriptionText != null)
        {
            _selectedEntryDescriptionText.text = entry.Description;
        }

        if (_selectedEntryIconImage != null)
        {
            _selectedEntryIconImage.sprite = entry.Icon;
        }

        UpdateSelectedEntryShards();
        UpdateUnlockButton();

        if (selectedUI != null)
            ScrollToEntry(selectedUI);
    }

    /// <summary>
    /// Refresh calls this only for non-faction tabs; the Faction case returns the same combined
    /// faction and skin list as the Skin tab.
    /// </summary>
    private List<ContentEntry> GetEntriesForCurrentType()
    {
        if (_registry == null)
        {
            _registry = Database.I.ContentRegistry;
        }

        switch (_currentType)
        {
            case UnlockableType.Faction:
                return GetFactionAndSkinEntries();
            case UnlockableType.Buff:
                return GetBuffEntries();
            case UnlockableType.Skin:
                return GetFactionAndSkinEntries();
            case UnlockableType.Item:
                return GetItemEntries();
            case UnlockableType.Tome:
                return GetTomeEntries();
            default:
                return new List<ContentEntry>();
        }
    }

    private List<ContentEntry> GetFactionAndSkinEntries()
    {
        var result = GetFactionEntries();
        result.AddRange(GetSkinEntries());
        return result;
    }

    private List<ContentEntry> GetFactionEntries()
    {
        bool demoMode = ConfigManager.I.IsInDemoMode;
        var result = new List<ContentEntry>();

        foreach (var faction in _registry.factions)
        {
            if (faction == null || !faction.isPlayable || faction.unlockCondition == null)
                continue;
            if (demoMode && faction.ExcludeInDemo)
                continue;

            result.Add(new ContentEntry(
                faction.factionId,
                faction.icon,
                faction.HeroName,
                faction.HeroDescription,
                faction.unlockCondition,
                CollectableEntryType.Faction,
                TeamUnitBuffPreset.Rarity.Common,
                faction.bannable,
                demoMode));
        }

        return result;
    }

    /// <summary>
    /// Each buff's description is its text for its own rarity. List.Sort is not stable, so buffs of
    /// equal rarity may not keep registry order.
    /// </summary>
    private List<ContentEntry> GetBuffEntries()
    {
        bool demoMode = ConfigManager.I.IsInDemoMode;
        var result = new List<ContentEntry>();

        foreach (var item in _registry.items)
        {
            if (item == null || item.unlockCondition == null)
                continue;
            if (demoMode && item.excludeInDemoMode)
                continue;

            string rarityDesc = item.GetDescription(item.rarity);

            result.Add(new ContentEntry(
                item.SystemId,
                item.icon,
                item.GetLocalizedName(),
                rarityDesc,
                item.unlockCondition,
                CollectableEntryType.Artifact,
                item.rarity,
                item.bannable,
                demoMode));
        }

        result.Sort((a, b) => RaritySortOrder(a.Rarity).CompareTo(RaritySortOrder(b.Rarity)));

        return result;
    }

    /// <summary>
    /// Common through Legendary map to 0 through 4; any other rarity sorts with Common.
    /// </summary>
    private static int RaritySortOrder(TeamUnitBuffPreset.Rarity rarity)
    {
        switch (rarity)
        {
            case TeamUnitBuffPreset.Rarity.Common: return 0;
            case TeamUnitBuffPreset.Rarity.Uncommon: return 1;
            case TeamUnitBuffPreset.Rarity.Rare: return 2;
            case TeamUnitBuffPreset.Rarity.Epic: return 3;
            case TeamUnitBuffPreset.Rarity.Legendary: return 4;
            default: return 0;
        }
    }

    /// <summary>
    /// Registry skins with a ShardUnlockCondition only; default skins are skipped, and demo mode
    /// only reaches ContentEntry, no skin is dropped for it.
    /// </summary>
    private List<ContentEntry> GetSkinEntries()
    {
        bool demoMode = ConfigManager.I.IsInDemoMode;
        var result = new List<ContentEntry>();

        foreach (var skin in _registry.skins)
        {
            if (skin == null || skin.defaultSkin)
                continue;

            if (skin.condition is not ShardUnlockCondition shardCondition)
                continue;

            result.Add(new ContentEntry(
                skin.skinId,
                skin.preview,
                skin.DisplayName,
                skin.SkinDescription,
                shardCondition,
                CollectableEntryType.Skin,
                TeamUnitBuffPreset.Rarity.Common,
                skin.bannable,
                demoMode));
        }

        return result;
    }

    private List<ContentEntry> GetItemEntries()
    {
        bool demoMode = ConfigManager.I.IsInDemoMode;
        var result = new List<ContentEntry>();

        foreach (var weapon in _registry.weapons)
        {
            if (weapon == null || weapon.unlockCondition == null)
                continue;
            if (demoMode && weapon.excludeInDemoMode)
                continue;

            // Lore is looked up in the Valdavex_lore table under weapon_description_ followed by
            // the weapon's weaponToUnlock value.
            string lore = new UnityEngine.Localization.LocalizedString(
                "Valdavex_lore", $"weapon_description_{weapon.weaponToUnlock}").GetLocalizedString();

            result.Add(new ContentEntry(
                weapon.SystemId,
                weapon.icon,
                weapon.GetLocalizedName(),
                lore,
                weapon.unlockCondition,
                CollectableEntryType.Weapon,
                TeamUnitBuffPreset.Rarity.Common,
                weapon.bannable,
                demoMode));
        }

        return result;
    }

    private List<ContentEntry> GetTomeEntries()
    {
        bool demoMode = ConfigManager.I.IsInDemoMode;
        var result = new List<ContentEntry>();

        foreach (var tome in _registry.tomes)
        {
            // Only presets flagged isTome that carry an unlock condition are listed.
            if (tome == null || !tome.isTome || tome.unlockCondition == null)
                continue;
            if (demoMode && tome.excludeInDemoMode)
                continue;

            string passiveDesc = GetPassiveDescriptionForGrid(tome);

            result.Add(new ContentEntry(
                tome.SystemId,
                tome.icon,
                tome.GetLocalizedName(),
                passiveDesc,
                tome.unlockCondition,
                CollectableEntryType.Tome,
                TeamUnitBuffPreset.Rarity.Common,
                tome.bannable,
                demoMode));
        }

        return result;
    }

    /// <summary>
    /// The key is the preset's displayName plus _desc, looked up in Valdavex_lore; an empty result,
    /// or one equal to the key, is treated as missing and gives an empty description.
    /// </summary>
    private string GetPassiveDescriptionForGrid(TeamUnitBuffPreset preset)
    {
        if (preset == null || string.IsNullOrEmpty(preset.displayName))
            return string.Empty;

        string lookupKey = preset.displayName + "_desc";
        var loc = new LocalizedString("Valdavex_lore", lookupKey);
        string result = loc.GetLocalizedString();
        if (string.IsNullOrEmpty(result) || result == lookupKey)
            return string.Empty;
        return result;
    }

    /// <summary>
    /// The faction scroll rect is used only on the faction tab and only when assigned; otherwise
    /// the normal one.
    /// </summary>
    private ScrollRect ActiveScrollRect =>
        (_currentType == UnlockableType.Faction && _factionScrollRect != null)
            ? _factionScrollRect : _scrollRect;

    /// <summary>
    /// Works in content units measured downward from the content top. The visible window is derived
    /// from the normalized position, where 1 is the top. An entry above the window (with offset) is
    /// aligned to the top edge, one below to the bottom edge, and one already visible causes no
    /// scroll; content that fits the viewport never scrolls.
    /// </summary>
    private void ScrollToEntry(UIUnlockableEntry entry)
    {
        var sr = ActiveScrollRect;
        if (sr == null) return;

        var content = sr.content;
        var viewportRT = sr.viewport != null ? sr.viewport : sr.GetComponent<RectTransform>();
        var entryRT = entry.GetComponent<RectTransform>();

        if (content == null || viewportRT == null || entryRT == null) return;

        Vector2 entryLocalPos;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            content,
            RectTransformUtility.WorldToScreenPoint(null, entryRT.position),
            null,
            out entryLocalPos);

        float totalH = content.rect.height;
        float viewH = viewportRT.rect.height;
        float entryH = entryRT.rect.height;

        if (totalH <= viewH) return;

        // Converts the entry's pivot position into the distance of its top edge below the content
        // top, using the pivot to find the top edge.
        float entryTop = -entryLocalPos.y - entryH * (1f - entryRT.pivot.y);
        float entryBottom = entryTop + entryH;

        float currentTop = (1f - sr.verticalNormalizedPosition) * (totalH - viewH);
        float currentBottom = currentTop + viewH;

        float targetTop;
        // Example: content 1000, viewport 400, view at the top (0 to 400), entry from 500 to 600,
        // offset 100; 700 exceeds 400, so the target is 1 - (700 - 400) / 600 = 0.5.
        if (entryTop - _scrollOffset < currentTop)
            targetTop = 1f - Mathf.Max(0f, entryTop - _scrollOffset) / (totalH - viewH);
        else if (entryBottom + _scrollOffset > currentBottom)
            targetTop = 1f - (entryBottom + _scrollOffset - viewH) / (totalH - viewH);
        else return;

        _targetScrollNormalized = Mathf.Clamp01(targetTop);
        _scrollAnimating = true;
    }

    // ── Gamepad ──────────────────────────────────────────────────────────────

    private void Update()
    {
        // Stick scrolling runs before the animation so manual input cancels a pending ease in the
        // same frame.
        RestoreGamepadFocusIfLost();
        ScrollWithRightStick();
        UpdateScrollAnimation();
    }

    private void UpdateScrollAnimation()
    {
        var sr = ActiveScrollRect;
        if (!_scrollAnimating || sr == null) return;

        // Unscaled time keeps the ease moving while the time scale is zero; the gap shrinks by a
        // fraction each frame, so the value is snapped once within 0.001.
        sr.verticalNormalizedPosition = Mathf.Lerp(
            sr.verticalNormalizedPosition,
            _targetScrollNormalized,
            Time.unscaledDeltaTime * _scrollSmoothSpeed);

        if (Mathf.Abs(sr.verticalNormalizedPosition - _targetScrollNormalized) < 0.001f)
        {
            sr.verticalNormalizedPosition = _targetScrollNormalized;
            _scrollAnimating = false;
        }
    }

    /// <summary>
    /// Does nothing without a gamepad or inside the deadzone. Pushing up raises the normalized
    /// position, toward the top. Example: speed 600, full deflection, 0.016 s frame and 1200
    /// scrollable units move the position by 0.008.
    /// </summary>
    private void ScrollWithRightStick()
    {
        var sr = ActiveScrollRect;
        if (sr == null) return;

        var gamepad = Gamepad.current;
        if (gamepad == null) return;

        float stickY = gamepad.rightStick.ReadValue().y;
        if (Mathf.Abs(stickY) < _rightStickDeadzone) return;

        _scrollAnimating = false; // игрок управляет вручную, интерполяция отменяется

        float contentH = sr.content != null ? sr.content.rect.height : 0f;
        var viewportRT = sr.viewport != null ? sr.viewport : sr.GetComponent<RectTransform>();
        float viewportH = viewportRT != null ? viewportRT.rect.height : 0f;
        float scrollableH = contentH - viewportH;
        if (scrollableH <= 0f) return;

        sr.verticalNormalizedPosition = Mathf.Clamp01(
            sr.verticalNormalizedPosition + stickY * _rightStickScrollSpeed * Time.unscaledDeltaTime / scrollableH);
    }

    /// <summary>
    /// Runs every frame while a gamepad is connected, so focus returns to the grid whenever the
    /// EventSystem selection becomes empty.
    /// </summary>
    private void RestoreGamepadFocusIfLost()
    {
        if (Gamepad.current == null || _spawnedEntries.Count == 0) return;
        if (EventSystem.current == null) return;
        if (EventSystem.current.currentSelectedGameObject == null)
            SetInitialGamepadFocus();
    }

    /// <summary>
    /// Prefers the view showing the selected entry, else the first view; if that view has no
    /// button, focus is left unchanged.
    /// </summary>
    private void SetInitialGamepadFocus()
    {
        if (Gamepad.current == null || _spawnedEntries.Count == 0) return;

        Button target = null;

        // Приоритет: выбранная сущность в гриде
        for (int i = 0; i < _spawnedEntries.Count; i++)
        {
            if (_spawnedEntries[i].Data == _selectedEntry)
            {
                target = _spawnedEntries[i].SelectableButton;
                break;
            }
        }

        // Запасной вариант — первый элемент грида
        if (target == null)
        {
            target = _spawnedEntries[0].SelectableButton;
        }

        if (target == null) return;
        EventSystem.current?.SetSelectedGameObject(target.gameObject);
    }

    private void BuildGridNavigation()
    {
        int count = _spawnedEntries.Count;
        if (count == 0) return;

        int columns = GetColumnsFromGrid();
        // Rows round up: 10 entries in 4 columns give 3 rows, the last holding 2.
        int rows = (count + columns - 1) / columns;

        for (int idx = 0; idx < count; idx++)
        {
            var btn = _spawnedEntries[idx].SelectableButton;
            if (btn == null) continue;

            btn.navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnLeft = FindHorizontalNeighbor(idx, -1, columns, count),
                selectOnRight = FindHorizontalNeighbor(idx, +1, columns, count),
                selectOnUp = FindVerticalNeighbor(idx, -1, columns, count, rows),
                selectOnDown = FindVerticalNeighbor(idx, +1, columns, count, rows),
            };
        }
    }

    /// <summary>
    /// Falls back to 4 columns when the content parent has no GridLayoutGroup. A fixed row count
    /// gives columns as entries divided by rows, rounded up.
    /// </summary>
    private int GetColumnsFromGrid()
    {
        var grid = _contentParent?.GetComponent<GridLayoutGroup>();
        if (grid == null) return 4;

        switch (grid.constraint)
        {
            case GridLayoutGroup.Constraint.FixedColumnCount:
                return Mathf.Max(1, grid.constraintCount);
            case GridLayoutGroup.Constraint.FixedRowCount:
                return _spawnedEntries.Count > 0
                    ? Mathf.Max(1, (_spawnedEntries.Count + grid.constraintCount - 1) / grid.constraintCount)
                    : 1;
            default:
                var rt = _contentParent as RectTransform;
                if (rt == null) return 1;
                // One spacing is added because n cells have only n - 1 gaps. Example: width 800,
                // spacing 20, padding 36 and 24, cell 160 give (800 + 20 - 60) / 180 = 4.2, so 4
                // columns.
                float availableWidth = rt.rect.width
                    + grid.spacing.x
                    - grid.padding.left
                    - grid.padding.right;
                float cellStep = grid.cellSize.x + grid.spacing.x;
                return Mathf.Max(1, Mathf.FloorToInt(availableWidth / cellStep));
        }
    }

    /// <summary>
    /// Wraps inside the entry's row, whose length is shorter on a partial last row, and skips
    /// non-interactable buttons. Example: 4 columns, 10 entries, index 9: the row starts at 8 with
    /// length 2, so moving right wraps to index 8.
    /// </summary>
    private Button FindHorizontalNeighbor(int idx, int delta, int cols, int count)
    {
        int rowStart = (idx / cols) * cols;
        int rowLength = Mathf.Min(rowStart + cols - 1, count - 1) - rowStart + 1;
        int colInRow = idx - rowStart;

        for (int step = 1; step < rowLength; step++)
        {
            int neighborColInRow = ((colInRow + delta * step) % rowLength + rowLength) % rowLength;
            var btn = _spawnedEntries[rowStart + neighborColInRow].SelectableButton;
            if (btn != null && btn.interactable)
                return btn;
        }

        return _spawnedEntries[idx].SelectableButton; // нет доступного соседа — остаёмся на месте
    }

    /// <summary>
    /// Unlike the flat grid, left and right wrap to the adjacent view without checking whether it
    /// is interactable.
    /// </summary>
    private void BuildFactionNavigation()
    {
        if (_spawnedHeroGrids.Count == 0) return;

        // Фракционный лэйаут: каждый фракционный грид — строка (Hero + скины).
        // Стрелки вверх/вниз переходят между гридами, влево/вправо — циклически внутри одного.
        for (int g = 0; g < _spawnedHeroGrids.Count; g++)
        {
            var siblings = _spawnedHeroGrids[g].SpawnedEntries;
            int siblingCount = siblings.Count;

            for (int i = 0; i < siblingCount; i++)
            {
                var btn = siblings[i].SelectableButton;
                if (btn == null) continue;

                btn.navigation = new Navigation
                {
                    mode = Navigation.Mode.Explicit,
                    selectOnLeft = i > 0 ? siblings[i - 1].SelectableButton : siblings[siblingCount - 1].SelectableButton,
                    selectOnRight = i < siblingCount - 1 ? siblings[i + 1].SelectableButton : siblings[0].SelectableButton,
                    selectOnUp = FindFactionVerticalNeighbor(g, i, -1),
                    selectOnDown = FindFactionVerticalNeighbor(g, i, +1),
                };
            }
        }
    }

    /// <summary>
    /// Walks grids up or down with wraparound, clamping the column to the neighbouring grid's
    /// length, so moving from a third view to a grid of two lands on its second view; the first
    /// interactable button wins.
    /// </summary>
    private Button FindFactionVerticalNeighbor(int gridIdx, int colIdx, int delta)
    {
        int totalGrids = _spawnedHeroGrids.Count;

        for (int step = 1; step < totalGrids; step++)
        {
            int neighborIdx = ((gridIdx + delta * step) % totalGrids + totalGrids) % totalGrids;
            var neighborSiblings = _spawnedHeroGrids[neighborIdx].SpawnedEntries;

            int clampedCol = Mathf.Min(colIdx, neighborSiblings.Count - 1);
            var btn = neighborSiblings[clampedCol].SelectableButton;

            if (btn != null && btn.interactable)
                return btn;
        }

        // Нет доступного соседа — остаёмся на месте
        var mySiblings = _spawnedHeroGrids[gridIdx].SpawnedEntries;
        return mySiblings[Mathf.Min(colIdx, mySiblings.Count - 1)].SelectableButton;
    }

    /// <summary>
    /// Rows wrap around; a column missing from the short last row clamps to the last entry, and
    /// landing on itself is skipped. Example: 4 columns, 10 entries, moving down from index 7 gives
    /// 11, clamped to 9.
    /// </summary>
    private Button FindVerticalNeighbor(int idx, int delta, int cols, int count, int rows)
    {
        int col = idx % cols;
        int row = idx / cols;

        for (int step = 1; step <= rows; step++)
        {
            int neighborRow = ((row + delta * step) % rows + rows) % rows;
            int neighborIdx = neighborRow * cols + col;
            if (neighborIdx >= count) neighborIdx = count - 1;
            if (neighborIdx == idx) continue;

            var btn = _spawnedEntries[neighborIdx].SelectableButton;
            if (btn != null && btn.interactable)
                return btn;
        }

        // Нет доступного соседа — остаёмся на месте
        return _spawnedEntries[idx].SelectableButton;
    }

    /// <summary>
    /// Pooled views are inactive and held only by the pool lists, so they are destroyed explicitly
    /// here.
    /// </summary>
    private void OnDestroy()
    {
        foreach (var entry in _entryPool)
            if (entry != null) Destroy(entry.gameObject);
        _entryPool.Clear();

        foreach (var grid in _heroGridPool)
            if (grid != null) Destroy(grid.gameObject);
        _heroGridPool.Clear();
    }
}
