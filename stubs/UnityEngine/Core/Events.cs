// Stand-in for UnityEngine.Events: UnityEvent with its generic forms (runtime listeners, and persistent calls kept as serialized
// target + method so that a clone calls its own components), and UnityEditor.Events.UnityEventTools that authors the persistent calls.
using System;
using System.Collections.Generic;
using System.Reflection;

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
        protected void Add(Delegate d) => (listeners ??= new List<Delegate>()).Add(d);
        protected void Remove(Delegate d) => listeners?.Remove(d);
        protected Delegate[] Current => listeners?.ToArray() ?? new Delegate[0];
        public void RemoveAllListeners() => listeners?.Clear();
        public int GetPersistentEventCount() => persistentCalls.Count;

        [Serializable]
        internal class PersistentCall { public Object target; public string methodName; }
        [SerializeField] internal List<PersistentCall> persistentCalls = new List<PersistentCall>();

        // A persistent call runs the target's method of that name taking the event's arguments, else the one taking none.
        protected void InvokePersistent(params object[] args)
        {
            foreach (PersistentCall call in persistentCalls.ToArray())
            {
                if (call.target == null) continue;
                MethodInfo[] named = Array.FindAll(call.target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic), m => m.Name == call.methodName);
                MethodInfo method = Array.Find(named, m => m.GetParameters().Length == args.Length) ?? Array.Find(named, m => m.GetParameters().Length == 0);
                method?.Invoke(call.target, method.GetParameters().Length == 0 ? null : args);
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        /// <summary>
        /// Runtime listeners run before persistent calls in this stub, while Unity runs the
        /// persistent calls first.
        /// </summary>
        public void Invoke() { foreach (UnityAction a in Current) a(); InvokePersistent(); }
    }
    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in Current) a(arg0); InvokePersistent(arg0); }
    }
    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);
        /// <summary>
        /// This form and the three-argument form skip persistent calls, so calls added through
        /// UnityEventTools never run for them in this stub, while Unity runs persistent calls for
        /// every event form.
        /// </summary>
        public void Invoke(T0 arg0, T1 arg1) { foreach (UnityAction<T0, T1> a in Current) a(arg0, arg1); }
    }
    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) { foreach (UnityAction<T0, T1, T2> a in Current) a(arg0, arg1, arg2); }
    }
}

namespace UnityEditor.Events
{
    using UnityEngine.Events;

    // What the inspector does when a listener is picked for an event of a scene or prefab.
    public static class UnityEventTools
    {
        public static void AddPersistentListener<T0>(UnityEvent<T0> unityEvent, UnityAction<T0> call) => Add(unityEvent, call);
        public static void AddVoidPersistentListener(UnityEventBase unityEvent, UnityAction call) => Add(unityEvent, call);

        private static void Add(UnityEventBase unityEvent, Delegate call) =>
            unityEvent.persistentCalls.Add(new UnityEventBase.PersistentCall { target = (UnityEngine.Object)call.Target, methodName = call.Method.Name });
    }
}
