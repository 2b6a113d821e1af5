/*
 * Editor-kept list of every survival spawning pool, which SurvivalSpawnService filters by
 * difficulty step. Count and Get return 0 or null for a null list or an out-of-range index instead
 * of throwing. OnValidate removes null and duplicate entries.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "Valdavex arena/Survival Spawn Pools Database", fileName = "SurvivalSpawningPoolsDB")]
public class SurvivalSpawningPoolsDatabase : ScriptableObject
{
   [Tooltip("Список всех пулов для выживания")]
   public List<SurvivalSpawningPool> pools = new List<SurvivalSpawningPool>();
   
    public int Count => pools != null ? pools.Count : 0;
    public SurvivalSpawningPool Get(int index)
    {
        if (pools == null) return null;
        if (index < 0 || index >= pools.Count) return null;
        return pools[index];
    }

    public bool Contains(SurvivalSpawningPool pool)
    {
        if (pool == null) return false;
        if (pools == null) return false;
        for (int i = 0; i < pools.Count; i++)
        {
            if (pools[i] == pool) return true;
        }
        return false;
    }
    public bool AddUnique(SurvivalSpawningPool pool)
    {
        if (pool == null) return false;
        // Creates the list on demand, so adding still works when the list is null.
        if (pools == null) pools = new List<SurvivalSpawningPool>();
        if (Contains(pool)) return false;
        pools.Add(pool);
        return true;
    }
    
    private void OnValidate()
    {
        if (pools == null) return;

        // Both passes run backwards so that RemoveAt does not shift entries that have not been
        // visited yet.
        for (int i = pools.Count - 1; i >= 0; i--)
        {
            if (pools[i] == null)
                pools.RemoveAt(i);
        }
        var seen = new HashSet<SurvivalSpawningPool>();
        for (int i = pools.Count - 1; i >= 0; i--)
        {
            var p = pools[i];
            // Because the scan runs from the end, the last copy of a pool is kept: A, B, A becomes
            // B, A.
            if (seen.Contains(p))
            {
                pools.RemoveAt(i); // удаляем дубликаты
            }
            else
            {
                seen.Add(p);
            }
        }
    }
}
