// Stand-in for UnityEngine.SceneManagement: scenes are built by code that the host registers under their names.
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal readonly SceneData data;
        internal Scene(SceneData data) { this.data = data; }
        public string name => data?.name;
        public int buildIndex => data?.buildIndex ?? -1;
        public int handle => data?.handle ?? 0;
        public bool isLoaded => data != null && data.loaded;
        /// <summary>
        /// Always built from the name under Assets/Scenes, where Unity gives the path the scene was
        /// saved at.
        /// </summary>
        public string path => data == null ? "" : "Assets/Scenes/" + data.name + ".unity";
        public int rootCount => data?.roots.Count ?? 0;
        public bool IsValid() => data != null;
        public GameObject[] GetRootGameObjects() => data?.roots.ToArray() ?? new GameObject[0];
        public static bool operator ==(Scene a, Scene b) => a.data == b.data;
        public static bool operator !=(Scene a, Scene b) => a.data != b.data;
        public override bool Equals(object o) => o is Scene s && s.data == data;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        public static event UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityEngine.Events.UnityAction<Scene> sceneUnloaded;
        public static event UnityEngine.Events.UnityAction<Scene, Scene> activeSceneChanged;

        public static int sceneCount => Engine.LoadedScenes.Count;
        public static Scene GetActiveScene() => new Scene(Engine.ActiveSceneOrNull);
        public static Scene GetSceneAt(int index) => new Scene(Engine.LoadedScenes[index]);
        public static Scene GetSceneByName(string name)
        {
            foreach (SceneData s in Engine.LoadedScenes) if (s.name == name) return new Scene(s);
            return default;
        }
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            Engine.SetActiveScene(scene.data);
            return true;
        }
        public static void MoveGameObjectToScene(GameObject go, Scene scene) => Engine.MoveToScene(go, scene.data);
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Engine.RequestLoad(sceneName, mode);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) => Engine.RequestLoad(Engine.SceneNameAt(sceneBuildIndex), mode);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Engine.RequestLoad(sceneName, mode);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) => Engine.RequestLoad(Engine.SceneNameAt(sceneBuildIndex), mode);
        /// <summary>
        /// Unloads at once and returns a finished operation, while Unity unloads over later frames.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            Scene s = GetSceneByName(sceneName);
            AsyncOperation op = new AsyncOperation();
            if (s.IsValid()) Engine.UnloadNow(s.data, true);
            op.Complete();
            return op;
        }

        internal static void RaiseSceneLoaded(SceneData s, LoadSceneMode mode) => sceneLoaded?.Invoke(new Scene(s), mode);
        internal static void RaiseSceneUnloaded(SceneData s) => sceneUnloaded?.Invoke(new Scene(s));
        internal static void RaiseActiveSceneChanged(SceneData old, SceneData now) => activeSceneChanged?.Invoke(new Scene(old), new Scene(now));
    }
}
