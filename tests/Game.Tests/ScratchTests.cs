using System.Linq;
using GameHost;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Xunit.Abstractions;

namespace Game.Tests
{
    public class ScratchTests : SceneTest
    {
        private readonly ITestOutputHelper output;
        public ScratchTests(ITestOutputHelper output) { this.output = output; }

        [Fact]
        public void Tower()
        {
            var heroes = MatchFixture.StartMatch(1);
            GameAssets.Current.Mob.GetComponent<StatsModule>().SetField("baseMaxHealth", 1000f);
            GameObject mob = Object.Instantiate(GameAssets.Current.Mob, new Vector3(20, 0, 3), Quaternion.identity);
            mob.GetComponent<NetworkObject>().Spawn();
            GameObject tower = Object.Instantiate(GameAssets.Current.Tower, new Vector3(20, 0, -3), Quaternion.identity);
            tower.GetComponent<NetworkObject>().Spawn();
            tower.GetComponent<Unit>().SetTeam(PlayerTeam.Player1);
            tower.GetComponent<WeaponControlModule>().EnableWeapon(WeaponType.Crossbow);
            for (int i = 0; i < 200; i++) { Engine.Step(); if (i < 100 && i % 5 == 0) foreach (var p in Object.FindObjectsByType<WeaponProjectile>(FindObjectsSortMode.None)) output.WriteLine($"{i} {p.name} {p.transform.position} act {p.gameObject.activeInHierarchy}"); }
            output.WriteLine($"tower hp {mob.GetComponent<Unit>().Damageable.CurrentHealth} exc {string.Join("\n", Engine.Exceptions.Take(2))}");
        }
        static object F(object o, string n) { for (var t = o.GetType(); t != null; t = t.BaseType) { var f = t.GetField(n, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public); if (f != null) return f.GetValue(o); } return "?"; }
        [Theory]
        [InlineData(WeaponType.Bow)]
        [InlineData(WeaponType.Dagger)]
        [InlineData(WeaponType.Aura)]
        [InlineData(WeaponType.FrostWalk)]
        [InlineData(WeaponType.Kameni)]
        [InlineData(WeaponType.Lightning)]
        [InlineData(WeaponType.Clock)]
        [InlineData(WeaponType.StormAnchor)]
        public void Explore(WeaponType type)
        {
            var heroes = MatchFixture.StartMatch(1);
            Unit hero = heroes[0];
            var wcm = hero.GetComponent<WeaponControlModule>();
            GameAssets.Current.Mob.GetComponent<StatsModule>().SetField("baseMaxHealth", 1000f);
            GameObject mob = Object.Instantiate(GameAssets.Current.Mob, hero.transform.position + new Vector3(0, 0, 2.5f), Quaternion.identity);
            mob.GetComponent<NetworkObject>().Spawn();
            Unit m = mob.GetComponent<Unit>();
            wcm.EnableWeapon(type);
            Engine.Step();
            var res = new System.Collections.Generic.List<SpatialEntity>();
            output.WriteLine($"q {SpatialGridQuery.GatherEnemiesWithEntitySizeNonAlloc(new Vector3(0, 1.2f, 2.5f), 0.4f, PlayerTeam.Player1, res)} n {SpatialGridQuery.GatherEnemiesNonAlloc(new Vector3(0, 1.2f, 2.5f), 3f, PlayerTeam.Player1, new System.Collections.Generic.List<IDamageable>())} cyl {SpatialGridQuery.GatherEnemiesInCylinderNonAlloc(new Vector3(0, 1.2f, 2.5f), 3f, 2f, PlayerTeam.Player1, new System.Collections.Generic.List<IDamageable>())}");
            output.WriteLine($"hero {hero.transform.position} fwd {hero.transform.forward} mob {mob.transform.position}");
            for (int i = 0; i < 200; i++) { Engine.Step(); if (i < 60 && i % 5 == 0) foreach (var p in Object.FindObjectsByType<WeaponProjectile>(FindObjectsSortMode.None)) output.WriteLine($"{i} {p.name} {p.transform.position} act {p.gameObject.activeInHierarchy} apply {F(p, "_applyDamage")} owner {F(p, "_owner")} launched {F(p, "_launched")}"); }
            output.WriteLine($"{type} hp {m.Damageable?.CurrentHealth} exc {string.Join("\n", Engine.Exceptions.Take(2))}");
        }
    }
}
