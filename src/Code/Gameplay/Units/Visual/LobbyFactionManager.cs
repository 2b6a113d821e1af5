/*
 * Keeps a server-owned, network-synced list of each lobby player's faction and skin choice, and
 * mirrors it into hero visuals and LobbySessionData. Public Set/Cycle methods can be called on any
 * peer: they save the local player's choice to prefs, then send a server RPC. The server checks
 * the sender and the index, then replaces the list entry, which replicates it to clients. On
 * spawn, every entry is applied to the player's HeroVisualHandler and written into the session
 * data; visuals are retried for up to ten frames while the object is not yet spawned. Demo mode
 * forces each faction's default skin at several points, and session data can be pushed to clients
 * as fixed-string structs.
 */
using UnityEngine;
using Unity.Netcode;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;

public partial class LobbyFactionManager : NetworkBehaviour, IService
{
    /// <summary>
    /// Resolves the instance through the service locator on every access rather than caching it.
    /// </summary>
    public static LobbyFactionManager I => ServiceLocator.I.GetService<LobbyFactionManager>();

    /// <summary>
    /// The null check makes demo mode read as false when no ConfigManager exists.
    /// </summary>
    private bool IsDemoMode => ConfigManager.I != null && ConfigManager.I.IsInDemoMode;

    /// <summary>
    /// Session store filled from the list entries; methods that touch it skip that work when it is
    /// unassigned.
    /// </summary>
    [SerializeField] private LobbySessionData _sessionData;

    private FactionsAsset _factionsAsset;
    /// <summary>
    /// Entries are structs, so changing one means copying it out, editing it and assigning it back
    /// at the same index; that assignment is what replicates the change.
    /// </summary>
    private NetworkList<LobbyPlayerFactionData> _playerFactions;

    /// <summary>
    /// Incremented on the server by NotifyLobbyLeftServerRpc and read by AllPlayersLeftLobby.
    /// </summary>
    private int _lobbyLeftAckCount;

    #region Init

    private void Awake()
    {
        // Created in Awake so the list exists before OnNetworkSpawn subscribes to it.
        _playerFactions = new NetworkList<LobbyPlayerFactionData>();
    }

    public override void OnNetworkSpawn()
    {
        // Must be set before the loop below, because both ApplyFactionToHandler and
        // WriteToSessionData return early while it is null.
        _factionsAsset = Database.I.FactionsDatabase;
        _playerFactions.OnListChanged += OnFactionListChanged;

        // The server starts each session with an empty list and empty session data; clients keep
        // what they received, so the loop below replays entries that existed before they spawned.
        if (IsServer)
        {
            _sessionData?.Clear();
            _playerFactions.Clear();
        }

        // On the server this runs over the just-cleared list and does nothing.
        foreach (var data in _playerFactions)
        {
            ApplyFactionFromData(data);
            WriteToSessionData(data);
        }
    }

    public override void OnNetworkDespawn()
    {
        _playerFactions.OnListChanged -= OnFactionListChanged;
        // Stops pending RetryApply coroutines so they cannot apply visuals after despawn.
        StopAllCoroutines();
    }

    #endregion

    #region Register / Unregister

    /// <summary>
    /// Server only. A negative index means the pending choice stored by SteamClientIdMapper for
    /// this client is used instead; adding the entry replicates it to all clients.
    /// </summary>
    public void RegisterPlayer(ulong clientId, NetworkObject playerNetObj, int factionIndex = -1, int skinIndex = -1)
    {
        if (!IsServer) return;

        if (factionIndex < 0) factionIndex = SteamClientIdMapper.GetPendingFaction(clientId);
        if (skinIndex < 0) skinIndex = SteamClientIdMapper.GetPendingSkin(clientId);

        // In demo mode, whatever skin was pending is replaced by the faction's default.
        if (IsDemoMode) skinIndex = GetDefaultSkinIndexForFaction(factionIndex);

        string steamName = string.Empty;
        ulong steamId = 0;
        // Without a Steam id mapping the entry keeps SteamId 0 and an empty name, and
        // GetFactionBySteamId never matches id 0.
        if (SteamClientIdMapper.TryGetSteamId(clientId, out ulong sid))
        {
            steamId = sid;
            // Casts the id to a Heathen UserData to read the Steam nickname, storing an empty
            // string when it is null.
            var user = (Heathen.SteamworksIntegration.UserData)steamId;
            steamName = user.Nickname ?? string.Empty;
        }

        _playerFactions.Add(new LobbyPlayerFactionData
        {
            ClientId = clientId,
            NetworkObjectId = playerNetObj.NetworkObjectId,
            FactionIndex = factionIndex,
            SkinIndex = skinIndex,
            SteamName = steamName,
            SteamId = steamId
        });

        Debug.Log($"[LobbyFactionManager] Registered ClientId={clientId}, NetObjId={playerNetObj.NetworkObjectId}, SkinIndex={skinIndex}, SteamName={steamName}");
    }

