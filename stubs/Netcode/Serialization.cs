// Stand-in for Unity's Netcode for GameObjects: INetworkSerializable, BufferSerializer and NetworkObjectReference.
// Values pass between host and in-process clients as they are, so the serializers only forward to their reader/writer.
using System;

namespace Unity.Netcode
{
    public interface IReaderWriter
    {
        void SerializeValue<T>(ref T value);
    }

    public readonly struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        private readonly TReaderWriter implementation;
        internal BufferSerializer(TReaderWriter implementation) { this.implementation = implementation; }
        public void SerializeValue<T>(ref T value) => implementation.SerializeValue(ref value);
    }

    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    // Refers to a spawned NetworkObject by its id; TryGet finds it in the spawn table.
    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId { get; private set; }

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
            if (!networkObject.IsSpawned) throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
            NetworkObjectId = networkObject.NetworkObjectId;
        }

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkManager = networkManager != null ? networkManager : NetworkManager.Singleton;
            networkObject = null;
            if (networkManager == null || networkManager.SpawnManager == null) return false;
            networkManager.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out networkObject);
            return networkObject != null;
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
    }
}
