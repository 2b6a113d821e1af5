using System.Linq;
using GameHost;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;
using Xunit.Abstractions;

namespace Game.Tests
{
    public class LevelUpTests : SceneTest
    {
        readonly ITestOutputHelper output;
        public LevelUpTests(ITestOutputHelper o) { output = o; }

        [Fact]
        public void Explore()
        {
            var heroes = MatchFixture.StartMatch(clients: 1);
            foreach (var e in Engine.Exceptions) output.WriteLine(e.ToString());
            var svc = TeamUnitBuffPresetService.I;
            output.WriteLine(string.Join(",", svc.GetTeamSelectedBuffs(PlayerTeam.Player1).Select(p => p.SystemId)));
            PlayerGameDataManager.I.AddExperience(PlayerTeam.Player1, 7);
            Engine.RunFrames(60);
            output.WriteLine("level " + PlayerGameDataManager.I.GetPlayerLevel(PlayerTeam.Player1) + " active " + UIRandBuffSelectionPanel.IsBuffPanelActive);
            var cards = Object.FindObjectsByType<UIRandBuffSelectionButton>(FindObjectsSortMode.None);
            output.WriteLine("cards " + string.Join(",", cards.Select(c => c.preset.SystemId + ":" + c.selectedRarity)));
            Keyboard.current.Press(Key.Digit1); Engine.Step(); Keyboard.current.Release(Key.Digit1);
            Engine.RunFrames(60);
            output.WriteLine(string.Join(",", svc.GetTeamSelectedBuffs(PlayerTeam.Player1).Select(p => p.SystemId)));
            foreach (var e in Engine.Exceptions) output.WriteLine(e.ToString());
        }
    }
}
