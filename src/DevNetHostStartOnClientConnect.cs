/*
 * Each frame, while enabled for the current environment (editor or player build), this checks
 * whether the local NetworkManager is a listening host. If it is, it subscribes to client
 * connections, and once the connected count reaches the required player number it starts the
 * match. Starting can assign factions to the first teams, then passes scene loading to
 * ProjectSceneManager if one exists, or to Netcode's scene manager otherwise. Any frame where
 * these conditions fail removes the connection subscription. A pure client also clears the launch
 * latch, so a later hosting session can launch again.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

public class DevNetHostStartOnClientConnect : MonoBehaviour
{
    [Header("Включение")]
    [Tooltip("Включать в Editor")]
    public bool enabledInEditor = true;

    [Tooltip("Включать в билде")]
    public bool enabledInPlayer = false;

    [Header("Старт игры")]
    [Tooltip("Имя сцены, которую загружаем после подключения клиента")]
    public string targetSceneName = "Mornfall";

    [Tooltip("Сколько подключений (включая хоста) нужно для старта")]
    [Min(2)]
    public int requiredPlayers = 2;

    [Header("Фракции")]
    [Tooltip("Перед стартом назначать фракции всем командам Player1..Player4")]
    public bool assignDistinctFactions = true;

    /// <summary>
    /// True while OnClientConnected is attached to the current NetworkManager's callback; it
    /// prevents a double subscription and stops the code removing a handler it never added.
    /// </summary>
    private bool subscribed;
    /// <summary>
    /// Latch set when a launch begins, so neither Update nor the callback can launch twice; it is
    /// cleared only when this instance runs as a non-host client.
    /// </summary>
    private bool launchTriggered;

    private void Update()
    {
        if (!ShouldRun())
        {
            if (subscribed) Unsubscribe();
            return;
        }

        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null)
        {
            if (subscribed) Unsubscribe();
            return;
        }

        // Если клиент — мы не хост, ничего не делаем.
        if (nm.IsClient && !nm.IsHost)
        {
            if (subscribed) Unsubscribe();
            launchTriggered = false;
            return;
        }

        // Старт поиска матча допустим только на хосте.
        if (!nm.IsListening || !nm.IsHost)
        {
            if (subscribed) Unsubscribe();
            return;
        }

        // Subscription is lazy and re-checked every frame; the callback reacts at once to new
        // joins, and the TryStartIfReady call below also catches clients that connected before the
        // subscription existed.
        if (!subscribed)
        {
            nm.OnClientConnectedCallback += OnClientConnected;
            subscribed = true;
        }

        TryStartIfReady();
    }

    private void OnDisable()
    {
        Unsubscribe();
    }

    private void OnDestroy()
    {
        Unsubscribe();
    }

    private bool ShouldRun()
    {
        // Application.isEditor decides which toggle applies, so a player build ignores
        // enabledInEditor.
        if (Application.isEditor) return enabledInEditor;
        return enabledInPlayer;
    }

    private void OnClientConnected(ulong clientId)
    {
        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsHost) return;

        // Пропускаем хоста как "входящего клиента".
        if (clientId == NetworkManager.ServerClientId) return;

        TryStartIfReady();
    }

    private void TryStartIfReady()
    {
        if (launchTriggered) return;

        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsHost || !nm.IsListening) return;

        // Example: with requiredPlayers 4, a host plus two clients gives 3 connected, which is
        // below 4, so nothing happens; a fourth connection passes the check.
        int required = Mathf.Max(2, requiredPlayers);
        int currentConnected = nm.ConnectedClientsList != null ? nm.ConnectedClientsList.Count : 0;
        if (currentConnected < required) return;

        // Set before factions and scene loading, so the next frame or callback cannot start a
        // second launch, even if no loader is found below.
        launchTriggered = true;

        if (assignDistinctFactions)
        {
            AssignFactionsForConnectedTeams(required);
        }

        // ProjectSceneManager takes priority; the Netcode LoadScene path is reached only when it
        // is absent.
        if (ProjectSceneManager.I != null)
        {
            ProjectSceneManager.I.PrepareFirstMissionAfterSync(targetSceneName, required);
            return;
        }

        // Fallback: штатная загрузка из Netcode.
        if (nm.SceneManager != null)
        {
            nm.SceneManager.LoadScene(targetSceneName, LoadSceneMode.Single);
        }
        else
        {
            Debug.LogWarning("[DevNetHostStartOnClientConnect] Не найден ProjectSceneManager/SceneManager для загрузки сцены.");
        }
    }

    private void AssignFactionsForConnectedTeams(int expectedPlayers)
    {
        FactionManager fm = FactionManager.I;
        var available = fm != null ? fm.AvailableFactions : null;
        if (available == null || available.Count == 0)
        {
            Debug.LogWarning("[DevNetHostStartOnClientConnect] Нет доступных фракций для назначения командам.");
            return;
        }

        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null || nm.ConnectedClientsList == null)
        {
            return;
        }

        int connected = nm.ConnectedClientsList.Count;
        // The team count is the smallest of connected clients, required players and playable
        // teams; for example, 5 connected, 4 required and 4 playable teams gives 4.
        int teamCount = Mathf.Min(Mathf.Min(connected, expectedPlayers), PlayerTeamResolver.PlayableTeams.Length);
        if (teamCount <= 0) return;

        if (available.Count < teamCount)
        {
            Debug.LogWarning($"[DevNetHostStartOnClientConnect] Фракций меньше, чем игроков ({available.Count}/{teamCount}). Повторное использование неизбежно.");
        }

        for (int i = 0; i < teamCount; i++)
        {
            PlayerTeam team = PlayerTeamResolver.TeamFromLobbyIndex(i);
            if (team == PlayerTeam.None) continue;

            // Factions are handed out round-robin by lobby index: with 2 factions and 3 teams, the
            // teams get factions 0, 1 and 0; a null faction or a blank id skips that team.
            FactionDefinition faction = available[i % available.Count];
            string factionId = faction != null ? faction.factionId : string.Empty;
            if (string.IsNullOrWhiteSpace(factionId)) continue;

            // Setting the faction directly needs a FactionManager running as server; otherwise the
            // choice goes through the static SetPendingTeamFaction.
            if (fm != null && fm.IsServer)
            {
                fm.ServerSetTeamFaction(team, factionId);
            }
            else
            {
                // Fallback для контекстов, где FactionManager на сцене отсутствует в момент матчмейкинга.
                FactionManager.SetPendingTeamFaction(team, factionId);
            }
        }
    }

    private void Unsubscribe()
    {
        NetworkManager nm = NetworkManager.Singleton;
        // The handler is removed only if it was added; subscribed is cleared even when the
        // NetworkManager is gone, so a new manager gets a fresh subscription.
        if (subscribed && nm != null)
        {
            nm.OnClientConnectedCallback -= OnClientConnected;
        }

        subscribed = false;
    }
}
