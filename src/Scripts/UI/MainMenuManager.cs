/*
 * Main menu service that switches between the main menu and lobby roots and wires the play and
 * quit buttons in Awake. While enabled, it unlocks and shows the cursor and handles Unity's quit
 * request, which it always allows.
 */
using UnityEngine;
using UnityEngine.UI;

public class MainMenuManager : MonoBehaviour, IService
{
    private const string FirstQuitRedirectDoneKey = "MainMenuManager.FirstQuitRedirectDone";

    [SerializeField] private GameObject lobbyUi;
    [SerializeField] private GameObject mainMenuUi;

    [SerializeField] private Button playButton;
    [SerializeField] private Button settingsButton;
    [SerializeField] private Button quitButton;

    [SerializeField] private Button backButton;

    [SerializeField] private string firstQuitRedirectUrl;

    public static MainMenuManager I => ServiceLocator.I.GetService<MainMenuManager>();

    private void Awake()
    {
        playButton.onClick.AddListener(ShowLobby);
        quitButton.onClick.AddListener(QuitGame);
    }

    private void OnEnable()
    {
        // Subscribing here and unsubscribing in OnDisable means only an enabled menu answers quit
        // requests.
        Application.wantsToQuit += HandleWantsToQuit;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    private void OnDisable()
    {
        Application.wantsToQuit -= HandleWantsToQuit;
    }

    public void ShowLobby()
    {
        lobbyUi.SetActive(true);
        mainMenuUi.SetActive(false);
    }

    public void ShowMainMenu()
    {
        mainMenuUi.SetActive(true);
        lobbyUi.SetActive(false);
    }

    public void QuitGame()
    {
        Application.Quit();
    }

    private bool HandleWantsToQuit()
    {
        // Returning true lets the quit go ahead; returning false would cancel it.
        return true;
    }
}
