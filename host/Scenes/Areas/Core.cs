using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.StandIn;

namespace GameHost
{
    // Core area: the service registry, global configs and the network manager.
    public sealed partial class GameAssets
    {
        public DemoConfig DemoConfig { get; private set; }

        partial void CreateCore()
        {
            DemoConfig = Engine.CreateAsset<DemoConfig>("DemoConfig", c => c.isDemoMode = false);
        }
    }

    public static partial class LobbyScene
    {
        static partial void BuildCore(SceneContext ctx)
        {
            ConfigManager config = ctx.Services.AddComponent<ConfigManager>();
            config.SetField("_demoConfig", ctx.Assets.DemoConfig);

            NetworkManager network = ctx.Place<NetworkManager>("NetworkManager");
            network.NetworkConfig.NetworkTransport = network.gameObject.AddComponent<UnityTransport>();
        }
    }

    public static partial class MornfallScene
    {
        static partial void BuildCore(SceneContext ctx)
        {
            ConfigManager config = ctx.Services.AddComponent<ConfigManager>();
            config.SetField("_demoConfig", ctx.Assets.DemoConfig);
        }
    }
}
