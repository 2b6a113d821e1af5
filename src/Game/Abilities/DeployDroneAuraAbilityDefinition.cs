/*
 * Server-side ability that places a drone aura near the caster through the network object pool. It
 * picks a spawn point around the owner and falls back to the owner's own position if none is
 * found. It then schedules a spawn whose callbacks set up the DroneAuraZone with the owner's team
 * and this asset's percentages, and initialize the SeekingAuraObject.
 */
using UnityEngine;
using Unity.Netcode;

[CreateAssetMenu(menuName = "Valdavex arena/Abilities/Deploy Drone Aura", fileName = "DeployDroneAuraAbility")]
public class DeployDroneAuraAbilityDefinition : AbilityDefinition
{
    [Header("Prefab")]
    [Tooltip("Префаб зоны (NetworkObject + DroneAuraZone)")]
    public SeekingAuraObject ObjectPrefab;

    [Header("Zone Settings")]
    [Tooltip("Длительность существования зоны (сек)")]
    public float zoneDuration = 10f;
    public float allyDamagePercent = 0.2f, allyMovePercent = 0.2f, enemySlowPercent = 0.3f;

    public override bool ServerExecute(Unit owner)
    {
        if (owner == null || !owner.IsServer)
            return false;
        if (ObjectPrefab == null)
        {
            Debug.LogWarning("DeployDroneAura: prefab is not assigned");
            return false;
        }

        var spawnPos = owner.transform.position;
        // The out parameter overwrites spawnPos even when the search fails, so the owner's
        // position is assigned again in the fallback.
        if (!Helper.TryFindSpawnCenter(owner.transform.position, 3f, 10f, 16, out spawnPos))
        {
            spawnPos = owner.transform.position; // Fallback to owner's position if no suitable spawn point found
        }

        var mgr = NetworkObjectPool.I;
        if (mgr == null)
        {
            Debug.LogWarning("DeployDroneAura: NetworkObjectPool not available");
            return false;
        }

        mgr.ScheduleSpawn(ObjectPrefab.gameObject, spawnPos, Quaternion.identity, 
            (no) =>
            {
                var aura = no.GetComponent<SeekingAuraObject>();
                if (aura == null)
                {
                    Debug.LogWarning("DeployDroneAura: spawned object does not have SeekingAuraObject component");
                    no.Despawn(); // Clean up the spawned object if it doesn't have the required component
                    return;
                }
                // Here the zone radius is fixed at 3, heroes are not excluded and buildings are
                // skipped.
                no.GetComponent<DroneAuraZone>()?.ServerInit(owner.Team, 3f, zoneDuration, allyDamagePercent, allyMovePercent, enemySlowPercent, false, true);
            }, 
            true, 
            (no) =>
            {
                var aura = no.GetComponent<SeekingAuraObject>();
                if (aura != null)
                {
                    aura.Initialize(owner, 3f, zoneDuration, 20);
                }
            } 
        );
        
        // Returns true as soon as the spawn is scheduled; a missing component is only handled
        // later, inside the callback.
        return true;
    }
}
