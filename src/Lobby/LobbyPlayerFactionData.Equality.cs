/*
 * Two records are equal only when all six fields match, with SteamName compared through its own
 * Equals.
 */
using System;

public partial struct LobbyPlayerFactionData : IEquatable<LobbyPlayerFactionData>
{
    public bool Equals(LobbyPlayerFactionData other)
    {
        return ClientId == other.ClientId
            && NetworkObjectId == other.NetworkObjectId
            && FactionIndex == other.FactionIndex
            && SkinIndex == other.SkinIndex
            && SteamName.Equals(other.SteamName)
            && SteamId == other.SteamId;
    }
}
