/*
 * Keeps one selected LobbySelectionEntry among a registered list and forwards join requests for
 * it. Entries are added and removed through AddLobbyEntry and RemoveLobbyEntry. SetCurrentLobby
 * marks the chosen entry and clears the selected flag on all others. RequestJoinCurrentLobby asks
 * the selected entry's own SteamLobbyJoin component to join, passing this selector's
 * SteamLobbyJoin, and the instance is reached through the service locator.
 */
using Heathen.SteamworksIntegration;
using UnityEngine;
using UnityEngine.UI;

public class UILobbySelector : MonoBehaviour, IService
{
    [SerializeField] private LobbySelectionEntry currentSelectedLobby;
    [SerializeField] private System.Collections.Generic.List<LobbySelectionEntry> lobbySelectionEntries;
    [SerializeField] private SteamLobbyJoin steamLobbyJoin;
    [SerializeField] private Image joinButtonImage;
    [SerializeField] private Sprite joinButtonEnabledSprite;
    [SerializeField] private Sprite joinButtonDisabledSprite;

    public static UILobbySelector I => ServiceLocator.I.GetService<UILobbySelector>();

    public void SetCurrentLobby(LobbySelectionEntry entry)
    {
        currentSelectedLobby = entry;

        // Deselect all other entries
        foreach (var lobbyEntry in lobbySelectionEntries)
        {
            // Passing null clears the selected state of every registered entry.
            lobbyEntry.SetSelected(lobbyEntry == entry);
        }

        UpdateButtonState();
    }

    public void RequestJoinCurrentLobby()
    {
        if (currentSelectedLobby != null)
        {
            var joinComponent = currentSelectedLobby.GetComponent<SteamLobbyJoin>();
            joinComponent.RequestJoin(steamLobbyJoin);
        }
    }

    public void AddLobbyEntry(LobbySelectionEntry entry)
    {
        lobbySelectionEntries.Add(entry);
    }

    public void RemoveLobbyEntry(LobbySelectionEntry entry)
    {
        // Removing the selected entry also clears the selection, so a later
        // RequestJoinCurrentLobby does nothing.
        if (currentSelectedLobby == entry)
        {
            currentSelectedLobby = null;
        }
        lobbySelectionEntries.Remove(entry);
        UpdateButtonState();
    }

    private void UpdateButtonState()
    {
        bool hasSelection = currentSelectedLobby != null;
    }
}
