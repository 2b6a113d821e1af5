using UnityEngine.StandIn;

namespace GameHost
{
    /// <summary>The game's scenes, as the build settings list them; each is built by code, as its scene file would be.</summary>
    public static class Scenes
    {
        public const string Lobby = "Lobby";

        public static void RegisterAll()
        {
            Engine.RegisterScene(Lobby, LobbyScene.Build);
        }
    }
}
