using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GameHost
{
    // HUD area: UI hub, local HUD, teammates, stats, UI pieces, sound and music, VFX, unit visuals.
    public static partial class MornfallScene
    {
        static TextMeshProUGUI Text(SceneContext ctx, string name, Transform parent) => ctx.Place(name, parent).AddComponent<TextMeshProUGUI>();

        static partial void BuildHud(SceneContext ctx)
        {
            BuildSettingsScreen(ctx);

            // The local player's HUD under the main GUI (the UI manager's root, toggled with Home).
            GameObject mainGui = SettingsScene.Get<GameObject>(ctx.Find<UIManager>(), "mainGUIRoot") ?? ctx.Place("MainGUI");
            Transform hud = ctx.Place("PlayerHud", mainGui.transform).transform;
            ctx.Place("PlayersPanel", hud).AddComponent<UIPlayersPanel>()
                .SetField("hpFill", ctx.Place("HpFill", hud).AddComponent<Image>()).SetField("barrierFill", ctx.Place("BarrierFill", hud).AddComponent<Image>())
                .SetField("hpText", Text(ctx, "Hp", hud)).SetField("barrierText", Text(ctx, "Barrier", hud))
                .SetField("coinCountText", Text(ctx, "Coins", hud));
            ctx.Place("Experience", hud).AddComponent<UIPlayerExperiencePanel>()
                .SetField("fillImage", ctx.Place("XpFill", hud).AddComponent<Image>())
                .SetField("levelText", Text(ctx, "Level", hud)).SetField("experienceText", Text(ctx, "XpToNext", hud));
            ctx.Place("KillCounter", hud).AddComponent<UILocalKillCounter>().SetField("killCounterText", Text(ctx, "Kills", hud));

            // The local hero's stats panel: a row per stat.
            GameObject stats = ctx.Place("StatsPanel", mainGui.transform);
            stats.AddComponent<StatsPanel>().SetField("statEntryPrefab", ctx.Assets.StatRow)
                .SetField("statsContainer", ctx.Place("Rows", stats.transform).transform);
        }
    }
}
