using System.Collections.Generic;
using System.Linq;
using GameHost;
using Unity.Netcode;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace Game.Tests
{
    /// <summary>A running match for tests: "Lobby" (which holds the NetworkManager) with the host started and more
    /// in-process clients connected, then "Mornfall" loaded through the network scene manager as the game does.
    /// Use from a SceneTest (fresh engine, scenes registered).</summary>
    public static class MatchFixture
    {
        /// <summary>Loads Lobby, starts the host and connects <paramref name="clients"/>-1 more clients. The match's own fighters
        /// take part only when asked, so that tests of other jobs control their world: the heroes' survival spawner
        /// (PlayerSurvivalSpawner on the hero template) with <paramref name="waves"/>, the knight's drone cast at the start
        /// (DeployDroneAura's autocast) with <paramref name="drone"/>.</summary>
        public static NetworkManager Host(int clients = 1, bool waves = false, bool drone = false)
        {
            // Set on the shared asset before any scene loads, so every hero spawned from it
            // inherits the flag. It is set on every call, so one test's choice never carries over
            // to the next.
            GameAssets.Current.Hero.GetComponentInChildren<PlayerSurvivalSpawner>(true).enabled = waves;
            GameAssets.Current.DroneAbility.autocastOnStart = drone;
            Engine.LoadNow(Scenes.Lobby);
            // One frame, so the Lobby's objects have started before NetworkManager.Singleton is
            // read.
            Engine.Step();
            NetworkManager nm = NetworkManager.Singleton;
            // The Lobby may already host on its own, so the host is started only when nothing is
            // listening.
            if (!nm.IsListening) nm.StartHost();
            // The host counts as the first client. clients = 3 connects two more, with ids 1 and
            // 2.
            for (int i = 1; i < clients; i++) nm.ConnectClient();
            Engine.Step();
            return nm;
        }

        /// <summary>Loads Mornfall through NetworkManager.SceneManager and runs one frame: the scene is built and its
        /// network objects spawned; the host has reported ready, the other clients not yet.</summary>
        public static void LoadMornfall()
        {
            NetworkManager.Singleton.SceneManager.LoadScene(Scenes.Mornfall, LoadSceneMode.Single);
            Engine.Step();
        }

        /// <summary>Each remote client reports that it loaded the scene (NotifyClientReadyServerRpc, as its machine sends it).</summary>
        public static void ReportClientsReady()
        {
            NetworkManager nm = NetworkManager.Singleton;
            // The server's own id is skipped because the host already reported ready during the
            // load. The ids are copied first so the set can be read safely while RPCs run.
            foreach (ulong id in nm.ConnectedClientsIds.Where(id => id != NetworkManager.ServerClientId).ToArray())
                nm.ReceiveServerRpc(id, GameFlowManager.I, "NotifyClientReadyServerRpc");
        }

        /// <summary>Runs frames until GameFlowManager.AllPlayersRegistered (at most maxFrames).</summary>
        public static void RunUntilRegistered(int maxFrames = 200)
        {
            // GameFlowManager.I may not exist yet during loading. Reaching maxFrames does not fail
            // here; callers assert the result.
            for (int i = 0; i < maxFrames && !(GameFlowManager.I != null && GameFlowManager.I.AllPlayersRegistered); i++) Engine.Step();
        }

        /// <summary>The whole start: host + clients, Mornfall, every client ready, frames until every hero is registered.
        /// Returns the heroes in client order (the host's first).</summary>
        public static List<Unit> StartMatch(int clients = 1, bool waves = false, bool drone = false)
        {
            Host(clients, waves, drone);
            LoadMornfall();
            ReportClientsReady();
            RunUntilRegistered();
            return Heroes();
        }

        /// <summary>The registered heroes in client order (by owner client id).</summary>
        public static List<Unit> Heroes() =>
            PlayerGameDataManager.I.GetAllPlayerUnits().OrderBy(u => u.OwnerClientId).ToList();
    }
}
