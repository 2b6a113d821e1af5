// Stand-in for the Unity player loop: frames at a fixed step, the message methods, coroutines, Invoke,
// scenes built by registered code, templates (prefabs) and destroys. Host and tests drive it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    internal sealed class SceneData
    {
        private static int nextHandle;
        public readonly int handle = ++nextHandle;
        public string name;
        public int buildIndex = -1;
        public bool loaded, building;
        public readonly List<GameObject> roots = new List<GameObject>();
    }

    public static class Engine
    {
        internal const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private enum Wait { Frame, Seconds, EndOfFrame, Fixed, Other }
        private sealed class Pending { public Coroutine c; public Wait wait; public int frame; }
        private sealed class InvokeEntry { public MonoBehaviour owner; public string method; public float at, repeat; }
        private sealed class Hooks { public Action update, lateUpdate, fixedUpdate, onGUI; }

        private static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        private static readonly List<string> sceneOrder = new List<string>();
        private static readonly List<SceneData> loadedScenes = new List<SceneData>();
        private static SceneData activeScene, buildingScene, dontDestroyScene;
        private static readonly List<(string name, LoadSceneMode mode, AsyncOperation op)> pendingLoads = new List<(string, LoadSceneMode, AsyncOperation)>();
        private static readonly List<Behaviour> behaviours = new List<Behaviour>();
        private static readonly Dictionary<Behaviour, Hooks> hooks = new Dictionary<Behaviour, Hooks>();
        private static readonly List<Pending> coroutines = new List<Pending>();
        private static readonly List<InvokeEntry> invokes = new List<InvokeEntry>();
        private static readonly List<(Object obj, float at)> destroyQueue = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string, int), MethodInfo> methodCache = new Dictionary<(Type, string, int), MethodInfo>();
        private static readonly List<MethodInfo> afterSceneLoad = new List<MethodInfo>();
        private static float fixedAccumulator;

        /// <summary>Seconds of one frame; FixedUpdate runs at Time.fixedDeltaTime of scaled time.</summary>
        public static float FrameStep = 0.02f;
        public static bool QuitRequested { get; internal set; }
        public static event Action FrameStarted, FixedStepDone, UpdateDone, Resetting;
        /// <summary>Exceptions thrown by game code during messages, coroutines and invokes (Unity logs and goes on).</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();

        public static void RegisterScene(string name, Action build)
        {
            if (!builders.ContainsKey(name)) sceneOrder.Add(name);
            builders[name] = build;
        }
        internal static int BuildIndexOf(string name) => sceneOrder.IndexOf(name);
        internal static string SceneNameAt(int index) => index >= 0 && index < sceneOrder.Count ? sceneOrder[index] : null;

        /// <summary>Calls the [RuntimeInitializeOnLoadMethod] methods of the assemblies: the early ones now, AfterSceneLoad ones after the first scene.</summary>
        public static void Boot(params Assembly[] assemblies)
        {
            // Every load type other than AfterSceneLoad runs here at once, in reflection order;
            // Unity runs them in stages, SubsystemRegistration first and BeforeSceneLoad last.
            foreach (MethodInfo m in assemblies.SelectMany(a => a.GetTypes()).SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
            {
                RuntimeInitializeOnLoadMethodAttribute attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                if (attr == null) continue;
                if (attr.loadType == RuntimeInitializeLoadType.AfterSceneLoad) afterSceneLoad.Add(m);
                else Call(() => m.Invoke(null, null));
            }
        }

        /// <summary>A template object (prefab) outside every scene: no messages, not found by the Find calls.</summary>
        public static GameObject CreatePrefab(string name, Transform parent = null)
        {
            GameObject go = new GameObject(name, (SceneData)null);
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }
        /// <summary>A data asset whose fields are filled before its Awake and OnEnable, as when Unity loads it.</summary>
        public static T CreateAsset<T>(string name, Action<T> fill = null) where T : ScriptableObject
        {
            T so = (T)Activator.CreateInstance(typeof(T), true);
            so.name = name;
            fill?.Invoke(so);
            AwakeAsset(so);
            return so;
        }
        internal static void AwakeAsset(ScriptableObject so)
        {
            so.awoken = true;
            SendMessage(so, "Awake", null);
            SendMessage(so, "OnEnable", null);
        }
        private static readonly Dictionary<string, Object> resources = new Dictionary<string, Object>();
        public static void RegisterResource(string path, Object asset) => resources[path] = asset;
        internal static Object LoadResource(string path, Type type) => resources.TryGetValue(path, out Object o) && type.IsInstanceOfType(o) ? o : null;
        internal static IEnumerable<Object> AllResources => resources.Values;

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count && !QuitRequested; i++) Step();
        }

        public static void Step()
        {
            ProcessPendingLoads();
            float dt = FrameStep * Time.timeScale;
            Time.frameCount++;
            Time.unscaledDeltaTime = FrameStep;
            Time.unscaledTimeAsDouble += FrameStep;
            Time.deltaTime = dt;
            Time.timeAsDouble += dt;
            Time.timeSinceLevelLoad += dt;
            FrameStarted?.Invoke();
            RunStarts();
            fixedAccumulator += dt;
            // Inside this loop Time.deltaTime and Time.time keep the frame's values, unlike Unity,
            // where FixedUpdate sees Time.fixedDeltaTime and the fixed clock. Nor is the number of
            // steps capped by Time.maximumDeltaTime. With FrameStep 0.02, timeScale 1 and a
            // fixedDeltaTime of 0.01, the accumulator goes 0.02 to 0.01 to about 0, so two steps
            // run each frame.
            while (Time.fixedDeltaTime > 0f && fixedAccumulator >= Time.fixedDeltaTime - 1e-6f)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                foreach (Behaviour b in behaviours.ToArray())
                    if (b.started && b.isActiveAndEnabled && hooks.TryGetValue(b, out Hooks h) && h.fixedUpdate != null) Call(h.fixedUpdate);
                FixedStepDone?.Invoke();
                ResumeCoroutines(Wait.Fixed);
            }
            RunStarts();
            foreach (Behaviour b in behaviours.ToArray())
                if (b.started && b.isActiveAndEnabled && hooks.TryGetValue(b, out Hooks h) && h.update != null) Call(h.update);
            RunInvokes();
            ResumeCoroutines(Wait.Frame);
            UpdateDone?.Invoke();
            foreach (Behaviour b in behaviours.ToArray())
                if (b.started && b.isActiveAndEnabled && hooks.TryGetValue(b, out Hooks h) && h.lateUpdate != null) Call(h.lateUpdate);
            // OnGUI runs once per frame in this stub; Unity calls it at least twice per frame, for
            // the layout and the repaint event, and again for each input event.
            foreach (Behaviour b in behaviours.ToArray())
                if (b.started && b.isActiveAndEnabled && hooks.TryGetValue(b, out Hooks h) && h.onGUI != null) Call(h.onGUI);
            GUILayout.Clear();
            ResumeCoroutines(Wait.EndOfFrame);
            foreach (var entry in destroyQueue.ToArray())
            {
                if (entry.at > Time.time + 1e-6f) continue;
                destroyQueue.Remove(entry);
                DestroyNow(entry.obj);
            }
        }

        /// <summary>Destroys every object, DontDestroyOnLoad ones too, and sets time back to zero (between tests).</summary>
        public static void Reset()
        {
            pendingLoads.Clear();
            foreach (SceneData s in loadedScenes.ToArray()) UnloadNow(s, false);
            loadedScenes.Clear();
            activeScene = buildingScene = dontDestroyScene = null;
            destroyQueue.Clear(); coroutines.Clear(); invokes.Clear(); behaviours.Clear(); hooks.Clear();
            afterSceneLoad.Clear(); resources.Clear(); Exceptions.Clear();
            fixedAccumulator = 0f;
            QuitRequested = false;
            Time.ResetClock();
            // Random restarts from seed 1 on each reset, so runs repeat; Unity seeds it
            // differently at each start.
            Random.InitState(1);
            Resetting?.Invoke();
        }

        internal static void Call(Action action)
        {
            try { action(); }
            catch (Exception e)
            {
                Exception inner = e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e;
                Exceptions.Add(inner);
                Debug.LogException(inner);
            }
        }

        private static MethodInfo FindMethod(Type type, string name, int argCount)
        {
            if (methodCache.TryGetValue((type, name, argCount), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                found = t.GetMethods(AnyInstance | BindingFlags.DeclaredOnly).FirstOrDefault(m => m.Name == name && m.GetParameters().Length == argCount && !m.IsGenericMethodDefinition);
                if (found != null) break;
            }
            methodCache[(type, name, argCount)] = found;
            return found;
        }

        /// <summary>Calls a message method by name as Unity does (private ones too); true when the object has one.</summary>
        public static bool SendMessage(Object target, string method, object arg)
        {
            MethodInfo m = (arg != null ? FindMethod(target.GetType(), method, 1) : null) ?? FindMethod(target.GetType(), method, 0);
            if (m == null) return false;
            object[] args = m.GetParameters().Length == 1 ? new[] { arg } : null;
            Call(() =>
            {
                object result = m.Invoke(target, args);
                // Any message on a MonoBehaviour that returns an IEnumerator is run as a coroutine
                // here, Awake included; Unity does this only for some messages, such as Start, and
                // never for Awake.
                if (result is IEnumerator routine && target is MonoBehaviour mb) StartCoroutine(mb, routine);
            });
            return true;
        }

        private static Action HookFor(Behaviour b, string name)
        {
            MethodInfo m = FindMethod(b.GetType(), name, 0);
            return m == null || m.ReturnType != typeof(void) ? null : (Action)m.CreateDelegate(typeof(Action), b);
        }

        // ---- lifecycle ----
        internal static bool IsLive(GameObject go) => go != null && go.sceneData != null && !go.sceneData.building && !go.destroyed;

        private static void AwakeAndEnable(Behaviour b)
        {
            if (b.destroyed || !b.gameObject.activeInHierarchy) return;
            if (!b.awoken)
            {
                b.awoken = true;
                Register(b);
                SendMessage(b, "Awake", null);
            }
            if (b.enabled && !b.onEnableCalled && !b.destroyed && b.gameObject.activeInHierarchy)
            {
                b.onEnableCalled = true;
                SendMessage(b, "OnEnable", null);
            }
        }

        private static void Register(Behaviour b)
        {
            hooks[b] = new Hooks { update = HookFor(b, "Update"), lateUpdate = HookFor(b, "LateUpdate"), fixedUpdate = HookFor(b, "FixedUpdate"), onGUI = HookFor(b, "OnGUI") };
            int order = b.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            int index = behaviours.FindLastIndex(x => (x.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0) <= order);
            behaviours.Insert(index + 1, b);
        }

        internal static void ComponentAdded(Component c)
        {
            if (c is Behaviour b && IsLive(c.gameObject)) AwakeAndEnable(b);
        }

        internal static void Activate(GameObject go)
        {
            if (!IsLive(go)) return;
            foreach (GameObject g in go.SelfAndDescendants(false).ToArray())
                foreach (Behaviour b in g.components.OfType<Behaviour>().ToArray()) AwakeAndEnable(b);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (GameObject g in go.SelfAndDescendants(true).ToArray())
                foreach (Behaviour b in g.components.OfType<Behaviour>().ToArray()) Disable(b);
        }

        private static void Disable(Behaviour b)
        {
            if (b is MonoBehaviour mb) StopCoroutine(mb, null, null);
            if (!b.onEnableCalled) return;
            b.onEnableCalled = false;
            SendMessage(b, "OnDisable", null);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!IsLive(b.gameObject) || !b.gameObject.activeInHierarchy) return;
            if (b.enabled) AwakeAndEnable(b);
            else if (b.onEnableCalled)
            {
                b.onEnableCalled = false;
                SendMessage(b, "OnDisable", null);
            }
        }

        private static void RunStarts()
        {
            bool any = true;
            while (any)
            {
                any = false;
                foreach (Behaviour b in behaviours.ToArray())
                {
                    if (b.started || !b.isActiveAndEnabled) continue;
                    b.started = true;
                    any = true;
                    SendMessage(b, "Start", null);
                }
            }
        }

        // ---- destroy ----
        internal static void QueueDestroy(Object obj, float at) => destroyQueue.Add((obj, at));

        public static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    GameObject[] all = go.SelfAndDescendants(true).ToArray();
                    foreach (GameObject g in all)
                        foreach (Behaviour b in g.components.OfType<Behaviour>().ToArray()) Disable(b);
                    foreach (GameObject g in all.Reverse())
                        foreach (Behaviour b in g.components.OfType<Behaviour>().ToArray())
                            if (b.awoken) SendMessage(b, "OnDestroy", null);
                    Transform parent = go.transform.parent;
                    if (parent != null) parent.children.Remove(go.transform);
                    go.sceneData?.roots.Remove(go);
                    foreach (GameObject g in all)
                    {
                        foreach (Component c in g.components) Forget(c);
                        g.destroyed = true;
                    }
                    break;
                case Transform t:
                    DestroyNow(t.gameObject);
                    break;
                case Component c:
                    if (c is Behaviour b2)
                    {
                        Disable(b2);
                        if (b2.awoken) SendMessage(b2, "OnDestroy", null);
                    }
                    c.gameObject?.components.Remove(c);
                    Forget(c);
                    break;
                case ScriptableObject so:
                    if (so.awoken) { SendMessage(so, "OnDisable", null); SendMessage(so, "OnDestroy", null); }
                    so.destroyed = true;
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        private static void Forget(Component c)
        {
            c.destroyed = true;
            if (c is Behaviour b)
            {
                behaviours.Remove(b);
                hooks.Remove(b);
                if (b is MonoBehaviour mb) { StopCoroutine(mb, null, null); CancelInvoke(mb, null); }
            }
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            Coroutine c = new Coroutine { owner = owner, root = routine };
            c.stack.Push(routine);
            Pending p = new Pending { c = c };
            coroutines.Add(p);
            Advance(p);
            return c;
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine c, IEnumerator routine)
        {
            foreach (Pending p in coroutines.ToArray())
            {
                if (p.c.owner != owner) continue;
                if (c != null && p.c != c) continue;
                if (routine != null && p.c.root != routine) continue;
                p.c.done = true;
                coroutines.Remove(p);
            }
        }

        private static void Advance(Pending p)
        {
            Coroutine c = p.c;
            while (!c.done)
            {
                if (c.owner.destroyed || !c.owner.gameObject.activeInHierarchy) { Finish(p); return; }
                IEnumerator top = c.stack.Peek();
                bool moved = false;
                Call(() => moved = top.MoveNext());
                if (!moved)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) { Finish(p); return; }
                    continue;
                }
                object y = top.Current;
                p.frame = Time.frameCount;
                c.waitingFor = y;
                switch (y)
                {
                    case null: p.wait = Wait.Frame; return;
                    case WaitForSeconds w: p.wait = Wait.Seconds; c.resumeAt = Time.time + w.seconds; return;
                    case WaitForEndOfFrame _: p.wait = Wait.EndOfFrame; return;
                    case WaitForFixedUpdate _: p.wait = Wait.Fixed; return;
                    case Coroutine other: if (other.done) continue; p.wait = Wait.Other; return;
                    case AsyncOperation op: p.wait = Wait.Other; return;
                    case IEnumerator nested: c.stack.Push(nested); continue;
                    default: p.wait = Wait.Frame; return;
                }
            }
        }

        private static void Finish(Pending p)
        {
            p.c.done = true;
            coroutines.Remove(p);
        }

        private static void ResumeCoroutines(Wait phase)
        {
            foreach (Pending p in coroutines.ToArray())
            {
                if (p.c.done) continue;
                bool ready = phase switch
                {
                    Wait.Fixed => p.wait == Wait.Fixed && p.frame < Time.frameCount,
                    Wait.EndOfFrame => p.wait == Wait.EndOfFrame,
                    _ => p.frame < Time.frameCount && (p.wait == Wait.Frame
                        || (p.wait == Wait.Seconds && Time.time >= p.c.resumeAt - 1e-5f)
                        || (p.wait == Wait.Other && (p.c.waitingFor is Coroutine o ? o.done : ((AsyncOperation)p.c.waitingFor).isDone))),
                };
                if (ready) Advance(p);
            }
        }

        // ---- Invoke ----
        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float repeat) =>
            invokes.Add(new InvokeEntry { owner = owner, method = method, at = Time.time + time, repeat = repeat });
        internal static void CancelInvoke(MonoBehaviour owner, string method) => invokes.RemoveAll(i => i.owner == (object)owner && (method == null || i.method == method));
        internal static bool IsInvoking(MonoBehaviour owner, string method) => invokes.Any(i => i.owner == (object)owner && (method == null || i.method == method));

        private static void RunInvokes()
        {
            foreach (InvokeEntry i in invokes.ToArray())
            {
                if (Time.time < i.at - 1e-5f || !i.owner.gameObject.activeInHierarchy) continue;
                if (i.repeat > 0f) i.at += i.repeat; else invokes.Remove(i);
                MethodInfo m = FindMethod(i.owner.GetType(), i.method, 0);
                if (m != null) Call(() => m.Invoke(i.owner, null));
            }
        }

        // ---- scenes ----
        internal static SceneData ActiveSceneData()
        {
            if (buildingScene != null) return buildingScene;
            if (activeScene == null)
            {
                activeScene = new SceneData { name = "Untitled", loaded = true };
                loadedScenes.Add(activeScene);
            }
            return activeScene;
        }
        internal static SceneData ActiveSceneOrNull => activeScene;
        internal static IReadOnlyList<SceneData> LoadedScenes => loadedScenes;
        internal static void SetActiveScene(SceneData s) { if (s != null && s.loaded) { SceneData old = activeScene; activeScene = s; SceneManager.RaiseActiveSceneChanged(old, s); } }

        internal static IEnumerable<GameObject> AllSceneObjects(bool includeInactive) =>
            loadedScenes.Where(s => !s.building).SelectMany(s => s.roots.ToArray()).SelectMany(r => r.SelfAndDescendants(includeInactive));

        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            if (type == typeof(GameObject)) return AllSceneObjects(includeInactive);
            return AllSceneObjects(includeInactive).SelectMany(go => go.components).Where(c => !c.destroyed && type.IsInstanceOfType(c));
        }

        internal static int RootIndex(GameObject go) => go.sceneData?.roots.IndexOf(go) ?? 0;

        internal static void MoveToScene(GameObject go, SceneData scene)
        {
            SceneData old = go.sceneData;
            old?.roots.Remove(go);
            foreach (GameObject g in go.SelfAndDescendants(true)) g.sceneData = scene;
            if (go.transform.parent == null) scene?.roots.Add(go);
        }

        internal static void MarkDontDestroy(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null || go.sceneData == null) return;
            if (go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            if (dontDestroyScene == null)
            {
                dontDestroyScene = new SceneData { name = "DontDestroyOnLoad", loaded = true };
                loadedScenes.Add(dontDestroyScene);
            }
            MoveToScene(go, dontDestroyScene);
        }

        internal static AsyncOperation RequestLoad(string name, LoadSceneMode mode)
        {
            AsyncOperation op = new AsyncOperation();
            if (name == null || !builders.ContainsKey(name))
            {
                Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings");
                return null;
            }
            pendingLoads.Add((name, mode, op));
            return op;
        }

        private static void ProcessPendingLoads()
        {
            foreach (var load in pendingLoads.ToArray())
            {
                if (!load.op.allowSceneActivation) continue;
                pendingLoads.Remove(load);
                LoadNow(load.name, load.mode);
                load.op.Complete();
            }
        }

        /// <summary>Loads a registered scene at once: a Single load first destroys every object but the DontDestroyOnLoad ones.</summary>
        public static void LoadNow(string name, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (mode == LoadSceneMode.Single)
                foreach (SceneData s in loadedScenes.Where(s => s != dontDestroyScene).ToArray()) UnloadNow(s, true);
            SceneData scene = new SceneData { name = name, buildIndex = BuildIndexOf(name), loaded = true, building = true };
            loadedScenes.Add(scene);
            SceneData old = activeScene;
            if (mode == LoadSceneMode.Single || activeScene == null) activeScene = scene;
            buildingScene = scene;
            try { builders[name](); }
            finally { buildingScene = null; scene.building = false; }
            Time.timeSinceLevelLoad = 0f;
            foreach (GameObject root in scene.roots.ToArray()) Activate(root);
            SceneManager.RaiseSceneLoaded(scene, mode);
            if (activeScene != old) SceneManager.RaiseActiveSceneChanged(old, activeScene);
            foreach (MethodInfo m in afterSceneLoad.ToArray()) Call(() => m.Invoke(null, null));
            afterSceneLoad.Clear();
        }

        internal static void UnloadNow(SceneData s, bool raise)
        {
            foreach (GameObject root in s.roots.ToArray()) DestroyNow(root);
            s.loaded = false;
            loadedScenes.Remove(s);
            if (activeScene == s) activeScene = null;
            if (raise) SceneManager.RaiseSceneUnloaded(s);
        }
    }
}
