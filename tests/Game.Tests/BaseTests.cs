/*
 * Exercises the team base: layouts resolved at match start, base levels and their costs, building
 * on spots through the build panel, house levels, income, production, towers and cost panels. Each
 * test starts a match through MatchFixture, or through Host and LoadMornfall where a local bonus
 * has to be set first. Input goes through LevelUpTests.Press and the simulation through Engine,
 * and the checks then read buildings, spots, coins and UI objects. Prefab and asset fields in
 * GameAssets.Current are changed before the match starts so the spawned objects pick them up.
 */
using System.Collections.Generic;
using System.Linq;
using GameHost;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace Game.Tests
{
    public class BaseTests : SceneTest
    {
        /// <summary>
        /// Searches inactive objects too, in instance-ID order so the same spot comes back on each
        /// run, and skips spots the layout disabled or that are already built; First throws when
        /// none is left.
        /// </summary>
        static BuildingSpot Spot(PlayerTeam team, BuildingSize size) =>
            Object.FindObjectsByType<BuildingSpot>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID).First(s => s.InitialTeam == team && s.BuildingSize == size && !s.LayoutInactive && !s.IsBuilt);
        static T[] All<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsSortMode.InstanceID);
        static PlayerBuilding[] Buildings(HouseType type) => All<PlayerBuilding>().Where(b => b.HouseType == type).ToArray();

        // The hero uses its large spot (paying the base cost) and picks the first card of the build panel.
        internal static PlayerBuilding BuildBarracks(Unit hero)
        {
            // 100 coins cover the spot's base cost; Digit1 held for 30 frames picks the first
            // card, and Single fails unless exactly one barracks stands.
            PlayerCoinCounter.I.AddCoins(PlayerTeam.Player1, 100);
            Spot(PlayerTeam.Player1, BuildingSize.Large_building).GetComponentInChildren<PlayerInteractable>().Interact(hero.PlayerInteract);
            LevelUpTests.Press(Key.Digit1, 30);
            return Buildings(HouseType.Barracks).Single();
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void TheMatchStartResolvesTheLayoutForThePlayerCountAndBuildsATowerPerTeam(int clients)
        {
            MatchFixture.StartMatch(clients);
            Engine.RunFrames(3);
            PlayerBaseManager bases = PlayerBaseManager.I;

            Assert.Equal(clients, bases.ActivePlayerCount);
            Assert.Equal(1, bases.BaseLevel);
            Assert.Equal(10, bases.GetCurrentBaseUpgradeCost(PlayerTeam.Player1));
            // Each team has three places, counting free active spots and the spots already holding
            // a tower: with two clients that is 6.
            Assert.Equal(clients * 3, All<BuildingSpot>().Count(s => !s.LayoutInactive) + Buildings(HouseType.Tower).Length);
            Assert.Equal(clients, Buildings(HouseType.Tower).Length);
            // Adding an offset to Player1 assumes consecutive team values: with two clients this
            // expects Player1 and Player2.
            Assert.Equal(Enumerable.Range(0, clients).Select(i => (PlayerTeam)((int)PlayerTeam.Player1 + i)), Buildings(HouseType.Tower).Select(t => t.Team).OrderBy(t => t));
            Assert.All(Object.FindObjectsByType<BuildingSpot>(FindObjectsInactive.Include, FindObjectsSortMode.None).Where(s => s.LayoutInactive),
                s => Assert.False(s.transform.Find("Placeholder").gameObject.activeSelf));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void BaseLevelUpsRaiseTheTeamsCostLessItsDiscountAddTowersAndAtLastWalls()
        {
            var hero = MatchFixture.StartMatch(clients: 1)[0];
            PlayerBaseManager bases = PlayerBaseManager.I;
            var costs = new List<int>();
            bases.BaseUpgradeCostChanged += (team, cost) => costs.Add(cost);

            bases.ServerIncreaseBaseLevel(PlayerTeam.Player1);
            hero.Stats.AddStatModifier(StatType.BuildCostDiscount, new StatModifier(3f, StatModType.Flat));
            Engine.RunFrames(2);
            // Distinct because the event may repeat a cost. Level 2 raises the cost from 10 to 20,
            // and a 3 flat discount on the hero lowers it to 17, which the large spot's
            // interactable also shows.
            Assert.Equal(new[] { 20, 17 }, costs.Distinct());
            Assert.Equal(17, Spot(PlayerTeam.Player1, BuildingSize.Large_building).Interactable.cost);

            // At level 3 a second tower goes up on the free tower spot, and the walls are still
            // off.
            bases.ServerIncreaseBaseLevel(PlayerTeam.Player1); // every 2 levels a tower on a free tower spot
            Engine.RunFrames(2);
            Assert.Equal(2, Buildings(HouseType.Tower).Length);
            Assert.False(bases.WallsEnabled);

            // Two more levels reach 5; with no tower spot left, the base turns on its walls.
            bases.ServerIncreaseBaseLevel(PlayerTeam.Player1, 2); // no tower spot left: walls instead
            Assert.Equal(5, bases.BaseLevel);
            Assert.True(bases.WallsEnabled);
            Assert.True(GameObject.Find("Walls").activeSelf);
        }

        [Fact]
        public void TheHeroBuildsBarracksFromItsSpotsPanelWhichPausesTheSinglePlayerGame()
        {
            GameAssets.Current.Barracks.GetComponent<Unit>().SetField("keyBuilding", true); // a key building becomes the team's keep
            var hero = MatchFixture.StartMatch(clients: 1)[0];
            BuildingSpot spot = Spot(PlayerTeam.Player1, BuildingSize.Large_building);
            PlayerCoinCounter.I.AddCoins(PlayerTeam.Player1, 100);
            float coins = PlayerCoinCounter.I.GetCoins(PlayerTeam.Player1);

            spot.GetComponentInChildren<PlayerInteractable>().Interact(hero.PlayerInteract);
            Assert.True(UIBuildingPanel.IsBuildingPanelActive);
            // Interacting with the large spot charges its 10 at once, before a card is picked, and
            // the open panel sets the time scale to 0.
            Assert.Equal(coins - 10, PlayerCoinCounter.I.GetCoins(PlayerTeam.Player1));
            Assert.Equal("Barracks", All<UIBuildingButton>().Single().GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
            Assert.Equal(0f, Time.timeScale);

            // The pick builds at the spot's position, hides the spot, makes the key building the
            // keep and closes the panel.
            LevelUpTests.Press(Key.Digit1, 30);
            PlayerBuilding barracks = Buildings(HouseType.Barracks).Single();
            Assert.Equal(PlayerTeam.Player1, barracks.Team);
            Assert.Equal(spot.transform.position, barracks.transform.position);
            Assert.NotNull(barracks.transform.Find("BarracksVisual"));
            Assert.True(spot.IsBuilt);
            Assert.False(spot.gameObject.activeSelf);
            Assert.True(PlayerBaseManager.I.HasBuilt(PlayerTeam.Player1, HouseType.Barracks));
            Assert.Contains(barracks, PlayerBaseManager.I.GetPlayerBuildings(PlayerTeam.Player1));
            Assert.Same(barracks.GetComponent<Unit>(), PlayerGameDataManager.I.GetPlayerKeep());
            Assert.False(UIBuildingPanel.IsBuildingPanelActive);

            Spot(PlayerTeam.Player1, BuildingSize.Tower).Interactable.Interact(hero.PlayerInteract); // a tower spot builds at once
            Engine.Step();
            Assert.Equal(2, Buildings(HouseType.Tower).Length);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void AHotkeyPressedAgainWhileThePickedCardPlaysOutBuildsTheHouseOnce()
        {
            var hero = MatchFixture.StartMatch(clients: 1)[0];
            PlayerCoinCounter.I.AddCoins(PlayerTeam.Player1, 100);
            Spot(PlayerTeam.Player1, BuildingSize.Large_building).Interactable.Interact(hero.PlayerInteract);
            // The second press repeats the pick while the first one plays out; only one barracks
            // may result.
            LevelUpTests.Press(Key.Digit1);
            LevelUpTests.Press(Key.Digit1, 30);
            Assert.Single(Buildings(HouseType.Barracks));
            Assert.False(UIBuildingPanel.IsBuildingPanelActive);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void ASpotRefusedForTooLittleGoldBuildsOnALaterPressUnderOneCostPanel()
        {
            var hero = MatchFixture.StartMatch(clients: 2)[0];
            // With two clients the team has two tower spots and its first tower stands on one, so
            // Spot returns the free one.
            Engine.RunFrames(3); // the team's first tower is built on one of its two tower spots
            BuildingSpot spot = Spot(PlayerTeam.Player1, BuildingSize.Tower);
            // All starting gold is spent so the first E press at the spot is refused; adding
            // exactly the cost later leaves 0 after building.
            PlayerCoinCounter.I.SpendCoins(PlayerTeam.Player1, (int)PlayerCoinCounter.DefaultCoins);
            hero.Movement.Teleport(spot.transform.position);

            LevelUpTests.Press(Key.E, 2);
            // Only one cost panel may exist, although a one-player-layout spot sits at the same
            // place.
            Assert.Single(All<UICostPanel>()); // the hidden one-player spot at the same place is not focused
            Assert.False(spot.IsBuilt);
            PlayerCoinCounter.I.AddCoins(PlayerTeam.Player1, spot.Interactable.cost);
            LevelUpTests.Press(Key.E, 2);
            Assert.True(spot.IsBuilt);
            Assert.Equal(0f, PlayerCoinCounter.I.GetCoins(PlayerTeam.Player1));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void ALargeSpotOffersThreeRandomHousesWhichABoughtRerollDrawsAgainOnR()
        {
            // Types 3 to 5 are added as large houses so the draw has more kinds than the three
            // cards shown.
            GameAssets.Current.HouseStats.entries.AddRange(Enumerable.Range(3, 3).Select(i => // more house kinds, listed only
                new HouseStatsEntry { prefabType = (HouseType)i, buildingSize = BuildingSize.Large_building, cost = 10, displayName = "House" + i }));
            MatchFixture.Host();
            // The reroll bonus is set after Host and before the map loads, so the panel starts
            // with one reroll.
            LocalBonusRepository.I.SetLevel("Bonus_Reroll", 1);
            MatchFixture.LoadMornfall();
            MatchFixture.RunUntilRegistered();
            UIBuildingPanel panel = All<UIBuildingPanel>().Single();
            string[] Cards() => All<UIBuildingButton>().Select(b => b.GetComponentInChildren<TMPro.TextMeshProUGUI>().text).Distinct().ToArray();

            Spot(PlayerTeam.Player1, BuildingSize.Large_building).Interactable.Interact(MatchFixture.Heroes()[0].PlayerInteract);
            Assert.Equal(3, Cards().Length);
            Assert.True(panel.transform.Find("Reroll").gameObject.activeSelf);

            // R spends the only reroll: three cards again, none left, the Reroll button hidden and
            // a further TryRerollBuildings refused.
            LevelUpTests.Press(Key.R);
            Assert.Equal(3, Cards().Length);
            Assert.Equal(0, panel.BuildingRerollsRemaining);
            Assert.False(panel.transform.Find("Reroll").gameObject.activeSelf);
            Assert.False(panel.TryRerollBuildings());
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void ANewHouseLevelsUpOffersItsBuffsPaysIncomeAndLevelsAgainOnAPaidUpgrade()
        {
            // Max level 3 and a level-2 preset entry let the new barracks reach level 2 on its own
            // and take one paid upgrade to 3.
            GameAssets.Current.Barracks.GetComponent<StatsModule>().SetField("baseMaxLevel", 3);
            GameAssets.Current.HouseStats.entries.First(e => e.prefabType == HouseType.Barracks).uniqueBuffPresetsByLevels.Add(new HouseStatsEntry.PresetsByLevel { Level = 2 });
            var hero = MatchFixture.StartMatch(clients: 1)[0];
            PlayerBuilding barracks = BuildBarracks(hero);
            Engine.RunFrames(40);
            Assert.Equal(2, barracks.LevelModule.Level);
            var cards = All<UIRandBuffSelectionButton>().Select(c => c.preset.SystemId).ToArray();
            Assert.Equal(new[] { "Building_Damage", "Building_Health" }, cards.OrderBy(c => c));
            LevelUpTests.Press(Key.Digit1, 30);
            Assert.Contains(TeamUnitBuffPresetService.I.GetTeamSelectedBuffsSnapshot(PlayerTeam.Player1), e => e.preset.SystemId == cards[0]);

            float xp = PlayerGameDataManager.I.GetPlayerExperience(PlayerTeam.Player1), coins = PlayerCoinCounter.I.GetCoins(PlayerTeam.Player1);
            // 151 frames are just over 3 s, enough for three whole seconds of income at 1 XP and 1
            // gold each.
            Engine.RunFrames(151); // 3 s: 1 XP and 1 gold a second (60 a minute each)
            Assert.Equal(xp + 3, PlayerGameDataManager.I.GetPlayerExperience(PlayerTeam.Player1));
            Assert.Equal(coins + 3, PlayerCoinCounter.I.GetCoins(PlayerTeam.Player1));

            PlayerInteractable upgrade = barracks.transform.Find("Upgrade").GetComponent<PlayerInteractable>();
            int cost = upgrade.cost;
            Assert.Equal(10, cost); // the team's base upgrade cost
            upgrade.ShowCostPanelForLocal(true); // focused: a builder upgrade due at level 2, then the upgrade's cost, after it the max level
            Engine.Step();
            GameObject Part(string name) => All<UICostPanel>().Single().transform.Find(name).gameObject;
            // At level 2 the focused cost panel shows the builder upgrade part and hides the cost.
            Assert.True(Part("builderUpgradeObject").activeSelf && !Part("costObject").activeSelf);
            barracks.RequestPaidBuildingUpgradeServerRpc(PlayerTeam.Player1, true); // as a picked-up builder upgrade sends it
            Engine.Step();
            // After the builder upgrade request, the panel shows the paid cost and neither the
            // builder upgrade nor the max level.
            Assert.True(Part("costObject").activeSelf && !Part("builderUpgradeObject").activeSelf && !Part("maxLevelObject").activeSelf);
            coins = PlayerCoinCounter.I.GetCoins(PlayerTeam.Player1);
            upgrade.Interact(hero.PlayerInteract); // the hero pays at the house's interactable
            Engine.RunFrames(40);
            Assert.Equal(coins - cost, PlayerCoinCounter.I.GetCoins(PlayerTeam.Player1));
            // Paying 10 takes the house to its max level 3 and the base to level 2, and two new
            // buff cards appear.
            Assert.Equal(3, barracks.LevelModule.Level);
            Assert.True(!Part("costObject").activeSelf && Part("maxLevelObject").activeSelf);
            Assert.Equal(2, PlayerBaseManager.I.BaseLevel);
            Assert.Equal(2, All<UIRandBuffSelectionButton>().Length);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void AGuestsRequestNamingAnotherTeamChangesNoBuildingOrSpotOfIt()
        {
            var hero = MatchFixture.StartMatch(clients: 2)[0];
            PlayerBuilding barracks = BuildBarracks(hero);
            Engine.RunFrames(40);
            NetworkManager nm = NetworkManager.Singleton;
            ulong guest = nm.ConnectedClientsIds.Single(id => id != NetworkManager.ServerClientId);
            BuildingSpot spot = Spot(PlayerTeam.Player2, BuildingSize.Large_building);

            // ReceiveServerRpc delivers each call as if the guest had sent it. Both calls name
            // Player1, so the barracks stays at level 2, the base at 1 and the spot with Player2.
            nm.ReceiveServerRpc(guest, barracks, "RequestPaidBuildingUpgradeServerRpc", PlayerTeam.Player1);
            nm.ReceiveServerRpc(guest, spot, "RequestSetTeamServerRpc", PlayerTeam.Player1);
            Engine.Step();
            Assert.Equal(2, barracks.LevelModule.Level);
            Assert.Equal(1, PlayerBaseManager.I.BaseLevel);
            Assert.Equal(PlayerTeam.Player2, spot.Team);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void BarracksTrainSoldiersOfItsTeamUpToItsLimitAndSendThemToTheHero()
        {
            var hero = MatchFixture.StartMatch(clients: 2)[0]; // no pause for the hero's level-ups from the house's income
            PlayerBuilding barracks = BuildBarracks(hero);
            Engine.RunFrames(40);
            LevelUpTests.Press(Key.Digit1, 30); // the house's buff pick

            UnitSpawner spawner = All<UnitSpawner>().Single();
            UIProductionPanel production = UIManager.I.ShowProductionPanel(spawner);
            Engine.RunFrames(100);
            // The panel's fill must match the spawner's progress to 3 decimals after 2 s of
            // training.
            Assert.Equal(spawner.Progress01, production.transform.Find("Fill").GetComponent<UnityEngine.UI.Image>().fillAmount, 3);

            // After 15 s more, the barracks has stopped at two soldiers, both on Player1 and
            // following the hero.
            Engine.RunFrames(15 * 50);
            Unit[] soldiers = All<Unit>().Where(u => u.UnitName == "Soldier").ToArray();
            Assert.Equal(2, soldiers.Length);
            Assert.All(soldiers, s => Assert.Equal(PlayerTeam.Player1, s.Team));
            Assert.All(soldiers, s => Assert.Same(hero.transform, s.LastFollowTarget)); // into the hero's squad

            // The huge direct damage fells the house; 2 s later its repair progress lies strictly
            // inside 0..1, and a second production panel shows it.
            barracks.Owner.Damageable.TakeDirectDamage(100000f, null, true); // a fallen house shows its repair
            Engine.RunFrames(100);
            IProductionProgress repair = barracks.GetComponent<BuildingDamageable>();
            Assert.InRange(repair.Progress01, 0.01f, 0.99f);
            Assert.Equal(repair.Progress01, All<UIProductionPanel>().Single(p => p != production).transform.Find("Fill").GetComponent<UnityEngine.UI.Image>().fillAmount, 3);
        }

        [Fact]
        public void ATowerShootsBurstsAtEnemiesInRangeAndWhenItFallsItsSpotIsFreeAgain()
        {
            MatchFixture.StartMatch(clients: 1);
            Engine.RunFrames(3);
            PlayerBuilding tower = Buildings(HouseType.Tower).Single();
            GameObject mob = Object.Instantiate(GameAssets.Current.Mob, tower.transform.position + Vector3.forward * 5f, Quaternion.identity);
            mob.GetComponent<NetworkObject>().Spawn();

            var burst = tower.GetComponent<LevelScaledBurstRangedAttackModule>();
            int hits = 0;
            burst.AttackPerformed += _ => hits++; // the tower finds the enemy in range through the spatial grid
            Engine.RunFrames(50);
            // In 1 s the tower lands as many hits as its level, each taking 10 from the mob's 100.
            Assert.Equal(tower.LevelModule.Level, hits);
            Assert.Equal(100f - hits * 10f, mob.GetComponent<Unit>().Damageable.CurrentHealth);

            BuildingSpot spot = tower.BuildingSpot;
            // Felling the tower frees its spot and shows it again within two frames.
            tower.Owner.Damageable.TakeDirectDamage(100000f, null, true);
            Engine.RunFrames(2);
            Assert.False(spot.IsBuilt);
            Assert.True(spot.gameObject.activeSelf);
        }

        [Fact]
        public void FocusingASpotShowsItsCostInTheAffordabilityColourWithTheInteractKey()
        {
            // The hero prefab's discount of 2 is set before the match, so the first shown cost is
            // 10 − 2 = 8.
            GameAssets.Current.Hero.GetComponent<StatsModule>().SetField("baseBuildCostDiscount", 2); // the hero's discount is in the first cost
            MatchFixture.StartMatch(clients: 1);
            PlayerInteractable interactable = Spot(PlayerTeam.Player1, BuildingSize.Large_building).Interactable;

            interactable.ShowCostPanelForLocal(true);
            UICostPanel panel = All<UICostPanel>().Single();
            TMPro.TextMeshProUGUI Text(string name) => panel.transform.Find(name).GetComponent<TMPro.TextMeshProUGUI>();
            Assert.Equal("8", Text("Cost").text);
            Assert.Equal("E", Text("Hotkey").text);
            Assert.Equal(Color.white, Text("Cost").color); // the starting gold pays it

            PlayerCoinCounter.I.SpendCoins(PlayerTeam.Player1, 5);
            // After spending 5 the team can no longer pay 8, so the cost turns red.
            Assert.Equal(Color.red, Text("Cost").color);
            Assert.Empty(Engine.Exceptions);
        }
    }
}
