// Stand-in for the Steam Networking Sockets transport for Netcode: settings kept (the peer's Steam id); no sockets in-process.
namespace Netcode.Transports
{
    public class SteamNetworkingSocketsTransport : Unity.Netcode.NetworkTransport
    {
        public ulong ConnectToSteamID;
    }
}
