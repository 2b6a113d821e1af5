using System;
using System.Collections.Generic;
using System.Linq;
using GameHost;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using static Game.Tests.EnemiesTests;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    public class BossesTests : SceneTest
    {
        [Fact]
        public void FinalBossSlamsAtTheHeroLocksForTheAnimationAndTheZoneHitsAndLaunchesIt()
        {
            Unit hero = MatchFixture.StartMatch()[0];
            var spawnedBosses = new List<Unit>();
            Action<Unit> onSpawned = spawnedBosses.Add;
            BossModule.OnBossSpawned += onSpawned;
            Unit boss;
            try { boss = Spawn(GameAssets.Current.FinalBoss, hero.transform.position + new Vector3(0f, 0f, 15f)); }
            finally { BossModule.OnBossSpawned -= onSpawned; }
            Assert.Equal(new[] { boss }, spawnedBosses);

            RunUntil(() => Object.FindAnyObjectByType<BossDamageZone>() != null, 110);
            Vector3 bossAt = boss.transform.position;
            Assert.True(Vector3.Distance(Object.FindAnyObjectByType<BossDamageZone>().transform.position, hero.transform.position) < 0.5f);
            Engine.RunFrames(40);
            Assert.Equal(bossAt, boss.transform.position);

            float highest = 0f;
            for (int i = 0; i < 20; i++) { Engine.Step(); highest = Mathf.Max(highest, hero.transform.position.y); }
            Assert.Empty(Engine.Exceptions);
            Assert.Equal(hero.Damageable.MaxHealth - 25f, hero.Damageable.CurrentHealth, 1);
            Assert.True(highest > 0.3f, "launched");
        }

        [Fact]
        public void MineNearTheLocalHeroExplodesIntoAZoneAndDies()
        {
            Unit hero = MatchFixture.StartMatch()[0];
            Unit mine = Spawn(GameAssets.Current.Mine, hero.transform.position + new Vector3(2f, 0f, 0f));
            Engine.RunFrames(10);
            Assert.True(mine.IsDead);
            BossDamageZone zone = Object.FindAnyObjectByType<BossDamageZone>();
            Assert.Equal(mine.transform.position, zone.transform.position);

            RunUntil(() => hero.Damageable.CurrentHealth < hero.Damageable.MaxHealth, 60);
            Assert.Empty(Engine.Exceptions);
            Assert.Equal(hero.Damageable.MaxHealth - 20f, hero.Damageable.CurrentHealth, 1);
        }
    }
}
