using System.Collections.Generic;
using System.Linq;
using TorreTo;
using DamageNumbersPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Events;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

public class UIManager : MonoBehaviour, IService
{
    [SerializeField]
    private GameObject         mainGUIRoot;
    [SerializeField]
    private CanvasGroup        leaderboardCanvas; // новый CanvasGroup только под таблицу
    [SerializeField]
    private GameObject         pressAnyKeyPanel;

    private TimeDisplayController _dayTimeController;
    public UIGameOverScreen      gameOverScreen;
    [SerializeField]
    private PlayerRespawnWindowController respawnWindow;
    [SerializeField]
    private GameObject                    loadingScreen;
    public  UIRandBuffSelectionPanel       randBuffSelectionPanel;
    [SerializeField]
    private GameObject                    singleplayerPausePanel;
    [SerializeField]
    private UICostPanel                   costPanelPrefab;
    [SerializeField]
    private UIProductionPanel             productionPanelPrefab;
    [SerializeField]
    private PlayerNamePanel               playerNamePanelPrefab;
    [SerializeField]
    private XPChestInteractionPanel       xpChestInteractionPanel;
    /// <summary>
    /// The single XP chest panel instance, created on first use by ShowXpChestPanel and afterwards
    /// only retargeted or hidden.
    /// </summary>
    private XPChestInteractionPanel       _activeXpChestPanel;
    [SerializeField]
    private UIXPChestRewardsScreen        xpChestRewardsScreen;
    [SerializeField]
    private GameObject                    GameStatsPanel;
    [SerializeField]
    private CinemachineInputAxisController axisController;
    [SerializeField]
    private string                        firstQuitRedirectUrl;
    private const string                  FirstQuitRedirectDoneKey = "MainMenuManager.FirstQuitRedirectDone";
    /// <summary>
    /// One shared panel that ShowProductionPanel reuses for whichever source is current.
    /// </summary>
    private UIProductionPanel             _activeProductionPanel;
    /// <summary>
    /// Holds one panel per source for ShowPersistentProductionPanel; an entry is removed only by
    /// HidePersistentProductionPanel.
    /// </summary>
    private readonly Dictionary<IProductionProgress, UIProductionPanel> _persistentProductionPanels
        = new Dictionary<IProductionProgress, UIProductionPanel>();
    /// <summary>
    /// Maps a world-space panel's GameObject instance ID to whether it was active when the main GUI
    /// was hidden, so the toggle can restore exactly that state.
    /// </summary>
    private readonly Dictionary<int, bool> _worldSpacePanelsState = new Dictionary<int, bool>();

    [SerializeField]
    private GameObject navigationAnchorButtonGO;

    // ──── [ADDED] Gamepad UI navigation handled directly by UIManager ────
    private InputAction _uiNavigateAction;
    private InputAction _uiCancelAction;
    private InputAction _uiMenuAction;
    /// <summary>
    /// Set by navigate input when nothing is selected, and consumed once in LateUpdate.
    /// </summary>
    private bool        _pendingDefaultSelect;
    private bool        _gamepadConnected;

    [SerializeField]
    private GameObject mapRestartLoadingScreen;

    /// <summary>
    /// Resolves the instance through the service locator on every access instead of caching it.
    /// </summary>
    public static UIManager I => ServiceLocator.I.GetService<UIManager>();

    /// <summary>
    /// Found by a scene search on first access and then cached; Unity's bool conversion treats a
    /// destroyed controller as false, so the next access searches again.
    /// </summary>
    public TimeDisplayController dayTimeController
        => _dayTimeController
            ? _dayTimeController
            : _dayTimeController = FindAnyObjectByType<TimeDisplayController>();

    /// <summary>
    /// True only for Locked; a Confined cursor counts as unlocked.
    /// </summary>
    public bool IsCursorLocked => Cursor.lockState == CursorLockMode.Locked;

