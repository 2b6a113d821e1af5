using System.Linq;
using Unity.Netcode;
using UnityEngine.StandIn;
using Xunit;

namespace Game.Tests
{
    public class MatchTests : SceneTest
    {
        [Fact]
        public void EveryClientGetsItsOwnRegisteredHeroAtItsTeamPoint()
        {
            var heroes = MatchFixture.StartMatch(clients: 2);

            Assert.Empty(Engine.Exceptions);
            Assert.True(GameFlowManager.I.AllPlayersRegistered);
            Assert.Equal(new ulong[] { 0, 1 }, heroes.Select(h => h.OwnerClientId));
            Assert.Equal(new[] { PlayerTeam.Player1, PlayerTeam.Player2 }, heroes.Select(h => h.Team));
            Assert.Equal(PlayerGameDataManager.I.GetPlayerRespawnPoint(PlayerTeam.Player2).position, heroes[1].transform.position);
        }
    }
}
