/*
 * Connects players through Unity Relay and Netcode, and later returns them to the lobby.
 * CreateRelay makes an allocation, points the UnityTransport at it, starts the host and returns
 * the join code. JoinRelay takes such a code, configures the transport for the client and starts
 * it. EndGameAndReturnToLobby undoes this: it can leave the lobby, shuts down networking, and
 * either reloads the scene or shows the lobby UI directly.
 */
using System.Collections;
using Unity.Netcode;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.SceneManagement;

using System.Threading.Tasks;

public class EmberRelay : MonoBehaviour, IService
{
    //Static
    public static EmberRelay I => ServiceLocator.I.GetService<EmberRelay>();

    //Serialize fields
    [SerializeField] private GameObject LobbyUi;

    [ContextMenu("Create Relay")]
    public async Task<string> CreateRelay()
    {
        try
        {
            // The argument is the relay's maximum connection count, which does not count the host,
            // so up to three clients can join.
            Allocation allocation = await RelayService.Instance.CreateAllocationAsync(3);
            string joincode = await RelayService.Instance.GetJoinCodeAsync(allocation.AllocationId);

            // The relay data must be on the transport before StartHost, so the host starts on this
            // allocation.
            NetworkManager.Singleton.GetComponent<UnityTransport>().SetRelayServerData(
                allocation.RelayServer.IpV4,
                (ushort)allocation.RelayServer.Port,
                allocation.AllocationIdBytes,
                allocation.Key,
                allocation.ConnectionData);

            NetworkManager.Singleton.StartHost();
            LobbyUi.SetActive(false);
            return joincode;
        }
        catch (RelayServiceException ex)
        {
            Debug.LogError($"Failed to create relay: {ex.Message}");
            // Only relay failures turn into a null result; any other exception goes on to the
            // awaiting caller.
            return null;
        }
    }

    [ContextMenu("Join Relay")]
    public async void JoinRelay(string joinCode)
    {
        try
        {
            JoinAllocation allocation = await RelayService.Instance.JoinAllocationAsync(joinCode);
            Debug.LogError($"Joined relay with Join Code: {joinCode}");
            // Unlike the host, the client also passes HostConnectionData. The transport is
            // configured before StartClient.
            NetworkManager.Singleton.GetComponent<UnityTransport>().SetClientRelayData(
                allocation.RelayServer.IpV4,
                (ushort)allocation.RelayServer.Port,
                allocation.AllocationIdBytes,
                allocation.Key,
                allocation.ConnectionData,
                allocation.HostConnectionData);
            LobbyUi.SetActive(false);
            NetworkManager.Singleton.StartClient();
        }
        catch (RelayServiceException ex)
        {
            Debug.LogError($"Failed to join relay: {ex.Message}");
        }
    }

    public void ShowLobbyUI()
    {
        if (LobbyUi != null)
        {
            LobbyUi.SetActive(true);
        }
    }
    public void EndGameAndReturnToLobby(bool reloadScene = true, bool leaveLobby = true)
    {
        if (leaveLobby)
        {
            LobbyManager.Instance?.LeaveLobby();
        }
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening)
        {
            NetworkManager.Singleton.Shutdown();
        }
        if (reloadScene)
        {
            // Returning here skips the direct UI refresh below, because the coroutine does it
            // after the reload.
            NetworkManager.Singleton.StartCoroutine(ReloadSceneAndShowLobby());
            return;
        }
        ShowLobbyUI();
        LobbyManager.Instance?.RefreshLobbyList();
    }

    private IEnumerator ReloadSceneAndShowLobby()
    {
        yield return null;
        SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        // LoadScene completes on the next frame, so this waits one more frame. It then looks the
        // service up through the locator instead of using this instance.
        yield return null;
        EmberRelay.I.ShowLobbyUI();
        LobbyManager.Instance?.RefreshLobbyList();
    }
}
