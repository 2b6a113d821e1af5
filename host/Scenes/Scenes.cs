using UnityEngine.StandIn;

namespace GameHost
{
    /// <summary>The game's scenes, as the build settings list them; each is built by code, as its scene file would be.</summary>
    public static class Scenes
    {
        public const string Lobby = "Lobby";
        public const string Mornfall = "Mornfall";
        public const string RelayLobby = "UnityRelay lobby";

        /// <summary>Makes the game's assets and registers every scene's builder.</summary>
        public static void RegisterAll()
        {
            GameAssets.Create();
            Engine.RegisterScene(Lobby, LobbyScene.Build);
            Engine.RegisterScene(Mornfall, MornfallScene.Build);
            Engine.RegisterScene(RelayLobby, RelayLobbyScene.Build);
        }
    }
}
