using TorreTo;
using Unity.Netcode;
using UnityEngine;

namespace GameHost
{
    // Match area: the ready handshake, one spawner per client and its hero, the session clock, game over and rematch.
    public sealed partial class GameAssets
    {
        /// <summary>PlayerSpawnerBootstrap.playerSpawnerPrefab: NetworkObject + PlayerSpawner.</summary>
        public GameObject PlayerSpawner { get; private set; }

        partial void CreateMatch()
        {
            PlayerSpawner = Prefab("PlayerSpawner");
            PlayerSpawner.AddComponent<NetworkObject>();
            PlayerSpawner.AddComponent<PlayerSpawner>();
        }
    }

    public static partial class MornfallScene
    {
        static readonly PlayerTeam[] Teams = { PlayerTeam.Player1, PlayerTeam.Player2, PlayerTeam.Player3, PlayerTeam.Player4 };

        static partial void BuildMatch(SceneContext ctx)
        {
            ctx.Place<NetworkObject>("GameFlowManager").gameObject.AddComponent<GameFlowManager>();
            ctx.Place<NetworkObject>("ProjectSceneManager").gameObject.AddComponent<ProjectSceneManager>();
            ctx.Place<NetworkObject>("SessionTimerService").gameObject.AddComponent<SessionTimerService>();
            ctx.Place<NetworkObject>("PlayerSpawnerBootstrap").gameObject.AddComponent<PlayerSpawnerBootstrap>()
                .playerSpawnerPrefab = ctx.Assets.PlayerSpawner;

            GameObject players = ctx.Place("PlayerGameDataManager");
            players.AddComponent<NetworkObject>();
            PlayerGameDataManager data = players.AddComponent<PlayerGameDataManager>();
            for (int i = 0; i < Teams.Length; i++)
            {
                Transform point = ctx.Place("RespawnPoint_" + Teams[i], players.transform).transform;
                point.position = new Vector3(i * 4f, 0f, 0f);
                data.playerBases.Add(new PlayerGameDataManager.PlayerData { team = Teams[i], playerRespawnPoint = point, level = 1 });
            }

            GameObject factions = ctx.Place("FactionManager");
            factions.AddComponent<NetworkObject>();
            factions.AddComponent<FactionManager>()
                .SetField("factionsAsset", ctx.Assets.Factions)
                .SetField("_sessionData", ctx.Assets.SessionData);

            ctx.Place<NetworkObject>("PlayerRespawnManager").gameObject.AddComponent<PlayerRespawnManager>();
        }
    }
}
