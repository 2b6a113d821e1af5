using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.StandIn;

namespace GameHost
{
    // Squads area: the hero's squad (PlayerSquadCommander + SquadController) and the barracks that fills it.
    public sealed partial class GameAssets
    {
        /// <summary>A barracks whose UnitSpawner sends each soldier into its team hero's squad.</summary>
        public GameObject SquadBarracks { get; private set; }

        partial void CreateSquads()
        {
            Hero.AddComponent<SquadController>();
            Hero.GetComponent<PlayerSquadCommander>().groundMask = LayerMask.GetMask("Terrain");

            SquadBarracks = Prefab("SquadBarracks");
            SquadBarracks.AddComponent<NetworkObject>();
            SquadBarracks.AddComponent<BoxCollider>().size = new Vector3(4f, 3f, 4f);
            UnitSpawner spawner = SquadBarracks.AddComponent<UnitSpawner>();
            spawner.soldierPrefab = Soldier.GetComponent<Unit>();
            spawner.trainingTime = 10f;
            spawner.assignToPlayerSquadInsteadOfRally = true;
            SquadBarracks.AddComponent<Unit>().SetField("unitName", "Barracks");
        }
    }
}