    /// <summary>
    /// Removes only the first entry for this client, then its session record; does nothing on
    /// clients or for unknown ids.
    /// </summary>
    public void UnregisterPlayer(ulong clientId)
    {
        if (!IsServer) return;

        for (int i = 0; i < _playerFactions.Count; i++)
        {
            if (_playerFactions[i].ClientId == clientId)
            {
                _playerFactions.RemoveAt(i);
                _sessionData?.RemovePlayer(clientId);
                Debug.Log($"[LobbyFactionManager] Unregistered ClientId={clientId}");
                break;
            }
        }
    }

    #endregion

    #region Public API

    public NetworkList<LobbyPlayerFactionData> PlayerFactions => _playerFactions;

    /// <summary>
    /// Any peer may call this. The local player's choice is saved to prefs before the RPC is sent,
    /// so it is kept even if the server ignores the request.
    /// </summary>
    public void SetSkin(ulong clientId, int skinIndex)
    {
        // In demo mode the requested index is discarded in favour of the default skin of the
        // client's current faction.
        if (IsDemoMode) skinIndex = GetDefaultSkinIndexForFaction(GetFactionIndex(clientId));

        if (NetworkManager.Singleton != null && clientId == NetworkManager.Singleton.LocalClientId)
            LocalFactionPrefs.SaveSkinIndex(skinIndex);

        SetSkinServerRpc(clientId, skinIndex);
    }

    /// <summary>
    /// Steps only through skins unlocked in LocalUnlockRepository, but saves and sends the skin's
    /// position in the full list, since SkinIndex always indexes the full list.
    /// </summary>
    public void CycleSkin(ulong clientId, int direction)
    {
        if (IsDemoMode)
        {
            int demoSkin = GetDefaultSkinIndexForFaction(GetFactionIndex(clientId));
            if (NetworkManager.Singleton != null && clientId == NetworkManager.Singleton.LocalClientId)
                LocalFactionPrefs.SaveSkinIndex(demoSkin);
            SetSkinServerRpc(clientId, demoSkin);
            return;
        }

        FactionDefinition faction = GetFaction(clientId);
        if (faction == null) return;

        // With one unlocked skin or none there is nothing to step to, so nothing is saved or sent.
        List<FactionSkinDefinition> unlocked = faction.GetUnlockedSkins(LocalUnlockRepository.I);
        if (unlocked.Count <= 1) return;

        // Сначала находим текущий скин среди ВСЕХ скинов
        List<FactionSkinDefinition> all = faction.GetAllSkins();
        int currentAllIndex = GetSkinIndex(clientId);
        // A stored index outside the full list falls back to its first skin.
        FactionSkinDefinition currentSkin =
            (currentAllIndex >= 0 && currentAllIndex < all.Count) ? all[currentAllIndex] : (all.Count > 0 ? all[0] : null);

        // Потом в unlocked ищем этот скин
        int currentUnlockedPos = currentSkin != null ? unlocked.IndexOf(currentSkin) : 0;
        // If the current skin is not unlocked, stepping starts from the first unlocked skin.
        if (currentUnlockedPos < 0) currentUnlockedPos = 0;

        // Adding the count before the modulo keeps a negative direction from giving a negative
        // index: with 3 unlocked skins at position 0 and direction -1, (0 - 1 + 3) % 3 = 2, the
        // last skin.
        int newUnlockedPos = (currentUnlockedPos + direction + unlocked.Count) % unlocked.Count;
        FactionSkinDefinition next = unlocked[newUnlockedPos];

        // Индекс найденного скина — это allIndex глобально
        int allIndex = all.IndexOf(next);
        if (allIndex < 0) allIndex = 0;

        // Сохраняем allIndex в локальные prefs
        if (NetworkManager.Singleton != null && clientId == NetworkManager.Singleton.LocalClientId)
            LocalFactionPrefs.SaveSkinIndex(allIndex);

        SetSkinServerRpc(clientId, allIndex);
    }

