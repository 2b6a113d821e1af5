// Stand-in for UnityEngine.Events: UnityEvent with its generic forms (runtime listeners, and persistent calls a scene or
// prefab file holds: copied with the object, pointing at the copy's components), and UnityEditor.Events.UnityEventTools.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    [Serializable]
    public abstract class UnityEventBase
    {
        [NonSerialized] internal List<Delegate> listeners = new List<Delegate>();
        [SerializeField] internal List<PersistentCall> persistentCalls = new List<PersistentCall>();
        protected void Add(Delegate d) => (listeners ??= new List<Delegate>()).Add(d);
        protected void Remove(Delegate d) => listeners?.Remove(d);
        protected Delegate[] Current => listeners?.ToArray() ?? new Delegate[0];
        public void RemoveAllListeners() => listeners?.Clear();
        public int GetPersistentEventCount() => persistentCalls?.Count ?? 0;

        // Persistent calls run first, a method without parameters called without the event's arguments.
        protected void InvokePersistent(params object[] args)
        {
            if (persistentCalls == null) return;
            foreach (PersistentCall call in persistentCalls.ToArray())
            {
                if (call.target == null) continue;
                System.Reflection.MethodInfo m = call.target.GetType().GetMethod(call.methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                m.Invoke(call.target, m.GetParameters().Length == 0 ? null : args);
            }
        }
    }

    [Serializable]
    internal class PersistentCall
    {
        public Object target;
        public string methodName;
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() { InvokePersistent(); foreach (UnityAction a in Current) a(); }
    }
    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) { InvokePersistent(arg0); foreach (UnityAction<T0> a in Current) a(arg0); }
    }
    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1) { InvokePersistent(arg0, arg1); foreach (UnityAction<T0, T1> a in Current) a(arg0, arg1); }
    }
    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) { InvokePersistent(arg0, arg1, arg2); foreach (UnityAction<T0, T1, T2> a in Current) a(arg0, arg1, arg2); }
    }
}

namespace UnityEditor.Events
{
    using UnityEngine.Events;

    // The inspector's wiring of a persistent call (a method of a component or asset, kept in the scene or prefab file).
    public static class UnityEventTools
    {
        public static void AddVoidPersistentListener(UnityEventBase unityEvent, UnityAction call) =>
            unityEvent.persistentCalls.Add(new PersistentCall { target = (UnityEngine.Object)call.Target, methodName = call.Method.Name });
    }
}
