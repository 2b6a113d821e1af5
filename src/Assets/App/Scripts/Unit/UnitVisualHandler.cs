/*
 * Instantiates the faction-specific visual prefab as a child of a networked unit and hands its
 * legacy Animation to LegacyAnimationUnitModule. On spawn it resolves the UnitType, then a
 * coroutine waits up to 1.5 s for the Unit's team to leave Neutral. It then looks up the visual by
 * that type and the team's faction. Despawn destroys the instance and stops the coroutine. If the
 * type is not set in the inspector, it is inferred from the GameObject name through a static map
 * from prefab names to types.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

[DisallowMultipleComponent]
public class UnitVisualHandler : NetworkBehaviour
{
    [SerializeField] private UnitType unitType;
    [SerializeField] private bool clearExistingChildren = false;

    // Маппинг префаб → тип (строится один раз)
    private static Dictionary<string, UnitType> prefabNameToType;

    private GameObject currentVisualInstance;
    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        ResolveUnitTypeIfNeeded();   // определяем тип сразу
        StartCoroutine(SpawnVisualWhenTeamReady());
    }

    public override void OnNetworkDespawn()
    {
        base.OnNetworkDespawn();

        if (currentVisualInstance != null)
        {
            Destroy(currentVisualInstance);
            currentVisualInstance = null;
        }

        StopAllCoroutines();
    }

    private void TrySpawnVisual()
    {
        // TrySpawnVisual runs only once from the coroutine, so returning here leaves the unit with
        // no visual.
        if (Database.I == null || Database.I.UnitsPrefabsDatabase == null)
        {
            Debug.LogWarning($"[UnitVisualHandler] Database not ready for {name}");
            return;
        }

        if (unitType == UnitType.None)
        {
            ResolveUnitTypeIfNeeded();
            if (unitType == UnitType.None)
            {
                Debug.LogWarning($"[UnitVisualHandler] Can't resolve UnitType for instance {name}");
                return;
            }
        }

        FactionDefinition faction = GetCurrentFaction();
        GameObject prefab = Database.I.UnitsPrefabsDatabase.GetVisual(unitType, faction);

        if (prefab == null)
        {
            Debug.LogWarning($"[UnitVisualHandler] No visual prefab for {unitType} (faction: {faction}) on {name}");
            return;
        }

        // Уже что-то спавнили? Удаляем только если это другой префаб
        if (currentVisualInstance != null)
        {
            // Instances are renamed to their prefab's name on creation. A matching name is
            // therefore taken as the same visual, and only the animation hookup is redone.
            if (currentVisualInstance.name == prefab.name)   // тот же префаб
            {
                SetupAnimatorAndRanged(currentVisualInstance);
                return;
            }
            else
            {
                Destroy(currentVisualInstance);
                currentVisualInstance = null;
            }

        }

        // Удаляем всех существующих детей, если нужно
        if (clearExistingChildren)
        {
            // Children are removed in reverse order, and Unity's Destroy takes effect at the end
            // of the frame.
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                Destroy(transform.GetChild(i).gameObject);
            }
        }

        GameObject instance = Instantiate(prefab, transform);
        instance.name = prefab.name;
        currentVisualInstance = instance;

        // Обнуляем трансформацию
        Transform t = instance.transform;
        // Position and rotation are reset relative to the unit, while the prefab's scale is kept.
        t.localPosition = Vector3.zero;
        t.localRotation = Quaternion.identity;

        SetupAnimatorAndRanged(instance);
    }

    private void ResolveUnitTypeIfNeeded()
    {
        if (unitType != UnitType.None) return;   // уже задан в инспекторе
        if (Database.I == null || Database.I.UnitsPrefabsDatabase == null) return;

        // Строим кэш один раз
        if (prefabNameToType == null)
        {
            // The map is static and built only while it is null, so database entries added
            // afterwards are not seen. For duplicate prefab names, the first entry wins.
            prefabNameToType = new Dictionary<string, UnitType>();
            foreach (var entry in Database.I.UnitsPrefabsDatabase.unitEntries)
            {
                if (entry.prefab != null)
                {
                    string key = entry.prefab.name;
                    if (!prefabNameToType.ContainsKey(key))
                        prefabNameToType.Add(key, entry.unitType);
                }
            }
        }

        // Instantiated copies carry the "(Clone)" suffix, which is stripped so that a name like
        // "Archer(Clone)" matches the key "Archer".
        string myName = gameObject.name;
        // Убираем "(Clone)" если вдруг есть
        if (myName.EndsWith("(Clone)"))
            myName = myName.Substring(0, myName.Length - "(Clone)".Length);

        if (prefabNameToType.TryGetValue(myName, out UnitType foundType))
        {
            unitType = foundType;
        }
    }

    private FactionDefinition GetCurrentFaction()
    {
        Unit unit = GetComponent<Unit>();
        if (unit == null) return null;

        if (FactionManager.I == null) return null;

        // The faction is derived from the unit's team, so the visual depends on which team is set
        // when this runs.
        return FactionManager.I.GetTeamFaction(unit.Team);
    }


    private IEnumerator SpawnVisualWhenTeamReady()
    {
        Unit unit = GetComponent<Unit>();
        if (unit == null) { TrySpawnVisual(); yield break; }

        // Once the timeout runs out, the visual is spawned anyway using whatever team the unit has
        // by then.
        float timeout = 1.5f;
        while (timeout > 0f && unit.Team == PlayerTeam.Neutral)
        {
            timeout -= Time.deltaTime;
            yield return null;
        }

        TrySpawnVisual();
    }

    private void SetupAnimatorAndRanged(GameObject visualInstance)
    {
       Animation anim = visualInstance.GetComponent<Animation>();
        if (anim == null){
            // The children search includes inactive objects, so an Animation under a disabled
            // child is still found.
            anim = visualInstance.GetComponentInChildren<Animation>(true);
        }

        LegacyAnimationUnitModule legacyAnimModule  = GetComponent<LegacyAnimationUnitModule>();
        if (legacyAnimModule != null && anim != null)
        {
            legacyAnimModule.SetAnimation(anim);
        }

    }
}
