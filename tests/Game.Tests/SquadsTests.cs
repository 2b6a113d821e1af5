/*
 * Checks the squad a hero's barracks trains in a started match: soldiers join the hero's squad,
 * follow it in a row of slots, strike mobs near them, are released when the hero dies, and only
 * eligible units can be added. Each test starts a two-client match, has the host's hero build a
 * barracks through BuildAndTrain, advances the scene with Engine.RunFrames or Engine.Step, then
 * asserts on SquadController.members and on the follow target and offset each soldier last
 * received.
 */
using System.Collections.Generic;
using GameHost;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Game.Tests
{
    public class SquadsTests : SceneTest
    {
        /// <summary>
        /// Spawns through the GameObjectSpawner singleton with no rotation and sets the team before
        /// returning, so the caller gets a unit already on its side.
        /// </summary>
        static Unit Spawn(GameObject template, Vector3 position, PlayerTeam team)
        {
            Unit unit = GameObjectSpawner.I.SpawnObject(template, position, Quaternion.identity).GetComponent<Unit>();
            unit.SetTeam(team);
            return unit;
        }

        // The hero builds a barracks on its large spot; its first soldier is trained after 5 s.
        static SquadController BuildAndTrain(Unit hero)
        {
            BaseTests.BuildBarracks(hero);
            // Callers expect exactly one member right after this wait, and a further 260 frames
            // brings a second.
            Engine.RunFrames(260);
            return hero.GetComponent<SquadController>();
        }

        [Fact]
        public void TheHerosBarracksFillsItsSquadWhichFollowsInAGridBehindTheHero()
        {
            Unit hero = MatchFixture.StartMatch(clients: 2)[0]; // no pause for the house's buff pick
            // Keeps the hero alive through the long runs; the death test leaves this out on
            // purpose.
            hero.Damageable.IsInvulnerable = true;
            SquadController squad = BuildAndTrain(hero);
            Assert.Single(squad.members);

            Engine.RunFrames(260);
            Assert.Equal(2, squad.members.Count);
            Vector3 center = hero.GetComponent<PlayerSquadCommander>().formationCenterOffset;
            for (int i = 0; i < 2; i++)
            {
                Unit soldier = squad.members[i];
                // Slot x is (i - 2) * 1.5 added to the commander's formation centre: i = 0 gives
                // -3, i = 1 gives -1.5.
                Vector3 slot = new Vector3((i - 2) * 1.5f, 0f, 0f) + center;
                Assert.Same(hero.transform, soldier.LastFollowTarget);
                Assert.Equal(slot, soldier.LastFollowOffset);
                Assert.Equal(AICombatStrategyController.CombatStrategy.Standard, soldier.GetComponent<AICombatStrategyController>().Current);
            }
            Engine.RunFrames(200);
            // After 200 more frames the first soldier must stand within 0.5 units of the hero's
            // position plus its own offset.
            Assert.True(Vector3.Distance(hero.transform.position + squad.members[0].LastFollowOffset, squad.members[0].transform.position) < 0.5f);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void SquadSoldiersStrikeAndKillAMobNearThem()
        {
            Unit hero = MatchFixture.StartMatch(clients: 2)[0];
            hero.Damageable.IsInvulnerable = true;
            SquadController squad = BuildAndTrain(hero);
            var kills = new List<(Unit victim, Unit killer)>();
            // Kept in a variable so the same delegate can be removed below; the event is static,
            // so a handler left attached would keep collecting kills in later tests.
            System.Action<Unit, Unit> onKill = (victim, killer) => kills.Add((victim, killer));
            SimpleDamageable.UnitKilled += onKill;
            // Neutral grunt placed 6 units ahead of the first soldier.
            Unit grunt = Spawn(GameAssets.Current.Grunt, squad.members[0].transform.position + Vector3.forward * 6f, PlayerTeam.Neutral);
            Engine.RunFrames(300);
            SimpleDamageable.UnitKilled -= onKill;

            // Passes if any recorded kill has the grunt as victim and a current squad member as
            // killer.
            Assert.Contains(kills, k => k.victim == grunt && squad.members.Contains(k.killer));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void WhenTheHeroDiesItsSquadRalliesWhereItLastStoodAndIsReleased()
        {
            Unit hero = MatchFixture.StartMatch(clients: 2)[0];
            SquadController squad = BuildAndTrain(hero);
            Unit soldier = squad.members[0];
            hero.GetComponent<FreeLookKinematicController>().Teleport(new Vector3(6f, 0f, 6f));
            // One step after the teleport, so the hero has been seen at (6, 0, 6) before it dies.
            Engine.Step();

            // 10000 damage to a hero that is not invulnerable here; the squad must be emptied at
            // once, with no frame stepped.
            hero.Damageable.TakeDirectDamage(10000f, null);
            Assert.Empty(squad.members);
            Assert.Equal(new Vector3(6f, 0f, 6f), soldier.LastFollowTarget.position);
            Assert.Equal(new Vector3(-3f, 0f, 0f), soldier.LastFollowOffset);
        }

        [Fact]
        public void OnlyOwnMobileUnitsThatAreNotHeroesJoinTheSquadAndOnlyOnce()
        {
            List<Unit> heroes = MatchFixture.StartMatch(2);
            PlayerSquadCommander commander = heroes[0].GetComponent<PlayerSquadCommander>();
            Unit barracks = BaseTests.BuildBarracks(heroes[0]).Owner;
            Engine.RunFrames(260);
            Unit foreign = Spawn(GameAssets.Current.Soldier, new Vector3(-10f, 0f, -20f), PlayerTeam.Player2);
            Unit own = commander.squad.members[0];

            // Rejected in turn: the own hero, the other hero, the barracks, a soldier of the other
            // team, and a soldier already in the squad; the count stays at one.
            Assert.False(commander.TryAddUnitToSquad(heroes[0]));
            Assert.False(commander.TryAddUnitToSquad(heroes[1]));
            Assert.False(commander.TryAddUnitToSquad(barracks));
            Assert.False(commander.TryAddUnitToSquad(foreign));
            Assert.False(commander.TryAddUnitToSquad(own));
            Assert.Single(commander.squad.members);
        }
    }
}
