// Stand-in for Unity's Netcode for GameObjects: NetworkVariable<T> and NetworkList<T> (one world: changes are seen at once).
// Not [Serializable]: Instantiate must leave each clone the fresh variables of its field initializers.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission { Everyone }
    public enum NetworkVariableWritePermission { Server, Owner }

    public class NetworkVariable<T>
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);
        public OnValueChangedDelegate OnValueChanged;
        private T value;

        /// <summary>
        /// The read and write permissions are ignored, so any code may set Value. NGO throws when a
        /// client without write permission sets it.
        /// </summary>
        public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
        {
            this.value = value;
        }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                T previous = this.value;
                this.value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }

    public struct NetworkListEvent<T>
    {
        public enum EventType : byte { Add, RemoveAt, Value, Clear }
        public EventType Type;
        public T Value;
        public T PreviousValue;
        public int Index;
    }

    public class NetworkList<T> : IEnumerable<T>
    {
        public delegate void OnListChangedDelegate(NetworkListEvent<T> changeEvent);
        public event OnListChangedDelegate OnListChanged;
        private readonly List<T> items = new List<T>();

        public int Count => items.Count;
        public T this[int index]
        {
            get => items[index];
            set
            {
                T previous = items[index];
                items[index] = value;
                Raise(NetworkListEvent<T>.EventType.Value, value, index, previous);
            }
        }

        public void Add(T item)
        {
            items.Add(item);
            Raise(NetworkListEvent<T>.EventType.Add, item, items.Count - 1);
        }



        public void RemoveAt(int index)
        {
            T item = items[index];
            items.RemoveAt(index);
            Raise(NetworkListEvent<T>.EventType.RemoveAt, item, index);
        }

        public void Clear()
        {
            items.Clear();
            Raise(NetworkListEvent<T>.EventType.Clear, default, 0);
        }

        public bool Contains(T item) => items.Contains(item);
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private void Raise(NetworkListEvent<T>.EventType type, T value, int index, T previous = default) =>
            OnListChanged?.Invoke(new NetworkListEvent<T> { Type = type, Value = value, Index = index, PreviousValue = previous });
    }
}