    /// <summary>
    /// Returns 0 rather than -1 when the client has no entry, so a missing player reads as skin 0.
    /// </summary>
    public int GetSkinIndex(ulong clientId)
    {
        foreach (var data in _playerFactions)
            if (data.ClientId == clientId) return data.SkinIndex;
        return 0;
    }

    /// <summary>
    /// Out-of-range indices are dropped before anything is saved or sent; the server checks the
    /// range again.
    /// </summary>
    public void SetFaction(ulong clientId, int factionIndex)
    {
        if (_factionsAsset == null || factionIndex < 0 || factionIndex >= _factionsAsset.factions.Count) return;

        if (NetworkManager.Singleton != null && clientId == NetworkManager.Singleton.LocalClientId)
            LocalFactionPrefs.Save(_factionsAsset.factions[factionIndex].factionId, factionIndex);

        SetFactionServerRpc(clientId, factionIndex);
    }

    public void CycleFaction(ulong clientId, int direction)
    {
        if (_factionsAsset == null || _factionsAsset.factions.Count == 0) return;
        int current = GetFactionIndex(clientId);
        int count = _factionsAsset.factions.Count;
        // Same wraparound as skins: with 4 factions, current 3 and direction +1 gives (3 + 1 + 4)
        // % 4 = 0.
        int next = (current + direction + count) % count;

        if (NetworkManager.Singleton != null && clientId == NetworkManager.Singleton.LocalClientId)
            LocalFactionPrefs.Save(_factionsAsset.factions[next].factionId, next);

        SetFactionServerRpc(clientId, next);
    }

    /// <summary>
    /// GetFactionIndex returns 0 for unknown clients, so this gives the first faction rather than
    /// null for a client with no entry.
    /// </summary>
    public FactionDefinition GetFaction(ulong clientId)
    {
        int index = GetFactionIndex(clientId);
        if (_factionsAsset == null || index < 0 || index >= _factionsAsset.factions.Count) return null;
        return _factionsAsset.factions[index];
    }

    /// <summary>
    /// Returns the faction of the first entry with this Steam id whose index is in range; id 0
    /// returns null at once.
    /// </summary>
    public FactionDefinition GetFactionBySteamId(ulong steamId)
    {
        if (_factionsAsset == null || steamId == 0) return null;
        foreach (var data in _playerFactions)
        {
            if (data.SteamId == steamId)
            {
                int idx = data.FactionIndex;
                if (idx >= 0 && idx < _factionsAsset.factions.Count)
                    return _factionsAsset.factions[idx];
            }
        }
        return null;
    }

    #endregion

    #region RPC

    /// <summary>
    /// RequireOwnership is off so any client can call; the sender check lets non-server callers
    /// change only their own entry.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void SetSkinServerRpc(ulong clientId, int skinIndex, ServerRpcParams rpcParams = default)
    {
        ulong sender = rpcParams.Receive.SenderClientId;
        if (sender != NetworkManager.ServerClientId && sender != clientId) return;
        // Demo mode is enforced again here on the server, whatever index the client sent.
        if (IsDemoMode) skinIndex = GetDefaultSkinIndexForFaction(GetFactionIndex(clientId));

        // The skin index is not range-checked; an out-of-range value becomes a null skin in
        // ApplyFactionToHandler and a null skinId in WriteToSessionData.
        for (int i = 0; i < _playerFactions.Count; i++)
        {
            if (_playerFactions[i].ClientId == clientId)
            {
                var data = _playerFactions[i];
                data.SkinIndex = skinIndex;
                
                // Assigning the edited copy back is what replicates the change; editing the local
                // copy alone would not.
                _playerFactions[i] = data;
                break;
            }
        }
    }

    [ServerRpc(RequireOwnership = false)]
    private void SetFactionServerRpc(ulong clientId, int factionIndex, ServerRpcParams rpcParams = default)
    {
        ulong sender = rpcParams.Receive.SenderClientId;
        if (sender != NetworkManager.ServerClientId && sender != clientId) return;
        // Unlike skins, the faction index is range-checked on the server. The stored skin index is
        // left unchanged when the faction changes.
        if (_factionsAsset == null || factionIndex < 0 || factionIndex >= _factionsAsset.factions.Count) return;

        for (int i = 0; i < _playerFactions.Count; i++)
        {
            if (_playerFactions[i].ClientId == clientId)
            {
                var data = _playerFactions[i];
                data.FactionIndex = factionIndex;
                _playerFactions[i] = data;
                break;
            }
        }
    }

