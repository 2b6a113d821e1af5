/*
 * Carries position corrections for networked mobs from the server to clients, and sets the A*
 * timestep once. Server code queues the latest position per network object id. LateUpdate on the
 * server packs every queued entry into batched named messages, sends them unreliably to all
 * clients and clears the queue. On clients, Update registers the message handler once messaging is
 * available. Each received entry goes to the handler registered under its id, if there is one.
 * Start sets the AIMovementSystemGroup fixed timestep from settings.
 */
using System;
using System.Collections.Generic;
using Pathfinding.ECS;
using Unity.Collections;
using Unity.Entities;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

/// <summary>
/// Сервисный менеджер межсетевой синхронизации игровых классов (мобов).
/// Хранит настройки (MobSyncSettings), управляет system-level параметрами
/// (симуляция A*), а также владеет коррекционным транспортом:
///   - Юниты регистрируют обработчик коррекции через
///     RegisterCorrectable(netObjectId, handler).
///   - LateUpdate стримит коррекции позиции всем клиентам по CustomMessaging каналу,
///     сгруппированными батчами.
/// </summary>
public class MobSyncManager : MonoBehaviour, IService
{
    [SerializeField] private MobSyncSettings settings;
    [SerializeField] private NetworkManager networkManager;

    /// <summary>
    /// Entries are keyed by network object id, so queuing the same object twice before a flush
    /// keeps only the last position.
    /// </summary>
    private readonly Dictionary<ulong, Vector3> _pendingCorrections = new Dictionary<ulong, Vector3>();
    private readonly Dictionary<ulong, Action<Vector3>> _correctionHandlers = new Dictionary<ulong, Action<Vector3>>();

    private const string CorrectionMessageName = "MobSync_Corr";

    private bool _messageHandlerRegistered;
    private CustomMessagingManager _registeredMessagingManager;

    // Max entries per message: 4 (count) + 50 * 20 = 1004 bytes
    private const int MaxEntriesPerMessage = 50;

    public static MobSyncManager I => ServiceLocator.I?.GetService<MobSyncManager>();
    public MobSyncSettings Settings => settings;

    #region Correction Transport

    public void RegisterCorrectable(ulong networkObjectId, Action<Vector3> handler)
    {
        // Registering an id again replaces its previous handler instead of adding a second one.
        _correctionHandlers[networkObjectId] = handler;
    }

    public void UnregisterCorrectable(ulong networkObjectId)
    {
        _correctionHandlers.Remove(networkObjectId);
    }

    /// <summary>
    /// Регистрирует коррекцию позиции моба с сервера. Карта «последний win».
    /// </summary>
    public void QueueCorrection(ulong networkObjectId, Vector3 position)
    {
        _pendingCorrections[networkObjectId] = position;
    }

    #endregion

    #region Unity Lifecycle

    private void Start()
    {
        // This overwrites any NetworkManager assigned in the inspector with the singleton.
        networkManager = NetworkManager.Singleton;
        ApplySimulationFrequency();
    }

    private void ApplySimulationFrequency()
    {
        if (settings == null || settings.SimulationFrequency <= 0)
            return;

        var world = World.DefaultGameObjectInjectionWorld;
        if (world is null)
        {
            Debug.LogWarning("[MobSyncManager] ECS World is null — cannot set simulation frequency.");
            return;
        }

        var group = world.GetExistingSystemManaged<AIMovementSystemGroup>();
        if (group == null)
        {
            Debug.LogWarning("[MobSyncManager] AIMovementSystemGroup not found.");
            return;
        }

        // With the default SimulationFrequency of 30 the timestep becomes 1/30 ≈ 0.0333 s; a
        // frequency of 0 returns earlier and leaves the group's rate unchanged.
        group.RateManager.Timestep = 1f / settings.SimulationFrequency;
        Debug.Log($"[MobSyncManager] A* simulation timestep set to {group.RateManager.Timestep:F4}s ({settings.SimulationFrequency} Hz)");
    }

    private void Update()
    {
        // Only a listening non-server peer registers, so a host never installs this handler. The
        // second half of the check re-registers when the CustomMessagingManager instance differs
        // from the one registered before.
        if (networkManager != null
            && networkManager.IsListening
            && networkManager.CustomMessagingManager != null
            && !networkManager.IsServer
            && (!_messageHandlerRegistered || _registeredMessagingManager != networkManager.CustomMessagingManager))
        {
            networkManager.CustomMessagingManager.RegisterNamedMessageHandler(
                CorrectionMessageName,
                OnCorrectionMessageReceived);
            _registeredMessagingManager = networkManager.CustomMessagingManager;
            _messageHandlerRegistered = true;
        }
    }

    private void LateUpdate()
    {
        var nm = networkManager;
        if (nm == null || !nm.IsServer || _pendingCorrections.Count == 0) return;

        FlushCorrections(nm);
    }

    private void FlushCorrections(NetworkManager nm)
    {
        try
        {
            int offset = 0;
            int total = _pendingCorrections.Count;

            // One enumerator is shared across batches, so each batch continues where the previous
            // one stopped; the dictionary must not change during the flush or MoveNext throws.
            using var dictEnum = _pendingCorrections.GetEnumerator();

            while (offset < total)
            {
                int batchCount = Math.Min(total - offset, MaxEntriesPerMessage);
                // Each entry is an 8-byte ulong plus a 12-byte Vector3. For example, 120 pending
                // corrections go out as batches of 50, 50 and 20, with buffers of 1004, 1004 and
                // 404 bytes.
                int writerSize = 4 + batchCount * 20; // int + (ulong + Vector3) per entry

                using var writer = new FastBufferWriter(writerSize, Allocator.Temp);
                writer.WriteValueSafe(batchCount);

                for (int i = 0; i < batchCount; i++)
                {
                    dictEnum.MoveNext();
                    var kvp = dictEnum.Current;
                    writer.WriteValueSafe(kvp.Key);
                    writer.WriteValueSafe(kvp.Value);
                }

                nm.CustomMessagingManager.SendNamedMessageToAll(
                    CorrectionMessageName,
                    writer,
                    NetworkDelivery.Unreliable);

                offset += batchCount;
            }
        }
        finally
        {
            // Clearing in finally empties the queue even if a send throws, so the corrections from
            // a failed frame are dropped rather than resent.
            _pendingCorrections.Clear();
        }
    }

    private void OnCorrectionMessageReceived(ulong senderId, FastBufferReader reader)
    {
        reader.ReadValueSafe(out int batchCount);

        for (int i = 0; i < batchCount; i++)
        {
            reader.ReadValueSafe(out ulong netId);
            reader.ReadValueSafe(out Vector3 pos);

            // Entries for ids with no registered handler are still read, which keeps the reader
            // aligned on the next entry; they are then ignored.
            if (_correctionHandlers.TryGetValue(netId, out var handler))
                handler(pos);
        }
    }

    private void OnDestroy()
    {
        if (_messageHandlerRegistered)
        {
            var nm = NetworkManager.Singleton;
            if (nm != null && nm.CustomMessagingManager != null)
                nm.CustomMessagingManager.UnregisterNamedMessageHandler(CorrectionMessageName);
        }

        _correctionHandlers.Clear();
        _pendingCorrections.Clear();
    }

    #endregion
}
