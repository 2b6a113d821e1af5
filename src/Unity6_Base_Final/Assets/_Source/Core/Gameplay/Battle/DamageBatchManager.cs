/*
 * Collects hit, lifesteal, knockback and pull effects that the server raises during a frame and
 * delivers them as named messages. LateUpdate on the server flushes each non-empty list. It
 * applies the host's share directly and writes the rest to each remote client in chunks: a ushort
 * count followed by fixed-size entries. Hits and lifesteal are filtered per client by team and by
 * an excluded client id, and are sent unreliably. Knockback and pull go to every remote client
 * reliably. On clients, Update registers handlers that read the same layout back and apply each
 * entry to the spawned object with that network id.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

public class DamageBatchManager : MonoBehaviour, IService
{
    private const string HitMessageName = "DmgBatch_Hit";
    private const string LifeMessageName = "DmgBatch_Life";
    private const string KnockbackMessageName = "DmgBatch_KB";
    private const string PullMessageName = "DmgBatch_Pull";

    /// <summary>
    /// These byte counts must match the write order in the Send methods and the read order in the
    /// receive handlers.
    /// </summary>
    private const int HitEntryWireSize = 14; // ulong(8) + float(4) + byte(1) + byte(1)
    private const int LifeEntryWireSize = 12; // ulong(8) + float(4)
    private const int KnockbackEntryWireSize = 24; // ulong(8) + float(4) + float(4) + float(4) + float(4)
    private const int PullEntryWireSize = 28;      // ulong(8) + float(4) + Vector3(12) + float(4)
    /// <summary>
    /// Hit and lifesteal messages are capped at 2 + 88*14 = 1234 bytes and 2 + 95*12 = 1142 bytes,
    /// including the ushort header.
    /// </summary>
    private const int MaxHitEntriesPerMessage = 88;
    private const int MaxLifeEntriesPerMessage = 95;
    private const int MaxKnockbackEntriesPerMessage = 52; // 2 + 52*24 = 1250
    private const int MaxPullEntriesPerMessage = 44;      // 2 + 44*28 = 1234
    /// <summary>
    /// This bit is set in the hit flags byte when the target is a building; all other bits stay
    /// zero.
    /// </summary>
    private const byte FlagIsBuilding = 1;

    private readonly List<HitEntry> _hitBatch = new List<HitEntry>(32);
    private readonly List<LifeEntry> _lifeBatch = new List<LifeEntry>(8);
    private readonly List<KnockbackEntry> _knockbackBatch = new List<KnockbackEntry>(8);
    private readonly List<PullEntry> _pullBatch = new List<PullEntry>(8);
    /// <summary>
    /// Scratch list shared by the per-client passes of the hit and lifesteal flushes. It holds
    /// indices into the batch being flushed and is cleared before each client.
    /// </summary>
    private readonly List<int> _relevantIndices = new List<int>(64);
    private bool _messageHandlerRegistered;
    /// <summary>
    /// Records which CustomMessagingManager holds the handlers, so Update registers them again when
    /// NetworkManager exposes a different instance.
    /// </summary>
    private CustomMessagingManager _registeredMessagingManager;
    /// <summary>
    /// Filled lazily in Update; LateUpdate returns early until it is set.
    /// </summary>
    private NetworkManager _nm;

    public static DamageBatchManager I => ServiceLocator.I?.GetService<DamageBatchManager>();

    /// <summary>
    /// Добавить урон в батч.
    /// </summary>
    public void EnqueueHit(ulong targetNetId, float damage, HitResultType type, bool isBuilding,
        PlayerTeam attackerTeam, PlayerTeam targetTeam, ulong excludeClientId = ulong.MaxValue)
    {
        // The entry is only stored here; the next server LateUpdate shows or sends it.
        // AttackerTeam and TargetTeam decide which clients see it, and ExcludeClientId skips one
        // client. The default ulong.MaxValue is the value used when no client is to be skipped.
        _hitBatch.Add(new HitEntry
        {
            TargetNetId = targetNetId,
            Damage = damage,
            Type = type,
            IsBuilding = isBuilding,
            AttackerTeam = attackerTeam,
            TargetTeam = targetTeam,
            ExcludeClientId = excludeClientId
        });
    }

    /// <summary>
    /// Добавить вампиризм в батч.
    /// </summary>
    public void EnqueueLifesteal(ulong targetNetId, float amount, PlayerTeam unitTeam, ulong excludeClientId = ulong.MaxValue)
    {
        // The entry reaches only clients whose team equals UnitTeam, less the excluded client.
        _lifeBatch.Add(new LifeEntry
        {
            TargetNetId = targetNetId,
            Amount = amount,
            UnitTeam = unitTeam,
            ExcludeClientId = excludeClientId
        });
    }

    /// <summary>
    /// Добавить отдачу в батч.
    /// </summary>
    public void EnqueueKnockback(ulong targetNetId, float force, Vector3 direction)
    {
        // Knockback and pull entries carry no team or exclusion, so every remote client receives
        // them.
        _knockbackBatch.Add(new KnockbackEntry
        {
            TargetNetId = targetNetId,
            Force = force,
            Direction = direction
        });
    }

    /// <summary>
    /// Добавить стягивание в батч.
    /// </summary>
    public void EnqueuePull(ulong targetNetId, float force, Vector3 center, float duration)
    {
        _pullBatch.Add(new PullEntry
        {
            TargetNetId = targetNetId,
            Force = force,
            Center = center,
            Duration = duration
        });
    }

    private void Update()
    {
        if (_nm == null)
        {
            // Trying again each frame until NetworkManager exists lets this component start before
            // the network does.
            _nm = NetworkManager.Singleton;
        }

        if (_nm == null || !_nm.IsListening)
        {
            return;
        }

        // Only non-server peers register, because the server applies its own entries inside the
        // flush methods. When the messaging manager instance changes, registration runs again.
        if ((!_messageHandlerRegistered || _registeredMessagingManager != _nm.CustomMessagingManager)
            && _nm.CustomMessagingManager != null && !_nm.IsServer)
        {
            _nm.CustomMessagingManager.RegisterNamedMessageHandler(HitMessageName, OnHitMessageReceived);
            _nm.CustomMessagingManager.RegisterNamedMessageHandler(LifeMessageName, OnLifeMessageReceived);
            _nm.CustomMessagingManager.RegisterNamedMessageHandler(KnockbackMessageName, OnKnockbackMessageReceived);
            _nm.CustomMessagingManager.RegisterNamedMessageHandler(PullMessageName, OnPullMessageReceived);
            _registeredMessagingManager = _nm.CustomMessagingManager;
            _messageHandlerRegistered = true;
        }
    }

    private void LateUpdate()
    {
        // Only the server flushes, and doing it in LateUpdate sends entries queued in this frame's
        // Update calls in the same frame.
        if (_nm == null || !_nm.IsServer) return;

        if (_hitBatch.Count > 0) FlushHitBatch();
        if (_lifeBatch.Count > 0) FlushLifeBatch();
        if (_knockbackBatch.Count > 0)
        {
            FlushKnockbackBatch();
        }
        if (_pullBatch.Count > 0)
        {
            FlushPullBatch();
        }
    }

    private void OnDestroy()
    {
        // Handlers are removed by name only if this component registered them.
        if (_messageHandlerRegistered && _nm != null && _nm.CustomMessagingManager != null)
        {
            _nm.CustomMessagingManager.UnregisterNamedMessageHandler(HitMessageName);
            _nm.CustomMessagingManager.UnregisterNamedMessageHandler(LifeMessageName);
            _nm.CustomMessagingManager.UnregisterNamedMessageHandler(KnockbackMessageName);
            _nm.CustomMessagingManager.UnregisterNamedMessageHandler(PullMessageName);
        }

        _hitBatch.Clear();
        _lifeBatch.Clear();
        _knockbackBatch.Clear();
        _pullBatch.Clear();
    }

    private void FlushHitBatch()
    {
        // For each connected client, this gathers the hits it should see: entries that do not
        // exclude it and that have its team as attacker or target. Example: team A hitting team B
        // reaches clients on A or B, but not clients on a third team.
        foreach (ulong clientId in _nm.ConnectedClientsIds)
        {
            PlayerTeam clientTeam = PlayerTeamResolver.ResolveTeam(_nm, clientId);
            _relevantIndices.Clear();

            for (int i = 0; i < _hitBatch.Count; i++)
            {
                HitEntry entry = _hitBatch[i];
                if (entry.ExcludeClientId == clientId) continue;
                if (entry.AttackerTeam != clientTeam && entry.TargetTeam != clientTeam) continue;
                _relevantIndices.Add(i);
            }

            if (_relevantIndices.Count == 0) continue;

            // The server's own client id is present only on a host. Its hits are shown directly
            // instead of being messaged.
            if (clientId == NetworkManager.ServerClientId)
            {
                for (int i = 0; i < _relevantIndices.Count; i++)
                {
                    HitEntry entry = _hitBatch[_relevantIndices[i]];
                    ApplyHitLocally(entry.TargetNetId, entry.Damage, entry.Type, entry.IsBuilding);
                }
            }
            else
            {
                SendHitEntriesToClient(clientId);
            }
        }

        // The list is cleared only after every client is served, because _relevantIndices points
        // into it.
        _hitBatch.Clear();
    }

    private void SendHitEntriesToClient(ulong clientId)
    {
        // Splits the relevant hits into messages of at most 88. Example: 200 hits go out as 88, 88
        // and 24 entries, sized 1234, 1234 and 338 bytes.
        int total = _relevantIndices.Count;
        int offset = 0;
        while (offset < total)
        {
            int chunk = Mathf.Min(total - offset, MaxHitEntriesPerMessage);
            int wireSize = 2 + chunk * HitEntryWireSize;

            // The buffer is sized exactly for the header plus this chunk, and the using block
            // disposes it after the send.
            FastBufferWriter writer = new FastBufferWriter(wireSize, Allocator.Temp);
            using (writer)
            {
                ushort entryCount = (ushort)chunk;
                writer.WriteValueSafe(in entryCount);

                for (int i = offset; i < offset + chunk; i++)
                {
                    HitEntry entry = _hitBatch[_relevantIndices[i]];
                    writer.WriteValueSafe(in entry.TargetNetId);
                    writer.WriteValueSafe(in entry.Damage);
                    // The enum is narrowed to one byte, so HitResultType values must fit in 0 to
                    // 255 to survive the round trip.
                    byte typeByte = (byte)entry.Type;
                    writer.WriteValueSafe(in typeByte);
                    byte flags = 0;
                    if (entry.IsBuilding) flags |= FlagIsBuilding;
                    writer.WriteValueSafe(in flags);
                }

                _nm.CustomMessagingManager.SendNamedMessage(
                    HitMessageName, clientId, writer, NetworkDelivery.UnreliableSequenced);
            }
            offset += chunk;
        }
    }

    private void FlushLifeBatch()
    {
        // Same per-client pass as for hits, but an entry matches only when its UnitTeam equals the
        // client's team.
        foreach (ulong clientId in _nm.ConnectedClientsIds)
        {
            PlayerTeam clientTeam = PlayerTeamResolver.ResolveTeam(_nm, clientId);
            _relevantIndices.Clear();

            for (int i = 0; i < _lifeBatch.Count; i++)
            {
                LifeEntry entry = _lifeBatch[i];
                if (entry.ExcludeClientId == clientId) continue;
                if (entry.UnitTeam != clientTeam) continue;
                _relevantIndices.Add(i);
            }

            if (_relevantIndices.Count == 0) continue;

            if (clientId == NetworkManager.ServerClientId)
            {
                for (int i = 0; i < _relevantIndices.Count; i++)
                {
                    LifeEntry entry = _lifeBatch[_relevantIndices[i]];
                    ApplyLifestealLocally(entry.TargetNetId, entry.Amount);
                }
            }
            else
            {
                SendLifeEntriesToClient(clientId);
            }
        }

        _lifeBatch.Clear();
    }

    private void SendLifeEntriesToClient(ulong clientId)
    {
        int total = _relevantIndices.Count;
        int offset = 0;
        while (offset < total)
        {
            // At most 95 entries per message: a full chunk is 2 + 95*12 = 1142 bytes.
            int chunk = Mathf.Min(total - offset, MaxLifeEntriesPerMessage);
            int wireSize = 2 + chunk * LifeEntryWireSize;

            FastBufferWriter writer = new FastBufferWriter(wireSize, Allocator.Temp);
            using (writer)
            {
                ushort entryCount = (ushort)chunk;
                writer.WriteValueSafe(in entryCount);

                for (int i = offset; i < offset + chunk; i++)
                {
                    LifeEntry entry = _lifeBatch[_relevantIndices[i]];
                    writer.WriteValueSafe(in entry.TargetNetId);
                    writer.WriteValueSafe(in entry.Amount);
                }

                _nm.CustomMessagingManager.SendNamedMessage(
                    LifeMessageName, clientId, writer, NetworkDelivery.UnreliableSequenced);
            }
            offset += chunk;
        }
    }

    private void ApplyHitLocally(ulong targetNetId, float damage, HitResultType type, bool isBuilding)
    {
        // If the target is no longer spawned on this peer, the entry is skipped without notice.
        if (!_nm.SpawnManager.SpawnedObjects.TryGetValue(targetNetId, out NetworkObject netObj))
            return;

        HitResult hitResult = new HitResult(damage, type, 0f);

        // The building flag chooses which damageable component shows the result.
        if (isBuilding)
        {
            BuildingDamageable bd = netObj.GetComponent<BuildingDamageable>();
            bd?.ShowHitResultLocally(hitResult);
        }
        else
        {
            SimpleDamageable sd = netObj.GetComponent<SimpleDamageable>();
            sd?.ShowHitResultLocally(hitResult);
        }
    }

    private void ApplyLifestealLocally(ulong targetNetId, float amount)
    {
        if (!_nm.SpawnManager.SpawnedObjects.TryGetValue(targetNetId, out NetworkObject netObj))
            return;

        SimpleDamageable sd = netObj.GetComponent<SimpleDamageable>();
        sd?.ShowLifestealLocally(amount);
    }

    private void OnHitMessageReceived(ulong senderId, FastBufferReader reader)
    {
        // Fields are read in exactly the order SendHitEntriesToClient writes them; senderId is not
        // used.
        reader.ReadValueSafe(out ushort entryCount);

        for (int i = 0; i < entryCount; i++)
        {
            reader.ReadValueSafe(out ulong targetNetId);
            reader.ReadValueSafe(out float damage);
            reader.ReadValueSafe(out byte typeByte);
            reader.ReadValueSafe(out byte flags);

            // Only the building bit is tested, so other bits in the flags byte have no effect.
            bool isBuilding = (flags & FlagIsBuilding) != 0;
            ApplyHitLocally(targetNetId, damage, (HitResultType)typeByte, isBuilding);
        }
    }

    private void OnLifeMessageReceived(ulong senderId, FastBufferReader reader)
    {
        reader.ReadValueSafe(out ushort entryCount);

        for (int i = 0; i < entryCount; i++)
        {
            reader.ReadValueSafe(out ulong targetNetId);
            reader.ReadValueSafe(out float amount);
            ApplyLifestealLocally(targetNetId, amount);
        }
    }

    private void FlushKnockbackBatch()
    {
        IReadOnlyList<ulong> connectedClients = _nm.ConnectedClientsIds;

        // Host: применить локально
        if (_nm.IsHost)
        {
            for (int i = 0; i < _knockbackBatch.Count; i++)
            {
                KnockbackEntry entry = _knockbackBatch[i];
                ApplyKnockbackLocally(entry.TargetNetId, entry.Force, entry.Direction);
            }
        }

        // Клиенты: всем, кроме хоста
        foreach (ulong clientId in connectedClients)
        {
            if (clientId == NetworkManager.ServerClientId)
            {
                continue;
            }
            SendKnockbackEntriesToClient(clientId);
        }

        _knockbackBatch.Clear();
    }

    private void SendKnockbackEntriesToClient(ulong clientId)
    {
        // The whole batch is sent with no filtering. Example: 100 knockbacks go out as chunks of
        // 52 and 48.
        int total = _knockbackBatch.Count;
        int offset = 0;
        while (offset < total)
        {
            int chunk = Mathf.Min(total - offset, MaxKnockbackEntriesPerMessage);
            int wireSize = 2 + chunk * KnockbackEntryWireSize;

            FastBufferWriter writer = new FastBufferWriter(wireSize, Allocator.Temp);
            using (writer)
            {
                ushort entryCount = (ushort)chunk;
                writer.WriteValueSafe(in entryCount);

                for (int i = offset; i < offset + chunk; i++)
                {
                    KnockbackEntry entry = _knockbackBatch[i];
                    writer.WriteValueSafe(in entry.TargetNetId);
                    writer.WriteValueSafe(in entry.Force);
                    writer.WriteValueSafe(in entry.Direction.x);
                    writer.WriteValueSafe(in entry.Direction.y);
                    writer.WriteValueSafe(in entry.Direction.z);
                }

                _nm.CustomMessagingManager.SendNamedMessage(
                    KnockbackMessageName, clientId, writer, NetworkDelivery.ReliableSequenced);
            }
            offset += chunk;
        }
    }

    private void ApplyKnockbackLocally(ulong targetNetId, float force, Vector3 direction)
    {
        if (!_nm.SpawnManager.SpawnedObjects.TryGetValue(targetNetId, out NetworkObject netObj))
        {
            return;
        }

        Unit unit = netObj.GetComponent<Unit>();
        if (unit == null || unit.Movement == null)
        {
            return;
        }

        // The unit's weight is subtracted from the force, and a unit without stats counts as
        // weight 0. Example: force 10 and weight 4 leave 6, and 6 * 0.2 = 1.2 is passed to
        // ApplyKnockback. A weight of 10 or more cancels the knockback.
        IStatsModule stats = unit.Stats;
        float weight = stats != null ? stats.Weight : 0f;
        float effectiveForce = force - weight;
        if (effectiveForce <= 0f)
        {
            return;
        }

        float duration = 0.2f;
        unit.Movement.ApplyKnockback(direction, effectiveForce * duration);
    }

    private void OnKnockbackMessageReceived(ulong senderId, FastBufferReader reader)
    {
        reader.ReadValueSafe(out ushort entryCount);

        for (int i = 0; i < entryCount; i++)
        {
            reader.ReadValueSafe(out ulong targetNetId);
            reader.ReadValueSafe(out float force);
            reader.ReadValueSafe(out float dirX);
            reader.ReadValueSafe(out float dirY);
            reader.ReadValueSafe(out float dirZ);
            // The direction is rebuilt from the three floats in the order x, y, z that the sender
            // wrote.
            ApplyKnockbackLocally(targetNetId, force, new Vector3(dirX, dirY, dirZ));
        }
    }

    private void FlushPullBatch()
    {
        IReadOnlyList<ulong> connectedClients = _nm.ConnectedClientsIds;

        // Host: применить локально
        if (_nm.IsHost)
        {
            for (int i = 0; i < _pullBatch.Count; i++)
            {
                PullEntry entry = _pullBatch[i];
                ApplyPullLocally(entry.TargetNetId, entry.Force, entry.Center, entry.Duration);
            }
        }

        // Клиенты: всем, кроме хоста
        foreach (ulong clientId in connectedClients)
        {
            if (clientId == NetworkManager.ServerClientId)
            {
                continue;
            }
            SendPullEntriesToClient(clientId);
        }

        _pullBatch.Clear();
    }

    private void SendPullEntriesToClient(ulong clientId)
    {
        // Example: 100 pulls go out as 44, 44 and 12 entries; the last is 2 + 12*28 = 338 bytes.
        int total = _pullBatch.Count;
        int offset = 0;
        while (offset < total)
        {
            int chunk = Mathf.Min(total - offset, MaxPullEntriesPerMessage);
            int wireSize = 2 + chunk * PullEntryWireSize;

            FastBufferWriter writer = new FastBufferWriter(wireSize, Allocator.Temp);
            using (writer)
            {
                ushort entryCount = (ushort)chunk;
                writer.WriteValueSafe(in entryCount);

                for (int i = offset; i < offset + chunk; i++)
                {
                    PullEntry entry = _pullBatch[i];
                    writer.WriteValueSafe(in entry.TargetNetId);
                    writer.WriteValueSafe(in entry.Force);
                    writer.WriteValueSafe(in entry.Center.x);
                    writer.WriteValueSafe(in entry.Center.y);
                    writer.WriteValueSafe(in entry.Center.z);
                    writer.WriteValueSafe(in entry.Duration);
                }

                _nm.CustomMessagingManager.SendNamedMessage(
                    PullMessageName, clientId, writer, NetworkDelivery.ReliableSequenced);
            }
            offset += chunk;
        }
    }

    private void ApplyPullLocally(ulong targetNetId, float force, Vector3 center, float duration)
    {
        if (!_nm.SpawnManager.SpawnedObjects.TryGetValue(targetNetId, out NetworkObject netObj))
        {
            return;
        }

        Unit unit = netObj.GetComponent<Unit>();
        if (unit == null || unit.Movement == null)
        {
            return;
        }

        // Unlike knockback, a pull passes force and duration unchanged, with no weight check.
        unit.Movement.ApplyPull(center, force, duration);
    }

    private void OnPullMessageReceived(ulong senderId, FastBufferReader reader)
    {
        reader.ReadValueSafe(out ushort entryCount);

        for (int i = 0; i < entryCount; i++)
        {
            reader.ReadValueSafe(out ulong targetNetId);
            reader.ReadValueSafe(out float force);
            reader.ReadValueSafe(out float cx);
            reader.ReadValueSafe(out float cy);
            reader.ReadValueSafe(out float cz);
            reader.ReadValueSafe(out float duration);
            // The six values are read in the same order SendPullEntriesToClient writes them.
            ApplyPullLocally(targetNetId, force, new Vector3(cx, cy, cz), duration);
        }
    }

    /// <summary>
    /// Only TargetNetId, Damage, Type and IsBuilding go on the wire. The teams and ExcludeClientId
    /// are used only by the server's per-client filter.
    /// </summary>
    private struct HitEntry
    {
        public ulong TargetNetId;
        public float Damage;
        public HitResultType Type;
        public bool IsBuilding;
        public PlayerTeam AttackerTeam;
        public PlayerTeam TargetTeam;
        public ulong ExcludeClientId;
    }

    private struct KnockbackEntry
    {
        public ulong TargetNetId;
        public float Force;
        public Vector3 Direction;
    }

    /// <summary>
    /// Only TargetNetId and Amount are sent; UnitTeam and ExcludeClientId only filter recipients on
    /// the server.
    /// </summary>
    private struct LifeEntry
    {
        public ulong TargetNetId;
        public float Amount;
        public PlayerTeam UnitTeam;
        public ulong ExcludeClientId;
    }

    private struct PullEntry
    {
        public ulong TargetNetId;
        public float Force;
        public Vector3 Center;
        public float Duration;
    }
}
