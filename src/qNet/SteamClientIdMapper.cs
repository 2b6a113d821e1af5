/*
 * Server-side bookkeeping for Netcode connection approval. Each peer packs its Steam ID, faction
 * index and skin index into a 16-byte ConnectionData payload. ApprovalCallback decodes that
 * payload, turns away new clients once the game is starting, and records a two-way client-to-Steam
 * mapping plus a pending faction and skin for each client. Setup enables approval and installs the
 * callback. A disconnect prunes that client's entries, and a server stop clears all state.
 */
using System.Collections.Generic;
using System;
using Steamworks;
using Unity.Netcode;
using UnityEngine;

public static class SteamClientIdMapper
{
    /// <summary>
    /// These two maps are kept as inverses of each other; Register drops stale pairs so each Steam
    /// ID has at most one client and each client at most one Steam ID.
    /// </summary>
    static readonly Dictionary<ulong, ulong> s_ClientIdToSteamId = new();
    static readonly Dictionary<ulong, ulong> s_SteamIdToClientId = new();

    static readonly Dictionary<ulong, int> s_ClientIdToFaction = new();
    static readonly Dictionary<ulong, int> s_ClientIdToSkin = new();

    /// <summary>
    /// Keeps repeated Setup calls from adding the disconnect and stop handlers a second time.
    /// </summary>
    static bool s_Subscribed;

    public static void Setup(NetworkManager nm, int factionIndex = -1)
    {
        // Clear also resets s_GameStarted, so a fresh Setup accepts joins again.
        Clear();

        nm.NetworkConfig.ConnectionApproval = true;

        var existing = nm.ConnectionApprovalCallback;
        // If a different approval callback is already installed, both are wrapped together; ours
        // runs first, so any response fields the existing one sets take effect last.
        if (existing != null && existing != (Action<NetworkManager.ConnectionApprovalRequest,
                                                     NetworkManager.ConnectionApprovalResponse>)ApprovalCallback)
        {
            nm.ConnectionApprovalCallback = null;
            nm.ConnectionApprovalCallback = (req, resp) =>
            {
                ApprovalCallback(req, resp);
                existing(req, resp);
            };
        }
        else
        {
            nm.ConnectionApprovalCallback = ApprovalCallback;
        }

        SetConnectionDataFromSteam(nm, factionIndex);

        if (!s_Subscribed)
        {
            nm.OnClientDisconnectCallback += RemoveClient;
            nm.OnServerStopped            += OnServerStopped;
            s_Subscribed = true;
        }
    }

    public static void SetConnectionDataFromSteam(NetworkManager nm, int factionIndex = -1)
    {
        nm.NetworkConfig.ConnectionApproval = true;

        ulong steamId = SteamUser.GetSteamID().m_SteamID;

        int savedFactionIndex = LocalFactionPrefs.LoadIndex();
        int skinIndex = LocalFactionPrefs.LoadSkinIndex();
        // The out parameters overwrite both values just loaded, so the validated selection is what
        // gets sent.
        LocalFactionPrefs.TryGetValidatedSelection(out savedFactionIndex, out skinIndex, persistIfCorrected: true);

        // A negative factionIndex (the default -1) means use the saved selection.
        if (factionIndex < 0)
        {
            factionIndex = savedFactionIndex;
        }

        // Layout: bytes 0-7 hold the Steam ID, 8-11 the faction and 12-15 the skin, all in machine
        // byte order. ApprovalCallback reads the same offsets.
        byte[] data = new byte[16];
        BitConverter.GetBytes(steamId).CopyTo(data, 0);
        BitConverter.GetBytes(factionIndex).CopyTo(data, 8);
        BitConverter.GetBytes(skinIndex).CopyTo(data, 12);

        nm.NetworkConfig.ConnectionData = data;

        Debug.Log($"[SteamClientIdMapper] ConnectionData set: SteamID={steamId}, FactionIndex={factionIndex}, SkinIndex={skinIndex}");
    }

    public static int GetPendingFaction(ulong clientId)
    {
        // Clients with no recorded value get 0, the same value a negative faction is clamped to.
        return s_ClientIdToFaction.TryGetValue(clientId, out int f) ? f : 0;
    }

    public static int GetPendingSkin(ulong clientId)
    {
        return s_ClientIdToSkin.TryGetValue(clientId, out int s) ? s : 0;
    }

    public static bool TryGetClientId(ulong steamId, out ulong clientId)
    {
        return s_SteamIdToClientId.TryGetValue(steamId, out clientId);
    }

