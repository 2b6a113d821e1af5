using System.Linq;
using GameHost;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Xunit.Abstractions;

namespace Game.Tests
{
    public class AbilitiesTests : SceneTest
    {
        readonly ITestOutputHelper output;
        public AbilitiesTests(ITestOutputHelper o) { output = o; }

        [Fact]
        public void Explore()
        {
            var heroes = MatchFixture.StartMatch(clients: 1);
            Engine.RunFrames(3);
            var drone = Object.FindAnyObjectByType<SeekingAuraObject>();
            output.WriteLine("drone " + (drone != null) + " at " + drone?.transform.position + " hero " + heroes[0].transform.position);
            output.WriteLine("cd " + AbilitiesManager.I.GetCooldownFraction(PlayerTeam.Player1, GameAssets.Current.DroneAbility));
            var panel = Object.FindAnyObjectByType<UIAbilitiesPanel>();
            output.WriteLine("hud " + panel.GetComponentInChildren<UIAbility>().GetComponentsInChildren<UnityEngine.UI.Image>().Select(i => i.name + ":" + i.fillAmount + ":" + i.enabled).Aggregate((x, y) => x + " " + y));
            var mob = Object.Instantiate(GameAssets.Current.Mob, drone.transform.position, Quaternion.identity);
            mob.GetComponent<NetworkObject>().Spawn();
            Engine.RunFrames(100);
            output.WriteLine("mob hp " + mob.GetComponent<Unit>().Damageable.CurrentHealth + " / " + mob.GetComponent<Unit>().Damageable.MaxHealth);
            PlayerGameDataManager.I.AddLevel(PlayerTeam.Player1, 1);
            output.WriteLine("armor " + heroes[0].Stats.Armor);
            foreach (var e in Engine.Exceptions) output.WriteLine(e.ToString());
        }
    }
}
