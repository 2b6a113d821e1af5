/*
 * Tests the match's core services, unit behaviour, pooling, pausing, team alliances, the day and
 * night cycle and encrypted save data. Each fact starts a match through MatchFixture and then
 * drives the game one frame at a time through Engine.Step or Engine.RunFrames. Tests that hook
 * static events remove their handler before asserting, so the handler cannot outlive the test.
 * Most scene tests finish by checking that Engine.Exceptions is empty, so an error logged during a
 * frame fails the test even when the behaviour looks right.
 */
using System.Linq;
using System.Text;
using FMODUnity;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Game.Tests
{
    public class CoreTests : SceneTest
    {
        [Fact]
        public void MornfallServicesResolveThroughTheLocator()
        {
            // Every accessor below is only checked after StartMatch, so each singleton must be set
            // up by the time the match has started.
            MatchFixture.StartMatch();

            Assert.NotNull(GameManager.I);
            Assert.NotNull(Database.I.FactionsDatabase);
            Assert.NotNull(Database.I.UnitsPrefabsDatabase);
            Assert.False(ConfigManager.I.IsInDemoMode);
            Assert.NotNull(GameObjectPool.I);
            Assert.NotNull(NetworkObjectPool.I);
            Assert.NotNull(GameObjectSpawner.I);
            Assert.NotNull(UnitManager.I);
        }

        [Fact]
        public void AUnitTakesOrdersThroughItsModulesAndDiesThroughItsDamageable()
        {
            // StartMatch returns the heroes, and index 0 is the one the mob is later ordered to
            // attack; the mob is spawned 8 units ahead on z.
            Unit hero = MatchFixture.StartMatch()[0];
            Unit mob = GameObjectSpawner.I.SpawnObject(GameHost.GameAssets.Current.Mob, new Vector3(0, 0, 8), Quaternion.identity).GetComponent<Unit>();
            Unit died = null;
            // The handler is kept in a local so that the same delegate can be removed from the
            // static event before the asserts run.
            System.Action<Unit> onDied = u => died = u;
            Unit.unitDiedAllClients += onDied;

            Assert.Same(mob, ((RangedAttackModule)mob.Attack).SourceUnit);
            Assert.Same(mob, mob.Damageable.Owner);
            Assert.Same(mob, UnitManager.GetUnitByCollider(mob.GetComponent<Collider>()));
            Assert.Contains(mob, UnitManager.I.ActiveUnits);
            Assert.Equal(PlayerTeam.Neutral, mob.Team);

            // The mob moves from z 8 to z 6, and 50 frames must be enough to get within 0.1 of the
            // target.
            mob.OrderMoveTo(new Vector3(0, 0, 6));
            Engine.RunFrames(50);
            Assert.InRange(mob.transform.position.z, 5.9f, 6.1f);

            mob.OrderAttack(hero.Damageable);
            Assert.True(mob.Attack.IsAttacking);

            // 1e6 damage is far above any unit's health, so this single call must be enough for
            // the death event to fire at once.
            mob.Damageable.TakeDirectDamage(1e6f, null, true);
            Unit.unitDiedAllClients -= onDied;
            Assert.Same(mob, died);
            Assert.True(mob.IsDead);
            // Removal from ActiveUnits is only checked after 200 frames, not right after the
            // death.
            Engine.RunFrames(200);
            Assert.DoesNotContain(mob, UnitManager.I.ActiveUnits);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void SpawnedObjectsComeFromThePoolsAndAreReused()
        {
            MatchFixture.StartMatch();
            GameObject plain = GameHost.GameAssets.Prefab("Spark"), mob = GameHost.GameAssets.Current.Mob;

            // A plain prefab handed back to GameObjectPool must come out again as the same
            // instance. A networked prefab is deactivated on Despawn rather than destroyed, and is
            // then reused and spawned again.
            GameObject spark = GameObjectSpawner.I.SpawnObject(plain, Vector3.zero, Quaternion.identity);
            GameObjectPool.I.ReturnObject(spark, plain);
            Assert.Same(spark, GameObjectSpawner.I.SpawnObject(plain, Vector3.one, Quaternion.identity));

            NetworkObject first = GameObjectSpawner.I.SpawnObject(mob, Vector3.zero, Quaternion.identity).GetComponent<NetworkObject>();
            Assert.True(first.IsSpawned);
            first.Despawn();
            Assert.False(first.gameObject.activeSelf);
            Assert.Same(first, GameObjectSpawner.I.SpawnObject(mob, Vector3.one, Quaternion.identity).GetComponent<NetworkObject>());
            Assert.True(first.IsSpawned && first.gameObject.activeSelf);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void ScheduledSpawnsAreSpreadOverFramesFiftyAtMost()
        {
            MatchFixture.StartMatch();
            GameObject plain = GameHost.GameAssets.Prefab("Spark");
            int spawned = 0;
            // 60 spawns are queued in one frame; the first Step may run only 50 of them and the
            // next Step runs the remaining 10.
            for (int i = 0; i < 60; i++) GameObjectPool.I.ScheduleSpawn(plain, Vector3.zero, Quaternion.identity, _ => spawned++);

            Engine.Step();
            Assert.Equal(50, spawned);
            Engine.Step();
            Assert.Equal(60, spawned);
        }

        [Fact]
        public void GameManagerPausesTheGameAndItsSoundsAndQuitsTheSession()
        {
            MatchFixture.StartMatch();

            GameManager.I.Pause();
            // Pausing has to reach the FMOD SFX bus as well as Time.timeScale, and unpausing has
            // to undo both.
            RuntimeManager.GetBus("bus:/SFX").getPaused(out bool paused);
            Assert.True(paused);
            Assert.Equal(0f, Time.timeScale);

            GameManager.I.Unpause();
            RuntimeManager.GetBus("bus:/SFX").getPaused(out paused);
            Assert.False(paused);
            Assert.Equal(1f, Time.timeScale);

            GameManager.I.ExitGame();
            Assert.True(Engine.QuitRequested);
            Assert.False(NetworkManager.Singleton.IsListening);
        }

        [Theory]
        [InlineData(PlayerTeam.Player1, PlayerTeam.Player3, true)]
        [InlineData(PlayerTeam.Neutral, PlayerTeam.Neutral, true)]
        [InlineData(PlayerTeam.Player2, PlayerTeam.Neutral, false)]
        [InlineData(PlayerTeam.None, PlayerTeam.Player1, false)]
        public void PlayersAreAlliesOfEachOtherButNotOfNeutralUnits(PlayerTeam a, PlayerTeam b, bool ally)
        {
            // Each row is checked in both argument orders, so isAlly must be symmetric: any two
            // player teams are allies, Neutral is allied only with Neutral, and None with a player
            // is not.
            Assert.Equal(ally, GameManager.isAlly(a, b));
            Assert.Equal(ally, GameManager.isAlly(b, a));
        }

        [Fact]
        public void DaysAndNightsAlternateOverTheMatch()
        {
            var days = new System.Collections.Generic.List<int>();
            System.Action<int> onDay = days.Add;
            // The handler is added before StartMatch so that the first day's start, numbered 1, is
            // recorded.
            DayNightController.OnDayStarted += onDay;
            MatchFixture.StartMatch();
            DayNightController cycle = DayNightController.I;
            cycle.dayDuration = 2f;
            cycle.nightDuration = 1f;

            // a player's soldier leaves buildings alone by day only (AICombatModule reads the state)
            Unit soldier = GameObjectSpawner.I.SpawnObject(GameHost.GameAssets.Current.Soldier, new Vector3(50, 0, 50), Quaternion.identity).GetComponent<Unit>();
            soldier.SetTeam(PlayerTeam.Player1);
            Unit building = GameObjectSpawner.I.SpawnObject(GameHost.GameAssets.Current.Tower, new Vector3(60, 0, 50), Quaternion.identity).GetComponent<Unit>();
            // ShouldIgnoreUnit is private, so it is found by name through reflection; renaming it
            // or changing its parameters makes this lookup fail.
            bool Ignores() => (bool)typeof(AICombatModule).GetMethod("ShouldIgnoreUnit", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(soldier.GetComponent<AICombatModule>(), new object[] { building });
            Assert.True(Ignores());

            // At 50 frames per second of game time, 110 frames (2.2 s) run past the 2 s day into
            // night, and 50 more (3.2 s) run past the 1 s night, which starts day 2.
            Engine.RunFrames(110);
            Assert.Equal(GameCicleState.Night, cycle.CurrentState);
            Assert.False(Ignores());
            Engine.RunFrames(50);
            DayNightController.OnDayStarted -= onDay;
            Assert.Equal(GameCicleState.Day, cycle.CurrentState);
            Assert.Equal(new[] { 1, 2 }, days);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void SavedJsonIsEncryptedAndReadBack()
        {
            byte[] saved = ShardStorageEncryption.Encrypt("{\"ids\":[\"knight\"]}");

            // The plaintext must not show up when the encrypted bytes are read as UTF-8.
            Assert.DoesNotContain("knight", Encoding.UTF8.GetString(saved));
            Assert.Equal("{\"ids\":[\"knight\"]}", ShardStorageEncryption.Decrypt(saved));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(20)]
        [InlineData(-1)]
        public void ACorruptSaveReadsAsEmpty(int flippedByte)
        {
            byte[] saved = ShardStorageEncryption.Encrypt("{\"ids\":[\"knight\"]}");
            // Rows 0 and 20 change one byte in place; -1 cuts the data to its first 10 bytes.
            // Decrypt must then return null or empty, because an exception would fail the test.
            if (flippedByte < 0) saved = saved.Take(10).ToArray();
            else saved[flippedByte] ^= 0x5A;

            Assert.True(string.IsNullOrEmpty(ShardStorageEncryption.Decrypt(saved)));
        }
    }
}
