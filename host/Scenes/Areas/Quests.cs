/*
 * Builds the quest content and wires it into the two scenes. CreateQuests makes each quest
 * definition through the local Quest helper, which appends it to a list. That list is then poured
 * into a single QuestDatabase asset in creation order. CreateQuests also builds the quest row and
 * reward row templates. The lobby build places the shared quest services and then assembles the
 * quest window, handing its scroll list, labels and buttons to UIQuestsScreen; the match scene
 * places only the services. PlaceServices points the Database component and the QuestService at
 * the same QuestDatabase asset, so both read one quest list.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace GameHost
{
    // Quests area: the quest database, quest tracking and rewards, the quest screen and Steam achievements.
    public sealed partial class GameAssets
    {
        /// <summary>
        /// Set once by CreateQuests and read later by QuestParts.PlaceServices and by the lobby's
        /// quest window when its fields are filled.
        /// </summary>
        public QuestDatabase QuestDatabase { get; private set; }
        public QuestRewardIconConfig QuestRewardIcons { get; private set; }
        public UIQuestEntry QuestEntry { get; private set; }
        public UIQuestRewardEntry QuestRewardEntry { get; private set; }

        partial void CreateQuests()
        {
            LoadStrings("quests");
            // One named sprite for each reward kind this config has an icon field for.
            QuestRewardIcons = Engine.CreateAsset<QuestRewardIconConfig>("QuestRewardIconConfig", c =>
            {
                c.universalShardsIcon = new Sprite { name = "universal_shards" }; c.metaCurrencyIcon = new Sprite { name = "meta_coins" };
                c.chestXPIcon = new Sprite { name = "chest_xp" }; c.contentShardsDefaultIcon = new Sprite { name = "content_shards" };
            });

            // Filled by the local Quest function as a side effect, so the order of the Quest calls
            // is the order the quests reach the database. queueOrder restarts in each category:
            // General uses 0 to 3, Heroes 0 and 1, and Locations 0 to 4.
            var quests = new List<QuestDefinition>();
            // Kept in a local because the next quest's open condition must reference this exact
            // definition asset.
            QuestDefinition firstKills = Quest("q_kill_mobs", QuestCategory.General, 0, true,
                Condition<KillMobsTotalQuestCondition>("kill_mobs_total", c => c.killCount = 3), Reward(QuestRewardType.UniversalShards, 5));
            // Assigned after creation, so only this quest gets an achievement id; the others keep
            // the field's default.
            firstKills.steamAchievementId = "ACH_FIRST_BLOOD";
            // Quest returns the definition, so openConditions, which the helper set to an empty
            // array, is replaced here. The two conditions are stored in this order; how they
            // combine is up to the code that reads them.
            Quest("q_kill_mobs_more", QuestCategory.General, 1, true, Condition<KillMobsTotalQuestCondition>("kill_mobs_total", c => c.killCount = 10),
                Reward(QuestRewardType.MetaCurrency, 100)).openConditions = new QuestOpenConditionBase[]
                {
                    Engine.CreateAsset<QuestCompletedOpenCondition>("OpenCond_q_kill_mobs", o => o.requiredQuest = firstKills),
                    Engine.CreateAsset<AlwaysOpenCondition>("OpenCond_AlwaysOpen"),
                };
            // A null description key skips the localized description, so only conditions given a
            // key get a string from the quests table.
            Quest("q_complete_quests", QuestCategory.General, 2, true, Condition<CompleteQuestsTotalQuestCondition>(null, c => c.questCount = 2),
                Reward(QuestRewardType.ChestXP, 30));
            Quest("q_ghouls", QuestCategory.General, 3, true, Condition<KillSpecificMobsTotalQuestCondition>(null, c => { c.mobNames = new[] { "Ghoul" }; c.killCount = 2; }),
                Reward(QuestRewardType.MetaCurrency, 10));
            // The third argument to Reward becomes contentId: "artifact_amulet" for this
            // ContentAccess reward, and "ember_ash" for the ContentShards reward that follows.
            Quest("q_hero_level", QuestCategory.Heroes, 0, true, Condition<HeroLevelQuestCondition>("hero_level", c => { c.heroDefinition = EmberFaction; c.requiredLevel = 5; }),
                Reward(QuestRewardType.ContentAccess, 1, "artifact_amulet"));
            Quest("q_hero_kills", QuestCategory.Heroes, 1, true, Condition<KillWithHeroTotalQuestCondition>("kill_with_hero", c => { c.heroDefinition = EmberFaction; c.killCount = 3; }),
                Reward(QuestRewardType.ContentShards, 2, "ember_ash"));
            // false is stored as persistProgress, as for q_bags, q_survive and q_lich_timed; what
            // that changes is decided where QuestService reads the flag.
            Quest("q_crossbow_kills", QuestCategory.Weapons, 0, false, Condition<KillWithWeaponQuestCondition>(null, c => { c.weaponType = WeaponType.Crossbow; c.killCount = 2; }),
                Reward(QuestRewardType.ChestXP, 60));
            Quest("q_bells", QuestCategory.Boosts, 0, true, Condition<UseBellsTotalQuestCondition>(null, c => c.bellCount = 1), Reward(QuestRewardType.MetaCurrency, 10));
            Quest("q_foxes", QuestCategory.Boosts, 1, true, Condition<UseFoxesTotalQuestCondition>(null, c => c.foxCount = 1), Reward(QuestRewardType.MetaCurrency, 10));
            Quest("q_bags", QuestCategory.Artifacts, 0, false, Condition<BagCollectQuestCondition>(null, c => c.requiredCount = 2), Reward(QuestRewardType.UniversalShards, 1));
            Quest("q_map_clear", QuestCategory.Locations, 0, true, Condition<MapClearQuestCondition>("map_clear", c => c.mapId = "Mornfall"),
                Reward(QuestRewardType.ChestXP, 100));
            Quest("q_survive", QuestCategory.Locations, 1, false, Condition<SurviveTimeQuestCondition>(null, c => c.survivalSeconds = 120f),
                Reward(QuestRewardType.MetaCurrency, 50));
            Quest("q_lairs", QuestCategory.Locations, 2, true, Condition<ClearLairsTotalQuestCondition>(null, c => c.lairCount = 1), Reward(QuestRewardType.MetaCurrency, 10));
            Quest("q_lich", QuestCategory.Locations, 3, true, Condition<KillBossTotalQuestCondition>(null, c => c.bossName = "Lich"), Reward(QuestRewardType.MetaCurrency, 10));
            Quest("q_lich_timed", QuestCategory.Locations, 4, false, Condition<BossKillTimedQuestCondition>(null, c => { c.bossName = "Lich"; c.timeLimitSeconds = 60f; }),
                Reward(QuestRewardType.MetaCurrency, 10));
            // Adds every quest in list order; the database is created after all fifteen Quest
            // calls, so it receives each of them.
            QuestDatabase = Engine.CreateAsset<QuestDatabase>("QuestDatabase", d => quests.ForEach(d.Add));

            // Each Part call makes a named child under the row and adds one component. The entry
            // button and background image go on the row object itself, and checkMark receives the
            // child's GameObject rather than its Image.
            QuestEntry = Prefab("UIQuestEntry").AddComponent<UIQuestEntry>();
            QuestEntry.SetFields(("questName", Part<TextMeshProUGUI>(QuestEntry, "Name")), ("questCounter", Part<TextMeshProUGUI>(QuestEntry, "Counter")),
                ("counterFillImage", Part<Image>(QuestEntry, "CounterFill")), ("checkMark", Part<Image>(QuestEntry, "CheckMark").gameObject),
                ("claimButton", Part<Button>(QuestEntry, "Claim")), ("entryButton", QuestEntry.gameObject.AddComponent<Button>()),
                ("BGImage", QuestEntry.gameObject.AddComponent<Image>()));
            QuestRewardEntry = Prefab("UIQuestRewardEntry").AddComponent<UIQuestRewardEntry>();
            QuestRewardEntry.SetFields(("rewardIcon", Part<Image>(QuestRewardEntry, "Icon")), ("rewardCounter", Part<TextMeshProUGUI>(QuestRewardEntry, "Counter")));

            // Every quest gets exactly one reward and an empty open-condition array; a caller that
            // needs open conditions overwrites the field afterwards, as q_kill_mobs_more does. The
            // asset name and questId are the same string.
            QuestDefinition Quest(string id, QuestCategory category, int order, bool persist, QuestConditionBase condition, QuestReward reward)
            {
                QuestDefinition quest = Engine.CreateAsset<QuestDefinition>(id, q =>
                {
                    q.questId = id; q.category = category; q.queueOrder = order; q.persistProgress = persist; q.condition = condition;
                    q.rewards = new[] { reward }; q.openConditions = new QuestOpenConditionBase[0];
                });
                quests.Add(quest);
                return quest;
            }
        }

        /// <summary>
        /// The asset is named after the condition type, so two conditions of one type, such as both
        /// kill_mobs_total conditions, share an asset name. The description is set before fill
        /// runs, so fill could still replace it.
        /// </summary>
        private static T Condition<T>(string descriptionKey, Action<T> fill) where T : QuestConditionBase =>
            Engine.CreateAsset<T>(typeof(T).Name, c =>
            {
                if (descriptionKey != null) c.localizedDescription = new LocalizedString("Valdavex_quests", descriptionKey);
                fill(c);
            });

        /// <summary>
        /// contentId defaults to null; only the ContentAccess and ContentShards rewards pass one.
        /// </summary>
        private static QuestReward Reward(QuestRewardType type, int amount, string contentId = null) =>
            new QuestReward { type = type, amount = amount, contentId = contentId };

        /// <summary>
        /// Makes a child named name under owner and returns the newly added component; each call
        /// makes a new child, so two calls with one name give two children.
        /// </summary>
        private static T Part<T>(Component owner, string name) where T : Component => Prefab(name, owner.transform).AddComponent<T>();
    }

    public static partial class LobbyScene
    {
        /// <summary>
        /// Services are placed first so the database and QuestService exist before the window. The
        /// window's parent is the meta currency display's parent, so that display must already be
        /// in the scene; a null Find result would throw at .transform.
        /// </summary>
        static partial void BuildQuests(SceneContext ctx)
        {
            QuestParts.PlaceServices(ctx);
            if (ctx.Find<EventSystem>() == null) ctx.Place<EventSystem>();

            Transform screen = MetaParts.Window(ctx, "QuestsScreen", "OpenQuests", ctx.Find<UIMetaCurrencyDisplay>().transform.parent);
            UIQuestsScreen quests = screen.gameObject.AddComponent<UIQuestsScreen>();
            GameObject list = ctx.Place("QuestList", screen);
            RectTransform viewport = list.AddComponent<RectTransform>(), content = ctx.Place("QuestListContent", viewport).AddComponent<RectTransform>();
            // The content is 900 units taller than the 300-unit viewport (1200 − 300), which gives
            // the ScrollRect room to scroll.
            viewport.sizeDelta = new Vector2(400f, 300f);
            content.sizeDelta = new Vector2(400f, 1200f);
            ScrollRect scroll = list.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
            // Prefab fields take the GameAssets templates; the labels, icon and buttons come from
            // Ui, which finds or creates them by name under the screen.
            quests.SetFields(("questEntryPrefab", ctx.Assets.QuestEntry), ("questsContainer", content.transform), ("questIcon", Ui<Image>("QuestIcon")),
                ("questRewardsContainer", ctx.Place("QuestRewards", screen).transform), ("rewardEntryPrefab", ctx.Assets.QuestRewardEntry),
                ("claimSelectedButton", Ui<Button>("ClaimQuest")), ("selectedQuestName", Ui<TextMeshProUGUI>("QuestName")),
                ("fallbackQuestIcon", new Sprite { name = "quest_icon" }), ("questCounter", Ui<TextMeshProUGUI>("QuestProgress")),
                ("counterFillImage", Ui<Image>("QuestProgressFill")), ("_questsScrollRect", scroll),
                ("allQuestsCounter", Ui<TextMeshProUGUI>("QuestsAll")), ("generalCounter", Ui<TextMeshProUGUI>("QuestsGeneral")),
                ("heroesCounter", Ui<TextMeshProUGUI>("QuestsHeroes")), ("locationsCounter", Ui<TextMeshProUGUI>("QuestsLocations")));
            Ui<Button>("ClaimQuest").onClick.AddListener(quests.ClaimSelectedQuestReward);
            // One tab button per QuestCategory value, named "QuestTab" plus the value's name, for
            // example QuestTabGeneral. Each lambda captures its own iteration's category, and the
            // screen receives the enum's integer value as the tab index.
            foreach (QuestCategory category in Enum.GetValues(typeof(QuestCategory)))
                Ui<Button>("QuestTab" + category).onClick.AddListener(() => quests.SetCategoryByIndex((int)category));

            // Reuses a direct child of the screen with that name when it carries the component;
            // otherwise MetaParts.Ui supplies one.
            T Ui<T>(string name) where T : Component =>
                screen.Find(name)?.GetComponent<T>() ?? MetaParts.Ui<T>(ctx, name, screen);
        }
    }

    public static partial class MornfallScene
    {
        /// <summary>
        /// The match scene gets only the services, so quests are tracked there without a quest
        /// window.
        /// </summary>
        static partial void BuildQuests(SceneContext ctx) => QuestParts.PlaceServices(ctx);
    }

    internal static class QuestParts
    {
        /// <summary>Quest tracking, Steam achievements and the Database they read the quests from.</summary>
        public static void PlaceServices(SceneContext ctx)
        {
            MetaParts.Database(ctx).SetFields(("questDatabase", ctx.Assets.QuestDatabase), ("questRewardIconConfig", ctx.Assets.QuestRewardIcons),
                ("contentUnlockRegistry", ctx.Assets.ContentRegistry));
            // QuestService gets the same QuestDatabase asset through its private field, so
            // tracking and the Database component read one list.
            ctx.Place<QuestService>().SetField("_database", ctx.Assets.QuestDatabase);
            ctx.Place<AchievementService>();
        }
    }
}
