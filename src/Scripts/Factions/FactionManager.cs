/*
 * Tracks which faction and skin each of the four player teams uses. It keeps the server's choice
 * in network variables that only the server writes and every peer reads, and resolves the stored
 * ids to FactionDefinition and FactionSkinDefinition assets from FactionsAsset. On spawn it
 * attaches value-change handlers and lets the server copy the lobby session's ids into those
 * variables. It then passes Steam names to PlayerGameDataManager and raises OnTeamFactionChanged
 * for ids that are already set. Lookups prefer the lobby session data, then the network variables,
 * then defaults, so they can answer before synchronization has happened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

public class FactionManager : NetworkBehaviour, IService
{
    /// <summary>
    /// Resolved through ServiceLocator on every access rather than cached, so it needs one of the
    /// registration calls below to have run first.
    /// </summary>
    public static FactionManager I => ServiceLocator.I.GetService<FactionManager>();

    public event Action<PlayerTeam, FactionDefinition> OnTeamFactionChanged;

    /// <summary>
    /// Builds a new filtered list on every read, dropping null entries and factions not marked
    /// playable. Order follows factionsAsset.factions, so index 0 is the first playable entry.
    /// </summary>
    public IReadOnlyList<FactionDefinition> AvailableFactions =>
        factionsAsset.factions.Where(f => f != null && f.isPlayable).ToList();

    /// <summary>
    /// Faction ids per team. Only the server may write them, every peer may read them, and an empty
    /// value means no faction has been assigned yet.
    /// </summary>
    [SerializeField]
    private NetworkVariable<FixedString64Bytes> player1FactionId = new NetworkVariable<FixedString64Bytes>(
        default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    [SerializeField]
    private NetworkVariable<FixedString64Bytes> player2FactionId = new NetworkVariable<FixedString64Bytes>(
        default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    [SerializeField]
    private NetworkVariable<FixedString64Bytes> player3FactionId = new NetworkVariable<FixedString64Bytes>(
        default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    [SerializeField]
    private NetworkVariable<FixedString64Bytes> player4FactionId = new NetworkVariable<FixedString64Bytes>(
        default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    /// <summary>
    /// Skin ids per team, with the same permissions and the same empty-means-unset meaning as the
    /// faction ids above.
    /// </summary>
    [SerializeField]
    private NetworkVariable<FixedString64Bytes> player1SkinId = new NetworkVariable<FixedString64Bytes>(
        default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    [SerializeField]
    private NetworkVariable<FixedString64Bytes> player2SkinId = new NetworkVariable<FixedString64Bytes>(
        default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    [SerializeField]
    private NetworkVariable<FixedString64Bytes> player3SkinId = new NetworkVariable<FixedString64Bytes>(
        default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    [SerializeField]
    private NetworkVariable<FixedString64Bytes> player4SkinId = new NetworkVariable<FixedString64Bytes>(
        default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    [SerializeField] private FactionsAsset factionsAsset;
    [SerializeField] private LobbySessionData _sessionData;

    public FactionDefinition GetLocalPlayerFaction()
    {
        PlayerTeam team = PlayerGameDataManager.I.localPlayerTeam;
        return GetTeamFaction(team);
    }

    private void Awake()
    {
        TryRegisterInServiceLocator();
    }

    /// <summary>
    /// Registration is attempted here as well as in Awake, which covers a ServiceLocator that was
    /// still null during Awake and re-registers after the object is re-enabled.
    /// </summary>
    private void OnEnable()
    {
        TryRegisterInServiceLocator();
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
    }

    private void TryRegisterInServiceLocator()
    {
        if (ServiceLocator.I != null)
        {
            ServiceLocator.I.RegisterService(this);
        }
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();

        // Handlers are attached before anything below writes the variables, so server writes taken
        // from the session data can reach OnTeamFactionChanged listeners.
        player1FactionId.OnValueChanged += (prev, curr) => RaiseTeamChanged(PlayerTeam.Player1, curr);
        player2FactionId.OnValueChanged += (prev, curr) => RaiseTeamChanged(PlayerTeam.Player2, curr);
        player3FactionId.OnValueChanged += (prev, curr) => RaiseTeamChanged(PlayerTeam.Player3, curr);
        player4FactionId.OnValueChanged += (prev, curr) => RaiseTeamChanged(PlayerTeam.Player4, curr);

        // Only the server copies the session's faction and skin ids into the network variables;
        // clients receive them through synchronization.
        if (IsServer && _sessionData != null)
        {
            foreach (var player in _sessionData.Players)
            {
                if (!string.IsNullOrEmpty(player.FactionId))
                    ServerSetTeamFaction(player.Team, player.FactionId);
                if (!string.IsNullOrEmpty(player.SkinId))
                    ServerSetTeamSkin(player.Team, player.SkinId);
            }
        }

        // Steam names are queued on every peer, not only on the server.
        if (_sessionData != null)
        {
            foreach (var player in _sessionData.Players)
            {
                if (!string.IsNullOrEmpty(player.SteamName))
                    PlayerGameDataManager.SetPendingTeamSteamName(player.Team, player.SteamName);
            }
        }

        // The pending names are applied right away only when a PlayerGameDataManager instance is
        // available.
        var pgdm = PlayerGameDataManager.I;
        if (pgdm != null)
            pgdm.ApplyPendingSteamNames();

        // Values that were already synchronized before the handlers were attached are announced
        // explicitly here. Empty slots are skipped.
        if (!player1FactionId.Value.IsEmpty) RaiseTeamChanged(PlayerTeam.Player1, player1FactionId.Value);
        if (!player2FactionId.Value.IsEmpty) RaiseTeamChanged(PlayerTeam.Player2, player2FactionId.Value);
        if (!player3FactionId.Value.IsEmpty) RaiseTeamChanged(PlayerTeam.Player3, player3FactionId.Value);
        if (!player4FactionId.Value.IsEmpty) RaiseTeamChanged(PlayerTeam.Player4, player4FactionId.Value);
    }

    /// <summary>
    /// Matches on factionId, and only among playable factions. Returns null when nothing matches.
    /// </summary>
    public FactionDefinition GetFactionByName(string name)
    {
        return AvailableFactions.FirstOrDefault(f => f.factionId == name);
    }

    /// <summary>
    /// Maps a team to its faction variable. Any team value other than Player1 to Player4 gets
    /// player 1's variable.
    /// </summary>
    private NetworkVariable<FixedString64Bytes> GetVar(PlayerTeam team) =>
        team switch
        {
            PlayerTeam.Player1 => player1FactionId,
            PlayerTeam.Player2 => player2FactionId,
            PlayerTeam.Player3 => player3FactionId,
            PlayerTeam.Player4 => player4FactionId,
            _                  => player1FactionId
        };

    private NetworkVariable<FixedString64Bytes> GetSkinVar(PlayerTeam team) =>
        team switch
        {
            PlayerTeam.Player1 => player1SkinId,
            PlayerTeam.Player2 => player2SkinId,
            PlayerTeam.Player3 => player3SkinId,
            PlayerTeam.Player4 => player4SkinId,
            _                  => player1SkinId
        };

    public void ServerSetTeamFaction(PlayerTeam team, string factionId)
    {
        // Clients return silently, since only the server holds write permission on these
        // variables.
        if (!IsServer) return;

        if (string.IsNullOrEmpty(factionId)) return;

        var factionVar = GetVar(team);
        // An unchanged id leaves the variable untouched, so no value-change event is raised for
        // it.
        if (factionVar.Value.Equals(factionId)) return;

        factionVar.Value = factionId;
    }

    public void ServerSetTeamSkin(PlayerTeam team, string skinId)
    {
        if (!IsServer) return;

        if (string.IsNullOrEmpty(skinId)) return;

        var skinVar = GetSkinVar(team);
        if (!skinVar.Value.Equals(skinId))
        {
            skinVar.Value = skinId;
        }
    }

    /// <summary>
    /// Example: the Player2 session entry has an id the asset does not know and the Player2
    /// variable is empty, so the result is the first playable faction. Ids found in the asset are
    /// returned even for a non-playable faction, because GetFactionDefinition does not filter on
    /// isPlayable. The result is null only when nothing resolves and no playable faction exists.
    /// </summary>
    public FactionDefinition GetTeamFaction(PlayerTeam team)
    {
        // Приоритет: session data (из таблицы), fallback на NetworkVariable
        if (_sessionData != null)
        {
            var playerEntry = _sessionData.Players.FirstOrDefault(p => p.Team == team);
            if (playerEntry != null && !string.IsNullOrEmpty(playerEntry.FactionId))
            {
                var factionDef = factionsAsset.GetFactionDefinition(playerEntry.FactionId);
                if (factionDef != null) return factionDef;
            }
        }

        var f = GetVar(team).Value;
        if (!f.IsEmpty)
        {
            var match = factionsAsset.GetFactionDefinition(f.ToString());
            if (match != null) return match;
        }
        return AvailableFactions.Count > 0 ? AvailableFactions[0] : null;
    }

    /// <summary>
    /// The faction is resolved first, so a null faction gives a null skin. The skin id comes from
    /// the session entry, or else from the network variable.
    /// </summary>
    public FactionSkinDefinition GetTeamSkin(PlayerTeam team)
    {
        var f = GetTeamFaction(team);
        if (f == null) return null;

        string skinId = null;

        // Приоритет: session data (из таблицы), fallback на NetworkVariable
        if (_sessionData != null)
        {
            var playerEntry = _sessionData.Players.FirstOrDefault(p => p.Team == team);
            if (playerEntry != null && !string.IsNullOrEmpty(playerEntry.SkinId))
            {
                skinId = playerEntry.SkinId;
            }
        }

        if (skinId == null)
        {
            var s = GetSkinVar(team).Value;
            if (!s.IsEmpty)
            {
                skinId = s.ToString();
            }
        }

        // With no id from either source, or with an id that matches none of the faction's skins,
        // the default skin is returned, and it may itself be null. Example: id "x" on a faction
        // whose skins have other ids falls through both checks below to defaultSkin.
        if (skinId == null) return f.defaultSkin;

        // Проверяем дефолтный скин
        if (f.defaultSkin != null && f.defaultSkin.skinId == skinId)
            return f.defaultSkin;

        // Проверяем альтернативные скины
        foreach (var alt in f.alternateSkins)
        {
            if (alt != null && alt.skinId == skinId)
                return alt;
        }

        return f.defaultSkin;
    }

    /// <summary>
    /// Listeners only ever receive a resolved faction. Empty ids, and ids the asset does not
    /// contain, are dropped without an event.
    /// </summary>
    private void RaiseTeamChanged(PlayerTeam team, FixedString64Bytes id)
    {
        if (id.IsEmpty) return;
        var faction = factionsAsset.GetFactionDefinition(id.ToString());
        if (faction != null)
            OnTeamFactionChanged?.Invoke(team, faction);
    }

    public static void SetPendingTeamFaction(PlayerTeam team, string factionId)
    {
    }

    public static void SetPendingTeamSkin(PlayerTeam team, string skinId)
    {
    }

    public static void SetPendingTeamSteamName(PlayerTeam team, string steamName)
    {
    }

    /// <summary>
    /// Repeats the spawn-time push of session data: the server rewrites faction and skin ids, and
    /// every peer queues Steam names again. Unlike OnNetworkSpawn, it does not call
    /// ApplyPendingSteamNames. Does nothing when there is no NetworkManager or no session data.
    /// </summary>
    public void ResolveIdentityPending()
    {
        if (NetworkManager.Singleton == null) return;
        if (_sessionData == null) return;

        if (IsServer)
        {
            foreach (var player in _sessionData.Players)
            {
                if (!string.IsNullOrEmpty(player.FactionId))
                    ServerSetTeamFaction(player.Team, player.FactionId);
                if (!string.IsNullOrEmpty(player.SkinId))
                    ServerSetTeamSkin(player.Team, player.SkinId);
            }
        }

        foreach (var player in _sessionData.Players)
        {
            if (!string.IsNullOrEmpty(player.SteamName))
                PlayerGameDataManager.SetPendingTeamSteamName(player.Team, player.SteamName);
        }
    }
}