    /// <summary>
    /// Counts outstanding pause requests so overlapping callers share one pause: only the first
    /// request pauses and only the last release resumes.
    /// </summary>
    private int _singleplayerPauseRequests;
    public bool HasSingleplayerPauseRequests => _singleplayerPauseRequests > 0;

    public void RequestSingleplayerPause()
    {
        _singleplayerPauseRequests++;
        // Only the change from 0 to 1 acts; for example, two buff selections in a row give a count
        // of 2, and the second request changes nothing visible.
        if (_singleplayerPauseRequests == 1)
        {
            GameManager.I.Pause();
            var sessionTimer = SessionTimerService.I;
            if (sessionTimer != null && sessionTimer.IsRunning)
            {
                sessionTimer.StopTimer();
            }
            singleplayerPausePanel.SetActive(true);
            SetCursorLock(false);
        }
    }

    // [ADDED] Panel 'Press any key' access from all ui-panels
    public void ShowAnyKeyPanel(bool show)
    {
        if (pressAnyKeyPanel != null)
        {
            pressAnyKeyPanel.SetActive(show);
        }
    }

    private void OnApplicationQuit()
    {
        // [ADDED] Единая точка восстановления курсора при выходе из игры.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    public void ShowLoadingScreen(bool show)
    {
        if (loadingScreen != null)
        {
            loadingScreen.SetActive(show);
        }
    }

    public void ReleaseSingleplayerPause()
    {
        // Extra releases are ignored, so the counter never drops below zero.
        if (_singleplayerPauseRequests <= 0)
        {
            return;
        }

        _singleplayerPauseRequests--;
        // With a count of 2, one release leaves 1 and the game stays paused; the next release
        // reaches 0 and runs this block.
        if (_singleplayerPauseRequests == 0)
        {
            singleplayerPausePanel.SetActive(false);
            var gameFlow = GameFlowManager.I;
            bool gameOverActive = gameFlow != null && gameFlow.GameOverExecuted;
            bool pauseMenuOpen = UIEscapeMenu.I != null && UIEscapeMenu.I.IsOpen;
            // The cursor stays free while the escape menu is open, so the open menu keeps a
            // visible cursor.
            if (!pauseMenuOpen)
            {
                SetCursorLock(true);
            }
            // If the game is over or the escape menu is open, the game stays paused and the
            // session timer stays stopped; only the panel is hidden.
            if (!gameOverActive && !pauseMenuOpen)
            {
                GameManager.I.Unpause();
                var sessionTimer = SessionTimerService.I;
                if (sessionTimer != null && !sessionTimer.IsRunning)
                {
                    sessionTimer.StartTimer();
                }
            }
        }
    }

    /// <summary>
    /// Forces the counter to zero and hides the panel, but unlike the last ReleaseSingleplayerPause
    /// it does not call Unpause or restart the session timer.
    /// </summary>
    public void ResetSingleplayerPause()
    {
        _singleplayerPauseRequests = 0;
        SetCursorLock(true);
        if (singleplayerPausePanel != null)
        {
            singleplayerPausePanel.SetActive(false);
        }
    }

    public bool ShouldSingleplayerPause()
    {
        var gameFlow = GameFlowManager.I;
        // Pausing applies only to a running single-player game.
        if (gameFlow == null || !gameFlow.IsSinglePlayer || gameFlow.GameOverExecuted)
        {
            return false;
        }

        var settings = GameSettingsManager.I;
        // If there is no settings manager, the result defaults to true.
        return settings == null || settings.PauseOnBuffSelection;
    }

    private void Awake()
    {
        // Falls back to a scene search when the field is not assigned in the inspector.
        if (!randBuffSelectionPanel)
        {
            randBuffSelectionPanel = FindAnyObjectByType<UIRandBuffSelectionPanel>();
        }

        // Kept hidden at start; only ShowMapRestartLoadingScreen turns it on.
        if (mapRestartLoadingScreen != null)
        {
            mapRestartLoadingScreen.SetActive(false);
        }
    }

    public void ShowMapRestartLoadingScreen(bool show)
    {
        if (mapRestartLoadingScreen != null)
        {
            mapRestartLoadingScreen.SetActive(show);
        }
    }

    /// <summary>
    /// ShowMainGUI and HideMainGUI change only alpha; unlike ToggleMainGUI, they leave the
    /// world-space panels untouched.
    /// </summary>
    public void ShowMainGUI()
    {
        if (mainGUIRoot != null)
            mainGUIRoot.GetComponent<CanvasGroup>().alpha = 1f;

        if (leaderboardCanvas != null)
            leaderboardCanvas.alpha = 1f;
    }

    public void HideMainGUI()
    {
        if (mainGUIRoot != null)
            mainGUIRoot.GetComponent<CanvasGroup>().alpha = 0f;

        if (leaderboardCanvas != null)
            leaderboardCanvas.alpha = 0f;
    }

    public void ShowLeaderboard(bool show)
    {
        if (leaderboardCanvas == null)
        {
            return;
        }
        leaderboardCanvas.alpha = show ? 1 : 0;
    }

    private void OnEnable()
    {
        // Every subscription made here is removed in OnDisable.
        Application.wantsToQuit += HandleWantsToQuit;

        // [ADDED] Gamepad UI navigation via UIManager
        InputSystem.onDeviceChange += OnDeviceChange;
        _gamepadConnected           = Gamepad.current != null;

        // The cursor starts locked each time the manager is enabled.
        SetCursorLock(true);

        var eventSystem  = EventSystem.current;
        // The actions come from the EventSystem's InputSystemUIInputModule; without that module,
        // no navigation callbacks are registered.
        var inputModule  = eventSystem?.GetComponent<InputSystemUIInputModule>();
        if (inputModule != null)
        {
            _uiNavigateAction = inputModule.move?.action;
            _uiCancelAction   = inputModule.cancel?.action;
            // The menu action is looked up as "Player/Menu" first, then by the bare name "Menu".
            _uiMenuAction     = inputModule.actionsAsset?.FindAction("Player/Menu")
                             ?? inputModule.actionsAsset?.FindAction("Menu");

            if (_uiNavigateAction != null) _uiNavigateAction.performed += OnUINavigateInput;
            if (_uiCancelAction   != null) _uiCancelAction.performed   += OnUICancelInput;
            if (_uiMenuAction     != null) _uiMenuAction.performed     += OnUIMenuInput;
        }
    }

    /// <summary>
    /// [ADDED] Устанавливает выделение на кнопку-якорь навигации, если подключён геймпад.
    /// </summary>
    public void SetDefaultSelectedUI()
    {
        // Selects the anchor only while a gamepad is present, so keyboard-only navigation never
        // gets an automatic selection.
        if (navigationAnchorButtonGO != null && Gamepad.current != null)
        {
            EventSystem.current.SetSelectedGameObject(navigationAnchorButtonGO);
        }
    }

    private void OnDisable()
    {
        // Each field is set to null after unsubscribing, so a repeated OnDisable does nothing and
        // OnEnable fetches fresh actions.
        if (_uiNavigateAction != null) { _uiNavigateAction.performed -= OnUINavigateInput; _uiNavigateAction = null; }
        if (_uiCancelAction   != null) { _uiCancelAction.performed   -= OnUICancelInput;   _uiCancelAction   = null; }
        if (_uiMenuAction     != null) { _uiMenuAction.performed     -= OnUIMenuInput;     _uiMenuAction     = null; }
        InputSystem.onDeviceChange              -= OnDeviceChange;
        Application.wantsToQuit                  -= HandleWantsToQuit;
    }

    private void OnDeviceChange(InputDevice device, InputDeviceChange change)
    {
        if (device is not Gamepad) return;
        _gamepadConnected = Gamepad.current != null;
    }

    private void OnUINavigateInput(InputAction.CallbackContext ctx)
    {
        // Only navigation that starts with nothing selected asks for a default selection;
        // LateUpdate applies the request.
        if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == null)
            _pendingDefaultSelect = true;
    }

