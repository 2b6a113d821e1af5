// Stand-in for Unity's Netcode for GameObjects: NetworkTransport and UnityTransport (settings kept; no sockets in-process).
namespace Unity.Netcode
{
    /// <summary>
    /// This has no members, while NGO's NetworkTransport declares the abstract send, poll and
    /// connection methods that every transport implements.
    /// </summary>
    public abstract class NetworkTransport : UnityEngine.MonoBehaviour { }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : Unity.Netcode.NetworkTransport
    {
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777 };

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null) =>
            ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port, ServerListenAddress = listenAddress };

        // Relay: only the relay server's address is kept.
        public void SetRelayServerData(string ipv4Address, ushort port, byte[] allocationIdBytes, byte[] keyBytes, byte[] connectionDataBytes,
            byte[] hostConnectionDataBytes = null, bool isSecure = false) => SetConnectionData(ipv4Address, port);

        public void SetClientRelayData(string ipv4Address, ushort port, byte[] allocationIdBytes, byte[] key, byte[] connectionData,
            byte[] hostConnectionData, bool isSecure = false) =>
            SetRelayServerData(ipv4Address, port, allocationIdBytes, key, connectionData, hostConnectionData, isSecure);
    }
}
