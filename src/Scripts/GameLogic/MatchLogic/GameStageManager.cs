/*
 * Switches a match between a fixed number of stages, each with its own terrain mesh, pathfinding
 * graph and set of tower spots. The stage index is a network variable that only the server writes.
 * Every peer reacts to a change by swapping the active terrain and graph. The server alone also
 * reshuffles visible tower spots and moves all player units onto the new ground. A moved unit is
 * placed on the server first, then its owner receives the same position through a targeted RPC.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

public class GameStageManager : MatchNetworkObject, IService
{
    /// <summary>
    /// Rays start this far above the point being projected, so ground lying above a unit is still
    /// found.
    /// </summary>
    private const float PlayerTerrainRaycastHeight = 500f;
    private const float PlayerTerrainRaycastDistance = 2000f;

    /// <summary>
    /// Indexed by stage number; a stage with no entry, or with a null entry, leaves every terrain
    /// mesh switched off.
    /// </summary>
    [UnityEngine.SerializeField] private StageTerrain[] stageTerrains;
    [UnityEngine.SerializeField]
    private NetworkVariable<int> currentStage = new NetworkVariable<int>(0,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server);
    /// <summary>
    /// Set independently of the stageTerrains length; this value alone decides which stage is last
    /// and where advancing wraps.
    /// </summary>
    [UnityEngine.SerializeField] private int stageCount = 3;

    public static GameStageManager I => ServiceLocator.I.GetService<GameStageManager>();
    public event Action<int, int> OnStageChanged;

    public int CurrentStage => currentStage.Value;
    public int StageCount => stageCount;
    /// <summary>
    /// With stageCount 3 this is true at stage 2; a stageCount of 0 or 1 makes it true from stage
    /// 0.
    /// </summary>
    public bool IsLastStage => currentStage.Value >= stageCount - 1;

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();

        currentStage.OnValueChanged += HandleStageValueChanged;
    }

    protected override void OnAllPlayersRegistered()
    {
        base.OnAllPlayersRegistered();

        // Applies the terrain for the value the variable already holds; later writes reach
        // ApplyStageTerrain through the change handler.
        ApplyStageTerrain(currentStage.Value);
    }

    public override void OnNetworkDespawn()
    {
        currentStage.OnValueChanged -= HandleStageValueChanged;

        base.OnNetworkDespawn();
    }

    private void HandleStageValueChanged(int previousValue, int newValue)
    {
        ApplyStageTerrain(newValue);

        // Only the server repositions units; each client learns its owned unit's new position
        // through TeleportPlayerOwnerRpc.
        if (IsServer)
        {
            StartCoroutine(RepositionPlayersOnActiveTerrainCoroutine());
        }

        // Listeners run after the terrain is switched but before units are moved, since the
        // repositioning coroutine first waits a frame.
        OnStageChanged?.Invoke(previousValue, newValue);
    }

    private void ApplyStageTerrain(int stageIndex)
    {
        if (stageTerrains == null)
        {
            return;
        }

        for (int i = 0; i < stageTerrains.Length; i++)
        {
            StageTerrain terrain = stageTerrains[i];
            if (terrain == null)
            {
                continue;
            }

            bool isActive = i == stageIndex;

            if (terrain.terrainMesh != null)
            {
                terrain.terrainMesh.SetActive(isActive);
            }

            if (isActive && terrain.navmeshData != null && AstarPath.active != null)
            {
                // The active stage's serialized graph replaces the pathfinder's current graphs; a
                // stage without navmeshData keeps whatever graph was loaded before.
                AstarPath.active.data.DeserializeGraphs(terrain.navmeshData.bytes);
            }


            // Also started for inactive terrains, which hides their tower spots; clients skip
            // tower handling entirely.
            if (IsServer && terrain.towers != null)
            {
                StartCoroutine(ShowTowersCoroutine(terrain, isActive));
            }
        }
    }

    private IEnumerator ShowTowersCoroutine(StageTerrain terrain, bool isActive)
    {
        // Waits one second of unscaled time, so a paused or slowed time scale does not stretch the
        // delay.
        yield return new WaitForSecondsRealtime(1f);

        Transform towersTransform = terrain.towers.transform;

        if (!isActive)
        {
            for (int j = 0; j < towersTransform.childCount; j++)
            {
                BuildingSpot buildingSpot = towersTransform.GetChild(j).gameObject.GetComponent<BuildingSpot>();
                if (buildingSpot)
                {
                    buildingSpot.SetShowStateForAll(false);
                }
            }

            yield break;
        }

        int totalChildren = towersTransform.childCount;
        // Example: with 45 tower spots, 30 random ones are shown and 15 hidden; with 12 spots, all
        // 12 are shown.
        int activeCount = Mathf.Min(totalChildren, 30);

        // Gives each child index a fresh random key, producing a shuffled order whose first
        // activeCount entries are shown.
        int[] indices = Enumerable.Range(0, totalChildren)
            .OrderBy(t => UnityEngine.Random.value)
            .ToArray();

        for (int j = 0; j < activeCount; j++)
        {
            BuildingSpot buildingSpot = towersTransform.GetChild(indices[j]).gameObject.GetComponent<BuildingSpot>();
            if (buildingSpot)
            {
                buildingSpot.SetShowStateForAll(true);
            }
        }

        for (int j = activeCount; j < totalChildren; j++)
        {
            BuildingSpot buildingSpot = towersTransform.GetChild(indices[j]).gameObject.GetComponent<BuildingSpot>();
            if (buildingSpot)
            {
                buildingSpot.SetShowStateForAll(false);
            }
        }
    }
    /// <summary>
    /// Stops at the last stage and reports whether a step happened, unlike GoToNextStage, which
    /// wraps back to stage 0.
    /// </summary>
    public bool TryAdvanceStage()
    {
        if (!IsServer)
        {
            return false;
        }

        if (IsLastStage)
        {
            return false;
        }

        AdvanceStageInternal();
        return true;
    }
    /// <summary>
    /// Advances unconditionally, returning to stage 0 after the last stage; calls on clients are
    /// silently ignored.
    /// </summary>
    public void GoToNextStage()
    {
        if (!IsServer)
        {
            return;
        }

        AdvanceStageInternal();
    }

    private void AdvanceStageInternal()
    {
        int nextStage = currentStage.Value + 1;

        // Example: with stageCount 3, stage 2 gives 3, which is reset to 0.
        if (nextStage >= stageCount)
        {
            nextStage = 0;
        }

        // The write replicates the index and triggers HandleStageValueChanged on the server and on
        // clients.
        currentStage.Value = nextStage;
    }

    private IEnumerator RepositionPlayersOnActiveTerrainCoroutine()
    {
        // Waits one frame, then syncs transforms, so the raycasts below see the terrain that was
        // just switched on.
        yield return null;
        Physics.SyncTransforms();

        PlayerGameDataManager playerGameDataManager = PlayerGameDataManager.I;
        if (playerGameDataManager == null)
        {
            yield break;
        }

        List<Unit> playerUnits = playerGameDataManager.GetAllPlayerUnits();
        for (int i = 0; i < playerUnits.Count; i++)
        {
            Unit unit = playerUnits[i];
            if (unit == null || unit.NetworkObject == null)
            {
                continue;
            }

            // A unit with no ground beneath it and no respawn point stays where it is.
            if (!TryGetSafeTerrainPosition(unit, out Vector3 safePosition))
            {
                continue;
            }

            TeleportUnitLocally(unit, safePosition);

            RpcParams rpcParams = new RpcParams
            {
                Send = new RpcSendParams
                {
                    Target = RpcTarget.Single(unit.OwnerClientId, RpcTargetUse.Temp)
                }
            };

            TeleportPlayerOwnerRpc(unit.NetworkObject, safePosition, rpcParams);
        }
    }

    /// <summary>
    /// Tries ground below the unit, then ground below its team's respawn point, then the raw
    /// respawn point; fails only when no respawn point is available.
    /// </summary>
    private bool TryGetSafeTerrainPosition(Unit unit, out Vector3 safePosition)
    {
        safePosition = default;

        if (unit == null)
        {
            return false;
        }

        if (TryProjectPointToTerrain(unit.transform.position, out safePosition))
        {
            return true;
        }

        Transform respawnPoint = PlayerGameDataManager.I != null ? PlayerGameDataManager.I.GetPlayerRespawnPoint(unit.Team) : null;
        if (respawnPoint != null)
        {
            if (TryProjectPointToTerrain(respawnPoint.position, out safePosition))
            {
                return true;
            }

            safePosition = respawnPoint.position;
            return true;
        }

        return false;
    }

    private bool TryProjectPointToTerrain(Vector3 sourcePosition, out Vector3 projectedPosition)
    {
        projectedPosition = default;

        // Projection fails when no layer named Terrain exists, because the mask is then 0.
        int terrainLayerMask = LayerMask.GetMask("Terrain");
        if (terrainLayerMask == 0)
        {
            return false;
        }

        // Example: a unit at y 10 casts from y 510 down to y -1490; trigger colliders are ignored.
        Vector3 rayOrigin = sourcePosition + Vector3.up * PlayerTerrainRaycastHeight;

        if (!Physics.Raycast(
                rayOrigin,
                Vector3.down,
                out RaycastHit terrainHit,
                PlayerTerrainRaycastDistance,
                terrainLayerMask,
                QueryTriggerInteraction.Ignore))
        {
            return false;
        }

        projectedPosition = terrainHit.point;
        return true;
    }

    /// <summary>
    /// Uses the unit's movement component when there is one, else a kinematic motor, else the
    /// transform itself, so the position is set on whichever component the unit has.
    /// </summary>
    private void TeleportUnitLocally(Unit unit, Vector3 position)
    {
        if (unit == null)
        {
            return;
        }

        if (unit.Movement != null)
        {
            unit.Movement.Teleport(position);
            return;
        }

        KinematicCharacterController.KinematicCharacterMotor motor = unit.GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
        if (motor != null)
        {
            motor.SetPosition(position, true);
            return;
        }

        unit.transform.position = position;
    }

    [Serializable]
    public class StageTerrain
    {
        public GameObject terrainMesh;
        public TextAsset navmeshData;
        public GameObject towers;
    }

    /// <summary>
    /// Runs only on the client named in rpcParams; it returns quietly if the network object can't
    /// be resolved or has no Unit.
    /// </summary>
    [Rpc(SendTo.SpecifiedInParams)]
    private void TeleportPlayerOwnerRpc(NetworkObjectReference unitRef, Vector3 position, RpcParams rpcParams = default)
    {
        if (!unitRef.TryGet(out NetworkObject networkObject) || networkObject == null)
        {
            return;
        }

        Unit unit = networkObject.GetComponent<Unit>();
        if (unit == null)
        {
            return;
        }

        TeleportUnitLocally(unit, position);
    }
}
