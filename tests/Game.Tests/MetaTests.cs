/*
 * Tests meta progression across simulated program restarts: coins, shop bonuses, skin unlock
 * conditions, shards and content unlocks, the collection screen, and the lobby forge.
 * MetaTest.Start resets the engine, re-registers scenes, sets the demo flag, boots the game
 * assembly, then either runs a full match through MatchFixture or loads the scene. Save files
 * under persistentDataPath are not cleared by Start. A second Start in the same test therefore
 * reads what the first one wrote, and that is how persistence is checked. The helpers look up UI
 * components by GameObject name, including inactive ones, read their text, and click buttons by
 * invoking onClick directly.
 */
using System.IO;
using System.Linq;
using GameHost;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>A meta area test: the program starts anew (statics reset) on each Start, over the same saves.</summary>
    public abstract class MetaTest : SceneTest
    {
        /// <summary>
        /// The demo flag is set before Boot and before any scene loads, so start-up code reads the
        /// test's value.
        /// </summary>
        protected static void Start(string scene, bool demo = false)
        {
            Engine.Reset();
            Scenes.RegisterAll();
            GameAssets.Current.DemoConfig.isDemoMode = demo;
            Engine.Boot(typeof(ServiceLocator).Assembly);
            // Mornfall goes through the full networked start (host, network load, readiness,
            // registration). Other scenes use a plain load.
            if (scene == Scenes.Mornfall) MatchFixture.StartMatch();
            else Load(scene);
        }

        /// <summary>
        /// Inactive objects are included so hidden panels can be found. First throws when no
        /// component has the name. If several share a name, the one found first wins, in no set
        /// order.
        /// </summary>
        protected static T Named<T>(string name) where T : Component =>
            Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None).First(c => c.name == name);

        protected static string Text(string name) => Named<TextMeshProUGUI>(name).text;

        /// <summary>
        /// Invoking onClick directly skips the button's interactable state and raycasts.
        /// </summary>
        protected static void Click(string name) => Named<Button>(name).onClick.Invoke();

        protected static string SavePath(string file) => Path.Combine(Application.persistentDataPath, file);
    }

    public class MetaTests : MetaTest
    {
        /// <summary>
        /// The Try result is ignored; the caller gets whatever the registry wrote to the out value.
        /// </summary>
        private static ShardUnlockCondition Condition(string id)
        {
            Database.I.ContentRegistry.TryGetCondition(id, out ShardUnlockCondition condition);
            return condition;
        }

        [Fact]
        public void MatchEventsGrantCoinsThatAreSavedAndShownInTheLobby()
        {
            Start(Scenes.Mornfall);
            // The events are raised straight onto QuestEventBus, skipping real gameplay. Their
            // grants sum to 120, which must be written to metacurrency.dat and shown as "120" in
            // the Lobby after a restart.
            for (int i = 0; i < 10; i++) QuestEventBus.RaiseMobKilled("Ghoul", false, "ember", null);
            QuestEventBus.RaiseMobKilled("Lich", true, "ember", null);
            QuestEventBus.RaiseMapCleared("Mornfall");
            QuestEventBus.RaiseSessionTimeElapsed(125f);
            QuestEventBus.RaiseChestOpened("Mornfall");
            QuestEventBus.RaiseSessionEnded();

            Assert.Equal(10 + 20 + 50 + 10 + 30, MetaCurrencyService.I.GetBalance());
            Assert.True(File.Exists(SavePath("metacurrency.dat")));
            Start(Scenes.Lobby);
            Assert.Equal("120", Text("CoinsText"));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void ShopBuysTheNextBonusLevelWhichTheMatchReads()
        {
            Start(Scenes.Lobby);
            // With 300 coins, buying the first level costs 100, leaving 200. The next level's
            // price (200) and the level label "1/2" are shown at once.
            MetaCurrencyService.I.Grant(300);
            Click("OpenShop");
            Engine.Step();
            Click("Buy");
            Assert.Equal(1, LocalBonusRepository.I.GetLevel("Bonus_CurrencyMultiplier"));
            Assert.Equal(200, MetaCurrencyService.I.GetBalance());
            Assert.Equal("200", Text("SelectedPrice"));
            Assert.Equal("1/2", Object.FindObjectsByType<UIShopBonusEntry>(FindObjectsSortMode.None)
                .First(e => e._bonus.BonusId == "Bonus_CurrencyMultiplier").transform.Find("Level").GetComponent<TextMeshProUGUI>().text);

            // The match after the restart reads the bought level from the save. The one Lich kill
            // raises the balance from 200 to 230.
            Start(Scenes.Mornfall);
            QuestEventBus.RaiseMobKilled("Lich", true, "ember", null);
            Assert.Equal(200 + 30, MetaCurrencyService.I.GetBalance());
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void UnlockConditionsOfTheSkinsAreMetOrBought()
        {
            Start(Scenes.Lobby);
            FactionDefinition ember = GameAssets.Current.EmberFaction;
            // Index 1 of the alternate skins is taken to be the 150-coin condition, which is why
            // CanAfford is false before the grant.
            var gold = (MetaCurrencyUnlockCondition)ember.alternateSkins[1].condition;
            Assert.Equal(new[] { "ember_default" }, ember.GetUnlockedSkins(LocalUnlockRepository.I).Select(s => s.skinId));
            Assert.Equal(new[] { "", "3 осколков", "150 монет", "Достижение: ach_ember_hero" },
                ember.GetAllSkins().Select(s => s.GetUnlockDescription()));
            Assert.False(gold.CanAfford());

            MetaCurrencyService.I.Grant(150);
            // Both results start at NotEnoughCurrency, which neither call should report. A
            // callback that never runs would therefore fail the assertion.
            PurchaseResult first = PurchaseResult.NotEnoughCurrency, second = first;
            gold.Purchase(r => first = r);
            gold.Purchase(r => second = r);

            // The second Purchase reports AlreadyOwned and takes no coins, so the balance stays 0.
            Assert.Equal((PurchaseResult.Success, PurchaseResult.AlreadyOwned), (first, second));
            Assert.Equal(0, MetaCurrencyService.I.GetBalance());
            Assert.Equal(new[] { "ember_default", "ember_gold" }, ember.GetUnlockedSkins(LocalUnlockRepository.I).Select(s => s.skinId));
        }

        [Fact]
        public void ShardsAndUnlocksAreKeptAcrossRestartsAndTheDevPanelUnlocksOrResetsAll()
        {
            Start(Scenes.Lobby);
            ShardService.I.GrantUniversalShards(4);
            ShardService.I.GrantContentShards("ember", 2);
            Assert.Equal("4", Text("UniversalShardsText"));

            Start(Scenes.Lobby);
            UnlockResult result = UnlockResult.ContentLocked;
            // The shards granted before the restart are loaded from the save. Unlocking ember
            // spends its 2 own shards plus 3 universal ones (5 in all), leaving 4 - 3 = 1
            // universal and 0 ember shards.
            ShardService.I.RequestUnlock(Condition("ember"), r => result = r);
            Assert.Equal(UnlockResult.Success, result);
            Assert.Equal("1", Text("UniversalShardsText"));

            Start(Scenes.Lobby);
            Assert.True(ShardService.I.IsUnlocked("ember"));
            Assert.Equal((1, 0), (LocalShardRepository.I.GetUniversalShardCount(), LocalShardRepository.I.GetContentShardCount("ember")));
            // UnlockAll marks every listed id unlocked. ResetProgression is checked only after a
            // restart, so the cleared state must reach the save.
            Click("UnlockAll");
            Assert.True(new[] { "ember", "ember_ash", "artifact_amulet" }.All(ShardService.I.IsUnlocked));
            Click("ResetProgression");
            Start(Scenes.Lobby);
            Assert.False(ShardService.I.IsUnlocked("ember"));
            Assert.Equal("0", Text("UniversalShardsText"));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void CollectionScreenUnlocksAnEntryWithConfirmedUniversalShardsAndOffersTheBanToggle()
        {
            Start(Scenes.Lobby);
            ShardService.I.GrantContentShards("ember", 2);
            ShardService.I.GrantUniversalShards(3);
            Click("OpenCollection");
            Entry("ember").OnClick();
            // "2/5" is the ember shards owned out of the 5 needed. Confirming asks for the missing
            // 3 from universal shards.
            Assert.Equal(("Ashbringer", "2/5"), (Text("EntryName"), Text("EntryShardsText")));

            Click("Unlock");
            Assert.Equal("3", Text("ConfirmAmount"));
            Click("Confirm");

            Assert.True(ShardService.I.IsUnlocked("ember"));
            Assert.False(Named<Button>("Unlock").gameObject.activeSelf);
            Assert.Equal(Color.white, Entry("ember").transform.Find("Icon").GetComponent<Image>().color);
            Assert.False(Entry("ember").transform.Find("Ban").gameObject.activeSelf);

            MetaCurrencyService.I.Grant(50);
            // Buying Bonus_Toggler makes the ban toggle available. Switching to another tab and
            // back redraws the faction entries, and the toggle appears, on by default.
            BonusService.I.RequestPurchaseNextLevel(BonusDatabaseOf("Bonus_Toggler"));
            Click("TabSkins");
            Click("TabFactions");
            Toggle ban = Entry("ember").transform.Find("Ban").GetComponent<Toggle>();
            Assert.True(ban.gameObject.activeSelf && ban.isOn);
            // Turning the toggle off marks the entry as banned, so on means allowed.
            ban.isOn = false;
            Assert.True(UIUnlockableEntry.IsBanned("ember"));

            Click("TabArtifacts");
            // The artifact entry shows NeedQuest, since artifacts need access before shards count;
            // see the unlock theory below.
            Assert.Equal("Amulet of Cinders", Text("EntryName"));
            Assert.True(Named<Transform>("NeedQuest").gameObject.activeSelf);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void HeroBuysTheForgeAtItsSpotAndTheLobbyShowsItFromTheSave()
        {
            Start(Scenes.Lobby);
            // The tuple reads: forge active, scaffold active, forge menu button interactable.
            Assert.Equal((false, true, false), Forge());
            // The hero stands at the forge's unlock spot. Pressing E with no coins leaves the
            // forge locked.
            XpChestTests.HostHeroAt(new Vector3(4f, 0f, 0.8f));
            XpChestTests.Press(Key.E);
            Assert.False(LocalUnlockRepository.I.IsUnlocked("lobby.building.forge"));

            MetaCurrencyService.I.Grant(150);
            // With 150 coins the purchase goes through and costs 100, leaving 50. It swaps the
            // scaffold for the forge and disables the spot's interactable and collider.
            XpChestTests.Press(Key.E);
            Assert.Equal((true, false, true), Forge());
            Assert.Equal(50, MetaCurrencyService.I.GetBalance());
            Assert.False(Named<PlayerInteractable>("ForgeUnlockSpot").isEnabled || Named<BoxCollider>("ForgeUnlockSpot").enabled);

            // After a restart, the same state comes back from the save alone. The checks run one
            // frame after the load.
            Start(Scenes.Lobby);
            Engine.Step();
            Assert.Equal((true, false, true), Forge());
            Assert.False(Named<PlayerInteractable>("ForgeUnlockSpot").isEnabled);
            Assert.Empty(Engine.Exceptions);

            static (bool, bool, bool) Forge() => (Named<Transform>("Forge").gameObject.activeSelf, Named<Transform>("ForgeScaffold").gameObject.activeSelf,
                Named<Button>("ForgeMenuButton").interactable);
        }

        [Fact]
        public void CoinGrantsPayMobBatchesAndMinutesOnceAndLeaveBossesOutOfTheDifficulty()
        {
            Start(Scenes.Mornfall);
            MetaCurrencyGrantService.I.DifficultyModifier = 2f;
            for (int i = 0; i < 25; i++) QuestEventBus.RaiseMobKilled("Ghoul", false, "ember", null);
            QuestEventBus.RaiseMobKilled("Lich", true, "ember", null);
            // 59 s is under a minute, while 61 s and 119 s both fall inside the first whole
            // minute. Together with the kills, the balance reaches 70.
            foreach (float seconds in new[] { 59f, 61f, 119f }) QuestEventBus.RaiseSessionTimeElapsed(seconds);
            Assert.Equal(40 + 20 + 10, MetaCurrencyService.I.GetBalance());

            // After SessionEnded, more kills and the same 61 s mark again add only 5.
            QuestEventBus.RaiseSessionEnded();
            for (int i = 0; i < 5; i++) QuestEventBus.RaiseMobKilled("Ghoul", false, "ember", null);
            QuestEventBus.RaiseSessionTimeElapsed(61f);
            Assert.Equal(70 + 5, MetaCurrencyService.I.GetBalance());
        }

        /// <summary>
        /// Row 1: 99 coins are short of the 100 that level 1 costs. Row 2: level 1 to level 2 costs
        /// exactly 200. Row 3: level 2 is the top of "1/2", so even 1000 coins report
        /// AlreadyMaxLevel, and the level stays 2.
        /// </summary>
        [Theory]
        [InlineData(0, 99, BonusPurchaseResult.NotEnoughCurrency, 0)]
        [InlineData(1, 200, BonusPurchaseResult.Success, 2)]
        [InlineData(2, 1000, BonusPurchaseResult.AlreadyMaxLevel, 2)]
        public void BonusPurchaseNeedsTheNextLevelsCostAndAFreeLevel(int level, int coins, BonusPurchaseResult expected, int levelAfter)
        {
            Start(Scenes.Lobby);
            LocalBonusRepository.I.SetLevel("Bonus_CurrencyMultiplier", level);
            MetaCurrencyService.I.Grant(coins);
            BonusPurchaseResult result = BonusPurchaseResult.AlreadyMaxLevel;
            BonusService.I.RequestPurchaseNextLevel(BonusDatabaseOf("Bonus_CurrencyMultiplier"), r => result = r);
            Assert.Equal((expected, levelAfter), (result, LocalBonusRepository.I.GetLevel("Bonus_CurrencyMultiplier")));
        }

        /// <summary>
        /// Each row gives 1 own shard plus shards - 1 universal, so shards is the total. The amulet
        /// fails without access even with 9, fails with 3, and unlocks with 4. Ember needs no
        /// access and unlocks with 5. After a success, CheckCanUnlock reports AlreadyUnlocked.
        /// </summary>
        [Theory]
        [InlineData("artifact_amulet", false, 9, UnlockResult.ContentLocked)]
        [InlineData("artifact_amulet", true, 3, UnlockResult.NotEnoughShards)]
        [InlineData("artifact_amulet", true, 4, UnlockResult.Success)]
        [InlineData("ember", false, 5, UnlockResult.Success)]
        public void UnlockNeedsAccessWhenRequiredAndEnoughOwnOrUniversalShards(string id, bool access, int shards, UnlockResult expected)
        {
            Start(Scenes.Lobby);
            if (access) ShardService.I.GrantAccess(id);
            ShardService.I.GrantContentShards(id, 1);
            ShardService.I.GrantUniversalShards(shards - 1);
            UnlockResult result = UnlockResult.ContentLocked;
            ShardService.I.RequestUnlock(Condition(id), r => result = r);
            Assert.Equal((expected, expected == UnlockResult.Success), (result, ShardService.I.IsUnlocked(id)));
            if (expected == UnlockResult.Success) Assert.Equal(UnlockResult.AlreadyUnlocked, ShardService.I.CheckCanUnlock(Condition(id)));
        }

        /// <summary>
        /// Entries without Data are skipped by the null-conditional check, not dereferenced.
        /// </summary>
        private static UIUnlockableEntry Entry(string id) =>
            Object.FindObjectsByType<UIUnlockableEntry>(FindObjectsSortMode.None).First(e => e.Data?.ContentId == id);

        private static BonusDefinition BonusDatabaseOf(string id) => GameAssets.Current.BonusDatabase.GetById(id);
    }
}