    private void OnUICancelInput(InputAction.CallbackContext ctx)
    {
        // [ADDED] Esc/B: снять выделение со всего UI
        EventSystem.current?.SetSelectedGameObject(null);
    }

    /// <summary>
    /// Toggles the escape menu and the cursor lock together; when there is no escape menu instance,
    /// the input is ignored.
    /// </summary>
    private void OnUIMenuInput(InputAction.CallbackContext ctx)
    {
        if (UIEscapeMenu.I == null)
            return;

        // [ADDED] Пока показан экран конца игры, меню не открывается.
        if (gameOverScreen && gameOverScreen.gameObject.activeSelf)
            return;

        if (UIEscapeMenu.I.IsOpen)
        {
            UIEscapeMenu.I.CloseAll();
            SetCursorLock(true);  // [ADDED]
        }
        else
        {
            UIEscapeMenu.I.ShowMainPanel();
            SetCursorLock(false);  // [ADDED]
        }
    }

    private void LateUpdate()
    {
        // The flag is cleared first, so several navigate events within one frame produce a single
        // selection, made after every Update has run.
        if (_pendingDefaultSelect)
        {
            _pendingDefaultSelect = false;
            SetDefaultSelectedUI();
        }
    }

    public void Update()
    {
        // [ADDED] Переключение видимости основного интерфейса.
        if (UnityEngine.Input.GetKeyDown(KeyCode.Home))
        {
            // Goes through the static accessor, so it toggles the registered instance.
            I.ToggleMainGUI();
        }

        // [ADDED] ПКМ переключает захват курсора.
        if (UnityEngine.Input.GetMouseButtonDown(1))
        {
            // Right click flips the lock through SetCursorLock, whose guards can refuse the
            // change, for example locking while the game-over screen is up.
            SetCursorLock(!IsCursorLocked);
        }
    }