    public static bool TryGetSteamId(ulong clientId, out ulong steamId)
    {
        return s_ClientIdToSteamId.TryGetValue(clientId, out steamId);
    }

    public static void Clear()
    {
        s_ClientIdToSteamId.Clear();
        s_SteamIdToClientId.Clear();
        s_ClientIdToFaction.Clear();
        s_ClientIdToSkin.Clear();
        s_GameStarted = false;
    }

    /// <summary>
    /// Set only by SetGameStarting and cleared only by Clear.
    /// </summary>
    static bool s_GameStarted;

    public static void SetGameStarting()
    {
        s_GameStarted = true;
        Debug.Log("[SteamClientIdMapper] Game starting — new connections will be rejected.");
    }

    /// <summary>
    /// Also runs from OnClientDisconnectCallback; faction and skin are removed even when no Steam
    /// ID was registered.
    /// </summary>
    public static void RemoveClient(ulong clientId)
    {
        if (s_ClientIdToSteamId.TryGetValue(clientId, out ulong steamId))
        {
            s_SteamIdToClientId.Remove(steamId);
            s_ClientIdToSteamId.Remove(clientId);
            Debug.Log($"[SteamClientIdMapper] Removed: ClientId={clientId} (SteamID={steamId})");
        }

        s_ClientIdToFaction.Remove(clientId);
        s_ClientIdToSkin.Remove(clientId);
    }

    static void OnServerStopped(bool wasHost)
    {
        Clear();
        // Resetting the flag lets the next Setup subscribe again.
        s_Subscribed = false;
    }

    static void Register(ulong clientId, ulong steamId)
    {
        // Example: Steam ID 7 was client 3 and now arrives as client 5. Client 3's forward entry
        // is removed, then 7→5 overwrites the reverse entry.
        if (s_SteamIdToClientId.TryGetValue(steamId, out ulong oldClientId) && oldClientId != clientId)
        {
            s_ClientIdToSteamId.Remove(oldClientId);
        }

        // The reverse case: this client ID was previously tied to a different Steam ID.
        if (s_ClientIdToSteamId.TryGetValue(clientId, out ulong oldSteamId) && oldSteamId != steamId)
        {
            s_SteamIdToClientId.Remove(oldSteamId);
        }

        s_ClientIdToSteamId[clientId] = steamId;
        s_SteamIdToClientId[steamId] = clientId;

        Debug.Log($"[SteamClientIdMapper] Registered: ClientId={clientId} ↔ SteamID={steamId}");
    }

    static void ApprovalCallback(NetworkManager.ConnectionApprovalRequest request,
                                  NetworkManager.ConnectionApprovalResponse response)
    {
        ulong clientId = request.ClientNetworkId;
        ulong steamId = 0;
        int faction = 0;
        int skin = 0;

        // Each field is decoded only if the payload reaches it. A 12-byte payload yields the Steam
        // ID and faction, and the skin stays 0.
        if (request.Payload != null && request.Payload.Length >= 8)
        {
            steamId = BitConverter.ToUInt64(request.Payload, 0);
        }

        if (request.Payload != null && request.Payload.Length >= 12)
        {
            faction = BitConverter.ToInt32(request.Payload, 8);

            if (faction < 0)
            {
                Debug.LogError($"[SteamClientIdMapper] ClientId={clientId}: получен отрицательный factionIndex={faction} в ConnectionData.");
                faction = 0;
            }
        }

        if (request.Payload != null && request.Payload.Length >= 16)
        {
            skin = BitConverter.ToInt32(request.Payload, 12);

            if (skin < 0)
                skin = 0;
        }

        // The server's own client is exempt, so the host is still approved after the game starts.
        if (s_GameStarted && clientId != NetworkManager.ServerClientId)
        {
            Debug.LogWarning($"[SteamClientIdMapper] ClientId={clientId} (SteamID={steamId}) отклонён: игра уже стартует.");
            response.Approved = false;
            response.CreatePlayerObject = false;
            return;
        }

        // A Steam ID of 0 means the payload was missing or too short; the client is still approved
        // but gets no mapping.
        if (steamId != 0)
        {
            Register(clientId, steamId);
        }
        else
        {
            Debug.LogWarning($"[SteamClientIdMapper] ClientId={clientId} connected without SteamID in ConnectionData");
        }

        s_ClientIdToFaction[clientId] = faction;
        s_ClientIdToSkin[clientId] = skin;

        Debug.Log($"[SteamClientIdMapper] ClientId={clientId}: FactionIndex={faction}, SkinIndex={skin}");

        response.Approved = true;
        // Approval never spawns a player object here.
        response.CreatePlayerObject = false;
    }
}
