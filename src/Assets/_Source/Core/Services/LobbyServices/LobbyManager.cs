/*
 * Keeps this client's Unity Gaming Services lobby in step with the server and hands off to
 * EmberRelay when a game starts. Authenticate must finish first, since lobby calls read PlayerId
 * from AuthenticationService. While a lobby is held, Update sends heartbeats (host only) and polls
 * it (everyone) on unscaled timers. StartGame on the host creates a relay, locks the lobby and
 * writes the join code into the StartGame entry; each member's PollLobby sees that value change
 * from NotStarted and joins the relay once. The public methods are async void, so callers cannot
 * await them, and service errors are logged rather than returned.
 */
using System.Collections.Generic;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Lobbies;
using Unity.Services.Lobbies.Models;
using UnityEngine;

/// <summary>
/// The player's Unity Gaming Services lobby: sign-in, create/leave, player data (name, selected modificators).
/// The host keeps the lobby alive and starts the game by publishing a relay join code (EmberRelay); the other
/// members poll the lobby and join the relay when the code appears.
/// </summary>
public class LobbyManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only if it still points at this instance, so a newer
    /// instance is not wiped by an older one.
    /// </summary>
    public static LobbyManager Instance { get; private set; }

    public enum GameMode
    {
        Coop,
        Versus
    }

    private const string KeyPlayerName = "PlayerName";
    private const string KeySelectedMods = "SelectedMods";
    private const string KeyGameMode = "GameMode";
    /// <summary>
    /// Holds NotStarted until the host publishes; any other value is read as the relay join code.
    /// </summary>
    private const string KeyStartGame = "StartGame";
    private const string NotStarted = "0";

    private const float HeartbeatInterval = 15f;
    private const float PollInterval = 1.1f;

    private string _playerName = "Player";
    private Lobby _joinedLobby;
    private List<Lobby> _lobbyList = new List<Lobby>();
    private float _heartbeatTimer;
    private float _pollTimer;
    /// <summary>
    /// Set once the host has a relay code or a member has joined the relay, so JoinRelay runs at
    /// most once per lobby; only CreateLobby resets it.
    /// </summary>
    private bool _gameStarted;

    private static string PlayerId => AuthenticationService.Instance.PlayerId;
    /// <summary>
    /// False with no lobby, so a client that has left behaves as a member.
    /// </summary>
    private bool IsHost => _joinedLobby != null && _joinedLobby.HostId == PlayerId;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    private void Update()
    {
        // LeaveLobby, DisbandOrLeaveLobby and a LobbyNotFound poll set the lobby to null, which
        // stops both timers here.
        if (_joinedLobby == null) return;

        if (IsHost)
        {
            // Unscaled time keeps both timers running while Time.timeScale is 0.
            _heartbeatTimer -= Time.unscaledDeltaTime;
            if (_heartbeatTimer <= 0f)
            {
                // Reset before the ping is sent, so the next one comes 15 seconds later whether
                // this one succeeds or fails.
                _heartbeatTimer = HeartbeatInterval;
                SendHeartbeat(_joinedLobby.Id);
            }
        }

        _pollTimer -= Time.unscaledDeltaTime;
        if (_pollTimer <= 0f)
        {
            _pollTimer = PollInterval;
            // Not awaited: a slow reply can still be pending when the next poll starts, which is
            // why PollLobby checks the lobby id after its await.
            PollLobby(_joinedLobby.Id);
        }
    }

    public Lobby GetJoinedLobby() => _joinedLobby;

    public async void Authenticate(string playerName)
    {
        _playerName = playerName;
        try
        {
            // Sign-in is skipped when a session already exists; any exception, not only service
            // errors, is caught and logged.
            await UnityServices.InitializeAsync();
            if (!AuthenticationService.Instance.IsSignedIn)
                await AuthenticationService.Instance.SignInAnonymouslyAsync();
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[LobbyManager] Sign-in failed: {e.Message}");
        }
    }

    public async void CreateLobby(string lobbyName, int maxPlayers, bool isPrivate, GameMode mode)
    {
        try
        {
            // The game mode is public, so it is visible to other players, while the start entry is
            // member-only and begins as NotStarted; the creator joins with only their name.
            var options = new CreateLobbyOptions
            {
                IsPrivate = isPrivate,
                Player = CreatePlayer(),
                Data = new Dictionary<string, DataObject>
                {
                    { KeyGameMode, new DataObject(DataObject.VisibilityOptions.Public, mode.ToString()) },
                    { KeyStartGame, new DataObject(DataObject.VisibilityOptions.Member, NotStarted) }
                }
            };
            _joinedLobby = await LobbyService.Instance.CreateLobbyAsync(lobbyName, maxPlayers, options);
            _gameStarted = false;
            // The first heartbeat follows one full interval after creation; the poll timer is not
            // reset, so polling starts on the next frame.
            _heartbeatTimer = HeartbeatInterval;
        }
        catch (LobbyServiceException e)
        {
            Debug.LogError($"[LobbyManager] Create lobby failed: {e.Message}");
        }
    }

    /// <summary>Host: creates the relay and publishes its join code to the members.</summary>
    public async void StartGame()
    {
        if (!IsHost) return;
        try
        {
            string relayCode = await EmberRelay.I.CreateRelay();
            // With no code the lobby is left unchanged and _gameStarted stays false, so StartGame
            // can be called again.
            if (string.IsNullOrEmpty(relayCode)) return;

            _gameStarted = true;
            // Locking stops new joins; the code replaces NotStarted in the StartGame entry.
            _joinedLobby = await LobbyService.Instance.UpdateLobbyAsync(_joinedLobby.Id, new UpdateLobbyOptions
            {
                IsLocked = true,
                Data = new Dictionary<string, DataObject>
                {
                    { KeyStartGame, new DataObject(DataObject.VisibilityOptions.Member, relayCode) }
                }
            });
        }
        catch (LobbyServiceException e)
        {
            Debug.LogError($"[LobbyManager] Start game failed: {e.Message}");
        }
    }

    public async void LeaveLobby()
    {
        if (_joinedLobby == null) return;
        string lobbyId = _joinedLobby.Id;
        // Cleared before the await so Update stops at once, and PollLobby's id check discards any
        // reply still in flight.
        _joinedLobby = null;
        try
        {
            await LobbyService.Instance.RemovePlayerAsync(lobbyId, PlayerId);
        }
        catch (LobbyServiceException e)
        {
            Debug.LogWarning($"[LobbyManager] Leave lobby failed: {e.Message}");
        }
    }

    /// <summary>The host deletes the lobby; a member leaves it.</summary>
    public async void DisbandOrLeaveLobby()
    {
        if (_joinedLobby == null) return;
        if (!IsHost)
        {
            // A member cannot delete the lobby, so it only removes itself.
            LeaveLobby();
            return;
        }

        string lobbyId = _joinedLobby.Id;
        _joinedLobby = null;
        try
        {
            await LobbyService.Instance.DeleteLobbyAsync(lobbyId);
        }
        catch (LobbyServiceException e)
        {
            Debug.LogWarning($"[LobbyManager] Delete lobby failed: {e.Message}");
        }
    }

    public async void RefreshLobbyList()
    {
        try
        {
            QueryResponse response = await LobbyService.Instance.QueryLobbiesAsync(new QueryLobbiesOptions());
            // Replaced only on success; a failed query keeps the previous list.
            _lobbyList = response.Results;
        }
        catch (LobbyServiceException e)
        {
            Debug.LogWarning($"[LobbyManager] Lobby list refresh failed: {e.Message}");
        }
    }

    public void UpdatePlayerName(string playerName)
    {
        _playerName = playerName;
        UpdatePlayerData(KeyPlayerName, playerName);
    }

    public void UpdatePlayerSelectedMods(List<string> mods)
    {
        // Mods are joined with commas, for example a and b become "a,b"; a null list is stored as
        // an empty string.
        UpdatePlayerData(KeySelectedMods, string.Join(",", mods ?? new List<string>()));
    }

    /// <summary>Modificators the player selected, from the lobby's player data (empty when none).</summary>
    public List<string> GetPlayerSelectedMods(Player player)
    {
        var mods = new List<string>();
        // An empty value returns an empty list rather than one empty entry, which Split would
        // give.
        if (player?.Data == null || !player.Data.TryGetValue(KeySelectedMods, out PlayerDataObject data) || string.IsNullOrEmpty(data.Value))
            return mods;

        mods.AddRange(data.Value.Split(','));
        return mods;
    }

    private Player CreatePlayer()
    {
        // Only the name is sent at creation; selected mods are added later through
        // UpdatePlayerData.
        return new Player(PlayerId, new Dictionary<string, PlayerDataObject>
        {
            { KeyPlayerName, new PlayerDataObject(PlayerDataObject.VisibilityOptions.Member, _playerName) }
        });
    }

    private async void UpdatePlayerData(string key, string value)
    {
        if (_joinedLobby == null) return;
        try
        {
            // The updated lobby from the reply replaces the cached one.
            _joinedLobby = await LobbyService.Instance.UpdatePlayerAsync(_joinedLobby.Id, PlayerId, new UpdatePlayerOptions
            {
                Data = new Dictionary<string, PlayerDataObject>
                {
                    { key, new PlayerDataObject(PlayerDataObject.VisibilityOptions.Member, value) }
                }
            });
        }
        catch (LobbyServiceException e)
        {
            Debug.LogWarning($"[LobbyManager] Player data update failed: {e.Message}");
        }
    }

    private async void SendHeartbeat(string lobbyId)
    {
        try
        {
            await LobbyService.Instance.SendHeartbeatPingAsync(lobbyId);
        }
        catch (LobbyServiceException e)
        {
            Debug.LogWarning($"[LobbyManager] Heartbeat failed: {e.Message}");
        }
    }

    /// <summary>Refreshes the lobby; a member joins the relay once the host has published its code.</summary>
    private async void PollLobby(string lobbyId)
    {
        try
        {
            Lobby lobby = await LobbyService.Instance.GetLobbyAsync(lobbyId);
            // The result is ignored if the lobby was left or changed while the request was
            // pending.
            if (_joinedLobby == null || _joinedLobby.Id != lobbyId) return;
            _joinedLobby = lobby;
        }
        catch (LobbyServiceException e)
        {
            Debug.LogWarning($"[LobbyManager] Lobby poll failed: {e.Message}");
            // The lobby no longer exists on the service, for example after the host deleted it, so
            // it is dropped only if it is still the current one.
            if (e.Reason == LobbyExceptionReason.LobbyNotFound && _joinedLobby != null && _joinedLobby.Id == lobbyId)
                _joinedLobby = null;
            return;
        }

        // The host never joins its own relay, and a member joins once.
        if (_gameStarted || IsHost) return;
        // A value such as NotStarted means keep waiting; anything else is passed to JoinRelay as
        // the code.
        if (_joinedLobby.Data != null
            && _joinedLobby.Data.TryGetValue(KeyStartGame, out DataObject start)
            && start.Value != NotStarted)
        {
            _gameStarted = true;
            EmberRelay.I.JoinRelay(start.Value);
        }
    }
}
