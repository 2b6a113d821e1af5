/*
 * Any faction list change, of any kind, triggers a full Refresh.
 */
using Unity.Netcode;

public partial class LobbyFactionIcon
{
    private void OnListChanged(NetworkListEvent<LobbyPlayerFactionData> changeEvent)
    {
        Refresh();
    }
}
