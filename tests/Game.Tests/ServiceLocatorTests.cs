/*
 * Loads the lobby and checks that the locator returns the same ConfigManager as its static
 * instance, with demo mode off and a NetworkManager present.
 */
using GameHost;
using Unity.Netcode;
using Xunit;

namespace Game.Tests
{
    public class ServiceLocatorTests : SceneTest
    {
        [Fact]
        public void LobbySceneServicesResolveThroughTheLocator()
        {
            Load(Scenes.Lobby);

            ConfigManager config = ServiceLocator.I.GetService<ConfigManager>();
            Assert.Same(config, ConfigManager.I);
            Assert.False(config.IsInDemoMode);
            Assert.NotNull(NetworkManager.Singleton);
        }
    }
}