    #region UICostPanel
    public void UpdateCoinCount(float amount)
    {
        UIPlayersPanel.I.UpdateCoinCount(amount);
    }

    // [MOD] Тип валюты транслируется всем абстракциям (панели/запросы).
    public UICostPanel ShowCostPanel(Transform target, int cost, string localizedTextKey, PlayerInteractable.CurrencyTypes currencyType, string tooltipHeaderKey = null, string tooltipDescriptionKey = null)
    {
        // Each call creates a new panel and UIManager keeps no reference to it, so the caller owns
        // the returned panel; ToggleMainGUI still finds it by scene search.
        var panel = Instantiate(costPanelPrefab);
        panel.SetTarget(target);
        panel.SetCost(cost, currencyType);
        panel.SetLocalizedText(localizedTextKey);
        panel.SetTooltipLocalizationKeys(tooltipHeaderKey, tooltipDescriptionKey);
        return panel;
    }
    #endregion

    // [ADDED] Tooltip для зданий
    public void ShowBuildingTooltip(bool show, HouseType houseType)
    {
        if (show)
        {
            UIBuildingTooltip.I.ShowTooltip(houseType);
        }
        else
        {
            UIBuildingTooltip.I.HideTooltip();
        }
    }

    public void ShowChestRewardsScreen(ChestRewardResult[] results)
    {
        xpChestRewardsScreen.Show(results);
    }

    public void HideChestRewardsScreen()
    {
        // Showing is handed to the screen itself; hiding only deactivates its GameObject.
        xpChestRewardsScreen.gameObject.SetActive(false);
    }

