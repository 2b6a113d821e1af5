using Heathen.SteamworksIntegration;
using UnityEngine;

/// <summary>
/// Строка одного Steam-лобби в списке; на том же объекте лежит SteamLobbyJoin этого лобби.
/// </summary>
[RequireComponent(typeof(SteamLobbyJoin))]
public class LobbySelectionEntry : MonoBehaviour
{
    [SerializeField] private GameObject selectedHighlight;

    public void SetSelected(bool selected)
    {
        if (selectedHighlight != null)
            selectedHighlight.SetActive(selected);
    }
}
