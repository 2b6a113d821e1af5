/*
 * Asset holding one entry per lobby client, keyed by ClientId: SetFaction inserts or updates,
 * RemovePlayer deletes, and lookups use List.Find, which returns null when nothing matches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "LobbySessionData", menuName = "Torreto/Lobby/LobbySessionData")]
public class LobbySessionData : ScriptableObject
{
    [Serializable]
    public class PlayerEntry
    {
        public ulong ClientId;
        public PlayerTeam Team;
        public string FactionId;
        public string SkinId;
        public string SteamName;
        public ulong NetworkObjectId;
    }

    [SerializeField] private List<PlayerEntry> _players = new List<PlayerEntry>();

    public IReadOnlyList<PlayerEntry> Players => _players;

    public void Clear() => _players.Clear();

    /// <summary>
    /// Team is set only when the entry is created, and FactionId is always overwritten, even with
    /// null. Skin, name and network object id change only when given a non-empty or non-zero value,
    /// so this method cannot clear them.
    /// </summary>
    public void SetFaction(ulong clientId, PlayerTeam team, string factionId, string steamName = null, ulong networkObjectId = 0UL, string skinId = null)
    {
        PlayerEntry entry = _players.Find(e => e.ClientId == clientId);
        if (entry == null)
        {
            entry = new PlayerEntry { ClientId = clientId, Team = team };
            _players.Add(entry);
        }
        entry.FactionId = factionId;
        if (!string.IsNullOrEmpty(skinId))
        {
            entry.SkinId = skinId;
        }
        if (!string.IsNullOrEmpty(steamName))
        {
            entry.SteamName = steamName;
        }
        if (networkObjectId != 0UL)
        {
            entry.NetworkObjectId = networkObjectId;
        }
    }

    public void RemovePlayer(ulong clientId)
    {
        _players.RemoveAll(e => e.ClientId == clientId);
    }

    public PlayerEntry GetByClientId(ulong clientId)
    {
        return _players.Find(e => e.ClientId == clientId);
    }

    public PlayerEntry GetByTeam(PlayerTeam team)
    {
        // Returns the first entry with that team; nothing stops two entries from sharing one.
        return _players.Find(e => e.Team == team);
    }
}
