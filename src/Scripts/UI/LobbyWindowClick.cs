/*
 * On a pointer press, shows one lobby panel and hides another, and either reference may be unset.
 * The show runs first, so a panel set in both ends hidden.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class LobbyWindowClick : MonoBehaviour, IPointerDownHandler
{
    [SerializeField] private LobbyStateSwitcher panelToActivate;
    [SerializeField] private LobbyStateSwitcher panelToDeactivate;

    public void OnPointerDown(PointerEventData eventData)
    {
        if (panelToActivate != null)
        {
            panelToActivate.SetLobbyState(LobbyStateSwitcher.LobbyElementWindowState.Active);
        }

        if (panelToDeactivate != null)
        {
            panelToDeactivate.SetLobbyState(LobbyStateSwitcher.LobbyElementWindowState.Inactive);
        }
    }
}
