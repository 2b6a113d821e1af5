/*
 * Runs the quest screen: a list of open quests for one category, a detail panel for the selected
 * quest, a claim button and per-category progress counters. Refresh runs on enable and on a
 * category change. It returns the current rows to a pool, keeps the category's quests whose open
 * conditions all pass (the first per queueOrder), sorts them claimable first and builds rows. It
 * then picks a quest for the details, wires wrap-around gamepad navigation and resets the scroll.
 * Every frame, Update restores lost gamepad focus and applies right-stick and animated scrolling.
 * When the EventSystem selection moves onto a row, it shows that quest and scrolls it into view.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Localization;
using UnityEngine.UI;

public class UIQuestsScreen : MonoBehaviour
{
    /// <summary>
    /// Looked up through Database.I on every access.
    /// </summary>
    private QuestDatabase _database => Database.I.QuestDatabase;
    private QuestCategory _currentCategory;
    private QuestDefinition _selectedQuest;

    /// <summary>
    /// The localized string the detail name is subscribed to, held so its handler can be removed.
    /// </summary>
    private LocalizedString _selectedTrackedLocalized;

    [Header("UI Elements")]
    [SerializeField] private UIQuestEntry questEntryPrefab;
    [SerializeField] private Transform questsContainer;

    [SerializeField] private Image questIcon;
    [SerializeField] private Transform questRewardsContainer;
    [SerializeField] private UIQuestRewardEntry rewardEntryPrefab;
    [SerializeField] private Button claimSelectedButton;
    [SerializeField] private TextMeshProUGUI selectedQuestName;
    [SerializeField] private Sprite fallbackQuestIcon;
    [SerializeField] private TextMeshProUGUI questCounter;
    [SerializeField] private Image counterFillImage;

    /// <summary>
    /// Visible rows, in display order. ClearEntries moves all of them into _entryPool, which holds
    /// hidden rows for reuse.
    /// </summary>
    private readonly List<UIQuestEntry> _spawnedEntries = new();
    private readonly List<UIQuestEntry> _entryPool = new();

    /// <summary>
    /// The selection Update saw last; details and scrolling react only when it changes.
    /// </summary>
    private GameObject _lastSelected;

    [Header("Navigation Scroll")]
    [SerializeField] private UnityEngine.UI.ScrollRect _questsScrollRect;
    /// <summary>
    /// Margin, in content units, kept between a scrolled-to row and the viewport edge.
    /// </summary>
    [SerializeField] private float _scrollOffset = 100f;
    [SerializeField] private float _rightStickScrollSpeed = 600f;
    [SerializeField, Range(0f, 1f)] private float _rightStickDeadzone = 0.2f;
    [SerializeField] private float _scrollSmoothSpeed = 8f;
    /// <summary>
    /// Set by ScrollToEntry and consumed by UpdateScrollAnimation; stick input and Refresh cancel
    /// it.
    /// </summary>
    private float _targetScrollNormalized;
    private bool _scrollAnimating;

    private void OnEnable()
    {
        Refresh();
    }
    private void Update()
    {
        // Focus restoration runs first, so a row it selects is picked up by the selection check
        // below in the same frame.
        RestoreGamepadFocusIfLost();
        ScrollWithRightStick();
        UpdateScrollAnimation();

        GameObject selected = EventSystem.current?.currentSelectedGameObject;
        if (selected == _lastSelected) return;
        _lastSelected = selected;

        // Only a selection that lands on a row button changes the details. Selecting anything else
        // just records it and leaves the panel as it is.
        foreach (UIQuestEntry entry in _spawnedEntries)
        {
            if (entry.SelectableButton == null) continue;
            if (entry.SelectableButton.gameObject == selected)
            {
                ShowQuestDetails(entry.Quest);
                ScrollToEntry(entry);
                return;
            }
        }
    }
    private void RestoreGamepadFocusIfLost()
    {
        // Applies only while a gamepad is connected and rows exist.
        if (Gamepad.current == null) return;
        if (_spawnedEntries.Count == 0) return;
        if (EventSystem.current.currentSelectedGameObject == null)
        {
            SetInitialGamepadFocus();
        }
    }
    private void SetInitialGamepadFocus()
    {
        if (Gamepad.current == null) return;
        if (_spawnedEntries.Count == 0) return;

        // focus on currently selected quest, or first entry
        Button target = null;
        foreach (UIQuestEntry entry in _spawnedEntries)
        {
            // Matches by reference. If the selected quest has no row, focus falls back to the
            // first row.
            if (entry.Quest == _selectedQuest)
            {
                target = entry.SelectableButton;
                break;
            }
        }

        if (target == null) target = _spawnedEntries[0].SelectableButton;

        EventSystem.current.SetSelectedGameObject(target.gameObject);
    }

    private void BuildListNavigation()
    {
        int count = _spawnedEntries.Count;
        if (count == 0) return;

        for (int i = 0; i < count; i++)
        {
            Button current = _spawnedEntries[i].SelectableButton;
            // Navigation wraps around. With 3 rows, up from row 0 goes to (0-1+3)%3 = 2 and down
            // from row 2 goes to 0; a single row points to itself both ways. Explicit mode leaves
            // left and right with no target.
            int prevIndex = (i - 1 + count) % count;
            int nextIndex = (i + 1) % count;

            current.navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnUp = _spawnedEntries[prevIndex].SelectableButton,
                selectOnDown = _spawnedEntries[nextIndex].SelectableButton
            };
        }
    }

    private void ScrollToEntry(UIQuestEntry entry)
    {
        if (_questsScrollRect == null) return;

        RectTransform content = _questsScrollRect.content;
        RectTransform viewport = _questsScrollRect.viewport != null
            ? _questsScrollRect.viewport
            : _questsScrollRect.GetComponent<RectTransform>();
        RectTransform entryRT = entry.GetComponent<RectTransform>();

        if (content == null || viewport == null || entryRT == null) return;

        Vector2 localPoint;
        // Brings the row position into content-local space through screen space. The null camera
        // arguments treat the canvas as screen-space overlay.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            content,
            RectTransformUtility.WorldToScreenPoint(null, entryRT.position),
            null,
            out localPoint);

        float contentHeight = content.rect.height;
        float viewportHeight = viewport.rect.height;
        float entryHeight = entryRT.rect.height;

        // Content that fits the viewport needs no scrolling; this also keeps contentHeight -
        // viewportHeight from being zero below.
        if (contentHeight <= viewportHeight) return;

        // Row edges measured downward from the content pivot. With pivot y 0.5, height 80 and
        // local y -200, the top is 200 - 40 = 160 and the bottom 240.
        float entryTop = -localPoint.y - entryHeight * (1f - entryRT.pivot.y);
        float entryBottom = entryTop + entryHeight;

        // How far the content is scrolled down, in the same units: normalized 1 gives 0 and
        // normalized 0 gives the full scrollable range. Content 1000, viewport 400 and normalized
        // 0.5 give a top of 300 and a bottom of 700.
        float viewportTop = (1f - _questsScrollRect.verticalNormalizedPosition) * (contentHeight - viewportHeight);
        float viewportBottom = viewportTop + viewportHeight;

        float targetNormalized;

        // A row too near the top is placed _scrollOffset below the viewport top, and one too near
        // the bottom is placed _scrollOffset above the viewport bottom; otherwise nothing moves.
        // With the numbers above, offset 100 and a row bottom of 740: (740+100-400)/600 ≈ 0.733,
        // so the target is 0.267.
        if (entryTop - _scrollOffset < viewportTop)
        {
            targetNormalized = 1f - Mathf.Max(0f, entryTop - _scrollOffset) / (contentHeight - viewportHeight);
        }
        else if (entryBottom + _scrollOffset > viewportBottom)
        {
            targetNormalized = 1f - (entryBottom + _scrollOffset - viewportHeight) / (contentHeight - viewportHeight);
        }
        else
        {
            return;
        }

        // Clamped because the offset can push past either end; the move itself is animated over
        // frames.
        _targetScrollNormalized = Mathf.Clamp01(targetNormalized);
        _scrollAnimating = true;
    }
    private void UpdateScrollAnimation()
    {
        if (!_scrollAnimating || _questsScrollRect == null) return;

        // Each frame covers about unscaledDeltaTime * speed of the remaining distance, roughly 8 *
        // 0.016 ≈ 0.13. Unscaled time keeps it moving when Time.timeScale is 0.
        _questsScrollRect.verticalNormalizedPosition = Mathf.Lerp(
            _questsScrollRect.verticalNormalizedPosition,
            _targetScrollNormalized,
            Time.unscaledDeltaTime * _scrollSmoothSpeed);

        // Snaps to the target once within 0.001 and ends the animation, because the lerp only
        // approaches it.
        if (Mathf.Abs(_questsScrollRect.verticalNormalizedPosition - _targetScrollNormalized) < 0.001f)
        {
            _questsScrollRect.verticalNormalizedPosition = _targetScrollNormalized;
            _scrollAnimating = false;
        }
    }
    private void ScrollWithRightStick()
    {
        if (_questsScrollRect == null) return;
        if (Gamepad.current == null) return;

        float stickY = Gamepad.current.rightStick.ReadValue().y;
        if (Mathf.Abs(stickY) < _rightStickDeadzone) return;

        // Stick input cancels a running scroll animation so the two don't fight.
        _scrollAnimating = false;

        float contentHeight = _questsScrollRect.content != null ? _questsScrollRect.content.rect.height : 0f;
        RectTransform viewport = _questsScrollRect.viewport != null
            ? _questsScrollRect.viewport
            : _questsScrollRect.GetComponent<RectTransform>();
        float viewportHeight = viewport != null ? viewport.rect.height : 0f;
        float scrollableHeight = contentHeight - viewportHeight;

        if (scrollableHeight <= 0f) return;

        // Turns content units per second into normalized units. Stick 1, speed 600 and 1/60 s over
        // a scrollable 600 give about 0.0167 per frame, so the full range takes about a second.
        // Pushing the stick up moves toward the top.
        float delta = stickY * _rightStickScrollSpeed * Time.unscaledDeltaTime / scrollableHeight;
        _questsScrollRect.verticalNormalizedPosition = Mathf.Clamp01(
            _questsScrollRect.verticalNormalizedPosition + delta);
    }
    #region Categories

    public void ShowHeroes()    => SetCategory(QuestCategory.Heroes);
    public void ShowWeapons()   => SetCategory(QuestCategory.Weapons);
    public void ShowBoosts()    => SetCategory(QuestCategory.Boosts);
    public void ShowArtifacts() => SetCategory(QuestCategory.Artifacts);
    public void ShowLocations() => SetCategory(QuestCategory.Locations);
    public void ShowGeneral()   => SetCategory(QuestCategory.General);

    /// <summary>
    /// The index is cast straight to the enum, with no range check.
    /// </summary>
    public void SetCategoryByIndex(int index) => SetCategory((QuestCategory)index);
    private void SetCategory(QuestCategory category)
    {
        // Picking the current category again skips the rebuild. The starting category is the
        // enum's default value, shown by the OnEnable refresh.
        if (_currentCategory == category) return;
        _currentCategory = category;
        Refresh();
    }

    #endregion
    private void Refresh()
    {
        // ClearEntries also empties the detail panel.
        ClearEntries();

        IQuestProgressReader reader = QuestProgressReaderAdapter.Instance;
        List<QuestDefinition> quests = _database.GetByCategory(_currentCategory);

        // only open quests, one per queueOrder
        HashSet<int> seenQueueOrders = new();
        List<QuestDefinition> openQuests = new();
        // Among open quests sharing a queueOrder, only the first in database order is kept. The
        // category counters use the same rule, so their totals match this list.
        foreach (QuestDefinition q in quests)
        {
            if (!IsOpen(q, reader)) continue;
            if (!seenQueueOrders.Add(q.queueOrder)) continue;
            openQuests.Add(q);
        }

        // sort: completed > in-progress > rewarded
        openQuests.Sort((a, b) => GetQuestSortOrder(a).CompareTo(GetQuestSortOrder(b)));

        foreach (QuestDefinition quest in openQuests)
        {
            UIQuestEntry entry = GetOrCreateEntry();
            entry.Initialize(quest);
            // Subscribed here and removed in ClearEntries, so a pooled row carries at most one
            // handler.
            entry.OnSelected += ShowQuestDetails;
            _spawnedEntries.Add(entry);
        }

        // AutoSelectEntry sets _selectedQuest before SetInitialGamepadFocus looks for it, and
        // navigation is built before focus is placed.
        AutoSelectEntry();
        BuildListNavigation();
        SetInitialGamepadFocus();

        _scrollAnimating = false;
        if (_questsScrollRect != null)
        {
            // Rebuilds the layout so the content size counts the new rows before scrolling back to
            // the top (1).
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(_questsScrollRect.content);
            _questsScrollRect.verticalNormalizedPosition = 1f;
        }

        RefreshCategoryCounters();
    }
    private static int GetQuestSortOrder(QuestDefinition quest)
    {
        if (QuestProgressRepository.IsCompleted(quest) && !QuestProgressRepository.IsRewarded(quest)) return 0;
        if (!QuestProgressRepository.IsRewarded(quest)) return 1;
        return 2;
    }
    private void AutoSelectEntry()
    {
        if (_spawnedEntries.Count == 0) return;

        // Picks the first row not yet rewarded in sorted order: a claimable one if any, else an
        // in-progress one. If every row is rewarded, it picks the first row.
        foreach (UIQuestEntry entry in _spawnedEntries)
        {
            if (!QuestProgressRepository.IsRewarded(entry.Quest))
            {
                ShowQuestDetails(entry.Quest);
                return;
            }
        }

        ShowQuestDetails(_spawnedEntries[0].Quest);
    }

    private UIQuestEntry GetOrCreateEntry()
    {
        // Reuses from the end of the pool. SetAsLastSibling keeps the child order in step with
        // _spawnedEntries.
        if (_entryPool.Count > 0)
        {
            UIQuestEntry entry = _entryPool[_entryPool.Count - 1];
            _entryPool.RemoveAt(_entryPool.Count - 1);
            entry.gameObject.SetActive(true);
            entry.transform.SetAsLastSibling();
            return entry;
        }

        return Instantiate(questEntryPrefab, questsContainer);
    }
    private void ClearEntries()
    {
        foreach (UIQuestEntry entry in _spawnedEntries)
        {
            // Unsubscribed before pooling so reuse cannot add a second handler.
            entry.OnSelected -= ShowQuestDetails;
            entry.gameObject.SetActive(false);
            _entryPool.Add(entry);
        }
        _spawnedEntries.Clear();

        ClearQuestDetails();
    }
    private void ClearQuestDetails()
    {
        _selectedQuest = null;

        UntrackSelectedLocalizedString();
        if (selectedQuestName != null)
            selectedQuestName.text = string.Empty;

        questIcon.sprite = null;
        questIcon.enabled = false;
        if (claimSelectedButton != null)
            claimSelectedButton.interactable = false;

        // Destroy happens at the end of the frame, so the old reward objects stay children until
        // then.
        foreach (Transform child in questRewardsContainer)
            Destroy(child.gameObject);
    }
    private void ShowQuestDetails(QuestDefinition quest)
    {
        _selectedQuest = quest;

        // Highlights exactly the rows whose quest is the one shown.
        foreach (UIQuestEntry e in _spawnedEntries)
            e.SetSelected(e.Quest == quest);

        // icon
        questIcon.sprite = quest.icon != null ? quest.icon : fallbackQuestIcon;
        questIcon.enabled = questIcon.sprite != null;


        // rewards
        foreach (Transform child in questRewardsContainer)
            Destroy(child.gameObject);

        if (quest.rewards != null)
        {
            foreach (QuestReward reward in quest.rewards)
            {
                // A reward whose icon cannot be resolved is left out of the panel entirely.
                Sprite icon = ResolveRewardIcon(reward);
                if (icon == null) continue;

                UIQuestRewardEntry entry = Instantiate(rewardEntryPrefab, questRewardsContainer);
                entry.Setup(icon, reward.amount);
            }
        }

        int progress = QuestProgressRepository.GetProgress(_selectedQuest);
        int required = _selectedQuest.condition.RequiredProgress;

        // Same counter rule as the rows: clamped text, unclamped fill.
        questCounter.text = $"{Mathf.Min(progress, required)}/{required}";
        counterFillImage.fillAmount = (float)progress / required;

        RefreshClaimButton();
        RefreshSelectedQuestName();
    }
    private void RefreshSelectedQuestName()
    {
        if (selectedQuestName == null) return;
        // Same pattern as the row description: synchronous fallback text, or a StringChanged
        // subscription that writes the name later.
        UntrackSelectedLocalizedString();

        LocalizedString localized = _selectedQuest.GetActiveLocalizedDescription();
        if (localized == null || localized.IsEmpty)
        {
            selectedQuestName.text = _selectedQuest.condition != null
                ? _selectedQuest.condition.GetProgressDescription(QuestProgressRepository.GetProgress(_selectedQuest))
                : _selectedQuest.questId;
            return;
        }

        _selectedTrackedLocalized = localized;
        _selectedTrackedLocalized.StringChanged += OnSelectedQuestNameChanged;
    }
    private void UntrackSelectedLocalizedString()
    {
        if (_selectedTrackedLocalized == null) return;
        _selectedTrackedLocalized.StringChanged -= OnSelectedQuestNameChanged;
        _selectedTrackedLocalized = null;
    }
    private void OnSelectedQuestNameChanged(string value)
    {
        if (selectedQuestName != null)
            selectedQuestName.text = value;
    }

    public void ClaimSelectedQuestReward()
    {
        if (_selectedQuest == null) return;

        // The claim button, every row and the counters are refreshed afterwards. The list is not
        // re-sorted and the detail counter is not redrawn until the next Refresh or selection.
        QuestService.I.ClaimReward(_selectedQuest);
        RefreshClaimButton();

        foreach (UIQuestEntry entry in _spawnedEntries)
            entry.Refresh();

        RefreshCategoryCounters();
    }
    private void RefreshClaimButton()
    {
        if (claimSelectedButton == null) return;
        // The same rule as a row's claim button: completed and not yet rewarded.
        bool canClaim = _selectedQuest != null &&
                        QuestProgressRepository.IsCompleted(_selectedQuest) &&
                        !QuestProgressRepository.IsRewarded(_selectedQuest);
        claimSelectedButton.interactable = canClaim;
    }
    private Sprite ResolveRewardIcon(QuestReward reward)
    {
        QuestRewardIconConfig config = Database.I.RewardIconConfig;
        ContentUnlockRegistry registry = Database.I.ContentRegistry;

        // Currency-like rewards use fixed icons from the config. Content rewards look up contentId
        // in the registry and fall back to a default icon. Any other type returns null and is
        // skipped.
        switch (reward.type)
        {
            case QuestRewardType.UniversalShards:
                return config.universalShardsIcon;

            case QuestRewardType.MetaCurrency:
                return config.metaCurrencyIcon;

            case QuestRewardType.ChestXP:
                return config.chestXPIcon;

            case QuestRewardType.ContentShards:
            case QuestRewardType.ContentAccess:
                if (registry.TryGetIcon(reward.contentId, out Sprite icon))
                    return icon;
                return config.contentShardsDefaultIcon;

            default:
                return null;
        }
    }

    #region Category Counters

    /// <summary>
    /// Each counter and fill is optional; a category with neither assigned is not computed.
    /// </summary>
    [Header("Category Counters")]
    [SerializeField] private TextMeshProUGUI allQuestsCounter;
    [SerializeField] private Image allQuestsFillImage;
    [SerializeField] private TextMeshProUGUI heroesCounter;
    [SerializeField] private Image heroesFillImage;
    [SerializeField] private TextMeshProUGUI weaponsCounter;
    [SerializeField] private Image weaponsFillImage;
    [SerializeField] private TextMeshProUGUI boostsCounter;
    [SerializeField] private Image boostsFillImage;
    [SerializeField] private TextMeshProUGUI artifactsCounter;
    [SerializeField] private Image artifactsFillImage;
    [SerializeField] private TextMeshProUGUI locationsCounter;
    [SerializeField] private Image locationsFillImage;
    [SerializeField] private TextMeshProUGUI generalCounter;
    [SerializeField] private Image generalFillImage;
    private void RefreshCategoryCounters()
    {
        RefreshCategoryCounter(QuestCategory.Heroes,    heroesCounter,    heroesFillImage);
        RefreshCategoryCounter(QuestCategory.Weapons,   weaponsCounter,   weaponsFillImage);
        RefreshCategoryCounter(QuestCategory.Boosts,    boostsCounter,    boostsFillImage);
        RefreshCategoryCounter(QuestCategory.Artifacts, artifactsCounter, artifactsFillImage);
        RefreshCategoryCounter(QuestCategory.Locations, locationsCounter, locationsFillImage);
        RefreshCategoryCounter(QuestCategory.General,   generalCounter,   generalFillImage);

        if (allQuestsCounter == null && allQuestsFillImage == null) return;

        int totalAll = 0, rewardedAll = 0;
        // The total sums every QuestCategory value, including any beyond the six handled above.
        foreach (QuestCategory cat in System.Enum.GetValues(typeof(QuestCategory)))
        {
            GetCategoryStats(cat, out int total, out int rewarded);
            totalAll += total;
            rewardedAll += rewarded;
        }
        if (allQuestsCounter != null)
            allQuestsCounter.text = $"{rewardedAll}/{totalAll}";
        if (allQuestsFillImage != null)
            allQuestsFillImage.fillAmount = totalAll > 0 ? (float)rewardedAll / totalAll : 0f;
    }
    private void RefreshCategoryCounter(QuestCategory category, TextMeshProUGUI counter, Image fillImage)
    {
        if (counter == null && fillImage == null) return;

        GetCategoryStats(category, out int total, out int rewarded);

        if (counter != null)
            counter.text = $"{rewarded}/{total}";
        if (fillImage != null)
            fillImage.fillAmount = total > 0 ? (float)rewarded / total : 0f;
    }
    /// <summary>
    /// Counts the rows Refresh would show for the category and how many are rewarded. Four rows
    /// with one rewarded give "1/4" and a fill of 0.25.
    /// </summary>
    private void GetCategoryStats(QuestCategory category, out int total, out int rewarded)
    {
        IQuestProgressReader reader = QuestProgressReaderAdapter.Instance;
        List<QuestDefinition> quests = _database.GetByCategory(category);

        HashSet<int> seen = new();
        total = 0;
        rewarded = 0;
        foreach (QuestDefinition q in quests)
        {
            if (!IsOpen(q, reader)) continue;
            if (!seen.Add(q.queueOrder)) continue;
            total++;
            if (QuestProgressRepository.IsRewarded(q)) rewarded++;
        }
    }
    #endregion




    private void OnDestroy()
    {
        UntrackSelectedLocalizedString();
        // Destroys the pooled rows; the null check skips any already destroyed.
        foreach (UIQuestEntry entry in _entryPool)
        {
            if (entry != null)
                Destroy(entry.gameObject);
        }
        _entryPool.Clear();
    }
    private static bool IsOpen(QuestDefinition quest, IQuestProgressReader reader)
    {
        // Every open condition must pass, and a quest with no conditions counts as open.
        foreach (QuestOpenConditionBase condition in quest.openConditions)
        {
            if (!condition.IsOpen(reader)) return false;
        }
        return true;
    }
}
