/*
 * Of the list events, only RemoveAt and Clear act here; every other event type falls through the
 * switch untouched.
 */
using Unity.Netcode;

public partial class LobbyPlayerNamePanelManager
{
    /// <summary>
    /// Новые панели создаёт Update; здесь убираются панели ушедших игроков.
    /// </summary>
    private void OnFactionListChanged(NetworkListEvent<LobbyPlayerFactionData> changeEvent)
    {
        switch (changeEvent.Type)
        {
            case NetworkListEvent<LobbyPlayerFactionData>.EventType.RemoveAt:
                // The removed entry's ClientId selects which panel to destroy.
                DestroyPanel(changeEvent.Value.ClientId);
                break;
            case NetworkListEvent<LobbyPlayerFactionData>.EventType.Clear:
                DestroyAll();
                break;
        }
    }
}
