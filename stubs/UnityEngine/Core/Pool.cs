// Stand-in for UnityEngine.Pool: ObjectPool and ListPool.
using System;
using System.Collections.Generic;

namespace UnityEngine.Pool
{
    public interface IObjectPool<T> where T : class
    {
        int CountInactive { get; }
        T Get();
        void Release(T element);
        void Clear();
    }

    public class ObjectPool<T> : IObjectPool<T>, IDisposable where T : class
    {
        private readonly Stack<T> inactive = new Stack<T>();
        private readonly Func<T> create;
        private readonly Action<T> onGet, onRelease, onDestroy;
        private readonly int maxSize;

        /// <summary>
        /// collectionCheck and defaultCapacity are ignored and nothing is checked; Unity throws on
        /// a null createFunc, a maxSize below one, or, with collectionCheck, a repeated Release.
        /// </summary>
        public ObjectPool(Func<T> createFunc, Action<T> actionOnGet = null, Action<T> actionOnRelease = null, Action<T> actionOnDestroy = null, bool collectionCheck = true, int defaultCapacity = 10, int maxSize = 10000)
        {
            create = createFunc; onGet = actionOnGet; onRelease = actionOnRelease; onDestroy = actionOnDestroy; this.maxSize = maxSize;
        }
        public int CountAll { get; private set; }
        public int CountActive => CountAll - CountInactive;
        public int CountInactive => inactive.Count;
        public T Get()
        {
            T element;
            if (inactive.Count == 0) { element = create(); CountAll++; }
            else element = inactive.Pop();
            onGet?.Invoke(element);
            return element;
        }
        public void Release(T element)
        {
            onRelease?.Invoke(element);
            if (inactive.Count < maxSize) inactive.Push(element);
            else { CountAll--; onDestroy?.Invoke(element); }
        }
        public void Clear()
        {
            while (inactive.Count > 0) onDestroy?.Invoke(inactive.Pop());
            CountAll = 0;
        }
        public void Dispose() => Clear();
    }

    public static class ListPool<T>
    {
        private static readonly Stack<List<T>> pool = new Stack<List<T>>();
        public static List<T> Get() => pool.Count > 0 ? pool.Pop() : new List<T>();
        public static void Release(List<T> list)
        {
            list.Clear();
            pool.Push(list);
        }
    }
}
