using UnityEngine;

/// <summary>
/// Выбираемый элемент подокна списка лобби; ссылается на строку лобби.
/// </summary>
public class LobbySelectableEntry : UISelectableEntry
{
    [SerializeField] private LobbySelectionEntry lobbySelectionEntry;

    public LobbySelectionEntry LobbySelectionEntry => lobbySelectionEntry;
}
