// Stand-in for Unity.Collections: NativeArray<T> over a managed array (sub-arrays share storage), Allocator, SortJob.
using System;
using System.Collections.Generic;
using Unity.Jobs;

namespace Unity.Collections
{
    public enum Allocator { Temp, Persistent }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        private T[] items;
        private int start, length;

        public NativeArray(int length, Allocator allocator)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            items = new T[length];
            start = 0;
            this.length = length;
        }

        public bool IsCreated => items != null;
        public int Length => length;

        public T this[int index]
        {
            get => items[Check(index)];
            set => items[Check(index)] = value;
        }

        private int Check(int index)
        {
            if (items == null) throw new ObjectDisposedException("NativeArray");
            if ((uint)index >= (uint)length) throw new IndexOutOfRangeException($"Index {index} is out of range of '{length}' Length.");
            return start + index;
        }

        public NativeArray<T> GetSubArray(int start, int length)
        {
            if (start < 0 || length < 0 || start + length > this.length) throw new ArgumentOutOfRangeException(nameof(start));
            return new NativeArray<T> { items = items, start = this.start + start, length = length };
        }

        public void Dispose() { items = null; length = 0; }

        internal void Sort<U>(U comparer) where U : IComparer<T>
        {
            if (items != null) Array.Sort(items, start, length, comparer);
        }
    }

    public static class NativeSortExtension
    {
        public static SortJob<T, U> SortJob<T, U>(this NativeArray<T> array, U comp) where T : struct where U : IComparer<T>
            => new SortJob<T, U> { Array = array, Comp = comp };
    }

    // Sorts when scheduled, after its dependency has completed.
    public struct SortJob<T, U> where T : struct where U : IComparer<T>
    {
        public NativeArray<T> Array;
        public U Comp;

        /// <summary>
        /// Sorts at once on the calling thread and returns the completed input handle, whereas
        /// Unity schedules the sort as a job that runs after inputDeps and returns a new handle.
        /// </summary>
        public JobHandle Schedule(JobHandle inputDeps = default)
        {
            inputDeps.Complete();
            Array.Sort(Comp);
            return inputDeps;
        }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    // src only imports this namespace.
    public static class UnsafeUtility { }
}
