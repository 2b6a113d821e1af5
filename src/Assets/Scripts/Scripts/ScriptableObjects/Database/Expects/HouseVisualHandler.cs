/*
 * Attaches the house's art as a child object, picking the prefab from the house prefab database by
 * house type and faction, then fits the building's collider and pathfinding obstacles to that art.
 * The server writes the house type and visual faction into network variables. Every peer reacts to
 * changes in those variables, and to the unit's team change, by calling TrySpawnVisual, which
 * replaces any existing visual instance. On spawn, a coroutine waits up to about 1.5 seconds for
 * the unit to get a team before the first attempt, so the faction lookup can succeed. Once the
 * visual is placed, sibling components get the projectile settings and barracks soldier prefab
 * from the same database lookup, and death feedback and highlighting are refreshed.
 */
using System.Collections.Generic;
using Pathfinding;
using UnityEngine;
using Unity.Netcode;

[DisallowMultipleComponent]
public class HouseVisualHandler : NetworkBehaviour
{
    /// <summary>
    /// When false, UpdateColliderFromVisual returns at once and leaves any BoxCollider,
    /// NavMeshObstacle and NavmeshCut as they are.
    /// </summary>
    [SerializeField] private bool calulateColliderFromVisual = true;

    /// <summary>
    /// Static cache shared by all instances, mapping prefab name to house type. It is built once,
    /// on first use, from the database and is not rebuilt afterwards. On duplicate prefab names the
    /// first entry wins.
    /// </summary>
    private static Dictionary<string, HouseType> prefabNameToType;
    /// <summary>
    /// Written by the server and readable by every peer. None means the type is not known yet,
    /// which triggers resolution by object name.
    /// </summary>
    private NetworkVariable<HouseType> houseType = new NetworkVariable<HouseType>(HouseType.None, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// Optional faction override for the visual. When it is None, the faction comes from the Unit's
    /// team (see GetCurrentFaction).
    /// </summary>
    private NetworkVariable<PlayerTeam> visualFactionTeam = new NetworkVariable<PlayerTeam>(PlayerTeam.None, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// The one child visual this handler owns. It is destroyed and replaced on each TrySpawnVisual
    /// that finds a prefab.
    /// </summary>
    private GameObject currentVisualInstance;

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        // Resolution runs before the change handlers are hooked, so a type set here on the server
        // raises no OnHouseTypeChanged. The first visual comes from the coroutine below instead.
        ResolveHouseTypeIfNeeded();
        houseType.OnValueChanged += OnHouseTypeChanged;
        visualFactionTeam.OnValueChanged += OnVisualFactionChanged;
        var unitComp = GetComponent<Unit>();
        if (unitComp != null)
        {
            unitComp.TeamChanged += OnUnitTeamChanged;
        }

        // The first spawn is deferred so the faction is known once the Unit's team arrives.
        StartCoroutine(SpawnVisualWhenTeamReady());
    }
    public override void OnNetworkDespawn()
    {
        base.OnNetworkDespawn();
        // Removes exactly the handlers added in OnNetworkSpawn, so repeated spawns do not stack
        // them.
        houseType.OnValueChanged -= OnHouseTypeChanged;
        visualFactionTeam.OnValueChanged -= OnVisualFactionChanged;
        var unitComp = GetComponent<Unit>();
        if (unitComp != null)
        {
            unitComp.TeamChanged -= OnUnitTeamChanged;
        }
    }
    /// <summary>
    /// A type change after a visual already exists is ignored here; RespawnVisual forces a rebuild.
    /// </summary>
    private void OnHouseTypeChanged(HouseType previous, HouseType current)
    {
        if (current != HouseType.None && currentVisualInstance == null)
        {
            TrySpawnVisual();
        }
    }

    /// <summary>
    /// Unlike the other two handlers, a faction change rebuilds even an existing visual, because
    /// the faction selects a different prefab.
    /// </summary>
    private void OnVisualFactionChanged(PlayerTeam previous, PlayerTeam current)
    {
        if (current != PlayerTeam.None)
        {
            TrySpawnVisual();
        }
    }

    /// <summary>
    /// Team changes only fill in a missing visual; a visual that is already placed is not swapped.
    /// </summary>
    private void OnUnitTeamChanged(PlayerTeam previous, PlayerTeam current)
    {
        if (current != PlayerTeam.None && currentVisualInstance == null)
        {
            TrySpawnVisual();
        }
    }
    /// <summary>
    /// Server only; calls from clients are ignored. It also pushes the type to the PlayerBuilding
    /// on this object right away, whether or not a visual can be spawned.
    /// </summary>
    public void SetHouseType(HouseType type)
    {
        if (!IsServer) return;
        houseType.Value = type;
        var building = GetComponent<PlayerBuilding>();
        if (building != null)
        {
            building.SetHouseTypeFromHandler(type);
        }
    }

    public void SetVisualFactionTeam(PlayerTeam team)
    {
        if (!IsServer) return;
        visualFactionTeam.Value = team;
    }

    /// <summary>
    /// Shared by every trigger (spawn coroutine, change events, RespawnVisual). It runs on the
    /// server and on clients alike, and each peer instantiates its own local visual.
    /// </summary>
    private void TrySpawnVisual()
    {
        if (Database.I == null || Database.I.HousePrefabsDatabase == null)
        {
            Debug.LogWarning($"[HouseVisualHandler] Database not ready for {name}");
            return;
        }

        // A None type is retried by prefab name. On a client that cannot write the variable, so
        // the method returns here until the server's value replicates.
        if (houseType.Value == HouseType.None)
        {
            ResolveHouseTypeIfNeeded();
            if (houseType.Value == HouseType.None)
            {
                Debug.LogWarning($"[HouseVisualHandler] Can't resolve HouseType for instance {name}");
                return;
            }
        }

        var faction = GetCurrentFaction();
        // Tries the faction-specific visual first and falls back to the type's default visual. If
        // neither exists it returns before anything is destroyed, so the previous visual stays in
        // place.
        GameObject visual = Database.I.HousePrefabsDatabase.GetVisual(houseType.Value, faction);
        if (visual == null)
        {
            visual = Database.I.HousePrefabsDatabase.GetVisual(houseType.Value);
        }

        if (visual == null)
        {
            return;
        }

        // The server also re-syncs the PlayerBuilding here, which covers types set by name
        // resolution rather than by SetHouseType.
        if (IsServer)
        {
            var building = GetComponent<PlayerBuilding>();
            if (building != null)
            {
                building.SetHouseTypeFromHandler(houseType.Value);
            }
        }

        // Unity's Destroy completes at the end of the frame, but the reference is cleared now so
        // the new instance becomes the tracked one.
        if (currentVisualInstance != null)
        {
            Destroy(currentVisualInstance);
            currentVisualInstance = null;
        }

        var visualInstance = Instantiate(visual, transform);
        currentVisualInstance = visualInstance;
        // Drops the "(Clone)" suffix that Instantiate adds, keeping the prefab's name.
        visualInstance.name = visual.name;

        var visualTransform = visualInstance.transform;
        visualTransform.localPosition = Vector3.zero;
        visualTransform.localRotation = Quaternion.identity;
        // Only the root gets the parent's layer; children keep the layers set in their prefab.
        visualInstance.layer = gameObject.layer;

        // Bounds are measured right after the local position and rotation are zeroed, so they
        // reflect the final placement.
        UpdateColliderFromVisual(visualTransform);

        Unit barracksSoldierPrefab = null;
        if (Database.I != null && Database.I.HousePrefabsDatabase != null)
        {
            // The same projectile prefab, speed and burst interval go to every
            // LevelScaledBurstRangedAttackModule on this object.
            var (projectilePrefab, projectileSpeed, burstInterval) = Database.I.HousePrefabsDatabase.GetProjectileSettings(houseType.Value, faction);
            var burstModules = GetComponents<LevelScaledBurstRangedAttackModule>();
            foreach (var module in burstModules)
            {
                if (module != null)
                {
                    module.ApplyProjectileSettings(projectilePrefab, projectileSpeed, burstInterval);
                }
            }

            barracksSoldierPrefab = Database.I.HousePrefabsDatabase.GetBarracksSoldierPrefab(houseType.Value, faction);
        }

        // Each spawner is notified that the visual is ready, even when the soldier prefab is null.
        var unitSpawners = GetComponents<UnitSpawner>();
        if (unitSpawners != null && unitSpawners.Length > 0)
        {
            for (int i = 0; i < unitSpawners.Length; i++)
            {
                var spawner = unitSpawners[i];
                if (spawner != null)
                {
                    spawner.OnHouseVisualReady(barracksSoldierPrefab);
                }
            }
        }

        // These refreshes run after the new visual is parented, so they work against the current
        // child hierarchy.
        var unit = GetComponent<Unit>();
        if (unit != null)
        {
            unit.RefreshDeathFeedbackPlayers();
        }

        var highlighter = GetComponent<ObjectHighlighter>();
        if (highlighter != null)
        {
            highlighter.Initialize();
        }
    }

    /// <summary>
    /// Computes a box, aligned to this object's local axes, that encloses every MeshRenderer under
    /// the visual, inactive ones included. It then sizes a BoxCollider, a carving NavMeshObstacle
    /// and an A* NavmeshCut to that box, adding whichever of the three is missing.
    /// </summary>
    private void UpdateColliderFromVisual(Transform visualRoot)
    {
        if (!calulateColliderFromVisual)
        {
            return;
        }
        if (visualRoot == null)
        {
            return;
        }

        var renderers = visualRoot.GetComponentsInChildren<MeshRenderer>(true);
        if (renderers == null || renderers.Length == 0)
        {
            Debug.LogWarning($"[HouseVisualHandler] No renderers found under visual '{visualRoot.name}' to build collider bounds.");
            return;
        }

        // Each renderer's local bounds are taken from mesh space to world space and then into this
        // object's local space. That way rotated or scaled children still yield a box aligned to
        // the building's own axes.
        var worldToLocal = transform.worldToLocalMatrix;
        bool initialized = false;
        Bounds localBounds = new Bounds(Vector3.zero, Vector3.zero);

        // One corner buffer is reused for all renderers.
        var corners = new Vector3[8];
        foreach (var renderer in renderers)
        {
            if (renderer == null) continue;
            var b = renderer.localBounds;
            var l2w = renderer.localToWorldMatrix;

            Vector3 c = b.center;
            Vector3 e = b.extents;
            // The 8 corners of the box. For example, center (0,1,0) with extents (2,1,3) gives x
            // in {-2,2}, y in {0,2} and z in {-3,3}.
            corners[0] = new Vector3(c.x - e.x, c.y - e.y, c.z - e.z);
            corners[1] = new Vector3(c.x - e.x, c.y - e.y, c.z + e.z);
            corners[2] = new Vector3(c.x - e.x, c.y + e.y, c.z - e.z);
            corners[3] = new Vector3(c.x - e.x, c.y + e.y, c.z + e.z);
            corners[4] = new Vector3(c.x + e.x, c.y - e.y, c.z - e.z);
            corners[5] = new Vector3(c.x + e.x, c.y - e.y, c.z + e.z);
            corners[6] = new Vector3(c.x + e.x, c.y + e.y, c.z - e.z);
            corners[7] = new Vector3(c.x + e.x, c.y + e.y, c.z + e.z);

            for (int i = 0; i < 8; i++)
            {
                var world = l2w.MultiplyPoint3x4(corners[i]);
                var local = worldToLocal.MultiplyPoint3x4(world);
                // The first corner seeds the bounds. Starting from the zero-size box at the origin
                // would pull the origin into the result.
                if (!initialized)
                {
                    localBounds = new Bounds(local, Vector3.zero);
                    initialized = true;
                }
                else
                {
                    localBounds.Encapsulate(local);
                }
            }
        }

        // Reached only when every renderer entry was null.
        if (!initialized)
        {
            return;
        }

        var box = GetComponent<BoxCollider>();
        if (box == null)
        {
            box = gameObject.AddComponent<BoxCollider>();
        }

        box.center = localBounds.center;
        // An existing BoxCollider is reused and its center and size are overwritten.
        box.size = localBounds.size;
#pragma warning disable CS0436
        var navObstacle = GetComponent<UnityEngine.AI.NavMeshObstacle>();
        if (navObstacle == null)
        {
            navObstacle = gameObject.AddComponent<UnityEngine.AI.NavMeshObstacle>();
        }
        navObstacle.shape = UnityEngine.AI.NavMeshObstacleShape.Box;
        navObstacle.center = localBounds.center;
        navObstacle.size = localBounds.size;
        // Carving makes Unity NavMesh agents route around the box.
        navObstacle.carving = true;
#pragma warning restore CS0436
        var navmeshCut = GetComponent<NavmeshCut>();
        if (navmeshCut == null)
        {
            navmeshCut = gameObject.AddComponent<NavmeshCut>();
        }
        navmeshCut.center = localBounds.center;
        // The cut is a footprint in X and Z. For example, bounds size (4,6,8) gives a 4 by 8
        // rectangle with a fixed height of 20, regardless of the building's own height.
        navmeshCut.rectangleSize = new Vector2(localBounds.size.x, localBounds.size.z);
        navmeshCut.height = 20f;
        // Applies the navmesh cut and flushes graph updates now rather than on a later frame. This
        // requires an active AstarPath in the scene.
        AstarPath.active.navmeshUpdates.ForceUpdate();
        AstarPath.active.FlushGraphUpdates();
    }

    /// <summary>
    /// Maps the GameObject's name, minus a trailing "(Clone)", back to a house type through the
    /// prefab names in the database. For example, an instance named "X(Clone)" looks up "X". Only
    /// the server stores the result; clients do nothing here.
    /// </summary>
    private void ResolveHouseTypeIfNeeded()
    {
        if (houseType.Value != HouseType.None) return;
        if (Database.I == null || Database.I.HousePrefabsDatabase == null) return;
        if (prefabNameToType == null)
        {
            prefabNameToType = new Dictionary<string, HouseType>();
            foreach (var entry in Database.I.HousePrefabsDatabase.houseEntries)
            {
                if (entry?.prefab != null)
                {
                    var prefabName = entry.prefab.name;
                    if (!prefabNameToType.ContainsKey(prefabName))
                    {
                        prefabNameToType.Add(prefabName, entry.prefabType);
                    }
                }
            }
        }

        var instanceName = gameObject.name;
        // Remove (Clone) suffix if present
        if (instanceName.EndsWith("(Clone)"))
        {
            instanceName = instanceName.Substring(0, instanceName.Length - "(Clone)".Length);
        }

        if (prefabNameToType.TryGetValue(instanceName, out var type))
        {
            if (IsServer) houseType.Value = type;
        }
    }
    /// <summary>
    /// The explicit visual faction takes priority, then the Unit's team faction. Returns null when
    /// there is no Unit or no FactionManager, and TrySpawnVisual then passes null to GetVisual.
    /// </summary>
    private FactionDefinition GetCurrentFaction()
    {
        if (visualFactionTeam.Value != PlayerTeam.None && visualFactionTeam.Value != PlayerTeam.None && FactionManager.I != null)
        {
            return FactionManager.I.GetTeamFaction(visualFactionTeam.Value);
        }

        var unit = GetComponent<Unit>();
        if (unit == null) return null;
        if (FactionManager.I == null) return null;
        return FactionManager.I.GetTeamFaction(unit.Team);
    }
    /// <summary>
    /// Without a Unit, the visual spawns immediately. Otherwise the coroutine polls once per frame
    /// until the team is set or 1.5 s of frame time have passed (about 90 frames at 60 fps), then
    /// spawns either way.
    /// </summary>
    private System.Collections.IEnumerator SpawnVisualWhenTeamReady()
    {
        var unit = GetComponent<Unit>();
        if (unit == null)
        {
            TrySpawnVisual();
            yield break;
        }

        float timeout = 1.5f;
        while (timeout > 0f && unit.Team == PlayerTeam.None)
        {
            timeout -= Time.deltaTime;
            yield return null;
        }

        TrySpawnVisual();
    }
    /// <summary>
    /// Forces a rebuild even when a visual already exists, unlike the house-type and team change
    /// handlers.
    /// </summary>
    public void RespawnVisual()
    {
        TrySpawnVisual();
    }
}
