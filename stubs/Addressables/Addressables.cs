// Stand-in for Unity Addressables: LoadAssetAsync from a registry the host fills, completing on the next engine frame.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    // Yieldable in coroutines (IEnumerator: MoveNext is true until done). default(handle) is not valid.
    public struct AsyncOperationHandle<TObject> : IEnumerator
    {
        internal sealed class Op { public AsyncOperationStatus Status; public TObject Result; public bool Released; }
        internal readonly Op op;
        internal AsyncOperationHandle(Op op) { this.op = op; }
        internal static AsyncOperationHandle<TObject> Done(TObject result) => new AsyncOperationHandle<TObject>(new Op { Status = AsyncOperationStatus.Succeeded, Result = result });

        public bool IsValid() => op != null && !op.Released;
        public bool IsDone => op != null && op.Status != AsyncOperationStatus.None;
        public AsyncOperationStatus Status => op?.Status ?? AsyncOperationStatus.None;
        public TObject Result => op != null ? op.Result : default;

        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }
}

namespace UnityEngine.AddressableAssets
{
    // Stand-in control: Register(key, asset); the registry is cleared on Engine.Reset. Unknown keys (or assets of another type) end Failed.
    public static class Addressables
    {
        static readonly Dictionary<object, object> assets = new Dictionary<object, object>();
        static List<Action> pending = new List<Action>();
        static bool hooked;

        public static void Register(object key, object asset) { Hook(); assets[key] = asset; }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            Hook();
            var op = new AsyncOperationHandle<TObject>.Op();
            pending.Add(() =>
            {
                if (op.Released) return;
                // Only assets given to Register are found, matched by key and type, whereas Unity
                // resolves keys through its content catalogs.
                if (key != null && assets.TryGetValue(key, out var a) && a is TObject t) { op.Result = t; op.Status = AsyncOperationStatus.Succeeded; }
                else { op.Status = AsyncOperationStatus.Failed; Debug.LogError($"[Addressables] No asset of type {typeof(TObject).Name} registered for key '{key}'"); }
            });
            return new AsyncOperationHandle<TObject>(op);
        }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) { if (handle.op != null) handle.op.Released = true; }

        static void Hook()
        {
            if (hooked) return;
            hooked = true;
            UnityEngine.StandIn.Engine.FrameStarted += () => { var now = pending; pending = new List<Action>(); foreach (var a in now) a(); };
            UnityEngine.StandIn.Engine.Resetting += () => { pending.Clear(); assets.Clear(); };
        }
    }
}
