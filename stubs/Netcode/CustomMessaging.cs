// Stand-in for Unity's Netcode for GameObjects: named messages with FastBufferWriter/FastBufferReader, delivered in-process
// to the handler registered under the name, once per addressed connected client.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.StandIn;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, ReliableSequenced }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        /// <summary>
        /// The networkDelivery argument is ignored here, and the message is handed over in-process.
        /// NGO instead passes it to the transport with that delivery mode.
        /// </summary>
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => Send(messageName, manager.ConnectedClientsIds.ToArray(), messageStream);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => Send(messageName, new[] { clientId }, messageStream);

        private void Send(string name, ulong[] clientIds, FastBufferWriter writer)
        {
            byte[] payload = writer.ToArray();
            foreach (ulong clientId in clientIds)
                if (manager.ConnectedClientsIds.Contains(clientId) && handlers.TryGetValue(name, out HandleNamedMessageDelegate handler))
                    Engine.Call(() => handler(manager.LocalClientId, new FastBufferReader(payload)));
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        private sealed class Buffer { public byte[] Data; public int Length, Max; }
        private readonly Buffer buffer;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            buffer = new Buffer { Data = new byte[Math.Max(size, 0)], Max = Math.Max(size, maxSize) };
        }

        internal byte[] ToArray() => buffer.Data.AsSpan(0, buffer.Length).ToArray();
        /// <summary>
        /// Dispose frees nothing and the allocator argument is unused. In NGO the writer owns
        /// native memory that Dispose releases.
        /// </summary>
        public void Dispose() { }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            int size = Unsafe.SizeOf<T>();
            if (buffer.Length + size > buffer.Max) throw new OverflowException("Writing past the end of the buffer");
            if (buffer.Length + size > buffer.Data.Length) Array.Resize(ref buffer.Data, Math.Min(buffer.Max, Math.Max(buffer.Data.Length * 2, buffer.Length + size)));
            MemoryMarshal.Write(buffer.Data.AsSpan(buffer.Length), in value);
            buffer.Length += size;
        }
    }

    public struct FastBufferReader
    {
        private sealed class Cursor { public byte[] Data; public int Position; }
        private readonly Cursor cursor;
        internal FastBufferReader(byte[] data) { cursor = new Cursor { Data = data }; }


        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = Unsafe.SizeOf<T>();
            if (cursor.Position + size > cursor.Data.Length) throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(cursor.Data.AsSpan(cursor.Position));
            cursor.Position += size;
        }
    }
}
