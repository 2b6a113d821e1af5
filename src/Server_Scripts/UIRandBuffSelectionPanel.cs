/*
 * Runs the local player's buff choice: level-ups of the local team and building requests are
 * queued as SelectionRequest items, and UpdateBuffs turns the head of the queue into up to three
 * cards generated by TeamUnitBuffPresetService. A request stays in the queue while it is shown and
 * leaves it only when a card is activated, when it is skipped, or when it yields no usable
 * presets. A card can be picked by click, by the hotkeys 1–3 or by gamepad shoulder focus. The
 * pick either applies the buff through a server RPC or bans it for the session, and then the next
 * request is shown or the panel closes. Reroll, skip and ban charges are loaded lazily from
 * bonuses and can be raised by client RPCs. A single-player pause is requested while the panel is
 * shown and released when it hides or the component is disabled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using UnityEngine;
using System.Linq;
using Unity.Netcode;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;
using TMPro;
using UnityEngine.Localization;

public class UIRandBuffSelectionPanel : MatchNetworkObject
{
    [SerializeField] private UIRandBuffSelectionButton buffButtonPrefab;
    [SerializeField] private Transform buttonsContainer;
    [SerializeField] private GameObject buttonsLayout;
    [SerializeField] private Button rerollButton;
    [SerializeField] private Button skipButton;
    [SerializeField] private Button banPerSessionButton;
    /// <summary>
    /// Real-time seconds to wait for the card disappear animation before an activation or skip
    /// takes effect; WaitForSecondsRealtime keeps this working while the game is paused.
    /// </summary>
    [SerializeField] private float cardDisappearDuration = 0.5f;
    /// <summary>
    /// Mirrors selectionQueue.Count after every change, so it includes the request currently on
    /// screen.
    /// </summary>
    [SerializeField] private int pendingSelections;

    private readonly List<UIRandBuffSelectionButton> _instantiatedButtons = new();

    /// <summary>
    /// Index 0 is normally the request on screen; it is removed only by ExecuteActivation,
    /// DelayedSkip or UpdateBuffs when it produced no cards.
    /// </summary>
    private readonly List<SelectionRequest> selectionQueue = new();
    /// <summary>
    /// Set before the cards are built so SetupButton can read the building data; null means nothing
    /// is on offer, which disables reroll, skip and ban.
    /// </summary>
    private SelectionRequest activeRequest;

    /// <summary>
    /// Records that the panel was shown or about to show when an outside hide happened; it also
    /// stops HandleLevelUp from popping the panel open while hidden.
    /// </summary>
    private bool wasVisibleBeforeSwitch;
    /// <summary>
    /// Pairs each RequestSingleplayerPause with exactly one ReleaseSingleplayerPause.
    /// </summary>
    private bool isPausedForBuffSelection;
    private Coroutine showDelayCoroutine;
    /// <summary>
    /// Set when UpdateBuffs had to defer, so the next successful UpdateBuffs shows the cards at
    /// once instead of after the delay.
    /// </summary>
    private bool wasBuildingPanelBlocking;
    private bool wasSpinnerBlocking;
    /// <summary>
    /// True when the last setup created at least one card; it is read by UpdateBuffs and
    /// RefreshActionButtons.
    /// </summary>
    private bool lastSetupHadValidBuffs;
    /// <summary>
    /// Copy of the last non-empty suggestions, used to rebuild the same cards after a hide
    /// destroyed them, without rolling new ones.
    /// </summary>
    private List<TeamUnitBuffPresetService.BuffSuggestion> _savedSuggestionsForRestore;

    private enum SelectionSource { LevelUp, Shrine, Building }

    /// <summary>
    /// Static flag written only by SetPanelVisible and OnDisable; it gates the hotkeys in Update
    /// and the gamepad refocus.
    /// </summary>
    public static bool IsBuffPanelActive { get; private set; }

    /// <summary>
    /// -1 means not yet loaded from bonuses; each Try/Add method and RefreshActionButtons loads the
    /// value on first use. 0 hides the matching button.
    /// </summary>
    private int _rerollsRemaining = -1;
    private int _skipsRemaining = -1;
    private int _bansRemaining = -1;
    /// <summary>
    /// When true, the next activation bans the preset for the session instead of applying it.
    /// </summary>
    private bool _isBanMode = false;

    private InputAction _navPrevAction;
    private InputAction _navNextAction;
    /// <summary>
    /// Index into the GetNavigableButtons list; -1 means nothing is focused yet, so the first
    /// shoulder press jumps to an end of the list.
    /// </summary>
    private int _gamepadIndex = -1;
    private bool _navActionsSubscribed;
    /// <summary>
    /// Blocks a second activation while the first waits out the disappear animation.
    /// </summary>
    private bool isActivatingPreset;

    /// <summary>
    /// One pending choice. presetsGenerator, when set, is called again each time a building request
    /// is shown, so its list can be refreshed.
    /// </summary>
    private class SelectionRequest
    {
        public SelectionSource source;
        public HouseType houseType;
        public PlayerTeam team;
        public IReadOnlyList<TeamUnitBuffPreset> allowedPresets;
        public Func<IReadOnlyList<TeamUnitBuffPreset>> presetsGenerator;
        public int buffsCount;
        public int buildingUniqueLevel;
    }

    private void OnEnable()
    {
        // PlayerGameDataManager.I is dereferenced with no null check, so it must exist before this
        // component is enabled.
        PlayerGameDataManager.I.OnLevelUp += HandleLevelUp;

        if (rerollButton != null)
        {
            rerollButton.onClick.AddListener(TryReroll);
        }

        if (skipButton != null)
        {
            skipButton.onClick.AddListener(TrySkip);
        }

        if (banPerSessionButton != null)
        {
            banPerSessionButton.onClick.AddListener(TryToggleBanMode);
        }

        InputSystem.onDeviceChange += OnInputDeviceChange;
    }

    /// <summary>
    /// Besides removing the subscriptions, this resets per-display state, destroys the cards and
    /// releases the pause, so disabling mid-choice does not leave the game paused. The queue,
    /// activeRequest and charge counts are kept.
    /// </summary>
    private void OnDisable()
    {
        PlayerGameDataManager.I.OnLevelUp -= HandleLevelUp;

        if (rerollButton != null)
        {
            rerollButton.onClick.RemoveListener(TryReroll);
        }

        if (skipButton != null)
        {
            skipButton.onClick.RemoveListener(TrySkip);
        }

        if (banPerSessionButton != null)
        {
            banPerSessionButton.onClick.RemoveListener(TryToggleBanMode);
        }

        InputSystem.onDeviceChange -= OnInputDeviceChange;

        _isBanMode = false;
        isActivatingPreset = false;
        _savedSuggestionsForRestore = null;

        ClearButtons();
        UnsubscribeNavActions();
        IsBuffPanelActive = false;

        if (showDelayCoroutine != null)
        {
            StopCoroutine(showDelayCoroutine);
            showDelayCoroutine = null;
        }

        RestoreTimeScaleIfPaused();
    }

    // Точка входа для очереди запросов на новый выбор баффов
    public void UpdateBuffs()
    {
        // Проверяем, есть ли активный запрос на выбор здания, если да - то ассинхронно ждем выбор жителей
        if (UIBuildingPanel.I != null && UIBuildingPanel.I.HasPendingSelection)
        {
            // The request stays queued and the pending delayed show is cancelled; a later
            // UpdateBuffs call picks the queue up again.
            wasBuildingPanelBlocking = true;
            if (showDelayCoroutine != null)
            {
                StopCoroutine(showDelayCoroutine);
                showDelayCoroutine = null;
            }
            return;
        }

        if (RandomItemPanel.IsSpinnerActive)
        {
            wasSpinnerBlocking = true;
            if (showDelayCoroutine != null)
            {
                StopCoroutine(showDelayCoroutine);
                showDelayCoroutine = null;
            }
            return;
        }

        // If cards were already showing (reroll, next request) or a block was just lifted, the new
        // cards show at once; otherwise they show after DelayedShowPanel's delay.
        bool wasPanelActive = IsBuffPanelActive || wasBuildingPanelBlocking || wasSpinnerBlocking;
        wasBuildingPanelBlocking = false;
        wasSpinnerBlocking = false;

        if (showDelayCoroutine != null)
        {
            StopCoroutine(showDelayCoroutine);
            showDelayCoroutine = null;
        }

        var team = PlayerGameDataManager.I.GetLocalPlayerTeam();

        while (selectionQueue.Count > 0)
        {
            var request = selectionQueue[0];
            // Non-positive counts default to 3 and the result is clamped to 1..3. For example 0
            // becomes 3, 5 becomes 3 and 2 stays 2.
            int targetCount = Mathf.Clamp(request.buffsCount > 0 ? request.buffsCount : 3, 1, 3);

            // Устанавливаем текущий активный запрос до FreeUpdate, чтобы кнопки Reroll/Skip показались сразу
            activeRequest = request;

            // Building requests draw from their allowed list, refreshed by the generator unless it
            // returns null or empty. Level-up and shrine requests use the general generator.
            if (request.source == SelectionSource.Building && request.allowedPresets != null && request.allowedPresets.Count > 0)
            {
                if (request.presetsGenerator != null)
                {
                    var updatedPresets = request.presetsGenerator();
                    if (updatedPresets != null && updatedPresets.Count > 0)
                        request.allowedPresets = updatedPresets;
                }

                FreeUpdate(team, request.allowedPresets, targetCount);
            }
            else
            {
                bool fromShrine = request.source == SelectionSource.Shrine;
                FreeUpdate(team, fromShrine, targetCount);
            }

            // At least one card was built, so the request stays at the head of the queue until it
            // is activated or skipped.
            if (lastSetupHadValidBuffs)
            {
                pendingSelections = selectionQueue.Count;

                if (wasPanelActive)
                {
                    SetPanelVisible(true);
                    ForceAppearAllActive();
                    RefreshActionButtons();
                    SetBuffSelectionPause(true);
                }
                else
                {
                    showDelayCoroutine = StartCoroutine(DelayedShowPanel());
                }
                return;
            }

            // No usable presets: the request is dropped and the loop tries the next one. With [A,
            // B] and A empty, A is removed and B is shown.
            if (activeRequest == request) activeRequest = null;
            selectionQueue.RemoveAt(0);
            pendingSelections = selectionQueue.Count;
        }

        // The queue is drained, so the panel hides and the pause is released.
        activeRequest = null;
        wasVisibleBeforeSwitch = false;
        RefreshActionButtons();
        SetPanelVisible(false);
        SetBuffSelectionPause(false);
    }

    /// <summary>
    /// Handles an outside hide/show. Hiding records whether the panel was up and destroys the
    /// cards. Showing rebuilds the saved cards of the active request, processes the queue, or
    /// restores the previous visibility, in that order of preference.
    /// </summary>
    public void SwitchLayoutVisibility(bool visible)
    {
        if (visible)
        {
            if (UIBuildingPanel.I != null && UIBuildingPanel.I.HasPendingSelection)
            {
                return;
            }

            if (activeRequest != null)
            {
                if (showDelayCoroutine != null)
                {
                    StopCoroutine(showDelayCoroutine);
                    showDelayCoroutine = null;
                }

                // Rebuilds the cards from the saved copy so that re-showing does not consume a new
                // random roll; hotkey indices are reassigned in the same order as before.
                if (_savedSuggestionsForRestore != null && _savedSuggestionsForRestore.Count > 0)
                {
                    ClearButtons();
                    foreach (var suggestion in _savedSuggestionsForRestore)
                    {
                        if (suggestion.preset == null) continue;

                        var button = Instantiate(buffButtonPrefab, buttonsContainer);
                        SetupButton(button, suggestion);
                        button.SetHotkeyIndex(_instantiatedButtons.Count);
                        _instantiatedButtons.Add(button);
                    }
                    lastSetupHadValidBuffs = _instantiatedButtons.Count > 0;
                }

                SetPanelVisible(true);
                ForceAppearAllActive();
                RefreshActionButtons();
                SetBuffSelectionPause(true);
                wasVisibleBeforeSwitch = false;
                return;
            }

            if (selectionQueue.Count > 0)
            {
                UpdateBuffs();
                return;
            }

            if (wasVisibleBeforeSwitch)
            {
                SetPanelVisible(true);
                RefreshActionButtons();
            }

            return;
        }

        // A pending delayed show counts as visible, so the cards come back when the panel is shown
        // again.
        wasVisibleBeforeSwitch = IsBuffPanelActive || showDelayCoroutine != null;

        if (showDelayCoroutine != null)
        {
            StopCoroutine(showDelayCoroutine);
            showDelayCoroutine = null;
        }

        SetPanelVisible(false);
    }

    private void HandleLevelUp(PlayerTeam team, int newLevel)
    {
        // Only the local team's level-ups queue a choice. They go to the back of the queue and
        // offer three cards.
        if (team != PlayerGameDataManager.I.localPlayerTeam)
        {
            return;
        }

        EnqueueSelection(new SelectionRequest
        {
            source = SelectionSource.LevelUp,
            team = team,
            allowedPresets = null,
            buffsCount = 3
        }, appendToEnd: true);

        // The panel opens now only if nothing is shown, no delayed show is pending and no outside
        // hide is active; otherwise the request waits in the queue.
        if (!IsBuffPanelActive && showDelayCoroutine == null && !wasVisibleBeforeSwitch)
            UpdateBuffs();
    }

    /// Добавляет запрос на показ баффов из здания.
    public void EnqueueBuildingSelection(
        PlayerTeam team,
        IReadOnlyList<TeamUnitBuffPreset> allowedPresets,
        int buffsCount,
        HouseType _houseType,
        int buildingUniqueLevel = 0,
        Func<IReadOnlyList<TeamUnitBuffPreset>> presetsGenerator = null)
    {
        // A building request with no presets is ignored, and nothing is queued.
        if (allowedPresets == null || allowedPresets.Count == 0)
            return;

        int clampedCount = Mathf.Clamp(buffsCount, 1, 3);

        var request = new SelectionRequest
        {
            source = SelectionSource.Building,
            team = team,
            houseType = _houseType,
            allowedPresets = allowedPresets, 
            presetsGenerator = presetsGenerator, 
            buffsCount = clampedCount,
            buildingUniqueLevel = buildingUniqueLevel
        };

        // Building requests jump ahead of level-up requests; see EnqueueSelection for where they
        // land.
        EnqueueSelection(request, appendToEnd: false);

        // Marks the request as a building request so UpdateBuffs shows it without the opening
        // delay.
        wasBuildingPanelBlocking = true;
        if (!IsBuffPanelActive)
            UpdateBuffs();
    }

    /// <summary>
    /// Appends, or inserts at the front. If a request is on screen it inserts at index 1 so the
    /// displayed head stays in place: with [A shown, B], a building request C gives [A, C, B].
    /// </summary>
    private void EnqueueSelection(SelectionRequest request, bool appendToEnd)
    {
        if (appendToEnd || selectionQueue.Count == 0)
            selectionQueue.Add(request);
        else if (buttonsLayout != null && buttonsLayout.activeSelf && activeRequest != null)
            selectionQueue.Insert(1, request);
        else
            selectionQueue.Insert(0, request);

        pendingSelections = selectionQueue.Count;
    }

    /// <summary>
    /// Legacy-Input hotkeys, read only while the panel is active. The early returns handle one key
    /// per frame: Tab rerolls, 1–3 pick cards, 4 skips and 5 toggles ban mode.
    /// </summary>
    private void Update()
    {
        if (!IsBuffPanelActive) return;

        if (Input.GetKeyDown(KeyCode.Tab))
        {
            TryReroll();
            return;
        }

        if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1))
        {
            // Card order matches the hotkey index set in SetupFromSuggestions, so key 1 is always
            // _instantiatedButtons[0].
            TryActivateButton(_instantiatedButtons.Count > 0 ? _instantiatedButtons[0] : null);
            return;
        }

        if (Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2))
        {
            TryActivateButton(_instantiatedButtons.Count > 1 ? _instantiatedButtons[1] : null);
            return;
        }

        if (Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.Keypad3))
        {
            TryActivateButton(_instantiatedButtons.Count > 2 ? _instantiatedButtons[2] : null);
            return;
        }

        if (Input.GetKeyDown(KeyCode.Alpha4) || Input.GetKeyDown(KeyCode.Keypad4))
        {
            TrySkip();
            return;
        }

        if (Input.GetKeyDown(KeyCode.Alpha5) || Input.GetKeyDown(KeyCode.Keypad5))
        {
            TryToggleBanMode();
            return;
        }
    }

    private void TryActivateButton(UIRandBuffSelectionButton btn)
    {
        // A missing card (fewer than three built) or an inactive one is ignored.
        if (btn == null) return;
        if (!btn.gameObject.activeInHierarchy) return;
        btn.OnClick();
    }

    private void TryToggleBanMode()
    {
        // Needs a request on screen and a ban charge left; otherwise ban mode cannot be turned on.
        if (activeRequest == null) return;
        if (_bansRemaining < 0) InitBans();
        if (_bansRemaining <= 0) return;

        _isBanMode = !_isBanMode;
        RefreshBanButton();
    }

    /// <summary>
    /// Ban mode is shown by keeping the ban button selected in the EventSystem. On leaving ban
    /// mode, focus is cleared only if the ban button holds it, so another focused control keeps
    /// focus.
    /// </summary>
    private void RefreshBanButton()
    {
        if (banPerSessionButton == null) return;
        if (_isBanMode)
        {
            banPerSessionButton.Select();
        }
        else
        {
            // Убираем фокус если кнопка больше не должна быть выбрана
            if (EventSystem.current != null &&
                EventSystem.current.currentSelectedGameObject == banPerSessionButton.gameObject)
                EventSystem.current.SetSelectedGameObject(null);
        }
    }

    /// <summary>
    /// Both overloads clamp to 1..3 again and pass the generated suggestions to
    /// SetupFromSuggestions.
    /// </summary>
    private void FreeUpdate(PlayerTeam team, bool fromShrine, int count)
    {
        int clampedCount = Mathf.Clamp(count, 1, 3);
        var suggestions = TeamUnitBuffPresetService.I.GenerateRandomPresetsForTeam(team, clampedCount, fromShrine);
        SetupFromSuggestions(suggestions);
    }

    private void FreeUpdate(PlayerTeam team, IReadOnlyList<TeamUnitBuffPreset> allowedPresets, int count)
    {
        int clampedCount = Mathf.Clamp(count, 1, 3);
        var suggestions = TeamUnitBuffPresetService.I.GenerateRandomPresetsFromListForTeam(team, allowedPresets, clampedCount);
        SetupFromSuggestions(suggestions);
    }

    private void ClearButtons()
    {
        // Destroy is deferred to the end of the frame, but the list is emptied now, so later code
        // never sees the old cards.
        foreach (var button in _instantiatedButtons)
        {
            Destroy(button.gameObject);
        }
        _instantiatedButtons.Clear();
    }

    /// <summary>
    /// Null presets are skipped before a hotkey index is assigned, so indices stay contiguous:
    /// suggestions [X, null, Y] give X with index 0 and Y with index 1.
    /// </summary>
    private void SetupFromSuggestions(IReadOnlyList<TeamUnitBuffPresetService.BuffSuggestion> suggestions)
    {
        ClearButtons();

        if (suggestions != null)
        {
            foreach (var suggestion in suggestions)
            {
                if (suggestion.preset == null) continue;

                var button = Instantiate(buffButtonPrefab, buttonsContainer);
                SetupButton(button, suggestion);
                button.SetHotkeyIndex(_instantiatedButtons.Count);
                _instantiatedButtons.Add(button);
            }
        }

        lastSetupHadValidBuffs = _instantiatedButtons.Count > 0;
        // The copy is kept only when some card was built, so a restore never reuses an empty
        // result.
        _savedSuggestionsForRestore = lastSetupHadValidBuffs && suggestions != null
            ? new List<TeamUnitBuffPresetService.BuffSuggestion>(suggestions)
            : null;
    }

    private void SetupButton(UIRandBuffSelectionButton button, TeamUnitBuffPresetService.BuffSuggestion suggestion)
    {
        if (button == null) return;

        try
        {
            var preset = suggestion.preset;
            if (preset == null)
            {
                button.gameObject.SetActive(false);
                return;
            }

            // Only building requests pass their house type and unique level to the card; other
            // sources pass None and 0.
            var _houseType = activeRequest != null && activeRequest.source == SelectionSource.Building
                ? activeRequest.houseType
                : HouseType.None;

            var _buildingUniqueLevel = activeRequest != null && activeRequest.source == SelectionSource.Building
                ? activeRequest.buildingUniqueLevel
                : 0;

            button.Setup(preset, suggestion.rarity, suggestion.encodedWeaponMods, this, _houseType, _buildingUniqueLevel);
        }
        catch (Exception ex)
        {
            Debug.LogError($"Error setting up buff button for preset {suggestion.preset?.SystemId}: {ex}");
        }
    }

    private IEnumerator DelayedShowPanel()
    {
        // With pause on buff selection enabled, the panel opens after 0.7 real seconds; otherwise
        // the wait is zero.
        float delay = GameSettingsManager.I.PauseOnBuffSelection ? 0.7f : 0f;
        yield return new WaitForSecondsRealtime(delay);

        // Cleared before showing, so the code that checks showDelayCoroutine stops treating a show
        // as pending.
        showDelayCoroutine = null;
        SetPanelVisible(true);

        // Waits one frame after showing before the appear animations, the action buttons and the
        // pause.
        yield return null;

        ForceAppearAllActive();
        RefreshActionButtons();
        SetBuffSelectionPause(true);
    }

    private void ForceAppearAllActive()
    {
        foreach (var btn in _instantiatedButtons)
        {
            // Cards deactivated by SetupButton are left out of the animation.
            if (btn.gameObject.activeSelf)
                btn.PlayAppear();
        }
    }

    /// <summary>
    /// Called with the clicked card: it plays the selected and disappear animations, hides
    /// reroll/skip/ban and applies the choice after cardDisappearDuration. With no card it applies
    /// at once. It returns false for a null preset or while another activation is pending.
    /// </summary>
    public bool ActivatePreset(TeamUnitBuffPreset preset, TeamUnitBuffPreset.Rarity rarity, string encodedWeaponMods = "", UIRandBuffSelectionButton activatedButton = null)
    {
        if (preset == null) return false;

        if (isActivatingPreset)
        {
            return false;
        }

        isActivatingPreset = true;

        if (activatedButton != null)
        {
            activatedButton.PlaySelected();
            PlayDisappearForOthers(activatedButton);
            HideActionButtons();
            StartCoroutine(DelayedActivatePreset(preset, rarity, encodedWeaponMods));
            return true;
        }

        isActivatingPreset = false;
        ExecuteActivation(preset, rarity, encodedWeaponMods);
        return true;
    }

    private void PlayDisappearForOthers(UIRandBuffSelectionButton except)
    {
        foreach (var btn in _instantiatedButtons)
        {
            if (btn != except && btn.gameObject.activeSelf)
                btn.PlayDisappear();
        }
    }

    /// <summary>
    /// Clears UI focus so a gamepad cannot press a button that was just hidden.
    /// </summary>
    private void HideActionButtons()
    {
        if (rerollButton != null) rerollButton.gameObject.SetActive(false);
        if (skipButton != null) skipButton.gameObject.SetActive(false);
        if (banPerSessionButton != null) banPerSessionButton.gameObject.SetActive(false);
        EventSystem.current?.SetSelectedGameObject(null);
    }

    private IEnumerator DelayedActivatePreset(TeamUnitBuffPreset preset, TeamUnitBuffPreset.Rarity rarity, string encodedWeaponMods)
    {
        yield return new WaitForSecondsRealtime(cardDisappearDuration);
        // The guard is lifted before ExecuteActivation, because that call may build the next
        // request's cards, which must accept a pick.
        isActivatingPreset = false;
        ExecuteActivation(preset, rarity, encodedWeaponMods);
    }

    private void ExecuteActivation(TeamUnitBuffPreset preset, TeamUnitBuffPreset.Rarity rarity, string encodedWeaponMods)
    {
        var team = PlayerGameDataManager.I.GetLocalPlayerTeam();

        // In ban mode the pick uses a ban charge and session-bans the preset, nothing is applied,
        // and ban mode turns off.
        if (_isBanMode)
        {
            _isBanMode = false;
            _bansRemaining--;
            TeamUnitBuffPresetService.I.AddSessionBan(preset.SystemId);
        }
        else
        {
            TeamUnitBuffPresetService.I.ApplyPresetForTeamServerRpc(team, preset.SystemId, rarity, encodedWeaponMods);
            TeamUnitBuffPresetService.I.NotifyPendingChoice(team, preset);
        }

        if (activeRequest != null)
        {
            // The request is removed by reference, because a building request may have been
            // inserted around it while the animation ran.
            selectionQueue.Remove(activeRequest);
            activeRequest = null;
        }
        else if (selectionQueue.Count > 0)
        {
            selectionQueue.RemoveAt(0);
        }

        pendingSelections = selectionQueue.Count;

        // More requests waiting: the next one is shown right away, because IsBuffPanelActive is
        // still true at this point.
        if (selectionQueue.Count > 0)
        {
            UpdateBuffs();
            return;
        }

        _savedSuggestionsForRestore = null;
        wasVisibleBeforeSwitch = false;
        RefreshActionButtons();
        SetPanelVisible(false);
        SetBuffSelectionPause(false);
    }

    private void SetBuffSelectionPause(bool panelVisible)
    {
        // Pauses only when UIManager reports a single-player pause applies. The release happens
        // only if this panel made the request, so other pause users are not affected.
        if (panelVisible && !isPausedForBuffSelection && UIManager.I.ShouldSingleplayerPause())
        {
            isPausedForBuffSelection = true;
            UIManager.I.RequestSingleplayerPause();
        }
        else if (!panelVisible && isPausedForBuffSelection)
        {
            isPausedForBuffSelection = false;
            UIManager.I.ReleaseSingleplayerPause();
        }
    }

    /// <summary>
    /// Used by OnDisable to drop this panel's pause request, if it holds one, without touching
    /// anything else.
    /// </summary>
    private void RestoreTimeScaleIfPaused()
    {
        if (!isPausedForBuffSelection) return;
        isPausedForBuffSelection = false;
        UIManager.I.ReleaseSingleplayerPause();
    }

    /// <summary>
    /// Hiding destroys the cards, so showing again needs a rebuild, either by UpdateBuffs or from
    /// _savedSuggestionsForRestore.
    /// </summary>
    private void SetPanelVisible(bool visible)
    {
        IsBuffPanelActive = visible;

        if (visible)
        {
            _gamepadIndex = -1;
            EventSystem.current?.SetSelectedGameObject(null);
            SubscribeNavActions();
        }
        else
        {
            ClearButtons();
            UnsubscribeNavActions();
            _gamepadIndex = -1;
            EventSystem.current?.SetSelectedGameObject(null);
        }
    }

    private void SubscribeNavActions()
    {
        // The guard stops double subscription, which would run each shoulder handler twice per
        // press.
        if (_navActionsSubscribed) return;

        // The actions are created once, bound to the gamepad shoulders, and reused; they are only
        // enabled while the panel is visible.
        if (_navPrevAction == null)
        {
            _navPrevAction = new InputAction("NavPrev", InputActionType.Button);
            _navPrevAction.AddBinding("<Gamepad>/leftShoulder");
        }
        if (_navNextAction == null)
        {
            _navNextAction = new InputAction("NavNext", InputActionType.Button);
            _navNextAction.AddBinding("<Gamepad>/rightShoulder");
        }

        _navPrevAction.Enable();
        _navNextAction.Enable();
        _navPrevAction.performed += OnNavPrev;
        _navNextAction.performed += OnNavNext;
        _navActionsSubscribed = true;
    }

    private void UnsubscribeNavActions()
    {
        if (!_navActionsSubscribed) return;

        if (_navPrevAction != null) { _navPrevAction.performed -= OnNavPrev; _navPrevAction.Disable(); }
        if (_navNextAction != null) { _navNextAction.performed -= OnNavNext; _navNextAction.Disable(); }
        _navActionsSubscribed = false;
    }

    /// <summary>
    /// Built fresh on each press, in the order cards, reroll, skip, ban, and limited to active
    /// objects, since the set changes as buttons hide.
    /// </summary>
    private List<GameObject> GetNavigableButtons()
    {
        var list = new List<GameObject>();
        foreach (var btn in _instantiatedButtons)
            if (btn.gameObject.activeInHierarchy)
                list.Add(btn.gameObject);
        if (rerollButton != null && rerollButton.gameObject.activeInHierarchy)
            list.Add(rerollButton.gameObject);
        if (skipButton != null && skipButton.gameObject.activeInHierarchy)
            list.Add(skipButton.gameObject);
        if (banPerSessionButton != null && banPerSessionButton.gameObject.activeInHierarchy)
            list.Add(banPerSessionButton.gameObject);
        return list;
    }

    private void OnNavPrev(InputAction.CallbackContext ctx)
    {
        var buttons = GetNavigableButtons();
        if (buttons.Count == 0) return;
        // The first press focuses the last item; after that the index wraps backward. With 4
        // items, index 0 becomes (0 - 1 + 4) % 4 = 3.
        _gamepadIndex = _gamepadIndex < 0 ? buttons.Count - 1 : (_gamepadIndex - 1 + buttons.Count) % buttons.Count;
        EventSystem.current?.SetSelectedGameObject(buttons[_gamepadIndex]);
    }

    private void OnNavNext(InputAction.CallbackContext ctx)
    {
        var buttons = GetNavigableButtons();
        if (buttons.Count == 0) return;
        // The first press focuses item 0; after that the index wraps forward. With 4 items, index
        // 3 becomes 0.
        _gamepadIndex = _gamepadIndex < 0 ? 0 : (_gamepadIndex + 1) % buttons.Count;
        EventSystem.current?.SetSelectedGameObject(buttons[_gamepadIndex]);
    }

    private void OnInputDeviceChange(InputDevice device, InputDeviceChange change)
    {
        // Only gamepad changes matter, and only while the panel is shown.
        if (device is not Gamepad || !IsBuffPanelActive) return;

        if (change == InputDeviceChange.Added || change == InputDeviceChange.Reconnected)
        {
            var buttons = GetNavigableButtons();
            if (buttons.Count > 0)
            {
                // Gives a newly connected pad a focus target and pulls a stale index into range:
                // index 5 with 3 items becomes 2.
                _gamepadIndex = _gamepadIndex < 0 ? 0 : Mathf.Clamp(_gamepadIndex, 0, buttons.Count - 1);
                EventSystem.current?.SetSelectedGameObject(buttons[_gamepadIndex]);
            }
        }
        else if (change == InputDeviceChange.Disconnected || change == InputDeviceChange.Removed)
        {
            // Focus is cleared only when no gamepad is left.
            if (Gamepad.current == null)
                EventSystem.current?.SetSelectedGameObject(null);
        }
    }

    /// <summary>
    /// Each action button shows only while a request has cards on screen and its charge count is
    /// above zero; ban mode is cancelled when bans cannot be used.
    /// </summary>
    private void RefreshActionButtons()
    {
        if (_rerollsRemaining < 0) InitRerolls();
        if (_skipsRemaining < 0) InitSkips();
        if (_bansRemaining < 0) InitBans();

        bool hasBuffsToShow = activeRequest != null && lastSetupHadValidBuffs;

        if (rerollButton != null) rerollButton.gameObject.SetActive(hasBuffsToShow && _rerollsRemaining > 0);
        if (skipButton != null) skipButton.gameObject.SetActive(hasBuffsToShow && _skipsRemaining > 0);
        if (banPerSessionButton != null) banPerSessionButton.gameObject.SetActive(hasBuffsToShow && _bansRemaining > 0);

        if (!hasBuffsToShow || _bansRemaining <= 0)
            _isBanMode = false;

        RefreshBanButton();
    }

    private void InitBans()
    {
        // The level of the ban bonus is used directly as the number of bans.
        _bansRemaining = LocalBonusRepository.I.GetLevel("Bonus_Ban");
    }

    private void InitRerolls()
    {
        // Demo mode grants a fixed 3 rerolls; otherwise the count is the level of the reroll
        // bonus.
        _rerollsRemaining = ConfigManager.I.IsInDemoMode
            ? 3
            : LocalBonusRepository.I.GetLevel("Bonus_Reroll");
    }

    private void TryReroll()
    {
        if (activeRequest == null) return;
        if (_rerollsRemaining < 0) InitRerolls();
        if (_rerollsRemaining <= 0) return;

        // The request stays at the head of the queue, so UpdateBuffs rolls new cards for the same
        // request and shows them at once.
        _rerollsRemaining--;
        RefreshActionButtons();
        UpdateBuffs();
    }

    private void InitSkips()
    {
        _skipsRemaining = ConfigManager.I.IsInDemoMode
            ? 3
            : LocalBonusRepository.I.GetLevel("Bonus_Skip");
    }

    /// <summary>
    /// Uses a skip charge, hides the controls and animates every card out; the request is dropped
    /// after cardDisappearDuration.
    /// </summary>
    private void TrySkip()
    {
        if (activeRequest == null) return;
        if (_skipsRemaining < 0) InitSkips();
        if (_skipsRemaining <= 0) return;

        _skipsRemaining--;
        HideActionButtons();

        // Captured so that the delayed removal targets this request even if activeRequest changes
        // during the wait.
        var skippedRequest = activeRequest;

        foreach (var btn in _instantiatedButtons)
        {
            if (btn.gameObject.activeSelf)
                btn.PlayDisappear();
        }

        StartCoroutine(DelayedSkip(skippedRequest));
    }

    private IEnumerator DelayedSkip(SelectionRequest skippedRequest)
    {
        yield return new WaitForSecondsRealtime(cardDisappearDuration);

        if (activeRequest == skippedRequest)
            activeRequest = null;

        // The request is removed by reference for the same reason as in ExecuteActivation. The
        // next request is shown, or the panel closes.
        selectionQueue.Remove(skippedRequest);
        pendingSelections = selectionQueue.Count;

        if (selectionQueue.Count > 0)
        {
            UpdateBuffs();
        }
        else
        {
            wasVisibleBeforeSwitch = false;
            RefreshActionButtons();
            SetPanelVisible(false);
            SetBuffSelectionPause(false);
        }
    }

    #region RPC

    /// <summary>
    /// Sent to every client and the host. Each client ignores other teams and active tutorials.
    /// </summary>
    [Rpc(SendTo.ClientsAndHost, RequireOwnership = false)]
    public void AddRerollClientRpc(PlayerTeam team, int amount)
    {
        if (TutorialManager.I != null && TutorialManager.I.isActive) return;

        if (team != PlayerGameDataManager.I.GetLocalPlayerTeam()) return;
        // Loads the count before adding to it. Otherwise adding 1 to the -1 marker would give 0
        // charges instead of base + 1.
        if (_rerollsRemaining < 0) InitRerolls();
        _rerollsRemaining += amount;
        RefreshActionButtons();
    }

    [Rpc(SendTo.ClientsAndHost, RequireOwnership = false)]
    public void AddSkipClientRpc(PlayerTeam team, int amount)
    {
        if (TutorialManager.I != null && TutorialManager.I.isActive) return;

        if (team != PlayerGameDataManager.I.GetLocalPlayerTeam()) return;
        // Same lazy load as for rerolls; the added skips show at once through
        // RefreshActionButtons.
        if (_skipsRemaining < 0) InitSkips();
        _skipsRemaining += amount;
        RefreshActionButtons();
    }

    [Rpc(SendTo.ClientsAndHost, RequireOwnership = false)]
    public void AddBanClientRpc(PlayerTeam team, int amount)
    {
        if (TutorialManager.I != null && TutorialManager.I.isActive) return;

        if (team != PlayerGameDataManager.I.GetLocalPlayerTeam()) return;
        // Same lazy load; bans added while ban mode is off do not turn it on.
        if (_bansRemaining < 0) InitBans();
        _bansRemaining += amount;
        RefreshActionButtons();
    }

    #endregion
}
