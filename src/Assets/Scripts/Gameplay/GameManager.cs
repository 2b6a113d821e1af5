using System;
using FMODUnity;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Provides pause/resume, team alliance checks and scene-exit utilities.
/// Registered with the ServiceLocator so any script can reach it via GameManager.I.
/// </summary>
public class GameManager : MonoBehaviour, IService
{
    public static GameManager I => ServiceLocator.I.GetService<GameManager>();
    public void Pause()
    {
        SetSoundsPause(true);
        Time.timeScale = 0f;
    }

    public void Unpause()
    {
        SetSoundsPause(false);
        Time.timeScale = 1f;
    }

    private void SetSoundsPause(bool state)
    {
        RuntimeManager.GetBus("bus:/SFX").setPaused(state);
    }

    public static bool isAlly(PlayerTeam team1, PlayerTeam team2)
    {
        // Checked first, so Neutral/Neutral and None/None count as allies.
        if (team1 == team2) return true;

        if (team1 == PlayerTeam.Neutral || team2 == PlayerTeam.Neutral) return false;

        if (team1 == PlayerTeam.None || team2 == PlayerTeam.None) return false;

        // Relies on Player1 through Player4 being consecutive enum values.
        bool team1IsPlayer = team1 >= PlayerTeam.Player1 && team1 <= PlayerTeam.Player4;
        bool team2IsPlayer = team2 >= PlayerTeam.Player1 && team2 <= PlayerTeam.Player4;

        // Players are allies of each other, regardless of which specific team they're on
        return team1IsPlayer && team2IsPlayer;
    }

    /// <summary>Unpauses the game and loads the Lobby scene.</summary>
    public void GotoMainMenuScene()
    {
        // Time.timeScale and the SFX bus pause are global and would stay paused in Lobby
        // otherwise.
        I.Unpause();
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;

        // Defensive shutdown: if a NetworkManager is still listening, tear it down before
        // leaving the scene so the Lobby starts from a clean network state.
        NetworkManager nm = NetworkManager.Singleton;
        if (nm != null && nm.IsListening)
        {
            // Return here so Lobby is loaded only once, by the coroutine.
            StartCoroutine(ShutdownThenLoadLobby(nm));
            return;
        }

        SceneManager.LoadSceneAsync("Lobby");
    }

    /// <summary>
    /// Shuts the network down and waits for the teardown before loading Lobby. A bounded
    /// deadline ensures we always reach Lobby even if a shutdown callback never fires.
    /// </summary>
    private System.Collections.IEnumerator ShutdownThenLoadLobby(NetworkManager nm)
    {
        bool shutdownComplete = false;
        // Either stop event ends the wait, and its bool argument is ignored.
        Action<bool> onStopped = _ => shutdownComplete = true;
        nm.OnServerStopped += onStopped;
        nm.OnClientStopped += onStopped;
        nm.Shutdown();

        // Real time is used because it ignores Time.timeScale, so the 5-second cap holds whatever
        // the scale is.
        float deadline = Time.realtimeSinceStartup + 5f;
        while (!shutdownComplete && Time.realtimeSinceStartup < deadline)
            yield return null;

        // Unsubscribe before leaving so the handler is not left attached to the NetworkManager.
        nm.OnServerStopped -= onStopped;
        nm.OnClientStopped -= onStopped;
        SceneManager.LoadSceneAsync("Lobby");
    }

    /// <summary>Quits the application.</summary>
    public void ExitGame()
    {
        // Defensive shutdown of a still-listening NetworkManager before quitting.
        NetworkManager nm = NetworkManager.Singleton;
        if (nm != null && nm.IsListening)
        {
            nm.Shutdown();
        }

        Application.Quit();
    }
}
