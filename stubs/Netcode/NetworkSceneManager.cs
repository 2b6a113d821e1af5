// Stand-in for Unity's Netcode for GameObjects: NetworkSceneManager. The server loads through UnityEngine's SceneManager;
// once the scene is loaded its placed NetworkObjects spawn and the scene events fire for the host and each connected client.
using System.Linq;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace Unity.Netcode
{
    public enum SceneEventType { Load, Unload, Synchronize, ReSynchronize, LoadEventCompleted, UnloadEventCompleted, LoadComplete, UnloadComplete, SynchronizeComplete }
    public enum SceneEventProgressStatus { Started, ServerOnlyAction, InvalidSceneName, SceneEventInProgress }

    public class SceneEvent
    {
        public SceneEventType SceneEventType;
        public string SceneName;
        public ulong ClientId;
    }

    public class NetworkSceneManager
    {
        public delegate void SceneEventDelegate(SceneEvent sceneEvent);
        public event SceneEventDelegate OnSceneEvent;

        private readonly NetworkManager manager;
        private string loading;
        internal NetworkSceneManager(NetworkManager manager) { this.manager = manager; }

        internal void Raise(SceneEventType type, ulong clientId, string sceneName) =>
            Engine.Call(() => OnSceneEvent?.Invoke(new SceneEvent { SceneEventType = type, ClientId = clientId, SceneName = sceneName }));

        public SceneEventProgressStatus LoadScene(string sceneName, LoadSceneMode loadSceneMode)
        {
            if (!manager.IsServer) return SceneEventProgressStatus.ServerOnlyAction;
            if (loading != null) return SceneEventProgressStatus.SceneEventInProgress;
            if (loadSceneMode == LoadSceneMode.Single) manager.SpawnManager.KeepObjectsOverSceneLoad();
            if (UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(sceneName, loadSceneMode) == null) return SceneEventProgressStatus.InvalidSceneName;
            loading = sceneName;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += Loaded;
            Raise(SceneEventType.Load, manager.LocalClientId, sceneName);
            return SceneEventProgressStatus.Started;
        }

        private void Loaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != loading) return;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= Loaded;
            loading = null;
            if (manager == null || manager.SceneManager != this) return;
            manager.SpawnManager.SpawnSceneObjects(scene);
            // No scene is sent to clients: each connected client gets LoadComplete at once with
            // the server, where in NGO each client loads the scene and reports back.
            foreach (ulong clientId in manager.ConnectedClientsIds.ToArray()) Raise(SceneEventType.LoadComplete, clientId, scene.name);
            if (!manager.IsClient) Raise(SceneEventType.LoadComplete, manager.LocalClientId, scene.name);
            Raise(SceneEventType.LoadEventCompleted, manager.LocalClientId, scene.name);
        }
    }
}
