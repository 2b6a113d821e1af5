/// <summary>
/// A subwindow that, when a lobby entry is selected, makes that entry's LobbySelectionEntry the
/// current lobby in UILobbySelector and ignores other entry types.
/// </summary>
public class UILobbySubWindow : UISubWindow
{
    protected override void OnEntrySelected(UISelectableEntry entry)
    {
        if (entry is LobbySelectableEntry lobbyEntry)
        {
            UILobbySelector.I.SetCurrentLobby(lobbyEntry.LobbySelectionEntry);
        }
    }
}
