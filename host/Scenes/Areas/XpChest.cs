/*
 * Sets up the chest XP feature: CreateXpChest builds the shared assets (tier config, reward pools,
 * the reward entry template and the XP purchase panel template), and each scene's BuildXpChest
 * places the objects that use them. Both scenes place the same three services through
 * XpChestParts.PlaceServices, each handed the config and pool registry from GameAssets. Only the
 * lobby adds the rewards screen, the UIManager links, the XP chest and the demo chest, reading the
 * factions, content registry and demo config from the same assets.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace GameHost
{
    // XP chest area: chest XP and open attempts, the lobby chest with its rewards screen and XP purchase panel,
    // and the demo build's chest.
    public sealed partial class GameAssets
    {
        public ChestConfig ChestConfig { get; private set; }
        public ChestRewardPoolRegistry ChestRewardPools { get; private set; }
        public UIXPChestRewardEntry ChestRewardEntry { get; private set; }
        public XPChestInteractionPanel XpChestPanel { get; private set; }

        partial void CreateXpChest()
        {
            LoadStrings("xp-chest");
            ChestConfig = Engine.CreateAsset<ChestConfig>("ChestConfig", c =>
            {
                // Tier arguments run from, to, xp, costPerXp: levels 0 to 1 need 100 XP at 2
                // currency per XP, and levels 2 to 99 need 200 XP at 3 per XP.
                c.SetField("_tiers", new[] { Tier(0, 1, 100, 2), Tier(2, 99, 200, 3) });
                // Default grants: 50 XP for a boss and 30 for a map.
                c.defaultBossXp = 50; c.defaultMapXp = 30;
            });
            ChestRewardPools = Engine.CreateAsset<ChestRewardPoolRegistry>("ChestRewardPoolRegistry", r => r.SetField("_pools", new[]
            {
                Engine.CreateAsset<ChestRewardPool>("ChestRewardPool_1", p =>
                {
                    // Level 1 only: one chance roll over four entries, each with a fixed amount.
                    p.levelFrom = 1; p.levelTo = 1; p.chanceRolls = 1;
                    p.chanceEntries = new[]
                    {
                        Entry(ChestRewardType.UniversalShard, null, 2), Entry(ChestRewardType.ContentShard, "ember_ash", 1),
                        Entry(ChestRewardType.WholeItem, "artifact_amulet", 1), Entry(ChestRewardType.Currency, null, 25),
                    };
                }),
#pragma warning disable CS0618 // the weighted pool the chest still rolls
                Engine.CreateAsset<ChestRewardPool>("ChestRewardPool_2", p =>
                {
                    // Levels 2 to 99: no chance rolls, and two weighted rolls over 10 currency and
                    // one content shard.
                    p.levelFrom = 2; p.levelTo = 99; p.chanceRolls = 0; p.weightedRolls = 2;
                    p.weightedEntries = new[] { Entry(ChestRewardType.Currency, null, 10), Entry(ChestRewardType.ContentShard, "ember", 1) };
                }),
#pragma warning restore CS0618
            }));
            // EmberFaction and Factions are both dereferenced here, so the factions area must be
            // built before this one.
            EmberFaction.ExcludeInDemo = true;
            Factions.demoFactionToUnlock = EmberFaction; // the faction the demo chest unlocks

            // Each serialized field of the entry is bound to a child part looked up by name; marks
            // and counters take that part's GameObject, and readyToOpenObjects takes a one-item
            // list.
            ChestRewardEntry = Prefab("UIXPChestRewardEntry").AddComponent<UIXPChestRewardEntry>();
            ChestRewardEntry.SetFields(("itemNameText", Part<TextMeshProUGUI>(ChestRewardEntry, "Name")), ("itemAmountText", Part<TextMeshProUGUI>(ChestRewardEntry, "ItemAmount")),
                ("currencyAndUniversalAmountText", Part<TextMeshProUGUI>(ChestRewardEntry, "Amount")), ("heroWeaponSkinImage", Part<Image>(ChestRewardEntry, "ItemIcon")),
                ("otherItemIconImage", Part<Image>(ChestRewardEntry, "Icon")), ("shardsCounter", Part<Image>(ChestRewardEntry, "ShardsCounter").gameObject),
                ("shardsAmountText", Part<TextMeshProUGUI>(ChestRewardEntry, "Shards")),
                ("readyToOpenObjects", new List<GameObject> { Part<Image>(ChestRewardEntry, "ReadyToOpen").gameObject }),
                ("skinMark", Part<Image>(ChestRewardEntry, "SkinMark").gameObject), ("pieceMark", Part<Image>(ChestRewardEntry, "PieceMark").gameObject));

            // A button action bound to R on keyboard and to the left trigger on gamepad, each
            // under its control scheme group; the panel receives it wrapped in an
            // InputActionReference.
            InputAction buyXp = new InputAction("BuyChestXP", InputActionType.Button);
            buyXp.AddBinding("<Keyboard>/r", groups: "Keyboard&Mouse");
            buyXp.AddBinding("<Gamepad>/leftTrigger", groups: "Gamepad");
            XpChestPanel = Prefab("XPChestInteractionPanel").AddComponent<XPChestInteractionPanel>();
            XpChestPanel.gameObject.AddComponent<RectTransform>();
            XpChestPanel.SetFields(("hotkeyText", Part<TextMeshProUGUI>(XpChestPanel, "Hotkey")), ("interactionAction", InputActionReference.Create(buyXp)),
                ("levelUpCostLabel", Part<TextMeshProUGUI>(XpChestPanel, "Cost")), ("levelFillBar", Part<Image>(XpChestPanel, "LevelFill")),
                ("newLevelFill", Part<Image>(XpChestPanel, "NewLevel")), ("currentLevelLabel", Part<TextMeshProUGUI>(XpChestPanel, "Level")),
                ("currentXpLabel", Part<TextMeshProUGUI>(XpChestPanel, "Xp")));
        }

        /// <summary>
        /// Asset names follow the level range, e.g. ChestTier_0_1 and ChestTier_2_99.
        /// </summary>
        private static ChestLevelTierConfig Tier(int from, int to, int xp, int costPerXp) =>
            Engine.CreateAsset<ChestLevelTierConfig>($"ChestTier_{from}_{to}", t => { t.levelFrom = from; t.levelTo = to; t.xpRequired = xp; t.currencyCostPerXp = costPerXp; });

        /// <summary>
        /// A plain entry, not an asset; amountMin and amountMax both take amount, so a roll of this
        /// entry yields exactly that many, e.g. 25 currency.
        /// </summary>
        private static ChestRewardEntry Entry(ChestRewardType type, string contentId, int amount) =>
            new ChestRewardEntry { type = type, contentId = contentId, amountMin = amount, amountMax = amount };
    }

    public static partial class LobbyScene
    {
        static partial void BuildXpChest(SceneContext ctx)
        {
            GameAssets a = ctx.Assets;
            XpChestParts.PlaceServices(ctx);
            // Each is placed only when the scene lacks one; the new camera is tagged MainCamera.
            if (ctx.Find<InputSchemeService>() == null) ctx.Place<InputSchemeService>();
            if (ctx.Find<Camera>() == null) ctx.Place<Camera>("Main Camera").gameObject.tag = "MainCamera";
            Database db = MetaParts.Database(ctx);
            // The factions asset is set only when the database has none yet.
            if (db.FactionsDatabase == null) db.SetField("factionsAsset", a.Factions);

            Transform screen = ctx.Place("ChestRewardsScreen").transform;
            screen.gameObject.AddComponent<UIXPChestRewardsScreen>().SetFields(("chestLevelText", Ui<TextMeshProUGUI>(screen, "ChestLevel")),
                ("attemptsRemainsText", Ui<TextMeshProUGUI>(screen, "ChestAttempts")), ("rewardEntryPrefab", a.ChestRewardEntry),
                ("rewardsContainer", ctx.Place("ChestRewards", screen).transform), ("reopenButton", Ui<Button>(screen, "ChestReopen")));
            // The screen's fields are bound first, then it is hidden until shown.
            screen.gameObject.SetActive(false);
            UIManager ui = ctx.Find<UIManager>() ?? ctx.Place<UIManager>();
            // The UIManager gets this scene's rewards screen but the panel template from the
            // assets, not a copy placed in the scene.
            ui.SetFields(("xpChestRewardsScreen", screen.GetComponent<UIXPChestRewardsScreen>()), ("xpChestInteractionPanel", a.XpChestPanel));

            GameObject chest = ctx.Place("XpChest");
            // The XP chest and the demo chest share this position and the same 2×2×2 kinematic
            // collider setup; only the demo chest sets disableInFullMode on its DemoExcludeObject.
            chest.transform.position = new Vector3(-4f, 0f, 0f);
            chest.AddComponent<DemoExcludeObject>();
            chest.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 2f);
            chest.AddComponent<Rigidbody>().isKinematic = true;
            // The chest looks up content through the shared registry.
            MetaParts.WithEvents(chest.AddComponent<XpChest>()).SetField("_contentRegistry", a.ContentRegistry);

            // The demo build's chest, in place of the XP chest: opened once after the demo's boss kills.
            ctx.Place<DemoBossKillTracker>().SetField("_demoConfig", a.DemoConfig);
            GameObject demo = ctx.Place("DemoXpChest");
            demo.transform.position = new Vector3(-4f, 0f, 0f);
            demo.AddComponent<DemoExcludeObject>().SetField("disableInFullMode", true);
            demo.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 2f);
            demo.AddComponent<Rigidbody>().isKinematic = true;
            // The kill counter panel sits under the demo chest and starts hidden, like the demo
            // rewards screen below.
            Transform panel = ctx.Place("DemoChestPanel", demo.transform).transform;
            panel.gameObject.AddComponent<DemoXPInteractionPanel>().SetFields(("bossKillCountText", Ui<TextMeshProUGUI>(panel, "DemoKills")),
                ("fillImage", Ui<Image>(panel, "DemoKillsFill")), ("taskGO", ctx.Place("DemoTask", panel)), ("completedGO", ctx.Place("DemoCompleted", panel)));
            panel.gameObject.SetActive(false);
            GameObject demoRewards = ctx.Place("DemoRewardsScreen");
            demoRewards.SetActive(false);
            MetaParts.WithEvents(demo.AddComponent<DemoXpChest>()).SetFields(("rewardsScreenGO", demoRewards), ("panel", panel.GetComponent<DemoXPInteractionPanel>()));

            // Forwards to MetaParts.Ui with this scene's context.
            T Ui<T>(Transform parent, string name) where T : Component => MetaParts.Ui<T>(ctx, name, parent);
        }
    }

    public static partial class MornfallScene
    {
        /// <summary>
        /// The match scene gets only the chest services: no chest, screen or panel.
        /// </summary>
        static partial void BuildXpChest(SceneContext ctx) => XpChestParts.PlaceServices(ctx);
    }

    internal static class XpChestParts
    {
        /// <summary>The chest's save, its XP service and the grants from boss kills and map clears.</summary>
        public static void PlaceServices(SceneContext ctx)
        {
            // The same ChestConfig asset is handed to both the XP service and the grant service;
            // only the XP service also gets the pool registry.
            ctx.Place<ChestXPRepository>();
            ctx.Place<ChestXPService>().SetFields(("_config", ctx.Assets.ChestConfig), ("_poolRegistry", ctx.Assets.ChestRewardPools));
            ctx.Place<ChestXPGrantService>().SetField("_config", ctx.Assets.ChestConfig);
        }
    }
}
