using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Xunit.Abstractions;

namespace Game.Tests
{
    public class EnemiesTests : SceneTest
    {
        private readonly ITestOutputHelper output;
        public EnemiesTests(ITestOutputHelper output) { this.output = output; }

        [Fact]
        public void Scratch()
        {
            var heroes = MatchFixture.StartMatch(clients: 1);
            foreach (var e in Engine.Exceptions.Take(5)) output.WriteLine(e.ToString());
            var sw = System.Diagnostics.Stopwatch.StartNew(); heroes[0].Damageable.IsInvulnerable = true; for (int k = 0; k < 6; k++) { var sw2 = System.Diagnostics.Stopwatch.StartNew(); Engine.RunFrames(500); output.WriteLine($"chunk {k} ms={sw2.ElapsedMilliseconds} objs={Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Length} " + string.Join(",", Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).GroupBy(t => t.name).OrderByDescending(g => g.Count()).Take(4).Select(g => g.Key + ":" + g.Count()))); } output.WriteLine("ms=" + sw.ElapsedMilliseconds);
            foreach (var e in Engine.Exceptions.GroupBy(x => x.StackTrace).Select(g => g.First()).Take(8)) output.WriteLine(e.ToString());
            output.WriteLine("t=" + TorreTo.SessionTimerService.I.ElapsedTime + " running=" + TorreTo.SessionTimerService.I.IsRunning);
            var units = Object.FindObjectsByType<Unit>(FindObjectsSortMode.None);
            foreach (var u in units) output.WriteLine($"{u.name} {u.Team} {u.transform.position} dead={u.IsDead} hp={u.Damageable?.CurrentHealth}");
            output.WriteLine("grid=" + UnitSpatialManager.I.SpatialGrid.ActiveCount + " alive=" + PlayerSurvivalSpawner.GlobalAliveCount);
        }
    }
}
