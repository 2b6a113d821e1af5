/*
 * Service holding the map id chosen in the lobby; SetSelectedMap overwrites it unchecked, and maps
 * come from the shared Database.
 */
using UnityEngine;

public class LobbySceneSelector : MonoBehaviour, IService
{
    [SerializeField]
    private string selectedMapId;

    public static LobbySceneSelector I => ServiceLocator.I.GetService<LobbySceneSelector>();
    public MapDatabase MapDatabase => Database.I.MapDatabase;
    public string SelectedMapId => selectedMapId;

    public void SetSelectedMap(string mapId)
    {
        selectedMapId = mapId;
    }
}