    /// <summary>
    /// Runs on every client, including the host.
    /// </summary>
    [ClientRpc]
    public void ShowLoadingScreenOnAllClientsClientRpc()
    {
        UIManager.I?.ShowLoadingScreen(true);
    }

    /// <summary>
    /// Compares the server's ack counter with the player count the caller expects.
    /// </summary>
    public bool AllPlayersLeftLobby(int expectedCount)
        => _lobbyLeftAckCount >= expectedCount;

    /// <summary>
    /// Each client leaves its Steam lobby first and then acknowledges to the server, which
    /// increments the counter.
    /// </summary>
    [ClientRpc]
    public void LeaveLobbyOnAllClientsClientRpc()
    {
        UILobbySteamController.I?.LeaveSteamLobby();
        NotifyLobbyLeftServerRpc();
    }
    [ServerRpc(RequireOwnership = false)]
    private void NotifyLobbyLeftServerRpc()
    {
        _lobbyLeftAckCount++;
        Debug.Log($"[LobbyFactionManager] LobbyLeft ack {_lobbyLeftAckCount}");
    }

    #endregion

    #region Session Data

    /// <summary>
    /// Turns the faction and skin indices into their string ids, resolves the team through
    /// PlayerTeamResolver and stores the result; a skin index outside the list stores a null
    /// skinId.
    /// </summary>
    private void WriteToSessionData(LobbyPlayerFactionData data)
    {
        if (_sessionData == null || _factionsAsset == null) return;
        if (data.FactionIndex < 0 || data.FactionIndex >= _factionsAsset.factions.Count) return;

        FactionDefinition faction = _factionsAsset.factions[data.FactionIndex];
        PlayerTeam team = PlayerTeamResolver.ResolveTeam(NetworkManager.Singleton, data.ClientId);

        var allSkins = faction.GetAllSkins();
        string skinId = (data.SkinIndex >= 0 && data.SkinIndex < allSkins.Count)
            ? allSkins[data.SkinIndex].skinId
            : null;

        string steamName = null;
        // The nickname is looked up again through the mapper rather than taken from the entry's
        // SteamName.
        if (SteamClientIdMapper.TryGetSteamId(data.ClientId, out ulong steamId))
            steamName = ((Heathen.SteamworksIntegration.UserData)steamId).Nickname;

        _sessionData.SetFaction(data.ClientId, team, faction.factionId, steamName, data.NetworkObjectId, skinId);
    }

    #endregion

    #region Apply to Visual

    /// <summary>
    /// When the player's NetworkObject has not spawned on this peer yet, the visual is applied
    /// later by a coroutine.
    /// </summary>
    private void ApplyFactionFromData(LobbyPlayerFactionData data)
    {
        if (!NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(data.NetworkObjectId, out var netObj))
        {
            StartCoroutine(RetryApply(data));
            return;
        }
        ApplyFactionToHandler(netObj, data.FactionIndex, data.SkinIndex);
    }