    public void ShowXpChestPanel(Transform target)
    {
        // In demo mode the call is ignored entirely, including a hide request with a null target.
        if (ConfigManager.I.IsInDemoMode)
        {
            return;
        }

        if (target == null)
        {
            // A null target hides the panel but keeps the instance for reuse.
            _activeXpChestPanel?.Hide();
            return;
        }

        if (xpChestInteractionPanel == null)
        {
            return;
        }

        if (_activeXpChestPanel == null)
        {
            // Created once, then reused for every later target.
            _activeXpChestPanel = Instantiate(xpChestInteractionPanel);
        }

        _activeXpChestPanel.SetTarget(target);
    }

    public UIProductionPanel ShowProductionPanel(IProductionProgress source)
    {
        // A null source hides the shared panel, keeps it for later use, and returns null.
        if (source == null)
        {
            if (_activeProductionPanel != null)
            {
                _activeProductionPanel.Hide();
            }
            return null;
        }

        if (productionPanelPrefab == null)
        {
            return null;
        }

        if (_activeProductionPanel == null)
        {
            // A single instance serves every source, and showing a new source retargets it.
            _activeProductionPanel = Instantiate(productionPanelPrefab);
        }

        _activeProductionPanel.SetTarget(source);
        return _activeProductionPanel;
    }

    public UIProductionPanel ShowPersistentProductionPanel(IProductionProgress source)
    {
        if (source == null || productionPanelPrefab == null)
        {
            return null;
        }

        // A missing entry or a destroyed panel (null under Unity's rules) leads to a new instance
        // stored under the same source; calling again with that source only retargets it.
        if (!_persistentProductionPanels.TryGetValue(source, out var panel) || panel == null)
        {
            panel = Instantiate(productionPanelPrefab);
            _persistentProductionPanels[source] = panel;
        }

        panel.SetTarget(source);
        return panel;
    }

    public void HidePersistentProductionPanel(IProductionProgress source)
    {
        if (source == null)
        {
            return;
        }

        // Hides the panel and drops the entry; an unknown source does nothing.
        if (_persistentProductionPanels.TryGetValue(source, out var panel))
        {
            if (panel != null)
            {
                panel.Hide();
            }
            _persistentProductionPanels.Remove(source);
        }
    }

    public void ToggleMainGUI()
    {
        // The GUI counts as hidden only at an alpha of exactly zero; any other alpha counts as
        // visible, so the toggle hides it.
        bool isCurrentlyHidden = mainGUIRoot.GetComponent<CanvasGroup>().alpha == 0;
        mainGUIRoot.GetComponent<CanvasGroup>().alpha = isCurrentlyHidden ? 1 : 0;
        if (leaderboardCanvas != null)
        {
            // The leaderboard takes the main GUI's new state instead of toggling on its own, so
            // the two end up in sync.
            leaderboardCanvas.alpha = isCurrentlyHidden ? 1 : 0;
        }

        // World-space panels follow the same direction: showing restores their saved state, and
        // hiding records that state and deactivates them.
        if (isCurrentlyHidden)
        {
            RestoreWorldSpacePanelsVisibility();
        }
        else
        {
            SaveAndHideWorldSpacePanels();
        }
    }

    private void SaveAndHideWorldSpacePanels()
    {
        // Only the state from the latest hide is kept.
        _worldSpacePanelsState.Clear();

        // Inactive panels are included so their inactive state is recorded too and restored as
        // inactive.
        var costPanels = FindObjectsByType<UICostPanel>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (var panel in costPanels)
        {
            if (panel == null) continue;
            var go = panel.gameObject;
            int id = go.GetInstanceID();
            _worldSpacePanelsState[id] = go.activeSelf;
            go.SetActive(false);
        }

        var productionPanels = FindObjectsByType<UIProductionPanel>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (var panel in productionPanels)
        {
            if (panel == null) continue;
            var go = panel.gameObject;
            int id = go.GetInstanceID();
            _worldSpacePanelsState[id] = go.activeSelf;
            go.SetActive(false);
        }
    }

