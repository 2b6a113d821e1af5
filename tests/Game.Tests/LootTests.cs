/*
 * Exercises coins, team gold and map pickups inside a running match on the stepped engine. Matches
 * come from MatchFixture.StartMatch, or from StartShieldedMatch, Spawn and RunUntil, which are
 * imported from EnemiesTests through the static using. Tests trigger behaviour by killing units,
 * teleporting heroes onto pickups, calling server RPCs as a given client or pressing keys, and
 * then wait with RunUntil or a fixed number of frames. Static events (CoinsChanged,
 * OnBagCollected, ChestActivated) are subscribed inside try/finally so a failing assertion cannot
 * leave a handler attached for the next test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameHost;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;
using static Game.Tests.EnemiesTests;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    public class LootTests : SceneTest
    {
        /// <summary>
        /// FindObjectsByType skips inactive objects by default, so collected or pooled coins do not
        /// count.
        /// </summary>
        static Coin[] Coins() => Object.FindObjectsByType<Coin>(FindObjectsSortMode.None);

        [Fact]
        public void AKilledGruntDropsItsPrerolledCoinOnTheGroundAndTheHeroesMagnetTurnsItIntoTeamExperience()
        {
            Unit hero = StartShieldedMatch();
            Unit grunt = Spawn(GameAssets.Current.Grunt, hero.transform.position + new Vector3(2f, 0.7f, 0f));
            // The coin value is read before the kill because it is rolled in advance. The team's
            // experience later has to rise by exactly this amount.
            int value = grunt.GetComponent<UnitDropModule>().PrerolledCoinValue;
            float experience = PlayerGameDataManager.I.GetPlayerExperience(hero.Team);
            grunt.Damageable.TakeDamage(1e6f, null);

            Coin coin = Assert.Single(Coins());
            Assert.True(value >= 1);
            // The grunt stands at a height of 0.7, yet its coin rests at y 0 to three decimals and
            // within 1.8 units of the body.
            Assert.Equal(0f, coin.transform.position.y, 3);
            Transform spin = coin.GetComponentInChildren<SiegeOfSundown.Collectibles.CoinFloatSpin>().transform;
            Quaternion turned = spin.localRotation;
            Engine.Step();
            Assert.True(Quaternion.Angle(turned, spin.localRotation) > 1f, "the coin spins");
            Assert.True(Vector3.Distance(coin.transform.position, grunt.transform.position) <= 1.8f);

            RunUntil(() => Coins().Length == 0, 60);
            Assert.Empty(Engine.Exceptions);
            Assert.Equal(experience + value, PlayerGameDataManager.I.GetPlayerExperience(hero.Team));
        }

        [Fact]
        public void CoinsAClientsHeroReportsBecomeItsTeamsExperienceOnTheServer()
        {
            List<Unit> heroes = MatchFixture.StartMatch(clients: 2);
            float experience = PlayerGameDataManager.I.GetPlayerExperience(PlayerTeam.Player2);
            // The RPC arrives as client 1 on heroes[1]'s module, and 5 coins become 5 experience
            // for Player2 at once, without any frame step.
            NetworkManager.Singleton.ReceiveServerRpc(1, heroes[1].GetComponent<CoinPickupModule>(), "ReportCoinsCollectedServerRpc", 5);
            Assert.Equal(experience + 5f, PlayerGameDataManager.I.GetPlayerExperience(PlayerTeam.Player2));
        }

        [Fact]
        public void TeamGoldStartsAtTenAndChangesThroughTheCounterClientRequestsAndTheDeathPenalty()
        {
            List<Unit> heroes = MatchFixture.StartMatch(clients: 2);
            PlayerCoinCounter counter = PlayerCoinCounter.I;
            var changes = new List<(PlayerTeam, float, float)>();
            Action<PlayerTeam, float, float> onChanged = (t, n, o) => changes.Add((t, n, o));
            PlayerCoinCounter.CoinsChanged += onChanged;
            try
            {
                Assert.Equal(10f, counter.GetCoins(PlayerTeam.Player2));
                counter.AddCoins(PlayerTeam.Player2, 30f);
                counter.SpendCoins(PlayerTeam.Player2, 5);
                Assert.False(counter.TrySpendCoins(PlayerTeam.Player2, 100));
                Assert.True(counter.TrySpendCoins(PlayerTeam.Player2, 15));
                NetworkManager.Singleton.ReceiveServerRpc(1, counter, "AddCoinsServerRpc", PlayerTeam.Player2, 4f);
                NetworkManager.Singleton.ReceiveServerRpc(1, counter, "SpendCoinsServerRpc", PlayerTeam.Player2, 2);
                heroes[1].Damageable.TakeDamage(1e6f, null);   // level 1: √(1/2)·10 → 7
            }
            finally { PlayerCoinCounter.CoinsChanged -= onChanged; }

            // Each entry's Item2 is the new total. 10+30=40, −5=35, the refused 100 adds no entry,
            // −15=20, +4 over RPC=24, −2 over RPC=22, then −7 from the death penalty=15.
            Assert.Equal(new[] { 40f, 35f, 20f, 24f, 22f, 15f }, changes.Select(c => c.Item2));
            Assert.All(changes, c => Assert.Equal(PlayerTeam.Player2, c.Item1));
            // Player1's gold is never touched and stays at the starting 10.
            Assert.Equal(10f, counter.GetCoins(PlayerTeam.Player1));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void HeroPicksUpABuffForItsTeamsHero()
        {
            Unit hero = MatchFixture.StartMatch()[0];
            hero.Movement.Teleport(GameObject.Find("SwiftnessBuff").transform.position);
            RunUntil(() => BuffService.I.GetActiveBuffs(hero).Any(b => b.Definition == GameAssets.Current.SwiftnessBuff), 60);
            Assert.Empty(Engine.Exceptions);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void HeroPicksUpABuilderUpgradeThatLevelsABuildingOfItsTeamOrBuildsAFreeLargeOne(bool towerAtMaxLevel)
        {
            Unit hero = MatchFixture.StartMatch()[0];
            Engine.RunFrames(3);
            LevelModule tower = PlayerBaseManager.I.GetPlayerBuildings(hero.Team).Single().LevelModule;
            // UpgradeLevel(false) is repeated until it returns false, which leaves the tower at
            // its top level when the case asks for it.
            while (towerAtMaxLevel && tower.UpgradeLevel(false)) { }
            int level = tower.Level;
            BuildingSpot large = PlayerBaseManager.I.GetBuildingSpots(hero.Team).Single(s => s.BuildingSize == BuildingSize.Large_building);
            float coins = PlayerCoinCounter.I.GetCoins(hero.Team);
            hero.Movement.Teleport(GameObject.Find("BuilderUpgrade").transform.position);
            // The wait ends on either outcome, a level gained or the building selection opening,
            // so both cases share one loop.
            RunUntil(() => tower.Level > level || UIBuildingPanel.I.inSelectionProcess, 60);
            Assert.Equal(towerAtMaxLevel ? level : level + 1, tower.Level);
            Assert.Equal(towerAtMaxLevel, UIBuildingPanel.I.inSelectionProcess);   // the large spot's build cards, free of charge
            // When the tower is already maxed, the large spot's interactable is disabled while its
            // cards are open. Either way, the team's gold does not change.
            Assert.Equal(!towerAtMaxLevel, large.Interactable.isEnabled);
            Assert.Equal(coins, PlayerCoinCounter.I.GetCoins(hero.Team));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void GoldGainedByTheLocalTeamPopsUpOverItsHeroAndShowsOnTheHud()
        {
            Unit hero = MatchFixture.StartMatch()[0];
            PlayerCoinCounter.I.AddCoins(hero.Team, 25f);

            DamageNumbersPro.DamageNumber popup = Object.FindObjectsByType<DamageNumbersPro.DamageNumber>(FindObjectsSortMode.None).Single(n => n.number == 25f);
            Assert.True(Vector3.Distance(hero.transform.position, popup.transform.position) < 2f);
            // The HUD shows 35, the starting 10 plus the 25 just added, and a popup showing 25
            // appears within 2 units of the hero.
            Assert.Equal("35", GameObject.Find("Coins").GetComponent<TMPro.TMP_Text>().text);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void HeroPicksUpAPotionThatHealsItAndABombThatBlowsUpTheMobsAround()
        {
            Unit hero = MatchFixture.StartMatch()[0];
            hero.Damageable.TakeDamage(60f, null);
            hero.Movement.Teleport(GameObject.Find("HealthPotion").transform.position);
            // The wait threshold is 89 so float rounding in the heal cannot stall it. The next
            // line checks 90 at zero decimals.
            RunUntil(() => hero.Damageable.CurrentHealth >= 89f, 60);
            Assert.Equal(90f, hero.Damageable.CurrentHealth, 0);

            Vector3 bomb = GameObject.Find("Bomb").transform.position;
            // The near grunt stands 5 units from the bomb and the far one 12, so the blast reaches
            // at least 5 units but not 12. The elite, also 5 units away, is left at 60 health.
            Unit near = Spawn(GameAssets.Current.Grunt, bomb + new Vector3(5f, 0f, 0f)), far = Spawn(GameAssets.Current.Grunt, bomb + new Vector3(12f, 0f, 0f));
            Unit elite = Spawn(GameAssets.Current.EliteGrunt, bomb + new Vector3(0f, 0f, 5f));
            // The hero is made invulnerable so the bomb it sets off cannot kill it.
            hero.Damageable.IsInvulnerable = true;
            hero.Movement.Teleport(bomb);
            RunUntil(() => near.IsDead, 60);

            Assert.False(far.IsDead);
            Assert.Equal(60f, elite.Damageable.CurrentHealth, 0);
            RunUntil(() => GameObject.Find("Bomb") == null, 150);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void MagnetSharesEveryCoinOfTheMapAmongTheHeroes()
        {
            List<Unit> heroes = MatchFixture.StartMatch(clients: 2);
            heroes.ForEach(h => h.Damageable.IsInvulnerable = true);
            // The six coins are spawned far from the heroes at (-60, 0, -60), so only the magnet
            // can collect them. Player1's gain is only required to fall between 1 and 5.
            CoinDropService.I.SpawnLocalCoins(new Vector3(-60f, 0f, -60f), 6);
            float experience = PlayerGameDataManager.I.GetPlayerExperience(PlayerTeam.Player1);
            heroes[0].Movement.Teleport(GameObject.Find("Magnet").transform.position);

            RunUntil(() => Coins().Length == 0, 120);
            Assert.Empty(Engine.Exceptions);
            float gained = PlayerGameDataManager.I.GetPlayerExperience(PlayerTeam.Player1) - experience;
            Assert.InRange(gained, 1f, 5f);
        }

        [Fact]
        public void OpenedBagScattersItsCoinsOnceAndHides()
        {
            Unit hero = StartShieldedMatch();
            GameObject bag = GameObject.Find("AnkhoBag");
            int collected = 0;
            Action onBag = () => collected++;
            QuestEventBus.OnBagCollected += onBag;
            try
            {
                PlayerInteractable interactable = bag.GetComponentInChildren<PlayerInteractable>();
                // The bag is opened twice, once through its interactable and once through
                // AnkhoBag.Interact, yet OnBagCollected fires a single time. Six coins land within
                // 1.2 units of the bag.
                interactable.Interact(hero.PlayerInteract);
                bag.GetComponent<AnkhoBag>().Interact();
            }
            finally { QuestEventBus.OnBagCollected -= onBag; }

            Assert.Equal(1, collected);
            Assert.Equal(6, Coins().Length);
            Assert.All(Coins(), c => Assert.True(Vector3.Distance(c.transform.position, bag.transform.position) <= 1.2f));
            RunUntil(() => !bag.activeSelf, 60);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void ChestsSpawnWithARandomCostAndAFreeOneOpensForTheTeamThatActivatesIt()
        {
            Unit hero = StartShieldedMatch();
            GoldChestsManager.I.SpawnChestAt(new Vector3(10f, 3f, 10f), BuffChest.ChestType.Paid);
            GoldChestsManager.I.SpawnChestAt(new Vector3(-10f, 3f, 10f), BuffChest.ChestType.Free);
            Engine.Step();
            // Filtering on z == 10 ignores the map's other chests, and sorting by x puts the free
            // chest (x −10) first and the paid one second. Both are spawned at a height of 3 and
            // land at y 0.
            BuffChest[] chests = Object.FindObjectsByType<BuffChest>(FindObjectsSortMode.None).Where(c => c.transform.position.z == 10f).OrderBy(c => c.transform.position.x).ToArray();
            Assert.All(chests, c => Assert.Equal(0f, c.transform.position.y, 3));
            Assert.Equal(0, chests[0].GetComponent<PlayerInteractable>().cost);
            Assert.InRange(chests[1].GetComponent<PlayerInteractable>().cost, 10, 300);

            Transform minimap = GameObject.Find("Map").transform;
            int icons = minimap.childCount;
            var opened = new List<PlayerTeam>();
            Action<PlayerTeam> onOpened = opened.Add;
            BuffChest.ChestActivated += onOpened;
            try
            {
                chests[0].GetComponent<PlayerInteractable>().Interact(hero.PlayerInteract);
                Engine.Step();
                // Interacting removes the chest's icon from the minimap on the next frame.
                Assert.Equal(icons - 1, minimap.childCount);
                // After 45 frames the chest has not been activated yet. Ten more frames pass
                // before ChestActivated reports Player1.
                Engine.RunFrames(44);
                Assert.Empty(opened);
                Engine.RunFrames(10);
            }
            finally { BuffChest.ChestActivated -= onOpened; }

            Assert.Equal(new[] { PlayerTeam.Player1 }, opened);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void DawnDropsCoinsInTheBase()
        {
            StartShieldedMatch();
            // Setting both durations to 1 second brings dawn within the 110-frame limit, and five
            // coins appear within 1.2 units of the emitter.
            DayNightController.I.dayDuration = DayNightController.I.nightDuration = 1f;
            Vector3 emitter = Object.FindAnyObjectByType<MorningCoinEmitter>().transform.position;
            RunUntil(() => Coins().Length == 5, 110);
            Assert.All(Coins(), c => Assert.True(Vector3.Distance(c.transform.position, emitter) <= 1.2f));
        }
    
        [Fact]
        public void APaidChestRefusedForTooLittleGoldOpensOnALaterPressOnlyOnce()
        {
            Unit hero = MatchFixture.StartMatch(clients: 1)[0];
            // Spending the default amount takes the team to 0 gold, so the first press cannot pay.
            PlayerCoinCounter.I.SpendCoins(PlayerTeam.Player1, (int)PlayerCoinCounter.DefaultCoins);
            GoldChestsManager.I.SpawnChestAt(new Vector3(10f, 0f, 10f), BuffChest.ChestType.Paid);
            Engine.Step();
            PlayerInteractable chest = Object.FindObjectsByType<BuffChest>(FindObjectsSortMode.None).Single(c => c.transform.position.z == 10f).GetComponent<PlayerInteractable>();
            int icons = GameObject.Find("Map").transform.childCount; // the chest's own icon among the others of the map
            hero.Movement.Teleport(chest.transform.position);

            LevelUpTests.Press(Key.E, 2); // refused: the chest stays closed and usable
            Assert.Equal(icons, GameObject.Find("Map").transform.childCount);
            // Adding exactly the chest's cost and pressing again opens the chest, removes its icon
            // and leaves 0 gold.
            PlayerCoinCounter.I.AddCoins(PlayerTeam.Player1, chest.cost);
            LevelUpTests.Press(Key.E, 2);
            Assert.Equal(icons - 1, GameObject.Find("Map").transform.childCount);
            Assert.Equal(0f, PlayerCoinCounter.I.GetCoins(PlayerTeam.Player1));
            PlayerCoinCounter.I.AddCoins(PlayerTeam.Player1, chest.cost);
            LevelUpTests.Press(Key.E, 2); // an opened chest is not paid again
            Assert.Equal(chest.cost, PlayerCoinCounter.I.GetCoins(PlayerTeam.Player1));
            Assert.Empty(Engine.Exceptions);
        }
    }
}
