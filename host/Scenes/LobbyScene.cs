namespace GameHost
{
    /// <summary>The "Lobby" scene: the objects and serialized values its scene file holds, as far as the jobs need them.</summary>
    public static partial class LobbyScene
    {
        public static void Build() => BuildAreas(new SceneContext(GameAssets.Current));
    }
}
