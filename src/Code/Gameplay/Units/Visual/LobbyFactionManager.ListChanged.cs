using Unity.Netcode;

public partial class LobbyFactionManager
{
    /// <summary>
    /// Изменение списка фракций: новая или изменённая запись идёт в визуал героя и в LobbySessionData,
    /// удалённая убирается из LobbySessionData.
    /// </summary>
    private void OnFactionListChanged(NetworkListEvent<LobbyPlayerFactionData> changeEvent)
    {
        switch (changeEvent.Type)
        {
            case NetworkListEvent<LobbyPlayerFactionData>.EventType.Add:
            case NetworkListEvent<LobbyPlayerFactionData>.EventType.Value:
                ApplyFactionFromData(changeEvent.Value);
                WriteToSessionData(changeEvent.Value);
                break;
            case NetworkListEvent<LobbyPlayerFactionData>.EventType.RemoveAt:
                _sessionData?.RemovePlayer(changeEvent.Value.ClientId);
                break;
        }
    }
}
