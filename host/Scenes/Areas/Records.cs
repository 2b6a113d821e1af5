/*
 * Sets up statistics, leaderboards, demo-mode markers and debug tools for both scenes.
 * CreateRecords builds the stat row, leaderboard row and debug button templates and registers two
 * cheat items. RecordsScene holds the pieces both scenes share: a demo boss tracker and a factory
 * for one leaderboard board. The lobby build starts the Steam integration if needed and assembles
 * the leaderboard window from two boards and a local score panel. The match build places the
 * statistics and coin counters, the game-over stats panel with its eight buff slots, the cheats
 * manager, the debug modifier panel and the terrain snapshot camera.
 */
using Heathen.SteamworksIntegration;
using Heathen.SteamworksIntegration.UI;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace GameHost
{
    // Records area: match statistics, leaderboards, end-of-run stats, demo mode, cheats and debug tools.
    public sealed partial class GameAssets
    {
        /// <summary>GameStatsPanel.statEntryPrefab: a damage row (name, value, level, DPS, icon).</summary>
        public StatDebugEntryText StatRow { get; private set; }
        /// <summary>A leaderboard row (the Steam package's entry record).</summary>
        public GameObject LeaderboardRow { get; private set; }
        /// <summary>UIDebugModifierPanel.buttonPrefab.</summary>
        public UIDebugModifierButton DebugModifierButton { get; private set; }

        /// <summary>
        /// The hero name is read from the faction asset by reflection and filled only when null, so
        /// a name already on the asset is kept.
        /// </summary>
        partial void CreateRecords()
        {
            // The hero's display name, as the faction asset holds it.
            if (SettingsScene.Get<UnityEngine.Localization.LocalizedString>(Faction, "heroName") == null)
                Faction.SetField("heroName", new UnityEngine.Localization.LocalizedString("Valdavex_lore", "hero_name_knight"));
            LoadStrings("records");
            // The items the cheats panel hands out by display name.
            foreach (string item in new[] { "LegOfMonster", "Phoenix feather" })
                Items.presets.Add(HeroPreset<ItemBuffPreset>(item, RandBuffType.Passive, p => { }));

            // Each Child call makes a named child under the row and adds the component; SetField
            // returns the row component, so the five fields chain onto one expression.
            GameObject row = Prefab("StatRow");
            StatRow = row.AddComponent<StatDebugEntryText>()
                .SetField("statText", Child<TextMeshProUGUI>(row, "Name")).SetField("valueText", Child<TextMeshProUGUI>(row, "Value"))
                .SetField("levelText", Child<TextMeshProUGUI>(row, "Level")).SetField("damagePerSecondText", Child<TextMeshProUGUI>(row, "Dps"))
                .SetField("image", Child<Image>(row, "Icon"));

            // The row only carries the Steam package's record component; Board hands it to every
            // display as its template.
            LeaderboardRow = Prefab("LeaderboardRow");
            LeaderboardRow.AddComponent<LeaderboardEntryUIRecord>();

            GameObject button = Prefab("DebugModifierButton");
            // The template is stored inactive, so objects copied from it start inactive until
            // something activates them.
            button.SetActive(false);
            DebugModifierButton = button.AddComponent<UIDebugModifierButton>().SetField("label", Child<TextMeshProUGUI>(button, "Label"));
            // A persistent listener is serialized with the button, so copies of the template keep
            // the OnClick wiring; a runtime AddListener would not carry over.
            UnityEditor.Events.UnityEventTools.AddVoidPersistentListener(button.AddComponent<Button>().onClick, DebugModifierButton.OnClick);
        }
    }

    static class RecordsScene
    {
        /// <summary>
        /// Both scenes call this; the tracker goes on the shared services object, together with the
        /// game's demo configuration.
        /// </summary>
        public static void DemoTracker(SceneContext ctx) =>
            ctx.Services.AddComponent<DemoBossKillTracker>().SetField("_demoConfig", ctx.Assets.DemoConfig);

        // A board shown by the Steam package's display: one row per entry under its collection.
        public static SteamLeaderboardDisplay Board(SceneContext ctx, string name, string apiName, Transform parent, out Transform entries)
        {
            // UILeaderboard later reads this CanvasGroup through GetComponent. The data
            // component's apiName selects the Steam leaderboard. Rows go under the Entries child,
            // which is also returned through entries so the caller can pass it on.
            GameObject go = ctx.Place(name, parent);
            go.AddComponent<CanvasGroup>();
            go.AddComponent<SteamLeaderboardData>().apiName = apiName;
            SteamLeaderboardDisplay display = go.AddComponent<SteamLeaderboardDisplay>();
            display.template = ctx.Assets.LeaderboardRow;
            display.collection = entries = ctx.Place("Entries", go.transform).transform;
            return display;
        }
    }

    public static partial class LobbyScene
    {
        static partial void BuildRecords(SceneContext ctx)
        {
            // Starts the Steam integration only when the API is not yet initialized, so building
            // the lobby again does not initialise it twice.
            if (!Heathen.SteamworksIntegration.API.App.Initialized) SteamTools.Game.Initialise();
            RecordsScene.DemoTracker(ctx);

            // The leaderboard window on the UI manager's leaderboard canvas: Solo and Duo ("Feet Traveled") top 10, the local rank.
            GameObject canvas = SettingsScene.Get<CanvasGroup>(ctx.Find<UIManager>(), "leaderboardCanvas")?.gameObject ?? ctx.Place("Leaderboard");
            // The canvas comes from UIManager's leaderboardCanvas field through reflection; a
            // missing manager, field or value falls back to a new Leaderboard object.
            GameObject window = ctx.Place("LeaderboardWindow", canvas.transform);
            SteamLeaderboardDisplay solo = RecordsScene.Board(ctx, "Solo", "Solo", window.transform, out Transform soloEntries);
            // The Duo board's object is named Duo but reads the "Feet Traveled" leaderboard; the
            // object name and the API name are independent.
            SteamLeaderboardDisplay duo = RecordsScene.Board(ctx, "Duo", "Feet Traveled", window.transform, out Transform duoEntries);
            GameObject local = ctx.Place("LocalUserScore", window.transform);
            // The local score panel is given only the Solo board's data component, so its rank and
            // score come from that leaderboard.
            UILocalUserScore localScore = local.AddComponent<UILocalUserScore>()
                .SetField("canvasGroup", local.AddComponent<CanvasGroup>()).SetField("soloLeaderboard", solo.GetComponent<SteamLeaderboardData>())
                .SetField("leaderboardPosition", ctx.Place("Rank", local.transform).AddComponent<TextMeshProUGUI>())
                .SetField("scoreText", ctx.Place("Score", local.transform).AddComponent<TextMeshProUGUI>());
            // UILeaderboard receives its own CanvasGroup on the window, both displays, their
            // CanvasGroups and the entry roots returned by Board.
            window.AddComponent<UILeaderboard>().SetField("wholeCanvasGroup", window.AddComponent<CanvasGroup>())
                .SetField("SoloLeaderBoard", solo).SetField("DuoLeaderBoard", duo)
                .SetField("SoloLeaderboardCanvasGroup", solo.GetComponent<CanvasGroup>()).SetField("DuoLeaderboardCanvasGroup", duo.GetComponent<CanvasGroup>())
                .SetField("soloEntriesRoot", soloEntries).SetField("duoEntriesRoot", duoEntries).SetField("localUserScore", localScore);

            // Content of the full version only, and a demo banner.
            ctx.Place<DemoExcludeObject>("FullVersionOnly");
            // Both markers use one component type; only DemoOnly has disableInFullMode set, so the
            // flag is the only difference between them.
            ctx.Place<DemoExcludeObject>("DemoOnly").SetField("disableInFullMode", true);
        }
    }

    public static partial class MornfallScene
    {
        static partial void BuildRecords(SceneContext ctx)
        {
            RecordsScene.DemoTracker(ctx);
            // The statistics manager sits on a NetworkObject, so it is part of the networked
            // scene; the coin counter is added the same way only when no other area placed it.
            ctx.Place<NetworkObject>("PlayerStatisticsManager").gameObject.AddComponent<PlayerStatisticsManager>();
            // A kill pays its gold first (the loot area's counter, when that area has not placed it).
            if (ctx.Find<PlayerCoinCounter>() == null) ctx.Place<NetworkObject>("PlayerCoinCounter").gameObject.AddComponent<PlayerCoinCounter>();

            // End-of-run statistics on the game-over screen (shown under its main panel).
            Transform ui = (ctx.Find<UIGameOverScreen>() as Component)?.transform ?? ctx.Place("GameOverScreen").transform;
            if (ctx.Find<LocalBonusRepository>() == null) ctx.Services.AddComponent<LocalBonusRepository>();
            // The panel goes under the game-over screen when one is found, otherwise under a newly
            // placed GameOverScreen object. Before that, a LocalBonusRepository is added only when
            // absent.
            GameObject stats = ctx.Place("GameStats", ui);
            GameStatsPanel panel = stats.AddComponent<GameStatsPanel>();
            panel.SetField("statEntryPrefab", ctx.Assets.StatRow).SetField("statsContainer", ctx.Place("Rows", stats.transform).transform)
                .SetField("heroIcon", ctx.Place("HeroIcon", stats.transform).AddComponent<Image>())
                .SetField("heroNameText", ctx.Place("HeroName", stats.transform).AddComponent<TextMeshProUGUI>())
                .SetField("timeLastedText", ctx.Place("Time", stats.transform).AddComponent<TextMeshProUGUI>())
                .SetField("killsText", ctx.Place("Kills", stats.transform).AddComponent<TextMeshProUGUI>())
                .SetField("heroLevelText", ctx.Place("Level", stats.transform).AddComponent<TextMeshProUGUI>())
                .SetField("itemIconPrefab", ctx.Assets.ItemIcon).SetField("itemIconsParent", ctx.Place("Items", stats.transform).transform);
            // Eight slots, four weapon and four passive. Each slot string is both the child's name
            // and the GameStatsPanel field it fills, so the two must match.
            foreach (string slot in new[] { "buffWeapon1", "buffWeapon2", "buffWeapon3", "buffWeapon4", "buffPassive1", "buffPassive2", "buffPassive3", "buffPassive4" })
            {
                GameObject vision = ctx.Place(slot, stats.transform);
                panel.SetField(slot, vision.AddComponent<UIBuffPresetVision>()
                    .SetField("buffIcon", ctx.Place("Icon", vision.transform).AddComponent<Image>())
                    .SetField("buffCount", ctx.Place("Count", vision.transform).AddComponent<TextMeshProUGUI>())
                    .SetField("countBackground", ctx.Place("CountBackground", vision.transform))
                    .SetField("lockIcon", ctx.Place("Lock", vision.transform)));
            }

            // Cheats (backquote held) with their GUI blocker, and the preset debug panel.
            Database db = ctx.Find<Database>();
            // A null stage list is replaced by an empty array, so code reading it sees zero stages
            // instead of null; a non-null list is left as is.
            if (db != null && db.SurvivalSpawnSettingsPerStage == null) db.SetField("survivalSpawnSettingsPerStage", new SurvivalSpawnSettings[0]);
            GameObject blocker = ctx.Place("CheatsGuiBlocker");
            blocker.SetActive(false);
            CheatsManager cheats = ctx.Place<CheatsManager>();
            cheats.GuiBlockerGo = blocker;
            // The cheats manager is given the blocker, which starts inactive, and a list holding
            // only the game's single mob template, and is switched on.
            cheats.MobPrefabs = new System.Collections.Generic.List<GameObject> { ctx.Assets.Mob };
            cheats.IsEnabled = true;
            GameObject debugPanel = ctx.Place("DebugModifierPanel");
            // The debug panel starts hidden; UIDebugModifierPanel builds its buttons from the
            // inactive DebugModifierButton template under Content.
            debugPanel.SetActive(false);
            debugPanel.AddComponent<UIDebugModifierPanel>().SetField("buttonPrefab", ctx.Assets.DebugModifierButton)
                .SetField("contentParent", ctx.Place("Content", debugPanel.transform).transform);

            // The top-down terrain camera rendering into its texture.
            GameObject snapshot = ctx.Place("TerrainSnapshot");
            Camera camera = ctx.Place("TerrainCamera", snapshot.transform).AddComponent<Camera>();
            // A 64 by 64 render texture with a 24-bit depth buffer; the camera draws into it
            // instead of to the screen.
            camera.targetTexture = new RenderTexture(64, 64, 24);
            snapshot.AddComponent<TerrainSnapshotCamera>().terrainCamera = camera;

            // The match scene places only the full-version marker and no DemoOnly object.
            ctx.Place<DemoExcludeObject>("FullVersionOnly");
        }
    }
}
