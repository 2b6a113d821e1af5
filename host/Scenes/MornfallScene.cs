namespace GameHost
{
    /// <summary>The match scene "Mornfall": the objects and serialized values its scene file holds, as far as the jobs need them.</summary>
    public static partial class MornfallScene
    {
        public static void Build() => BuildAreas(new SceneContext(GameAssets.Current));
    }
}
