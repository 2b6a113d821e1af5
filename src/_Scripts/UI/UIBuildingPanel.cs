/*
 * Runs the building choice for BuildingSpots that the local player interacts with. SetTarget
 * activates one spot at a time and queues any others; tower spots skip the panel and build the
 * first tower entry at once. For other spots it picks entries, spawns UIBuildingButton cards,
 * pauses singleplayer play and handles number keys, R/Tab rerolls and gamepad shoulder navigation.
 * A chosen card starts a delayed build, after which the next queued spot opens or the panel closes
 * and the random buff panel returns. A running item spinner hides the panel and reopens it when
 * the spinner finishes.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class UIBuildingPanel : MonoBehaviour, IService
{
    [SerializeField] private UIBuildingButton buildingButtonPrefab;
    [SerializeField] private BuildingSpot buildingSpot;
    /// <summary>
    /// Cards currently spawned, in display order; index i holds the card for number key i+1.
    /// </summary>
    private List<UIBuildingButton> instantiatedButtons = new List<UIBuildingButton>();
    [SerializeField] private Transform buttonsContainer;
    [SerializeField] private TextMeshProUGUI spotTypeText;
    [SerializeField] private GameObject textContainer;
    [SerializeField] private Image buildingTypeImage;
    [SerializeField] private Sprite largeBuildingIcon;
    [SerializeField] private Sprite smallBuildingIcon;

    [SerializeField] private List<HouseStatsEntry> availableHouseEntries;
    private PlayerInteract playerInteract;
    private BuildingSize displayedBuildingSize;
    [SerializeField] private GameObject tooltip;
    [SerializeField] private GameObject rerollButton;
    /// <summary>
    /// Seconds of real time between a choice and the build, giving the other cards time to play
    /// their disappear animation.
    /// </summary>
    [SerializeField] private float cardDisappearDuration = 0.3f;

    // Очередь ожидающих спотов: если игрок ударил новый заборчик
    // пока панель уже открыта — спот встаёт в очередь и активируется после закрытия
    // текущей.
    private readonly Queue<BuildingSpot> _pendingSpots = new Queue<BuildingSpot>();

    // Флаг: пауза мира на время строительства принадлежит панели.
    private bool isPausedForBuilding;

    /// <summary>
    /// Set when a spinner hid the panel or kept it from opening; OnSpinnerFinished reopens the
    /// panel, and TryRerollBuildings refuses to run while the flag is set.
    /// </summary>
    private bool _wasBlockedBySpinner;

    // Выбор здания уже сделан, ждём окончания анимации карточек.
    private bool _buildSelectionPending;

    // Building rerolls (large_building only), remaining count.
    // -1 = not inited: resolved lazily on the first read.
    private int _rerollsRemaining = -1;

    public static UIBuildingPanel I => ServiceLocator.I.GetService<UIBuildingPanel>();

    private InputAction _navPrevAction;
    private InputAction _navNextAction;
    private bool _navActionsSubscribed;
    private int _gamepadIndex;

    /// <summary>True while the building panel is open.</summary>
    public static bool IsBuildingPanelActive { get; private set; }

    /// <summary>
    /// True while a spot is active, including while it is hidden by the spinner or waiting out the
    /// build delay.
    /// </summary>
    public bool inSelectionProcess => buildingSpot != null;

    /// <summary>Есть активный выбор или есть ожидающие.</summary>
    public bool HasPendingSelection => buildingSpot != null || _pendingSpots.Count > 0;

    private void OnEnable()
    {
        InputSystem.onDeviceChange += OnInputDeviceChange;
    }

    private void OnDisable()
    {
        InputSystem.onDeviceChange -= OnInputDeviceChange;
        UnsubscribeNavActions();
        IsBuildingPanelActive = false;
        _buildSelectionPending = false;
    }

    /// <summary>
    /// Cost of the active spot's Interactable, or 0 when no spot is active; the cards use it for
    /// their cost text.
    /// </summary>
    public int GetCurrentBuildCost()
    {
        if (buildingSpot != null && buildingSpot.Interactable != null)
        {
            return buildingSpot.Interactable.cost;
        }
        return 0;
    }

    public void SelectInteractable(IInteractable interactable)
    {
        if (interactable is BuildingSpot spot)
        {
            displayedBuildingSize = spot.BuildingSize;
            // The enum name is shown with underscores turned into spaces, so Large_building reads
            // as "Large building".
            spotTypeText.text = spot.BuildingSize.ToString().Replace("_", " ");
            buildingTypeImage.sprite = displayedBuildingSize == BuildingSize.Large_building ?
                largeBuildingIcon : smallBuildingIcon;
        }
        textContainer.SetActive(true);
    }

    public void DeselectInteractable()
    {
        // Looking away does not close an open or queued choice; only when there is none does this
        // clear the spot and hide the tooltip.
        if (HasPendingSelection)
            return;
        buildingSpot = null;
        tooltip.gameObject.SetActive(false);
    }
    public void SetTarget(BuildingSpot spot)
    {
        // Towers never open the panel; they build at once, using the cached PlayerInteract or else
        // the local player's.
        if (spot.BuildingSize == BuildingSize.Tower)
        {
            var pi = playerInteract ?? PlayerGameDataManager.I.GetLocalPlayerUnit().PlayerInteract;
            AutoBuildTower(spot, pi);
            return;
        }

        // A different spot hit while one is active waits in the queue, at most once per spot;
        // hitting the active spot again falls through and reactivates it, which rebuilds its
        // cards.
        if (buildingSpot != null && buildingSpot != spot)
        {
            if (!_pendingSpots.Contains(spot))
                _pendingSpots.Enqueue(spot);
            return;
        }

        ActivateSpot(spot);
    }

    private void ActivateSpot(BuildingSpot spot)
    {
        buildingSpot = spot;
        displayedBuildingSize = spot.BuildingSize;
        playerInteract = PlayerGameDataManager.I.GetLocalPlayerUnit().PlayerInteract;

        // Entries are set to null after each build, so a newly activated spot draws a fresh random
        // set here; a non-empty list that is still held is reused.
        if (availableHouseEntries == null || (availableHouseEntries.Count == 0 && buildingSpot.BuildingSize != BuildingSize.Tower))
        {
            RandomizeAvailableHouses();
        }

        if (spot.BuildingSize == BuildingSize.Tower)
        {
            AutoBuildTower(spot, playerInteract);
            return;
        }

        // Если спиннер активен — не открываем панель, ставим флаг и ждём OnSpinnerFinished.
        if (RandomItemPanel.IsSpinnerActive)
        {
            _wasBlockedBySpinner = true;
            return;
        }

        ShowBuildingPanel();
    }

    private void AutoBuildTower(BuildingSpot spot, PlayerInteract pi)
    {
        List<HouseStatsEntry> towerEntries = Database.I.HouseStatsDatabase.GetEntries(BuildingSize.Tower);
        // Only the first tower entry in the database is used; if there is none, or no spot,
        // nothing is built.
        var entry = towerEntries != null && towerEntries.Count > 0 ? towerEntries[0] : null;
        if (entry == null || spot == null)
            return;

        // Registering records the building for the team, and FilterEntriesByAlreadyBuilt later
        // reads that through HasBuilt.
        if (PlayerBaseManager.I != null && pi != null)
            PlayerBaseManager.I.RegisterBuilt(pi.team, entry.prefabType);

        spot.Build(pi, entry.prefabType);
        pi?.RefreshAfterInteraction();
    }

    public void OnSpinnerStarted()
    {
        // Acts only on an open panel: it drops the cards and the pause but keeps buildingSpot, so
        // OnSpinnerFinished can reopen the same spot.
        if (!IsBuildingPanelActive || buildingSpot == null)
            return;

        _wasBlockedBySpinner = true;
        ClearButtons();
        tooltip.gameObject.SetActive(false);
        UnsubscribeNavActions();
        IsBuildingPanelActive = false;
        SetBuildingPause(false);
    }

    public void OnSpinnerFinished()
    {
        // Reopens only if the spinner blocked this panel and the spot is still set.
        if (!_wasBlockedBySpinner || buildingSpot == null)
            return;

        _wasBlockedBySpinner = false;
        ShowBuildingPanel();
    }

    private void ShowBuildingPanel()
    {
        // The random buff panel stays hidden while building and is shown again when the panel
        // closes.
        UIManager.I.HideRandBuffSelectionPanel();
        IsBuildingPanelActive = true;
        SubscribeNavActions();
        RefreshButtons();
        RefreshRerollButton();
        SetBuildingPause(true);
    }

    public void SetupButtons(List<HouseStatsEntry> houseEntries)
    {
        ClearButtons();
        var i = 0;
        foreach (var stats in houseEntries)
        {
            var buildBtn = Instantiate(buildingButtonPrefab, buttonsContainer);
            buildBtn.Setup(this, stats);
            instantiatedButtons.Add(buildBtn);
            // i is raised before it is used, so the hotkeys run 1, 2, 3 and match the number keys
            // handled in Update.
            i++;
            buildBtn.SetHotkeyNumber(i);
            buildBtn.gameObject.SetActive(true);
            buildBtn.PlayAppear();
        }

        _gamepadIndex = 0;
        // With a gamepad connected, the first card gets UI focus, which fires its OnSelect and
        // shows its select frame.
        if (Gamepad.current != null && instantiatedButtons.Count > 0)
        {
            EventSystem.current?.SetSelectedGameObject(instantiatedButtons[0].gameObject);
        }
    }

    private void ClearButtons()
    {
        foreach (var button in instantiatedButtons)
        {
            Destroy(button.gameObject);
        }
        instantiatedButtons.Clear();
    }

    public void OnBuildingSelected(HouseStatsEntry entry, UIBuildingButton clickedButton = null)
    {
        // Ignores clicks when no spot is active, and repeat clicks during the delay while
        // _buildSelectionPending is set.
        if (buildingSpot == null || entry == null || _buildSelectionPending)
            return;

        if (clickedButton != null)
        {
            clickedButton.PlaySelected();
            foreach (var btn in instantiatedButtons)
            {
                if (btn != clickedButton && btn.gameObject.activeSelf)
                    btn.PlayDisappear();
            }
        }

        EventSystem.current?.SetSelectedGameObject(null);
        _buildSelectionPending = true;
        StartCoroutine(DelayedOnBuildingSelected(entry));
    }

    private IEnumerator DelayedOnBuildingSelected(HouseStatsEntry entry)
    {
        // WaitForSecondsRealtime uses unscaled time, so the delay runs its full length whatever
        // Time.timeScale is.
        yield return new WaitForSecondsRealtime(cardDisappearDuration);
        _buildSelectionPending = false;

        if (PlayerBaseManager.I != null && playerInteract != null)
            PlayerBaseManager.I.RegisterBuilt(playerInteract.team, entry.prefabType);

        // Build uses the spot and PlayerInteract kept from ActivateSpot; the spot is cleared only
        // afterwards.
        buildingSpot.Build(playerInteract, entry.prefabType);

        RandomizeAvailableHouses();

        playerInteract?.RefreshAfterInteraction();

        buildingSpot = null;
        availableHouseEntries = null;
        ClearButtons();
        tooltip.gameObject.SetActive(false);

        // With a queued spot, the panel flag and the pause are left as they are and the next spot
        // is activated; with none, the panel closes, the pause is released and the buff panel is
        // shown again.
        if (_pendingSpots.Count > 0)
        {
            ActivateSpot(_pendingSpots.Dequeue());
        }
        else
        {
            UnsubscribeNavActions();
            IsBuildingPanelActive = false;
            SetBuildingPause(false);
            UIManager.I.ShowRandBuffSelectionPanel();
        }
    }

    public void ResetInteractable(PlayerInteract playerInteract)
    {
        // Returns whenever a spot is active or queued, so it tears down state only when no choice
        // is in progress, and only for the PlayerInteract that opened the panel.
        if (HasPendingSelection)
            return;

        if (this.playerInteract != playerInteract)
            return;

        buildingSpot = null;
        ClearButtons();
        this.playerInteract = null;
        UnsubscribeNavActions();
        IsBuildingPanelActive = false;
        SetBuildingPause(false);
        UIManager.I.ShowRandBuffSelectionPanel();
    }

    private void Update()
    {
        if (buildingSpot == null)
            return;

        // R or Tab rerolls, but only on large spots, which use the random set of three.
        if (buildingSpot != null && buildingSpot.BuildingSize == BuildingSize.Large_building &&
            (Input.GetKeyDown(KeyCode.R) || Input.GetKeyDown(KeyCode.Tab)))
        {
            TryRerollBuildings();
        }

        var buildCount = instantiatedButtons.Count;
        if (buildCount > 0)
        {
            for (int i = 1; i <= buildCount && i <= 10; i++)
            {
                // Number keys map to cards: i = 1 gives Alpha1 or Keypad1 for the first card, i =
                // 9 gives Alpha9, and i = 10 uses Alpha0 or Keypad0, so at most ten cards have
                // keys.
                KeyCode baseKey = i < 10 ? (KeyCode)(KeyCode.Alpha1 + i - 1) : KeyCode.Alpha0;
                KeyCode numpadKey = i < 10 ? (KeyCode)(KeyCode.Keypad1 + i - 1) : KeyCode.Keypad0;
                if (Input.GetKeyDown(baseKey) || Input.GetKeyDown(numpadKey))
                {
                    var btn = instantiatedButtons[i - 1];
                    if (btn == null) break;
                    // OnClick passes the card itself, so a key press plays the same selected and
                    // disappear animations as a mouse click.
                    btn.OnClick();
                    return;
                }
            }
        }
    }

    private void InitBuildingRerolls()
    {
        // Demo mode grants 3 rerolls; otherwise the count is the level of the Bonus_Reroll bonus.
        _rerollsRemaining = ConfigManager.I.IsInDemoMode
            ? 3
            : LocalBonusRepository.I.GetLevel("Bonus_Reroll");
    }

    /// <summary>Returns false if there is no spot or rerolls are exhausted.</summary>
    public bool TryRerollBuildings()
    {
        // No rerolls happen without an active spot or while the spinner has hidden the panel.
        if (buildingSpot == null || _wasBlockedBySpinner)
            return false;

        if (_rerollsRemaining < 0)
            InitBuildingRerolls();
        if (_rerollsRemaining <= 0)
            return false;

        // A successful reroll spends one use, draws a new random set and rebuilds both the cards
        // and the reroll button.
        _rerollsRemaining--;
        RandomizeAvailableHouses();
        RefreshButtons();
        RefreshRerollButton();
        return true;
    }

    public int BuildingRerollsRemaining
    {
        get
        {
            if (_rerollsRemaining < 0)
                InitBuildingRerolls();
            return _rerollsRemaining;
        }
    }

    private void RefreshRerollButton()
    {
        if (rerollButton == null)
            return;
        bool isLarge = buildingSpot != null && buildingSpot.BuildingSize == BuildingSize.Large_building;
        if (_rerollsRemaining < 0)
            InitBuildingRerolls();
        // The button shows only on large spots with rerolls left, so it is hidden once the count
        // reaches 0.
        rerollButton.SetActive(isLarge && _rerollsRemaining > 0);
    }

    private void RandomizeAvailableHouses()
    {
        if (buildingSpot == null) return;
        var allEntries = Database.I.HouseStatsDatabase.GetEntries(buildingSpot.BuildingSize);

        // Exclude buildings the local player has already built; towers are not filtered.
        allEntries = FilterEntriesByAlreadyBuilt(allEntries);

        // Sorting by a random key shuffles the list, and then up to three entries are kept: with
        // two unbuilt entries both are shown, and a null list gives an empty one.
        availableHouseEntries = (allEntries ?? new List<HouseStatsEntry>())
            .OrderBy(_ => UnityEngine.Random.value)
            .Take(3)
            .ToList();
    }

    private void RefreshButtons()
    {
        if (buildingSpot == null)
        {
            ClearButtons();
            return;
        }
        // Large spots show the stored random set; other sizes show every entry of their size that
        // the team has not built yet, read fresh from the database each time.
        List<HouseStatsEntry> entries = buildingSpot.BuildingSize == BuildingSize.Large_building
            ? availableHouseEntries
            : FilterEntriesByAlreadyBuilt(Database.I.HouseStatsDatabase.GetEntries(buildingSpot.BuildingSize));

        SetupButtons(entries);
    }

    private List<HouseStatsEntry> FilterEntriesByAlreadyBuilt(List<HouseStatsEntry> source)
    {
        if (source == null)
            return null;

        // Tower spots, or a missing PlayerBaseManager or PlayerInteract, leave the list
        // unfiltered.
        if (buildingSpot != null && buildingSpot.BuildingSize == BuildingSize.Tower)
            return source;

        if (PlayerBaseManager.I == null || playerInteract == null)
            return source;

        var team = playerInteract.team;
        // Null entries are dropped along with buildings the player's team already has.
        return source.Where(e => e != null && !PlayerBaseManager.I.HasBuilt(team, e.prefabType)).ToList();
    }

    private void SetBuildingPause(bool active)
    {
        // isPausedForBuilding pairs each pause request with one release, so repeated opens or
        // closes do not stack; the pause is requested only when UIManager says singleplayer should
        // pause.
        if (active && !isPausedForBuilding && UIManager.I.ShouldSingleplayerPause())
        {
            isPausedForBuilding = true;
            UIManager.I.RequestSingleplayerPause();
        }
        else if (!active && isPausedForBuilding)
        {
            isPausedForBuilding = false;
            UIManager.I.ReleaseSingleplayerPause();
        }
    }

    // ================================================================
    // GAMEPAD NAVIGATION
    // ================================================================

    private void SubscribeNavActions()
    {
        // The flag stops the handlers from being added twice when the panel is shown again without
        // closing.
        if (_navActionsSubscribed)
            return;

        if (_navPrevAction == null)
        {
            _navPrevAction = new InputAction("BuildNavPrev", InputActionType.Button);
            // Left shoulder moves focus to the previous card and right shoulder to the next, both
            // wrapping around.
            _navPrevAction.AddBinding("<Gamepad>/leftShoulder");
        }

        if (_navNextAction == null)
        {
            _navNextAction = new InputAction("BuildNavNext", InputActionType.Button);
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
        if (!_navActionsSubscribed)
            return;

        if (_navPrevAction != null)
        {
            _navPrevAction.performed -= OnNavPrev;
            _navPrevAction.Disable();
        }
        if (_navNextAction != null)
        {
            _navNextAction.performed -= OnNavNext;
            _navNextAction.Disable();
        }

        _navActionsSubscribed = false;
    }

    private List<GameObject> GetNavigableButtons()
    {
        var list = new List<GameObject>();
        foreach (var btn in instantiatedButtons)
        {
            // Only cards active in the hierarchy count, so _gamepadIndex indexes this list and
            // skips hidden cards.
            if (btn != null && btn.gameObject.activeInHierarchy)
                list.Add(btn.gameObject);
        }
        return list;
    }

    private void OnNavPrev(InputAction.CallbackContext ctx)
    {
        var navButtons = GetNavigableButtons();
        if (navButtons.Count == 0) return;
        // Adding Count before the modulo keeps the index non-negative: with three cards, index 0
        // steps back to 2.
        _gamepadIndex = (_gamepadIndex - 1 + navButtons.Count) % navButtons.Count;
        EventSystem.current?.SetSelectedGameObject(navButtons[_gamepadIndex]);
    }

    private void OnNavNext(InputAction.CallbackContext ctx)
    {
        var navButtons = GetNavigableButtons();
        if (navButtons.Count == 0) return;
        // With three cards, index 2 steps forward to 0.
        _gamepadIndex = (_gamepadIndex + 1) % navButtons.Count;
        EventSystem.current?.SetSelectedGameObject(navButtons[_gamepadIndex]);
    }

    private void OnInputDeviceChange(InputDevice device, InputDeviceChange change)
    {
        // Only gamepad changes matter, and only while the panel is open.
        if (!(device is Gamepad) || !IsBuildingPanelActive)
            return;
        bool isGamepadLink = change == InputDeviceChange.Added ||
                             change == InputDeviceChange.Reconnected;
        if (isGamepadLink)
        {
            var navButtons = GetNavigableButtons();
            if (navButtons.Count > 0)
            {
                // The index is clamped to the current cards, so 4 becomes 2 when there are three
                // cards, before focus is restored.
                _gamepadIndex = Mathf.Clamp(_gamepadIndex, 0, navButtons.Count - 1);
                EventSystem.current?.SetSelectedGameObject(navButtons[_gamepadIndex]);
            }
        }
        else if (change == InputDeviceChange.Removed ||
                 change == InputDeviceChange.Disconnected)
        {
            // Focus is cleared only when no gamepad is left.
            if (Gamepad.current == null)
                EventSystem.current?.SetSelectedGameObject(null);
        }
    }
}
