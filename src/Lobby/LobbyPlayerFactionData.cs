using System;
using Unity.Collections;
using Unity.Netcode;

/// <summary>
/// Данные игрока в лобби: фракция, скин и профиль Steam.
/// </summary>
public partial struct LobbyPlayerFactionData : INetworkSerializable, IEquatable<LobbyPlayerFactionData>
{
    public ulong ClientId;
    public ulong NetworkObjectId;
    public int FactionIndex;
    public int SkinIndex;
    public FixedString128Bytes SteamName;
    public ulong SteamId;

    public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
    {
        // Both peers read and write these fields in this exact order. Reordering, inserting or
        // removing a field breaks every peer that still uses the old layout.
        serializer.SerializeValue(ref ClientId);
        serializer.SerializeValue(ref NetworkObjectId);
        serializer.SerializeValue(ref FactionIndex);
        serializer.SerializeValue(ref SkinIndex);
        serializer.SerializeValue(ref SteamName);
        serializer.SerializeValue(ref SteamId);
    }
}
