/*
 * Builds a tabbed settings list at runtime. It resolves a settings provider (an inspector override
 * first, then a service lookup), takes tab definitions from that provider or from the serialized
 * tabs, and instantiates one prefab entry for each definition of the active tab under contentRoot,
 * passing each entry the provider's binding for its id. Switching tabs (by id, by index, or with
 * the next/previous actions polled in Update) destroys the old entries, spawns the new ones,
 * resets the scroll to the top and selects the first selectable entry. Every frame, Update
 * restores gamepad focus if it was lost, scrolls with the right stick, animates toward a scroll
 * target, and scrolls to whichever entry the EventSystem selection moved into. Selections are
 * queued in pendingEventSystemSelection and applied in LateUpdate. Apply, Cancel and Defaults
 * forward to the provider when it implements IUISettingsActions; Cancel and Defaults also rebuild
 * the list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Serialization;
using UnityEngine.UI;
using TMPro;
using Unity.Cinemachine;

public class UISettingsScreen : MonoBehaviour
{
    [Header("Layout")]
    [SerializeField] private Transform contentRoot;
    /// <summary>
    /// When assigned, ResolveProvider uses it in place of the service lookup. If it does not
    /// implement IUISettingsProvider, the screen runs with no provider at all and logs a warning.
    /// </summary>
    [SerializeField] private MonoBehaviour settingsProviderOverride;
    /// <summary>
    /// When true, every OnEnable runs Rebuild, which re-resolves the provider and respawns the
    /// active tab.
    /// </summary>
    [SerializeField] private bool rebuildOnEnable = true;
    /// <summary>
    /// Consulted only when settingsProviderOverride is empty.
    /// </summary>
    [SerializeField] private bool useServiceProvider = true;

    [Header("Prefabs")]
    [SerializeField] private UISettingDropdownEntry tmproDropdownPrefab;
    [SerializeField] private UISettingFlagEntry flagPrefab;
    [SerializeField] private UISettingSliderEntry sliderPrefab;
    [SerializeField] private UISettingButtonsSwitcherEntry buttonsSwitcherPrefab;
    [SerializeField] private UISettingKeyBindingEntry keyBindingPrefab;
    [SerializeField] private UISettingSectionHeaderEntry sectionHeaderPrefab;
    [SerializeField] private UISettingInfoEntry infoEntryPrefab;

    [Header("Tabs")]
    [SerializeField] private List<UISettingsTabDefinition> tabs = new List<UISettingsTabDefinition>();

    [Header("Tab Input (New Input System)")]
    [SerializeField] private InputActionReference nextTabAction;
    [SerializeField] private InputActionReference prevTabAction;

    [Header("Visual")]
    [FormerlySerializedAs("ApplyButton")]
    [SerializeField] private Button applyButtonControl;
    [FormerlySerializedAs("title2Text")]
    [SerializeField] private TextMeshProUGUI selectedTitleText;
    [SerializeField] private TextMeshProUGUI descriptionText;

    [Header("Scroll")]
    [SerializeField] private ScrollRect contentScrollRect;
    /// <summary>
    /// Margin, in content units, that ScrollToEntry keeps between a selected entry and the top or
    /// bottom edge of the viewport.
    /// </summary>
    [SerializeField] private float scrollOffset = 100f;
    /// <summary>
    /// Content units scrolled per second at full stick deflection. The value is divided by the
    /// scrollable range to get a normalized step.
    /// </summary>
    [SerializeField] private float rightStickScrollSpeed = 600f;
    [Range(0f, 1f)]
    [SerializeField] private float rightStickDeadzone = 0.2f;
    /// <summary>
    /// Multiplied by unscaled delta time to form the Lerp factor in UpdateScrollAnimation.
    /// </summary>
    [SerializeField] private float scrollSmoothSpeed = 8f;

    private IUISettingsProvider resolvedProvider;
    /// <summary>
    /// Index into whatever GetTabsSource returns. It is clamped in Rebuild and SelectTab and
    /// wrapped in NextTab and PrevTab, so SpawnEntriesForCurrentTab can index with it directly.
    /// </summary>
    private int activeTabIndex;
    
    /// <summary>
    /// Entries owned by this screen for the active tab. ClearSpawnedEntries unsubscribes and
    /// destroys all of them before each respawn.
    /// </summary>
    private readonly List<UISettingEntry> spawnedEntries = new List<UISettingEntry>();
    /// <summary>
    /// Keyed by tabId. Registering the same id again replaces the earlier button.
    /// </summary>
    private readonly Dictionary<string, UISettingsTabButton> registeredTabButtons = new Dictionary<string, UISettingsTabButton>();
    /// <summary>
    /// Selection to hand to the EventSystem in LateUpdate. Deferring it lets the code wait while
    /// the EventSystem is already in the middle of a selection.
    /// </summary>
    private GameObject pendingEventSystemSelection;
    /// <summary>
    /// Last EventSystem selection seen by Update. A difference from the current selection triggers
    /// an auto-scroll.
    /// </summary>
    private GameObject lastSelectedGameObject;
    /// <summary>
    /// Normalized target in the range 0 to 1, where 1 is the top of the content.
    /// </summary>
    private float targetScrollNormalized;
    private bool scrollAnimating;

    private void OnEnable()
    {
        // The locale event is static, so removing the handler before adding it keeps at most one
        // subscription across repeated enables.
        LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
        LocalizationSettings.SelectedLocaleChanged += OnSelectedLocaleChanged;

        EnableTabActions();

        if (rebuildOnEnable)
        {
            Rebuild();
        }
    }

    private void OnDisable()
    {
        LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
        DisableTabActions();
    }

    private void Update()
    {
        // Tab action (если были заданы)
        if (nextTabAction != null && nextTabAction.action.WasPressedThisFrame()) NextTab();
        // Decrements the tab index with wraparound.
        if (prevTabAction != null && prevTabAction.action.WasPressedThisFrame()) PrevTab();

        // Восстановление фокуса при подключённом геймпаде, если его сбросило
        RestoreGamepadFocusIfLost();

        // Правый стик: прокрутка списка
        ScrollWithRightStick();

        // Runs after ScrollWithRightStick. Stick input clears scrollAnimating first, so in that
        // frame the stick overrides any animation toward a selected entry.
        UpdateScrollAnimation();

        // Скролл при переходе на новый элемент через навигацию
        GameObject currentSelected = EventSystem.current != null
            ? EventSystem.current.currentSelectedGameObject
            : null;

        // Detects navigation by comparing selections between frames. FindEntryForGameObject also
        // accepts child objects, so selecting a control inside an entry scrolls to that entry.
        if (currentSelected != lastSelectedGameObject)
        {
            lastSelectedGameObject = currentSelected;
            UISettingEntry entry = FindEntryForGameObject(currentSelected);
            if (entry != null) ScrollToEntry(entry);
        }
    }

    private void LateUpdate()
    {
        if (pendingEventSystemSelection == null)
            return;

        EventSystem eventSystem = EventSystem.current;
        if (eventSystem == null)
        {
            pendingEventSystemSelection = null;
            return;
        }

        // The EventSystem is mid-selection. The pending target is kept and tried again next frame.
        if (eventSystem.alreadySelecting)
            return;

        // A target that has become inactive cannot be selected, so the request is dropped.
        if (!pendingEventSystemSelection.activeInHierarchy)
        {
            pendingEventSystemSelection = null;
            return;
        }

        // Selects only on a change, so no redundant deselect and select events are raised.
        if (eventSystem.currentSelectedGameObject != pendingEventSystemSelection)
            eventSystem.SetSelectedGameObject(pendingEventSystemSelection);

        pendingEventSystemSelection = null;
    }

    /// <summary>
    /// Linear search in which the first tab with a matching id wins. If nothing matches, the
    /// warning lists the available ids and the current tab stays as it is.
    /// </summary>
    public void SelectTabById(string id)
    {
        IReadOnlyList<UISettingsTabDefinition> tabsSource = GetTabsSource();
        for (int i = 0; i < tabsSource.Count; i++)
        {
            if (tabsSource[i].tabId == id)
            {
                activeTabIndex = i;
                RefreshTabButtonStates(tabsSource);
                SpawnEntriesForCurrentTab(tabsSource);
                return;
            }
        }

        Debug.LogWarning($"{nameof(UISettingsScreen)}: Tab with id '{id}' not found. Available ids: {string.Join(", ", System.Linq.Enumerable.Select(tabsSource, t => t.tabId))}", this);
    }

    public void SelectTab(int index)
    {
        IReadOnlyList<UISettingsTabDefinition> tabsSource = GetTabsSource();
        if (tabsSource.Count == 0) return;
        // For example, index 5 with 3 tabs becomes 2, and -1 becomes 0.
        activeTabIndex = Mathf.Clamp(index, 0, tabsSource.Count - 1);
        RefreshTabButtonStates(tabsSource);
        SpawnEntriesForCurrentTab(tabsSource);
    }

    public void NextTab()
    {
        IReadOnlyList<UISettingsTabDefinition> tabsSource = GetTabsSource();
        // With one tab or none there is nothing to switch to, so the entries are not respawned.
        if (tabsSource.Count <= 1) return;
        // For example, with 3 tabs, index 2 wraps to 0.
        activeTabIndex = (activeTabIndex + 1) % tabsSource.Count;
        RefreshTabButtonStates(tabsSource);
        SpawnEntriesForCurrentTab(tabsSource);
    }

    public void PrevTab()
    {
        IReadOnlyList<UISettingsTabDefinition> tabsSource = GetTabsSource();
        if (tabsSource.Count <= 1) return;
        // Adding Count before the modulo keeps the result non-negative, because C# % keeps the
        // sign of the dividend. With 3 tabs, index 0 gives (0 - 1 + 3) % 3 = 2.
        activeTabIndex = (activeTabIndex - 1 + tabsSource.Count) % tabsSource.Count;
        RefreshTabButtonStates(tabsSource);
        SpawnEntriesForCurrentTab(tabsSource);
    }

    [ContextMenu("Rebuild Settings")]
    public void Rebuild()
    {
        // The provider is resolved again on every rebuild, so one that becomes available after the
        // first enable is picked up.
        ResolveProvider();

        if (contentRoot == null)
        {
            Debug.LogWarning($"{nameof(UISettingsScreen)}: contentRoot is not assigned.", this);
            return;
        }
        
        ApplyLocaleTextColor();

        IReadOnlyList<UISettingsTabDefinition> tabsSource = GetTabsSource();
        // Max(0, ...) keeps the clamp range valid when there are no tabs. The index becomes 0, and
        // SpawnEntriesForCurrentTab returns early on an empty source.
        activeTabIndex = Mathf.Clamp(activeTabIndex, 0, Mathf.Max(0, tabsSource.Count - 1));

        RefreshTabButtonStates(tabsSource);
        SpawnEntriesForCurrentTab(tabsSource);
    }

    public void ApplyButton()
    {
        ResolveProvider();
        // No rebuild follows, so the spawned entries keep their current state.
        if (resolvedProvider is IUISettingsActions actions) actions.ApplySettings();
        else Debug.LogWarning($"{nameof(UISettingsScreen)}: Provider does not implement IUISettingsActions.", this);
    }

    public void CancelButton()
    {
        ResolveProvider();
        if (resolvedProvider is IUISettingsActions actions)
        {
            actions.CancelSettings();
            // Rebuilds so the entries show the reverted values before the screen is hidden.
            Rebuild();
        }
        else Debug.LogWarning($"{nameof(UISettingsScreen)}: Provider does not implement IUISettingsActions.", this);
        // Runs in both branches, so Cancel always closes the screen, even when the provider has no
        // actions.
        gameObject.SetActive(false);
    }

    public void CancelNoClose()
    {
        ResolveProvider();
        if (resolvedProvider is IUISettingsActions actions)
        {
            actions.CancelSettings();
            Rebuild();
            return;
        }
        Debug.LogWarning($"{nameof(UISettingsScreen)}: Provider does not implement IUISettingsActions.", this);
    }

    public void DefaultsButton()
    {
        ResolveProvider();
        if (resolvedProvider is IUISettingsActions actions)
        {
            actions.RestoreDefaultSettings();
            Rebuild();
            return;
        }
        Debug.LogWarning($"{nameof(UISettingsScreen)}: Provider does not implement IUISettingsActions.", this);
    }

    /// <summary>
    /// Searches only the entries of the active tab and returns the first one with a matching Id.
    /// Destroyed or null slots are skipped.
    /// </summary>
    public bool TryGetEntry(string id, out UISettingEntry entry)
    {
        for (int i = 0; i < spawnedEntries.Count; i++)
        {
            if (spawnedEntries[i] != null && spawnedEntries[i].Id == id)
            {
                entry = spawnedEntries[i];
                return true;
            }
        }

        entry = null;
        return false;
    }

    private void SpawnEntriesForCurrentTab(IReadOnlyList<UISettingsTabDefinition> tabsSource)
    {
        // Clears first, so the old entries are removed even when the new tab ends up spawning
        // nothing.
        ClearSpawnedEntries();
        if (tabsSource.Count == 0 || contentRoot == null) return;

        IReadOnlyList<UISettingDefinition> definitions = tabsSource[activeTabIndex].definitions;
        for (int i = 0; i < definitions.Count; i++)
        {
            UISettingDefinition definition = definitions[i];
            // A definition whose type has no assigned prefab is skipped with a warning and
            // produces no entry.
            UISettingEntry prefab = GetPrefabForType(definition.type);
            if (prefab == null)
            {
                Debug.LogWarning($"{nameof(UISettingsScreen)}: Missing prefab for {definition.type}.", this);
                continue;
            }

            UISettingBinding binding = null;
            if (resolvedProvider != null)
            {
                // The bool result is ignored. Without a resolved provider the entry receives a
                // null binding.
                resolvedProvider.TryGetBinding(definition.id, out binding);
            }

            UISettingEntry entry = Instantiate(prefab, contentRoot);
            entry.Setup(definition, selectedTitleText, descriptionText, binding);
            // Both handlers are removed again in ClearSpawnedEntries before the entry is
            // destroyed.
            entry.ValueChanged += OnEntryValueChanged;
            entry.Selected += OnEntrySelected;
            spawnedEntries.Add(entry);
        }

        // Сброс скролла на верх при смене вкладки
        scrollAnimating = false;
        // Forces a layout pass so the content height already includes the new entries. Then the
        // position is set to 1, the top.
        if (contentScrollRect != null && contentScrollRect.content != null)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(contentScrollRect.content);
            contentScrollRect.verticalNormalizedPosition = 1f;
        }

        // Сразу выбираем первый постоянный элемент новой вкладки
        UISettingEntry firstPersistent = null;
        // Finds the first entry whose IsSelectableEntry is true, skipping entries that cannot take
        // focus.
        for (int i = 0; i < spawnedEntries.Count; i++)
        {
            if (spawnedEntries[i] != null && spawnedEntries[i].IsSelectableEntry)
            {
                firstPersistent = spawnedEntries[i];
                break;
            }
        }

        if (firstPersistent != null)
        {
            // Selects the entry at once and again through the EventSystem on the next frame.
            // Destroy is deferred to the end of the frame, so the old entries still exist in this
            // one.
            firstPersistent.Select();
            StartCoroutine(SelectFirstEntryNextFrame(firstPersistent.gameObject));
        }
    }

    private IEnumerator SelectFirstEntryNextFrame(GameObject target)
    {
        // Yielding null waits exactly one frame.
        yield return null;
        if (target != null && EventSystem.current != null)
            EventSystem.current.SetSelectedGameObject(target);
    }

    // Вызывается в Update — устанавливает фокус, если его потеряли и подключён геймпад
    private void RestoreGamepadFocusIfLost()
    {
        // Focus is forced back only while a gamepad is connected, so mouse users can leave nothing
        // selected.
        if (Gamepad.current == null || spawnedEntries.Count == 0) return;
        if (EventSystem.current == null) return;
        if (EventSystem.current.currentSelectedGameObject == null)
            SetInitialGamepadFocus();
    }

    // Ставит фокус на первый выбираемый элемент вкладки
    private void SetInitialGamepadFocus()
    {
        if (Gamepad.current == null || spawnedEntries.Count == 0) return;

        UISettingEntry targetEntry = null;

        // Ищем первый постоянный элемент
        for (int i = 0; i < spawnedEntries.Count; i++)
        {
            if (spawnedEntries[i] != null && spawnedEntries[i].IsSelectableEntry)
            {
                targetEntry = spawnedEntries[i];
                break;
            }
        }

        if (targetEntry == null) return;
        // Queued rather than set, so LateUpdate applies it once the EventSystem is not selecting.
        pendingEventSystemSelection = targetEntry.gameObject;
    }

    /// <summary>
    /// Зарегистрировать кнопку вкладки.
    /// </summary>
    public void RegisterTabButton(string tabId, UISettingsTabButton tabButton)
    {
        if (string.IsNullOrEmpty(tabId) || tabButton == null) return;
        // Overwrites any button previously registered under this id.
        registeredTabButtons[tabId] = tabButton;
    }

    /// <summary>
    /// Возвращает id текущей активной вкладки.
    /// </summary>
    public string GetActiveTabId()
    {
        IReadOnlyList<UISettingsTabDefinition> src = GetTabsSource();
        // Returns null when there are no tabs or the index is out of range.
        if (activeTabIndex < 0 || activeTabIndex >= src.Count) return null;
        return src[activeTabIndex].tabId;
    }

    private void RefreshTabButtonStates(IReadOnlyList<UISettingsTabDefinition> tabsSource)
    {
        // With no active id, every registered button is set to its inactive state.
        string activeId = activeTabIndex >= 0 && activeTabIndex < tabsSource.Count
            ? tabsSource[activeTabIndex].tabId
            : null;

        foreach (KeyValuePair<string, UISettingsTabButton> kvp in registeredTabButtons)
        {
            if (kvp.Value == null) continue;
            bool isActive = kvp.Key == activeId;
            // The active tab's button becomes non-interactable so it cannot be clicked again. All
            // other buttons are re-enabled.
            kvp.Value.SetState(isActive);

            Button btn = kvp.Value.GetComponent<Button>();
            if (btn != null)
                btn.interactable = !isActive;
        }
    }

    private IReadOnlyList<UISettingsTabDefinition> GetTabsSource()
    {
        // A tab-aware provider takes precedence over both the flat definitions and the serialized
        // tabs.
        if (resolvedProvider is IUISettingsTabProvider tabProvider)
        {
            return tabProvider.GetTabDefinitions();
        }

        if (resolvedProvider != null)
        {
            // Wraps all flat definitions in one tab with id "_all". A new list is built on every
            // call, and each tab operation calls this.
            IReadOnlyList<UISettingDefinition> allDefinitions = resolvedProvider.GetSettingsDefinitions();
            UISettingsTabDefinition syntheticTab = new UISettingsTabDefinition
            {
                tabId = "_all",
                tabLabel = "Settings"
            };

            for (int i = 0; i < allDefinitions.Count; i++)
            {
                syntheticTab.definitions.Add(allDefinitions[i]);
            }

            return new List<UISettingsTabDefinition> { syntheticTab };
        }

        // The serialized tabs are used only when no provider resolved.
        return tabs;
    }

    private void ResolveProvider()
    {
        // Reset first, so a provider from an earlier resolve is not kept when nothing resolves
        // now.
        resolvedProvider = null;

        if (settingsProviderOverride != null)
        {
            // The as cast yields null for a component that lacks the interface. The method then
            // returns without trying the service lookup.
            resolvedProvider = settingsProviderOverride as IUISettingsProvider;
            if (resolvedProvider == null)
            {
                Debug.LogWarning($"{nameof(UISettingsScreen)}: settingsProviderOverride does not implement IUISettingsProvider.", this);
            }
            return;
        }

        // When service use is off or ServiceLocator.I is null, the provider stays null and
        // GetTabsSource falls back to the serialized tabs.
        if (!useServiceProvider || ServiceLocator.I == null)
        {
            return;
        }

        resolvedProvider = ServiceLocator.I.GetService<IUISettingsProvider>();
    }

    private UISettingEntry GetPrefabForType(UISettingEntryType type)
    {
        switch (type)
        {
            case UISettingEntryType.TMPRODropdown: return tmproDropdownPrefab;
            case UISettingEntryType.Flag: return flagPrefab;
            case UISettingEntryType.Slider: return sliderPrefab;
            case UISettingEntryType.ButtonsSwitcher: return buttonsSwitcherPrefab;
            case UISettingEntryType.KeyBinding: return keyBindingPrefab;
            case UISettingEntryType.SectionHeader: return sectionHeaderPrefab;
            // An info entry falls back to the section header prefab when no info prefab is
            // assigned.
            case UISettingEntryType.InfoEntry: return infoEntryPrefab != null ? infoEntryPrefab : sectionHeaderPrefab;
            // Any other type yields null, and SpawnEntriesForCurrentTab skips the definition.
            default: return null;
        }
    }

    private void ClearSpawnedEntries()
    {
        // Dropping both references stops LateUpdate from selecting a destroyed entry, and makes
        // the next selection count as a change in Update.
        pendingEventSystemSelection = null;
        lastSelectedGameObject = null;

        for (int i = 0; i < spawnedEntries.Count; i++)
        {
            if (spawnedEntries[i] == null)
            {
                continue;
            }

            spawnedEntries[i].ValueChanged -= OnEntryValueChanged;
            spawnedEntries[i].Selected -= OnEntrySelected;

            // Destroy is deferred and only valid in play mode. A Rebuild run from the context menu
            // in the editor needs DestroyImmediate.
            if (Application.isPlaying)
            {
                Destroy(spawnedEntries[i].gameObject);
            }
            else
            {
                DestroyImmediate(spawnedEntries[i].gameObject);
            }
        }

        spawnedEntries.Clear();
    }

    /// <summary>
    /// Deselects every other entry so only one looks selected, queues the EventSystem selection for
    /// LateUpdate, and scrolls to the new entry.
    /// </summary>
    private void OnEntrySelected(UISettingEntry selected)
    {
        // Визуально снимаем выделение со всех остальных
        for (int i = 0; i < spawnedEntries.Count; i++)
        {
            if (spawnedEntries[i] != null && spawnedEntries[i] != selected)
                spawnedEntries[i].Deselect();
        }

        // Автоскролл к новому элементу
         pendingEventSystemSelection = selected != null ? selected.gameObject : null;
          if (selected != null)
              ScrollToEntry(selected);
    }

    private void OnEntryValueChanged(UISettingEntry entry)
    {
    }

    private void ApplyLocaleTextColor()
    {
    }

    private void OnSelectedLocaleChanged(Locale locale)
    {
        // Ignores locale changes while the screen is inactive. A later enable rebuilds anyway when
        // rebuildOnEnable is set.
        if (!isActiveAndEnabled)
        {
            return;
        }

        Rebuild();
    }

    /// <summary>
    /// Computes a normalized scroll target that brings the entry fully into view with scrollOffset
    /// margins, then lets UpdateScrollAnimation move toward it. Distances are measured downward
    /// from the content pivot, which is the content top when the pivot sits on the top edge.
    /// </summary>
    private void ScrollToEntry(UISettingEntry entry)
    {
        if (contentScrollRect == null || entry == null) return;

        RectTransform contentRT = contentScrollRect.content;
        // Берём viewport явно если задан, иначе сам компонент ScrollRect
        RectTransform viewportRT = contentScrollRect.viewport != null
            ? contentScrollRect.viewport
            : contentScrollRect.GetComponent<RectTransform>();
        RectTransform entryRT = entry.GetComponent<RectTransform>();

        if (contentRT == null || viewportRT == null || entryRT == null) return;

        Vector2 localPos;
        // A null camera treats the canvas as Screen Space Overlay when mapping world positions to
        // screen points and back.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            contentRT,
            RectTransformUtility.WorldToScreenPoint(null, entryRT.position),
            null,
            out localPos);

        float contentHeight = contentRT.rect.height;
        float viewportHeight = viewportRT.rect.height;
        float entryHeight = entryRT.rect.height;

        // Если контент помещается целиком — скроллить не нужно
        if (contentHeight <= viewportHeight) return;

        // Converts the entry pivot's local y into the distance from the content top down to the
        // entry's top edge, using the entry's pivot.y.
        float entryTop = -localPos.y - (entryHeight * (1f - entryRT.pivot.y));
        float entryBottom = entryTop + entryHeight;

        // A normalized position of 1 is the top, so the scrolled distance is (1 - pos) * range.
        // For example, with a range of 1000 and pos 0.75, the visible area starts 250 units down.
        float visibleTop = (1f - contentScrollRect.verticalNormalizedPosition) * (contentHeight - viewportHeight);
        float visibleBottom = visibleTop + viewportHeight;

        float targetNormalized;

        // The entry sits above the visible area plus margin, so its top minus the offset is
        // aligned to the viewport top. For example, entryTop 100 with offset 100 gives Max(0, 0) =
        // 0, so the target is 1 (top).
        if (entryTop - scrollOffset < visibleTop)
        {
            targetNormalized = 1f - Mathf.Max(0f, entryTop - scrollOffset) / (contentHeight - viewportHeight);
        }
        else if (entryBottom + scrollOffset > visibleBottom)
        {
            // The entry sits below, so its bottom plus the offset is aligned to the viewport
            // bottom. For example, content 1600, viewport 600, entryBottom 900 and offset 100 give
            // (1000 - 600) / 1000 = 0.4, so the target is 0.6.
            targetNormalized = 1f - (entryBottom + scrollOffset - viewportHeight) / (contentHeight - viewportHeight);
        }
        else
        {
            // The entry is already visible with margins on both sides, so no scroll is needed.
            return;
        }

        targetScrollNormalized = Mathf.Clamp01(targetNormalized);
        scrollAnimating = true;
    }

    private void UpdateScrollAnimation()
    {
        if (!scrollAnimating || contentScrollRect == null) return;

        // Uses unscaled time, so scrolling still animates while Time.timeScale is 0. Each frame
        // closes a fixed fraction of the gap; for example, speed 8 at 0.016 s closes about 12.8
        // percent.
        contentScrollRect.verticalNormalizedPosition = Mathf.Lerp(
            contentScrollRect.verticalNormalizedPosition,
            targetScrollNormalized,
            Time.unscaledDeltaTime * scrollSmoothSpeed);

        // The Lerp never quite reaches the target, so the position snaps once it is within 0.001.
        if (Mathf.Abs(contentScrollRect.verticalNormalizedPosition - targetScrollNormalized) < 0.001f)
        {
            contentScrollRect.verticalNormalizedPosition = targetScrollNormalized;
            scrollAnimating = false;
        }
    }

    private void ScrollWithRightStick()
    {
        if (contentScrollRect == null) return;

        Gamepad gamepad = Gamepad.current;
        if (gamepad == null) return;

        float input = gamepad.rightStick.ReadValue().y;
        if (Mathf.Abs(input) < rightStickDeadzone) return;

        // Manual stick input cancels any running auto-scroll animation.
        scrollAnimating = false;

        float contentHeight = contentScrollRect.content != null ? contentScrollRect.content.rect.height : 0f;
        RectTransform viewport = contentScrollRect.viewport != null
            ? contentScrollRect.viewport
            : contentScrollRect.GetComponent<RectTransform>();
        float viewportHeight = viewport != null ? viewport.rect.height : 0f;
        float scrollableRange = contentHeight - viewportHeight;

        if (scrollableRange <= 0f) return;

        // Stick up (positive y) raises the normalized position toward the top. For example, input
        // 1, speed 600, dt 0.02 and a range of 1200 add 0.01 per frame.
        contentScrollRect.verticalNormalizedPosition = Mathf.Clamp01(
            contentScrollRect.verticalNormalizedPosition + input * rightStickScrollSpeed * Time.unscaledDeltaTime / scrollableRange);
    }

    /// <summary>
    /// Returns the entry that is the target itself or contains it, so selections on inner controls
    /// map to their entry.
    /// </summary>
    private UISettingEntry FindEntryForGameObject(GameObject target)
    {
        if (target == null) return null;
        for (int i = 0; i < spawnedEntries.Count; i++)
        {
            UISettingEntry entry = spawnedEntries[i];
            if (entry == null) continue;
            if (entry.gameObject == target || target.transform.IsChildOf(entry.transform))
                return entry;
            // Проверяем дочерние Selectable внутри entry (напр. dropdown внутри dropdown-entry)
            Selectable sel = entry.GetComponent<Selectable>();
            if (sel != null && (sel.gameObject == target || target.transform.IsChildOf(sel.transform)))
                return entry;
        }
        return null;
    }

    private void EnableTabActions()
    {
        // Нечего энейблить — input handled manually via input actions polling.
    }

    private void DisableTabActions()
    {
        // no-op
    }
}
