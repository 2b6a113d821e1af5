namespace GameHost
{
    // Enemies area: the unit spatial grid, survival waves and their warnings, lairs, mob templates (AI, attacks, movement).
    public static partial class MornfallScene
    {
        static partial void BuildEnemies(SceneContext ctx)
        {
            ctx.Place<UnitSpatialManager>();
        }
    }
}
