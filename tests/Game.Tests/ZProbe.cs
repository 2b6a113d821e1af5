using System.Linq;
using GameHost;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Xunit.Abstractions;
namespace Game.Tests
{
    class L : IIncomingDamageListener { public ITestOutputHelper o; public string n; public float OnIncomingDamage(float a, Unit at, Unit ow) { o.WriteLine($"{n} <- {a} from {(at==null?"null":at.name)} {System.Environment.StackTrace.Split('\n').Skip(2).Take(6).Aggregate((x,y)=>x+" / "+y.Trim())}"); return a; } }
    public class ZProbe : SceneTest
    {
        private readonly ITestOutputHelper o;
        public ZProbe(ITestOutputHelper o) { this.o = o; }
        [Fact]
        public void Probe()
        {
            var (hero, weapons) = Arena.Start();
            Unit near = Arena.Mob(new Vector3(0f, 0f, 4f)), far = Arena.Mob(new Vector3(0f, 0f, 30f));

            near.Damageable.AddIncomingDamageListener(new L{o=o,n="near"}); far.Damageable.AddIncomingDamageListener(new L{o=o,n="far"});
            o.WriteLine("hero " + hero.transform.position);
            foreach (var u in Object.FindObjectsByType<Unit>(FindObjectsSortMode.InstanceID)) o.WriteLine($"{u.name} {u.Team} {u.transform.position} alive={!u.IsDead}");
            foreach (var w in weapons.Weapons) o.WriteLine($"weapon {w.name} active={w.IsActive}");
            weapons.EnableWeapon(WeaponType.Bow);
            for (int i = 0; i < 45; i++) { float a = Arena.Lost(near), b = Arena.Lost(far); Engine.Step(); if (Arena.Lost(near) != a || Arena.Lost(far) != b) o.WriteLine($"frame {i} near {Arena.Lost(near)} far {Arena.Lost(far)} projs " + string.Join(",", Object.FindObjectsByType<WeaponProjectile>(FindObjectsSortMode.None).Select(p => p.name + p.transform.position))); }
            o.WriteLine($"near lost {Arena.Lost(near)} far lost {Arena.Lost(far)}");
            foreach (var p in Object.FindObjectsByType<WeaponProjectile>(FindObjectsInactive.Include, FindObjectsSortMode.None)) o.WriteLine("proj " + p.name);
        }
    }
}