    private void RestoreWorldSpacePanelsVisibility()
    {
        var costPanels = FindObjectsByType<UICostPanel>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (var panel in costPanels)
        {
            if (panel == null) continue;
            var go = panel.gameObject;
            int id = go.GetInstanceID();
            // Panels with no saved entry, such as ones created while the GUI was hidden, are left
            // as they are.
            if (_worldSpacePanelsState.TryGetValue(id, out bool wasActive))
            {
                go.SetActive(wasActive);
            }
        }

        var prodPanels = FindObjectsByType<UIProductionPanel>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (var panel in prodPanels)
        {
            if (panel == null) continue;
            var go = panel.gameObject;
            int id = go.GetInstanceID();
            if (_worldSpacePanelsState.TryGetValue(id, out bool wasActive))
            {
                go.SetActive(wasActive);
            }
        }

        // Cleared so a later restore cannot apply old state.
        _worldSpacePanelsState.Clear();
    }

    #region Timer
    public void UpdateRespawnTimer(float timeLeft)
    {
        // Each call passes the current remaining time to the window's Show.
        respawnWindow.Show(timeLeft);
    }

    public void HideRespawnTimer()
    {
        if (respawnWindow == null)
        {
            return;
        }
        respawnWindow.Hide();
    }
    #endregion

    #region Spinner
    public void ShowRandBuffSelectionPanel()
    {
        // Showing the buff layout calls the building panel's OnSpinnerFinished and hiding it calls
        // OnSpinnerStarted; the null-conditional skips the call when UIBuildingPanel.I is null.
        randBuffSelectionPanel.SwitchLayoutVisibility(true);
        UIBuildingPanel.I?.OnSpinnerFinished();
    }

    public void HideRandBuffSelectionPanel()
    {
        randBuffSelectionPanel.SwitchLayoutVisibility(false);
        UIBuildingPanel.I?.OnSpinnerStarted();
    }
    #endregion

    #region EndGameScreen
    /// <summary>
    /// The cursor is freed last; SetCursorLock blocks only locking while the game-over screen is
    /// active, so this unlock is refused only by the any-key panel guard.
    /// </summary>
    public void ShowEndGameScreen(bool isVictory)
    {
        mainGUIRoot.GetComponent<CanvasGroup>().alpha = 0; // скрыть все UI
        UIEscapeMenu.I.CloseAll(); // закрыть окно ESC-меню
        gameOverScreen.Setup(isVictory); // установка характеристик окна экрана конца игры
        SetCursorLock(false); // отображение курсора
    }
    #endregion

    /// <summary>
    /// [ADDED] Универсальный метод управления курсором.
    /// locked = true — курсор заблокирован и скрыт, управление камерой включено;
    /// locked = false — курсор свободен и виден.
    /// </summary>
    public void SetCursorLock(bool locked)
    {
        // [ADDED] Не даём отключить захват курсора, пока идёт подтверждение выхода.
        if (!locked && UIAnyKeyPanel.I != null)
        {
            // Unlocking is also refused right after the panel is dismissed, not only while it is
            // waiting.
            if (UIAnyKeyPanel.I.IsWaitingForKey || UIAnyKeyPanel.I.WasJustDismissed)
            {
                return;
            }
        }

        // Locking is refused while the game-over screen is active, which keeps the cursor free
        // there; unlocking is not affected.
        if (gameOverScreen && gameOverScreen.gameObject.activeSelf && locked)
            return;
        Cursor.lockState               = locked ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible                 = !locked;
        if (axisController != null)
        {
            // Camera look input follows the lock: it is enabled only while the cursor is locked,
            // so moving a free cursor does not turn the camera.
            axisController.enabled = locked;
        }
    }

    /// <summary>
    /// [ADDED] Выход из игры всегда разрешён.
    /// </summary>
    private bool HandleWantsToQuit()
    {
        return true;
    }
}
