/*
 * Runs the "press any key" title screen as a located service. On Start it hides the panel and
 * shows a loading indicator. It then waits for two independent signals, CJK fonts loaded and the
 * Steam interface ready, and each one may already be true or arrive later through an event. When
 * both are set, TryShowPanel reveals the panel. Update then polls keyboard, mouse and gamepad for
 * a press. Dismiss swaps the cameras and music, restores the main GUI, and starts delayed
 * coroutines that hide the logo and may open the tutorial.
 */
using System.Collections;
using Unity.Cinemachine;
using TorreTo.Audio;
using SteamTools;
using UnityEngine;
using UnityEngine.InputSystem;

public class UIAnyKeyPanel : MonoBehaviour, IService
{
    [SerializeField] private CinemachineCamera virtualCamera;
    [SerializeField] private CinemachineCamera playerCamera;
    [SerializeField] private GameObject panel;
    [SerializeField] private GameObject loadingIndicator;
    [SerializeField] private GameObject logo;
    [SerializeField] private FmodMusicPlayer _introMusicPlayer;
    [SerializeField] private FmodMusicPlayer _mainMusicPlayer;
    [SerializeField] private CanvasGroup leaderboardCanvasGroup;

    [SerializeField] private GameObject tutorialWindow;
    /// <summary>
    /// PlayerPrefs key; a missing key counts as a first launch because it is read with default 1.
    /// </summary>
    private const string FirstLaunchKey = "FirstLaunch";

    /// <summary>
    /// Resolved through the service locator on every access; it is not cached.
    /// </summary>
    public static UIAnyKeyPanel I => ServiceLocator.I.GetService<UIAnyKeyPanel>();
    public bool IsWaitingForKey => _waitingForKey;
    /// <summary>
    /// True only during the frame in which Dismiss ran, so other code can ignore the same key
    /// press.
    /// </summary>
    public bool WasJustDismissed => Time.frameCount == _dismissedFrame;
    private int _dismissedFrame = -1;

    private bool _waitingForKey;
    private bool _steamReady;
    private bool _fontsReady;

    void Start()
    {
        // Starts from a hidden panel and visible loading indicator until both readiness flags are
        // set.
        panel.SetActive(false);
        loadingIndicator.SetActive(true);
        playerCamera?.gameObject.SetActive(false);
        
        // Chờ font load xong trước khi hiện panel
        if (CJKFontLoader.FontsReady)
        {
            _fontsReady = true;
        }
        else
        {
            // If the fonts load later, the handler sets the flag and retries showing the panel.
            CJKFontLoader.OnFontsReady += OnFontsReadyHandler;
        }
        
        // Chờ Steam sẵn sàng trước khi hiện panel
        if (Interface.IsReady)
        {
            // Steam is already up, so the flag is set right away; TryShowPanel still waits for
            // fonts.
            OnSteamReadyInternal();
        }
        else
        {
            Interface.OnReady += OnSteamReady;
        }
    }
    
    private void OnDestroy()
    {
        // Unsubscribes from both events in case either signal never arrived while this object
        // existed.
        Interface.OnReady -= OnSteamReady;
        CJKFontLoader.OnFontsReady -= OnFontsReadyHandler;
    }
    
    private void OnFontsReadyHandler()
    {
        _fontsReady = true;
        TryShowPanel();
    }
    
    private void OnSteamReadyInternal()
    {
        _steamReady = true;
        TryShowPanel();
    }
    
    private void OnSteamReady()
    {
        // Unsubscribes itself on first delivery, so later OnReady raises do not re-run the show
        // logic.
        Interface.OnReady -= OnSteamReady;
        OnSteamReadyInternal();
    }
    
    private void TryShowPanel()
    {
        // Whichever readiness signal arrives second is the one that actually shows the panel.
        if (!_steamReady || !_fontsReady) return;
        ShowPanel();
    }
    
    private void ShowPanel()
    {
        loadingIndicator.SetActive(false);
        UIManager.I?.HideMainGUI();
        panel.SetActive(true);
        _waitingForKey = true;
    }

    void Update()
    {
        // Input is polled only while the panel is shown and not yet dismissed.
        if (!_waitingForKey) return;

        // Any keyboard key, left or right mouse button, or the gamepad south button counts. Each
        // device is null-checked because it may not be connected.
        bool anyInput =
            (Keyboard.current != null && Keyboard.current.anyKey.wasPressedThisFrame) ||
            (Mouse.current != null && (Mouse.current.leftButton.wasPressedThisFrame || Mouse.current.rightButton.wasPressedThisFrame)) ||
            (Gamepad.current != null && Gamepad.current.buttonSouth.wasPressedThisFrame);


        if (anyInput)
        {
            Dismiss();
        }
    }

    private void Dismiss()
    {
        // Clearing the flag first stops Update from dismissing twice.
        _waitingForKey = false;
        _dismissedFrame = Time.frameCount; // nhớ frame hiện tại
        panel.SetActive(false);
        virtualCamera.gameObject.SetActive(false);
        playerCamera.gameObject.SetActive(true);                
        _introMusicPlayer.Stop(true);
        _mainMusicPlayer.Play();
        UIManager.I?.ShowMainGUI();
        UIManager.I?.SetCursorLock(true);

        // Show tutorial on first launch
        if (PlayerPrefs.GetInt(FirstLaunchKey, 1) == 1 && tutorialWindow != null)
        {
            // The flag is cleared and saved before the tutorial appears, so it shows only once
            // even if the game quits during the delay.
            PlayerPrefs.SetInt(FirstLaunchKey, 0);
            PlayerPrefs.Save();
            StartCoroutine(ShowTurorial());
        }
        
        // Runs whether or not the tutorial was started; both coroutines wait 2 seconds.
        StartCoroutine(HideLogo());
    }

    IEnumerator HideLogo(){
        yield return new WaitForSeconds(2f);
        logo.SetActive(false);
        leaderboardCanvasGroup.alpha = 1;
        // Clears the bit for the "UI" layer from the main camera's culling mask, so that camera
        // stops rendering that layer.
        if (Camera.main != null)
            Camera.main.cullingMask &= ~(1 << LayerMask.NameToLayer("UI"));
    }

    IEnumerator ShowTurorial()
    {
        yield return new WaitForSeconds(2f);
        tutorialWindow.SetActive(true);
    }
}
