/*
 * Designer-created asset that stores a map's id, display name and preview sprite behind read-only
 * properties.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "MapData", menuName = "Valdavex arena/Maps/Map Data")]
public class MapData : ScriptableObject
{
    [SerializeField]
    private string mapId;

    [SerializeField]
    private string mapName;

    [SerializeField]
    private Sprite mapImage;

    public string MapId => mapId;

    public string MapName => mapName;

    public Sprite MapImage => mapImage;
}
