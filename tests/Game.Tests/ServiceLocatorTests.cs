using GameHost;
using Xunit;

namespace Game.Tests
{
    public class ServiceLocatorTests : SceneTest
    {
        [Fact]
        public void LobbySceneServicesResolveThroughTheLocator()
        {
            Load(Scenes.Lobby);
            Assert.NotNull(ServiceLocator.I);
        }
    }
}
