/*
 * Creates a Steam lobby from a button and names it with the text in the input field. The name is
 * stored as pending and applied in the lobby-created handler. When no events component exists, a
 * coroutine applies it instead once the lobby data becomes valid.
 */
using System.Collections;
using Heathen.SteamworksIntegration;
using TMPro;
using UnityEngine;

public class LobbyCreateButtonUI : MonoBehaviour
{
    [SerializeField] private TMP_InputField lobbyNameInputWindow;
    [SerializeField] private SteamLobbyCreate steamLobbyCreate;
    [SerializeField] private SteamLobbyData steamLobbyData;
    private SteamLobbyDataEvents steamLobbyDataEvents;
    private string pendingLobbyName;

    private void Awake()
    {
        steamLobbyDataEvents = steamLobbyData.GetComponent<SteamLobbyDataEvents>();
        steamLobbyDataEvents.onCreate.AddListener(HandleLobbyCreated);
    }

    private void OnDestroy()
    {
        if (steamLobbyDataEvents != null)
        {
            steamLobbyDataEvents.onCreate.RemoveListener(HandleLobbyCreated);
        }
    }

    
    public void Create()
    {
        // The name is captured before creation so the asynchronous created callback can use it.
        pendingLobbyName = lobbyNameInputWindow.text;
        steamLobbyCreate.Create();

        if (steamLobbyDataEvents == null)
        {
            StartCoroutine(ApplyNameWhenLobbyReady(pendingLobbyName));
        }
    }

    private IEnumerator ApplyNameWhenLobbyReady(string desiredName)
    {
        // Waits with no timeout until the lobby data is valid.
        yield return new WaitUntil(() => steamLobbyData.Data.IsValid);

        var data = steamLobbyData.Data;
        data.Name = desiredName;
        // The renamed value is assigned back to steamLobbyData.Data.
        steamLobbyData.Data = data;
    }

    private void HandleLobbyCreated(LobbyData createdLobby)
    {
        // Blank input keeps the lobby's default name; the pending name is cleared after use, so a
        // later created event without a new Create call is not renamed.
        if (string.IsNullOrWhiteSpace(pendingLobbyName))
            return;

        createdLobby.Name = pendingLobbyName;
        pendingLobbyName = null;
    }
}
