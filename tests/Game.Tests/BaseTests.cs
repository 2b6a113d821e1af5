using System.Linq;
using GameHost;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;
using Xunit.Abstractions;

namespace Game.Tests
{
    public class BaseTests : SceneTest
    {
        readonly ITestOutputHelper output;
        public BaseTests(ITestOutputHelper o) { output = o; }

        [Fact]
        public void Explore()
        {
            var heroes = MatchFixture.StartMatch(clients: 1);
            Engine.RunFrames(5);
            var pbm = PlayerBaseManager.I;
            output.WriteLine($"players {pbm.ActivePlayerCount} level {pbm.BaseLevel} cost {pbm.GetCurrentBaseUpgradeCost(PlayerTeam.Player1)} spots {pbm.GetBuildingSpots(PlayerTeam.Player1).Count}");
            foreach (var s in Object.FindObjectsByType<BuildingSpot>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID))
                output.WriteLine($"{s.name} built {s.IsBuilt} active {s.gameObject.activeInHierarchy} layoutInactive {s.LayoutInactive}");
            output.WriteLine("towers " + Object.FindObjectsByType<LevelScaledBurstRangedAttackModule>(FindObjectsSortMode.None).Length);
            PlayerCoinCounter.I.AddCoins(PlayerTeam.Player1, 100);
            var spot = Object.FindObjectsByType<BuildingSpot>(FindObjectsSortMode.InstanceID).First(s => s.BuildingSize == BuildingSize.Large_building && s.InitialTeam == PlayerTeam.Player1);
            output.WriteLine("spot cost " + spot.GetComponentInChildren<PlayerInteractable>().cost + " spawned " + spot.GetComponentInChildren<PlayerInteractable>().IsSpawned);
            output.WriteLine("coins before " + PlayerCoinCounter.I.GetCoins(PlayerTeam.Player1) + " enabled " + spot.GetComponentInChildren<PlayerInteractable>().isEnabled);
            spot.GetComponentInChildren<PlayerInteractable>().Interact(heroes[0].PlayerInteract);
            output.WriteLine("coins after " + PlayerCoinCounter.I.GetCoins(PlayerTeam.Player1));
            Engine.Step();
            output.WriteLine($"panel {UIBuildingPanel.IsBuildingPanelActive} cards {Object.FindObjectsByType<UIBuildingButton>(FindObjectsSortMode.None).Length} coins {PlayerCoinCounter.I.GetCoins(PlayerTeam.Player1)}");
            Keyboard.current.Press(Key.Digit1); Engine.Step(); Keyboard.current.Release(Key.Digit1);
            Engine.RunFrames(60);
            var b = Object.FindObjectsByType<PlayerBuilding>(FindObjectsSortMode.None).Where(x => x.HouseType == HouseType.Barracks).ToList();
            output.WriteLine($"barracks {b.Count} team {b.FirstOrDefault()?.Team} level {b.FirstOrDefault()?.LevelModule.Level} spot active {spot.gameObject.activeSelf} buffpanel {UIRandBuffSelectionPanel.IsBuffPanelActive}");
            Keyboard.current.Press(Key.Digit1); Engine.Step(); Keyboard.current.Release(Key.Digit1);
            Engine.RunFrames(60);
            output.WriteLine($"buffpanel {UIRandBuffSelectionPanel.IsBuffPanelActive} timescale {Time.timeScale}");
            float xp = PlayerGameDataManager.I.GetPlayerExperience(PlayerTeam.Player1); float coins = PlayerCoinCounter.I.GetCoins(PlayerTeam.Player1);
            Engine.RunFrames(300);
            output.WriteLine($"xp {xp}->{PlayerGameDataManager.I.GetPlayerExperience(PlayerTeam.Player1)} coins {coins}->{PlayerCoinCounter.I.GetCoins(PlayerTeam.Player1)} soldiers {Object.FindObjectsByType<Unit>(FindObjectsSortMode.None).Count(u => u.UnitName == "Soldier")}");
            foreach (var e in Engine.Exceptions) output.WriteLine(e.ToString());
        }
    }
}