    /// <summary>
    /// Polls once per frame for up to 10 frames, stops early if NetworkManager is gone, and logs a
    /// warning if the object never appears.
    /// </summary>
    private System.Collections.IEnumerator RetryApply(LobbyPlayerFactionData data)
    {
        int attempt = 0;
        while (attempt < 10)
        {
            yield return null;
            if (NetworkManager.Singleton == null) yield break;
            if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(data.NetworkObjectId, out var netObj))
            {
                ApplyFactionToHandler(netObj, data.FactionIndex, data.SkinIndex);
                yield break;
            }
            attempt++;
        }
        Debug.LogWarning($"[LobbyFactionManager] NetworkObject {data.NetworkObjectId} " +
                         $"не найден для ClientId={data.ClientId} после 10 попыток.");
    }

    /// <summary>
    /// Silently ignores faction indices out of range; a skin index out of range passes a null skin
    /// to SpawnVisual.
    /// </summary>
    private void ApplyFactionToHandler(NetworkObject netObj, int factionIndex, int skinIndex = 0)
    {
        if (_factionsAsset == null || factionIndex < 0 || factionIndex >= _factionsAsset.factions.Count) return;

        var handler = netObj.GetComponent<HeroVisualHandler>();
        if (handler == null)
        {
            Debug.LogWarning($"[LobbyFactionManager] HeroVisualHandler не найден на '{netObj.name}'");
            return;
        }

        FactionDefinition faction = _factionsAsset.factions[factionIndex];
        var skins = faction.GetAllSkins();

        // На демо-сервере принудительно выбираем дефолтный скин фракции,
        // даже если в данных было другое значение. На не-демо режиме ничего не меняем.
        if (IsDemoMode)
        {
            skinIndex = GetDefaultSkinIndexForFaction(factionIndex);
        }

        FactionSkinDefinition skin = (skinIndex >= 0 && skinIndex < skins.Count) ? skins[skinIndex] : null;
        handler.SpawnVisual(faction, skin);
    }

    #endregion

    #region Internal

    /// <summary>
    /// Returns 0 for an unknown client, so callers treat it as being on the first faction.
    /// </summary>
    public int GetFactionIndex(ulong clientId)
    {
        foreach (var data in _playerFactions)
            if (data.ClientId == clientId) return data.FactionIndex;
        return 0;
    }
    
    /// <summary>
    /// Returns the position of the faction's defaultSkin in its full skin list, or 0 when the
    /// index, faction, list or default skin is missing or not found.
    /// </summary>
    private int GetDefaultSkinIndexForFaction(int factionIndex)
    {
        if (_factionsAsset == null || factionIndex < 0 || factionIndex >= _factionsAsset.factions.Count)
            return 0;

        var faction = _factionsAsset.factions[factionIndex];
        if (faction == null) return 0;

        var all = faction.GetAllSkins();
        if (all == null || all.Count == 0) return 0;

        // Пытаемся найти defaultSkin прямо в списке всех скинов.
        if (faction.defaultSkin != null)
        {
            int idx = all.IndexOf(faction.defaultSkin);
            if (idx >= 0) return idx;
        }        return 0;
    }

    /// <summary>
    /// Server only. Nulls are sent as empty strings because the fixed strings in
    /// SessionPlayerSyncData cannot hold null.
    /// </summary>
    public void SyncSessionDataToAllClients()
    {
        if (!IsServer || _sessionData == null) return;

        var players = _sessionData.Players;
        var syncList = new SessionPlayerSyncData[players.Count];

        for (int i = 0; i < players.Count; i++)
        {
            var p = players[i];
            syncList[i] = new SessionPlayerSyncData
            {
                ClientId = p.ClientId,
                Team = (int)p.Team,
                FactionId = p.FactionId ?? "",
                SkinId = p.SkinId ?? "",
                SteamName = p.SteamName ?? ""
            };
        }

        SyncSessionDataClientRpc(syncList);
    }

    /// <summary>
    /// Clients rebuild their session data from scratch; empty names and skin ids become null again,
    /// FactionId stays as sent, and the network object id is stored as 0 because the struct does
    /// not carry it.
    /// </summary>
    [ClientRpc]
    private void SyncSessionDataClientRpc(SessionPlayerSyncData[] entries)
    {
        if (_sessionData == null) return;

        _sessionData.Clear();
        foreach (var e in entries)
        {
            _sessionData.SetFaction(e.ClientId, (PlayerTeam)e.Team, e.FactionId.ToString(),
                e.SteamName.IsEmpty ? null : e.SteamName.ToString(), 0, e.SkinId.IsEmpty ? null : e.SkinId.ToString());
        }
    }
    #endregion
}

/// <summary>
/// One read-and-write method serves both directions, so the field order below fixes the wire layout
/// for sender and receiver alike.
/// </summary>
public struct SessionPlayerSyncData : INetworkSerializable
{
    public ulong ClientId;
    public int Team;
    public FixedString64Bytes FactionId;
    public FixedString64Bytes SkinId;
    public FixedString128Bytes SteamName;

    public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
    {
        serializer.SerializeValue(ref ClientId);
        serializer.SerializeValue(ref Team);
        serializer.SerializeValue(ref FactionId);
        serializer.SerializeValue(ref SkinId);
        serializer.SerializeValue(ref SteamName);
    }
}
