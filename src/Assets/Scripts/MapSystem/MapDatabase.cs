/*
 * Holds the ordered list of maps. IndexOf returns 0 for an unknown id, which is the same index as
 * the first map.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Torreto/Maps/Map Database", fileName = "MapDatabase")]
public class MapDatabase : ScriptableObject
{
    [SerializeField] private MapData[] maps;

    public int Count => maps.Length;

    public MapData GetByIndex(int index) => maps[index];

    public int IndexOf(string mapId)
    {
        for (int i = 0; i < maps.Length; i++)
            if (maps[i].MapId == mapId)
                return i;
        return 0;
    }
}
