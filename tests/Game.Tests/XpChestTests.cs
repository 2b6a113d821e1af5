/*
 * Covers the lobby XP chest and its meta progression: XP from boss kills, map clears and
 * purchases, levelling and saving across scene loads, opening the chest for per-level rewards and
 * showing them, the interaction panel's cost and hotkeys, and a demo chest gated on boss kills.
 * Tests load scenes through MetaTest.Start, and call it again to check that state survives a
 * reload. HostHeroAt places the host's hero beside the chest and Press drives keyboard input.
 */
using System.Collections.Generic;
using System.Linq;
using GameHost;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace Game.Tests
{
    public class XpChestTests : MetaTest
    {
        /// <summary>
        /// Spot beside the chest where the hero can interact with it.
        /// </summary>
        private static readonly Vector3 ChestSpot = new Vector3(-4f, 0f, 1.2f);

        /// <summary>The host's hero in the lobby, standing at a spot: the game's hero template spawned as QuickStartLobby spawns its
        /// player (the lobby area's player template does not carry PlayerInteract here), with the VFXSpawner its landing needs.</summary>
        internal static void HostHeroAt(Vector3 spot)
        {
            ServiceLocator.I.RegisterService(new GameObject("VFXSpawner").AddComponent<VFXSpawner>());
            NetworkManager.Singleton.StartHost();
            // The template is switched off while copied, so the copy starts inactive and its
            // components can be removed before it first runs; the template is switched back on
            // straight away.
            GameAssets.Current.Hero.SetActive(false);
            GameObject hero = Object.Instantiate(GameAssets.Current.Hero, spot, Quaternion.identity);
            GameAssets.Current.Hero.SetActive(true);
            Object.DestroyImmediate(hero.GetComponent<VoiceModule>()); // the match hero's voice follows Mornfall's stages and base
            Object.DestroyImmediate(hero.GetComponentInChildren<PlayerSurvivalSpawner>(true)); // the match's waves: no part of the lobby
            hero.SetActive(true);
            // Owned by client 0, the host.
            hero.GetComponent<NetworkObject>().SpawnWithOwnership(0);
            Engine.RunFrames(3);
        }

        internal static void Press(Key key)
        {
            // Down on one frame and up on the next, so the game sees one single press.
            Keyboard.current.Press(key);
            Engine.Step();
            Keyboard.current.Release(key);
            Engine.Step();
        }

        [Fact]
        public void BossKillsMapClearsAndBoughtXpLevelTheChestAndAreSaved()
        {
            Start(Scenes.Mornfall);
            QuestEventBus.RaiseMobKilled("Lich", true, "ember", null, 10f);
            QuestEventBus.RaiseMapCleared("Mornfall");
            // A boss kill plus a map clear give 80 XP, still short of level 1.
            Assert.Equal((0, 80), (ChestXPService.I.Level, ChestXPService.I.XpCurrentInLevel));

            Start(Scenes.Lobby);
            var events = new List<string>();
            ChestXPService.I.OnLevelUp += l => events.Add("level " + l);
            ChestXPService.I.OnAvailabilityChanged += a => events.Add("available " + a);
            ChestXPService.I.OnXPChanged += (xp, required) => events.Add($"xp {xp}/{required}");
            // Buying the missing 20 XP brings 100, the level 1 threshold; a second purchase is
            // refused.
            Assert.True(ChestXPService.I.TryBuyXP());
            Assert.False(ChestXPService.I.TryBuyXP());

            // The level-up fires first, then availability, then XP reset to 0 of the next level's
            // 100.
            Assert.Equal(new[] { "level 1", "available True", "xp 0/100" }, events);
            Assert.Equal(70 - 40, MetaCurrencyService.I.GetBalance()); // the run's coins less 20 XP at 2 coins
            Start(Scenes.Lobby);
            // After a reload the level, the XP and the single open attempt the level granted are
            // all still there.
            Assert.Equal((1, 0, 1), (ChestXPService.I.Level, ChestXPService.I.XpCurrentInLevel, ChestXPService.I.Attempts));
        }

        [Fact]
        public void HeroOpensTheChestForItsLevelsRewardsAndSeesThem()
        {
            Start(Scenes.Lobby);
            // Exactly one level, giving one open attempt.
            ChestXPService.I.GrantXP(100);
            int opened = 0;
            QuestEventBus.OnXpChestOpened += () => opened++;
            HostHeroAt(ChestSpot);
            Press(Key.E);

            // The E press opened the chest once and used its only attempt.
            Assert.Equal((1, 0), (opened, ChestXPService.I.Attempts));
            // Level 1 rewards: 2 universal shards, 1 "ember_ash" shard and a balance of 25 coins.
            Assert.Equal((2, 1, 25), (ShardService.I.GetUniversalShards(), LocalShardRepository.I.GetContentShardCount("ember_ash"), MetaCurrencyService.I.GetBalance()));
            Assert.True(LocalUnlockRepository.I.IsAccessible("artifact_amulet"));
            Assert.True(Named<UIXPChestRewardsScreen>("ChestRewardsScreen").gameObject.activeSelf);
            Assert.Equal(("Chest level 1", "Open attempts: 0"), (Text("ChestLevel"), Text("ChestAttempts")));
            // Reward entries are read in sibling order so the displayed order is checked too.
            Assert.Equal(new[] { "Trickster shards", "Ash Knight", "Amulet of Cinders", "Meta coins" },
                Object.FindObjectsByType<UIXPChestRewardEntry>(FindObjectsSortMode.None).OrderBy(e => e.transform.GetSiblingIndex())
                    .Select(e => e.transform.Find("Name").GetComponent<TextMeshProUGUI>().text));
            // With no attempts left a second press must not open the chest again.
            Press(Key.E);
            Assert.Equal(1, opened);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void ChestRollLeavesOutItemsWhoseShardsAreCompleteAndRollsTheWeightedPoolOfHigherLevels()
        {
            Start(Scenes.Lobby);
            // Gives the "ember_ash" item all its shards up front.
            ShardService.I.GrantContentShards("ember_ash", 3);
            LocalUnlockRepository.I.Unlock("artifact_amulet");
            XpChest chest = Object.FindAnyObjectByType<XpChest>();
            ChestXPService.I.GrantXP(100);
            chest.TryOpen();
            Engine.Step();
            // Only two entries appear at level 1, and the "ember_ash" count stays at 3.
            Assert.Equal(2, Object.FindObjectsByType<UIXPChestRewardEntry>(FindObjectsSortMode.None).Length);
            Assert.Equal((2, 3, 25), (ShardService.I.GetUniversalShards(), LocalShardRepository.I.GetContentShardCount("ember_ash"), MetaCurrencyService.I.GetBalance()));
            Assert.False(LocalUnlockRepository.I.IsAccessible("artifact_amulet"));

            ChestXPService.I.GrantXP(100); // level 2: the weighted pool, two rolls of 10 coins or an "ember" shard
            chest.TryOpen();
            Engine.Step();
            Assert.Equal(2, Object.FindObjectsByType<UIXPChestRewardEntry>(FindObjectsSortMode.None).Length);
            // Each of the two rolls is either 10 coins or one "ember" shard, so coins above 25
            // divided by 10 plus "ember" shards must total 2.
            Assert.Equal(2, (MetaCurrencyService.I.GetBalance() - 25) / 10 + LocalShardRepository.I.GetContentShardCount("ember"));
        }

        [Fact]
        public void PanelNearTheChestBuysXpWithRorTheLeftTriggerAndShowsItsCost()
        {
            Start(Scenes.Lobby);
            HostHeroAt(ChestSpot);
            // At level 0 with no coins the panel shows 0/100 XP, a cost of 200 and R as the
            // keyboard hotkey.
            Assert.Equal(("0", "0/100", "200", "R"), (Panel("Level"), Panel("Xp"), Panel("Cost"), Panel("Hotkey")));
            // The cost is red while the balance cannot cover it and turns white once 400 coins are
            // granted.
            Assert.Equal(Color.red, Object.FindAnyObjectByType<XPChestInteractionPanel>().transform.Find("Cost").GetComponent<TextMeshProUGUI>().color);
            MetaCurrencyService.I.Grant(400);
            Assert.Equal(Color.white, Object.FindAnyObjectByType<XPChestInteractionPanel>().transform.Find("Cost").GetComponent<TextMeshProUGUI>().color);

            Press(Key.R);
            // One purchase takes the hero to level 1 and leaves 200 of the 400 coins.
            Assert.Equal(("1", "0/100", 200), (Panel("Level"), Panel("Xp"), MetaCurrencyService.I.GetBalance()));
            InputSystem.AddDevice<Gamepad>().leftTrigger.Press();
            Engine.Step();
            // The left trigger buys the next level, 0/200, and the hotkey label switches to LT
            // once the gamepad is used.
            Assert.Equal(("2", "0/200", "LT"), (Panel("Level"), Panel("Xp"), Panel("Hotkey")));
            Assert.Empty(Engine.Exceptions);

            // Reads the text of a named child of the panel.
            static string Panel(string name) =>
                Object.FindAnyObjectByType<XPChestInteractionPanel>().transform.Find(name).GetComponent<TextMeshProUGUI>().text;
        }

        [Fact]
        public void DemoChestOpensOnceAfterTheBossKillGoalAndUnlocksTheDemoFaction()
        {
            Start(Scenes.Lobby, demo: true);
            DemoXpChest chest = Object.FindAnyObjectByType<DemoXpChest>();
            int available = 0, locked = 0;
            Event(chest, "onBecameAvailable").AddListener(() => available++);
            Event(chest, "onBecameLocked").AddListener(() => locked++);
            HostHeroAt(ChestSpot);
            // In demo mode neither the regular chest nor its panel exists.
            Assert.Null(Object.FindAnyObjectByType<XpChest>());
            Assert.Null(Object.FindAnyObjectByType<XPChestInteractionPanel>());
            Assert.Equal("0/3", Text("DemoKills"));

            // Four boss kills against a goal of 3: the counter stops at 3/3, and availability
            // fires once with no lock.
            for (int i = 0; i < 4; i++) QuestEventBus.RaiseMobKilled("Lich", true, "ember", null);
            Assert.Equal(("3/3", true, 1, 0), (Text("DemoKills"), Named<Transform>("DemoCompleted").gameObject.activeSelf, available, locked));
            Press(Key.E);

            Assert.True(DemoXpChest.IsOpenedStatic() && Named<Transform>("DemoRewardsScreen").gameObject.activeSelf);
            // Opening the demo chest lifts the demo exclusion from the Ember faction, and it stays
            // lifted after a reload.
            Assert.False(GameAssets.Current.EmberFaction.ExcludeInDemo);
            Start(Scenes.Lobby, demo: true);
            Assert.False(GameAssets.Current.EmberFaction.ExcludeInDemo);
            HostHeroAt(ChestSpot);
            // Once opened, the demo chest's panel stays hidden on the next visit.
            Assert.False(Named<Transform>("DemoChestPanel").gameObject.activeSelf);
            Assert.Empty(Engine.Exceptions);

            // Reads one of the chest's private UnityEvent fields through reflection so the test
            // can listen to it.
            static UnityEngine.Events.UnityEvent Event(DemoXpChest c, string field) => (UnityEngine.Events.UnityEvent)typeof(DemoXpChest)
                .GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(c);
        }
    }
}
