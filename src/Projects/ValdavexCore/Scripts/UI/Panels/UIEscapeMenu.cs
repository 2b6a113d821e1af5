/*
 * Provides the pause menu as a service found through ServiceLocator, with a main panel and a
 * settings panel. In single player, opening the menu pauses the game and stops the session timer.
 * Closing it resumes both only if the game is not over and no other single-player pause request is
 * active. After the menu opens or closes, settings cannot open for 0.15 seconds. This uses
 * unscaled time because timeScale may be 0 during the pause. For example, opening at unscaled time
 * 10.00 blocks settings until 10.15.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class UIEscapeMenu : MonoBehaviour, IService
{
    public static UIEscapeMenu I { get => ServiceLocator.I.GetService<UIEscapeMenu>(); }
    /// <summary>
    /// Counts as open while either panel is active.
    /// </summary>
    public bool IsOpen => mainPanel.activeSelf || settingsPanel.activeSelf;
    private const float SettingsOpenDebounceSeconds = 0.15f;
    
    [SerializeField] private GameObject mainPanel;
    [SerializeField] private GameObject settingsPanel;
    [SerializeField] private GameObject settingsFirstSelectedButton;

    private float blockSettingsOpenUntilUnscaled;
    
    public void CloseAll()
    {
        mainPanel.SetActive(false);
        settingsPanel.SetActive(false);
        blockSettingsOpenUntilUnscaled = Time.unscaledTime + SettingsOpenDebounceSeconds;
        RestoreTimeScale();
    }

    public void ShowMainPanel()
    {
        mainPanel.SetActive(true);
        settingsPanel.SetActive(false);

        GameFlowManager flow = GameFlowManager.I;
        // In multiplayer the menu only overlays the game; time and the session timer keep running.
        if (flow != null && flow.IsSinglePlayer)
        {
            GameManager.I.Pause();
            var sessionTimer = TorreTo.SessionTimerService.I;
            if (sessionTimer != null && sessionTimer.IsRunning)
                sessionTimer.StopTimer();
        }

        blockSettingsOpenUntilUnscaled = Time.unscaledTime + SettingsOpenDebounceSeconds;
    }

    public void ShowSettingsPanel()
    {
        if (Time.unscaledTime < blockSettingsOpenUntilUnscaled)
            return;

        mainPanel.SetActive(false);
        settingsPanel.SetActive(true);

        // Selecting the first settings button lets controller navigation start inside the settings
        // panel.
        EventSystem.current.SetSelectedGameObject(settingsFirstSelectedButton);
    }

    public void ExitGame()
    {
        GameManager.I.ExitGame();
    }

    public void ToMainMenu()
    {
        GameManager.I.GotoMainMenuScene();
    }

    private void RestoreTimeScale()
    {
        GameFlowManager flow = GameFlowManager.I;
        // Outside single player nothing was paused, so there is nothing to restore.
        if (flow == null || !flow.IsSinglePlayer)
            return;

        // Не возвращаем Time.timeScale в 1, если игра завершена или есть активные паузы.
        if (!flow.GameOverExecuted && !UIManager.I.HasSingleplayerPauseRequests)
        {
            GameManager.I.Unpause();

            var sessionTimer = TorreTo.SessionTimerService.I;
            if (sessionTimer != null && !sessionTimer.IsRunning)
                sessionTimer.StartTimer();
        }
    }
}
