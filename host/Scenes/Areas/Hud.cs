using UnityEngine;

namespace GameHost
{
    // HUD area: UI hub, local HUD, teammates, stats, UI pieces, sound and music, VFX, unit visuals.
    public static partial class MornfallScene
    {
        static partial void BuildHud(SceneContext ctx)
        {
            BuildSettingsScreen(ctx);
        }
    }
}
