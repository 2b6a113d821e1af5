/*
 * Wraps Netcode scene loading for the server and logs every scene event on both server and
 * clients. The first mission load is held back: PrepareFirstMissionAfterSync stores the scene and
 * an expected client count. SynchronizeComplete events then add client ids to synchronizedClients,
 * and each addition calls TryStartPendingFirstScene. That method loads the scene only when enough
 * clients are connected and each connected client has been recorded. After the load starts it
 * clears the pending state, so the first-mission load can start at most once per Prepare call.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

public class ProjectSceneManager : NetworkBehaviour, IService
{
    /// <summary>
    /// Ids of clients that reported SynchronizeComplete to the server, plus the server's own id
    /// added in PrepareFirstMissionAfterSync.
    /// </summary>
    private readonly HashSet<ulong> synchronizedClients = new HashSet<ulong>();
    private string pendingFirstSceneName;
    /// <summary>
    /// Stays -1 until PrepareFirstMissionAfterSync sets it; any value of 0 or below means no first
    /// load is pending.
    /// </summary>
    private int expectedClientsForFirstLoad = -1;

    public static ProjectSceneManager I => ServiceLocator.I.GetService<ProjectSceneManager>();

    public override void OnNetworkSpawn()
    {
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.SceneManager != null)
        {
            // Removing the handler before adding it keeps a repeated network spawn from
            // subscribing it twice.
            NetworkManager.Singleton.SceneManager.OnSceneEvent -= HandleOnSceneEvent;
            NetworkManager.Singleton.SceneManager.OnSceneEvent += HandleOnSceneEvent;
        }
    }

    /// <summary>
    /// Loads a scene for all clients in Single mode. A client call is only logged and does nothing,
    /// as is a call with an empty name. Any status other than Started is logged as an error and not
    /// retried.
    /// </summary>
    public void StartMission(string sceneName)
    {
        Debug.Log(NetworkManager.Singleton.IsServer ? $"[SceneManager] Сервер инициирует загрузку сцены '{sceneName}'" : $"[SceneManager] Клиент вызвал StartMission('{sceneName}') (будет проигнорировано, только сервер может загружать)");
        if (IsServer && !string.IsNullOrEmpty(sceneName))
        {
            SceneEventProgressStatus sceneEventProgressStatus = NetworkManager.Singleton.SceneManager.LoadScene(sceneName, LoadSceneMode.Single);
            if (sceneEventProgressStatus != SceneEventProgressStatus.Started)
            {
                Debug.LogError("[SceneManager] Не удалось загрузить " + sceneName + " " + $"со статусом {"SceneEventProgressStatus"}: {sceneEventProgressStatus}");
            }
        }
    }

    private void HandleOnSceneEvent(SceneEvent sceneEvent)
    {
        ulong localClientId = NetworkManager.Singleton.LocalClientId;
        string text = (IsServer ? "[SceneManager][Server]" : "[SceneManager][Client]");
        Debug.Log($"{text} SceneEvent={sceneEvent.SceneEventType} TargetClient={sceneEvent.ClientId} LocalClient={localClientId} Scene='{sceneEvent.SceneName}' Active='{SceneManager.GetActiveScene().name}'");
        // Synchronization is recorded before the switch below, which has no case of its own for
        // SynchronizeComplete.
        if (IsServer && sceneEvent.SceneEventType == SceneEventType.SynchronizeComplete)
        {
            synchronizedClients.Add(sceneEvent.ClientId);
            TryStartPendingFirstScene();
        }
        switch (sceneEvent.SceneEventType)
        {
            case SceneEventType.Load:
                HandleSceneLoad(sceneEvent);
                break;
            case SceneEventType.LoadComplete:
                HandleSceneLoadComplete(sceneEvent);
                break;
            case SceneEventType.LoadEventCompleted:
                HandleSceneLoadEventCompleted(sceneEvent);
                break;
            case SceneEventType.Unload:
                HandleSceneUnload(sceneEvent);
                break;
            case SceneEventType.Synchronize:
                break;
            case SceneEventType.ReSynchronize:
                break;
            case SceneEventType.UnloadEventCompleted:
                break;
            case SceneEventType.UnloadComplete:
                HandleSceneUnloadComplete(sceneEvent);
                break;
            default:
                break;
        }
    }

    private void HandleSceneLoad(SceneEvent sceneEvent)
    {
        bool isServer = IsServer;
    }

    private void HandleSceneLoadComplete(SceneEvent sceneEvent)
    {
    }

    /// <summary>
    /// Runs only on clients; it warns when the active scene after a load event differs from the
    /// scene the event named, and changes nothing.
    /// </summary>
    private void HandleSceneLoadEventCompleted(SceneEvent sceneEvent)
    {
        if (!IsServer)
        {
            string name = SceneManager.GetActiveScene().name;
            if (sceneEvent.SceneName != null && name != sceneEvent.SceneName)
            {
                Debug.LogWarning("[SceneManager][Client] Ожидалась активная сцена '" + sceneEvent.SceneName + "', но сейчас '" + name + "'. Возможна проблема с Build Settings или NetworkSceneManager.");
            }
        }
    }

    private void HandleSceneUnload(SceneEvent sceneEvent)
    {
    }

    private void HandleSceneUnloadComplete(SceneEvent sceneEvent)
    {
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.SceneManager != null)
        {
            NetworkManager.Singleton.SceneManager.OnSceneEvent -= HandleOnSceneEvent;
        }
    }

    /// <summary>
    /// Arms the delayed first load on the server. The server adds its own id because it never sends
    /// itself a SynchronizeComplete event. It then calls TryStartPendingFirstScene at once, in case
    /// all clients synchronized before this call.
    /// </summary>
    public void PrepareFirstMissionAfterSync(string sceneName, int expectedClients)
    {
        if (!IsServer)
        {
            Debug.LogWarning("[SceneManager] PrepareFirstMissionAfterSync вызван на клиенте — игнорируем");
            return;
        }
        Debug.LogError($"[SceneManager][Server] PrepareFirstMissionAfterSync called with scene='{sceneName}' expectedClients={expectedClients}. " + $"Current synchronized clients: {synchronizedClients.Count}/{expectedClients}.");
        pendingFirstSceneName = sceneName;
        expectedClientsForFirstLoad = expectedClients;
        synchronizedClients.Add(NetworkManager.Singleton.LocalClientId);
        TryStartPendingFirstScene();
    }

    /// <summary>
    /// Example with expectedClients 2: the host (id 0) is added by Prepare, then client 1 connects
    /// and reports SynchronizeComplete. The connected list holds 2 entries, which is at least 2,
    /// and both ids are in the set, so the scene loads. If client 1 had not reported yet, the loop
    /// logs that it is waiting and returns, and the next SynchronizeComplete retries.
    /// </summary>
    private void TryStartPendingFirstScene()
    {
        if (!IsServer)
        {
            return;
        }
        if (expectedClientsForFirstLoad <= 0)
        {
            return;
        }
        if (string.IsNullOrEmpty(pendingFirstSceneName))
        {
            return;
        }
        if (NetworkManager.Singleton.ConnectedClientsList.Count < expectedClientsForFirstLoad)
        {
            return;
        }
        foreach (NetworkClient connectedClients in NetworkManager.Singleton.ConnectedClientsList)
        {
            if (!synchronizedClients.Contains(connectedClients.ClientId))
            {
                Debug.Log($"[SceneManager][Server] Ждём SynchronizeComplete от клиента {connectedClients.ClientId} ({synchronizedClients.Count}/{expectedClientsForFirstLoad})");
                return;
            }
        }
        Debug.Log($"[SceneManager][Server] Все {synchronizedClients.Count}/{expectedClientsForFirstLoad} клиентов завершили SynchronizeComplete. Загружаем '{pendingFirstSceneName}'.");
        string sceneName = pendingFirstSceneName;
        // The pending state is cleared before StartMission, so later SynchronizeComplete events
        // find nothing pending and cannot start the load again.
        expectedClientsForFirstLoad = -1;
        pendingFirstSceneName = null;
        StartMission(sceneName);
    }
}
