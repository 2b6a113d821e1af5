using System.Collections.Generic;
using GameHost;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Game.Tests
{
    public class SquadsTests : SceneTest
    {
        // A built barracks of the team, as BuildingSpot spawns it through the pool and hands it the team.
        static Unit Spawn(GameObject template, Vector3 position, PlayerTeam team)
        {
            Unit unit = null;
            NetworkObjectPool.I.ScheduleSpawn(template, position, Quaternion.identity, no =>
            {
                unit = no.GetComponent<Unit>();
                unit.SetTeam(team);
            });
            Engine.Step();
            return unit;
        }

        [Fact]
        public void TheBarracksFillsTheHerosSquadWhichFollowsInAGridBehindTheHero()
        {
            Unit hero = MatchFixture.StartMatch()[0];
            hero.Damageable.IsInvulnerable = true;
            SquadController squad = hero.GetComponent<SquadController>();
            Spawn(GameAssets.Current.SquadBarracks, new Vector3(10f, 0f, -20f), hero.Team);
            Engine.RunFrames(5);
            Assert.Single(squad.members);

            Engine.RunFrames(500);
            Assert.Equal(2, squad.members.Count);
            Vector3 center = hero.GetComponent<PlayerSquadCommander>().formationCenterOffset;
            for (int i = 0; i < 2; i++)
            {
                Unit soldier = squad.members[i];
                Vector3 slot = new Vector3((i - 2) * 1.5f, 0f, 0f) + center;
                Assert.Same(hero.transform, soldier.LastFollowTarget);
                Assert.Equal(slot, soldier.LastFollowOffset);
                Assert.Equal(AICombatStrategyController.CombatStrategy.Standard, soldier.GetComponent<AICombatStrategyController>().Current);
            }
            Engine.RunFrames(200);
            Assert.True(Vector3.Distance(hero.transform.position + squad.members[0].LastFollowOffset, squad.members[0].transform.position) < 0.5f);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void WhenTheHeroDiesItsSquadRalliesWhereItLastStoodAndIsReleased()
        {
            Unit hero = MatchFixture.StartMatch()[0];
            SquadController squad = hero.GetComponent<SquadController>();
            Spawn(GameAssets.Current.SquadBarracks, new Vector3(10f, 0f, -20f), hero.Team);
            Engine.RunFrames(5);
            Unit soldier = squad.members[0];
            hero.GetComponent<FreeLookKinematicController>().Teleport(new Vector3(6f, 0f, 6f));
            Engine.Step();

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
            Unit barracks = Spawn(GameAssets.Current.SquadBarracks, new Vector3(10f, 0f, -20f), PlayerTeam.Player1);
            Unit foreign = Spawn(GameAssets.Current.Soldier, new Vector3(-10f, 0f, -20f), PlayerTeam.Player2);
            Engine.RunFrames(5);
            Unit own = commander.squad.members[0];

            Assert.False(commander.TryAddUnitToSquad(heroes[0]));
            Assert.False(commander.TryAddUnitToSquad(heroes[1]));
            Assert.False(commander.TryAddUnitToSquad(barracks));
            Assert.False(commander.TryAddUnitToSquad(foreign));
            Assert.False(commander.TryAddUnitToSquad(own));
            Assert.Single(commander.squad.members);
        }
    }
}
