/*
 * Runs the assigned Steam lobby search each time this object is enabled.
 */
using UnityEngine;
using Heathen.SteamworksIntegration;

public class UILobbiesListWindow : MonoBehaviour
{
    [SerializeField] private SteamLobbySearch lobbySearch;

    private void OnEnable()
    {
        lobbySearch.Search();
    }
}
