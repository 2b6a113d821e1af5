using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace GameHost
{
    /// <summary>The dev "UnityRelay lobby" scene: the Unity Services lobby, its relay and the dev auto-host.</summary>
    public static class RelayLobbyScene
    {
        public static void Build()
        {
            SceneContext ctx = new SceneContext(GameAssets.Current);
            NetworkManager network = ctx.Place<NetworkManager>("NetworkManager");
            network.NetworkConfig.NetworkTransport = network.gameObject.AddComponent<UnityTransport>();
            ctx.Place<LobbyManager>();
            ctx.Place<EmberRelay>().SetField("LobbyUi", ctx.Place("LobbyUI"));
            ctx.Place<DevAutoHost>();
        }
    }
}
