/*
 * When a server-side interaction happens, spawns one wave of a single randomly chosen prefab and
 * counts it down as units die. When the count reaches zero, it spawns a free chest at the last
 * death position and tells every peer the lair is cleared. The replicated isActivated flag plays
 * the activation feedback and sounds on each peer through OnActivatedChanged. Wave state
 * (_waveActive, _aliveInWave, _waveUnits) is used on the server. Interact sets it up,
 * TrackWaveUnit subscribes to each unit's Died event, CheckWaveCompletedDecrement counts it down
 * and tears it down, and OnNetworkDespawn resets it.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using TorreTo.Audio;

public class InteractableLairSpawner : BaseLairSpawner
{
    [Header("Interact Settings")]
    [Tooltip("Сколько мобов заспавнить при взаимодействии")]
    [Min(1)] public int countToSpawn = 6;
    
    [SerializeField] private MoreMountains.Feedbacks.MMF_Player activateFeedback;

    [SerializeField] private TorreTo.Audio.FmodSoundEventPlayer fmodSoundPlayer;
    [SerializeField] private FmodSoundEventPlayer _activateFmodSoundPlayer;

    /// <summary>
    /// Only the server writes this and everyone reads it. Once it is true, Interact refuses to
    /// start another wave, and nothing in this class sets it back to false.
    /// </summary>
    [SerializeField] NetworkVariable<bool> isActivated = new(false, 
        NetworkVariableReadPermission.Everyone, 
        NetworkVariableWritePermission.Server);
    
    // Состояние волны: считаем заранее заявленную волну с декрементом на смерти/пустой спавн
    bool _waveActive;
    /// <summary>
    /// The declared wave size. It is decremented for each death, each failed track and each unit
    /// without Damageable, and the wave ends at zero.
    /// </summary>
    int _aliveInWave;
    Vector3 _lastWaveCenter;
    /// <summary>
    /// The chest appears here. It is seeded with the anchor or lair position, so a wave that ends
    /// without a recorded death still has a point to use.
    /// </summary>
    Vector3 _lastDeathPosition;
    readonly List<Unit> _waveUnits = new List<Unit>();

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        // Subscribed on every peer, so clients react when the flag change is replicated.
        isActivated.OnValueChanged += OnActivatedChanged;

        // This player starts when the lair spawns and stops when it activates or despawns.
        fmodSoundPlayer?.PlayManagedManual();
    }

    public override void OnNetworkDespawn()
    {
        base.OnNetworkDespawn();
        isActivated.OnValueChanged -= OnActivatedChanged;

        // Останавливаем звук
        fmodSoundPlayer?.StopManual();

        // Отписываемся от событий смерти юнитов
        for (int i = 0; i < _waveUnits.Count; i++)
        {
            // Unsubscribes so units that are still alive or pooled cannot call back into a
            // despawned spawner.
            var u = _waveUnits[i];
            if (u != null && u.Damageable != null)
            {
                u.Damageable.Died -= OnWaveUnitDied;
            }
        }
        _waveUnits.Clear();
        _waveActive = false;
        _aliveInWave = 0;
    }
    
    void OnActivatedChanged(bool oldValue, bool newValue)
    {
        // Only a change to true plays feedback. A change to false does nothing here.
        if (newValue)
        {
            if (activateFeedback != null)
            {
                activateFeedback.PlayFeedbacks();
            }

            _activateFmodSoundPlayer?.PlayManual();
            fmodSoundPlayer?.StopManual();
        }
    }

    #region IInteractable

    public void Interact()
    {
        // The order of checks matters: server only, then no running wave, then not already
        // activated.
        if (!IsServer) return;

        // Не даем запускать новый спавн, пока волна не завершена
        if (_waveActive) return;

        if (isActivated.Value == true)
        {
            return;
        }

        // The flag is set before the prefab check. With no valid prefabs, the lair still becomes
        // activated and only logs an error.
        isActivated.Value = true;
        var weighted = BuildWeightedList();
        if (weighted.Count == 0)
        {
            Debug.LogError($"[{nameof(InteractableLairSpawner)}] Нет доступных префабов для спавна.");
            return;
        }

        // Выбираем один случайный тип юнита, которым сразу засевать всю партию при активации
        var chosenPrefab = weighted[UnityEngine.Random.Range(0, weighted.Count)];

        // Очищаем старый отряд и ссылки на волну
        CleanupDead();
        _waveUnits.Clear();

        // Заявленный размер волны (на момент активации считаем алайвом)
        _aliveInWave = Mathf.Max(1, countToSpawn);
        // Mathf.Max keeps at least one expected unit. With countToSpawn 6, the counter starts at 6
        // and needs six decrements to finish.
        _waveActive = true;

        // Seeds the chest position before any death is reported.
        _lastDeathPosition = spawnAnchor != null ? spawnAnchor.position : transform.position;
        
        if (spawnAnchor != null)
        {
            // Спавним строем у якоря с шагом grid; сборка не меняет базовый якорь
            var offsets = CalculateGridOffsets(_aliveInWave, spawnSpacing, rowSize);
            _lastWaveCenter = spawnAnchor.position;
            // Offsets are relative to the anchor. With 6 units, spacing 1.5 and rowSize 5, five
            // units sit at x -3 to 3 on z 0, and the sixth sits at x -3, z -1.5.
            for (int i = 0; i < _aliveInWave; i++)
            {
                var offset = offsets[i];
                ScheduleSpawnUnit(chosenPrefab, spawnAnchor, offset, TrackWaveUnit);
            }
        }
        else
        {
            // Фоллбэк: кучкой вокруг позиции ланчки
            var center = transform.position;
            _lastWaveCenter = center;
            for (int i = 0; i < _aliveInWave; i++)
            {
                // Without an anchor the grid is not used. Each unit gets its own position from
                // Helper.TryFindSpawnCenter around the lair.
                Helper.TryFindSpawnCenter(transform.position, 10f, 20f, 16, out var pos);
                var world = pos;
                ScheduleSpawnAtPosition(chosenPrefab, world, TrackWaveUnit);
            }
        }
    }

    /// <summary>
    /// Does the same callback work as the base ScheduleSpawnUnit, but takes a world position and
    /// the lair's own rotation, and always goes through the pool.
    /// </summary>
    private void ScheduleSpawnAtPosition(Unit prefab, Vector3 worldPos, Action<Unit> onSpawned)
    {
        if (prefab == null) return;
        
        NetworkObjectPool.I.ScheduleSpawn(prefab.gameObject, worldPos, transform.rotation, (netObj) =>
        {
            var instance = netObj != null ? netObj.gameObject : null;
            var unitComponent = instance != null ? instance.GetComponent<Unit>() : null;
            if (unitComponent == null) return;

            unitComponent.SetTeam(PlayerTeam.Neutral);
            _spawnedUnits.Add(unitComponent);
            OnLairUnitSpawned?.Invoke(unitComponent);
            onSpawned?.Invoke(unitComponent);
        });
    }

    /// <summary>
    /// The team argument is ignored.
    /// </summary>
    public void Interact(PlayerTeam team)
    {
        Interact();
    }

    /// <summary>
    /// Runs from the spawn callback. A null unit is treated as a failed spawn and still counts
    /// toward finishing the wave.
    /// </summary>
    void TrackWaveUnit(Unit u)
    {
        if (u == null)
        {
            // Спавн не удался — уменьшаем счётчик, чтобы не зависнуть в _waveActive
            CheckWaveCompletedDecrement();
            return;
        }
        _waveUnits.Add(u);
        var d = u.Damageable;
        if (d != null)
        {
            // Each wave unit's death reports back here. The subscription is removed when the wave
            // completes or the spawner despawns.
            d.Died += OnWaveUnitDied;
        }
        else
        {
            // На всякий случай (без IDamageable) — считаем смертью сразу
            CheckWaveCompletedDecrement();
        }
    }

    /// <summary>
    /// Records where each death happens, so the chest lands where the final unit of the wave died.
    /// </summary>
    void OnWaveUnitDied(IDamageable damageable)
    {
        if (damageable?.Transform != null)
        {
            _lastDeathPosition = damageable.Transform.position;
        }
        CheckWaveCompletedDecrement();
    }

    /// <summary>
    /// The _waveActive guard stops late callbacks, after completion or despawn, from pushing the
    /// count negative or spawning a second chest. With 6 units, five deaths leave 1, and the sixth
    /// ends the wave.
    /// </summary>
    void CheckWaveCompletedDecrement()
    {
        if (!_waveActive) return;
        _aliveInWave--;
        if (_aliveInWave <= 0)
        {
            _waveActive = false;
            // Отписываемся и чистим
            for (int i = 0; i < _waveUnits.Count; i++)
            {
                var u = _waveUnits[i];
                if (u != null && u.Damageable != null)
                {
                    u.Damageable.Died -= OnWaveUnitDied;
                }
            }
            _waveUnits.Clear();

            // Спавним сундук на последней позиции смерти
            if (GoldChestsManager.I != null)
            {
                // The chest is spawned only if the manager exists, but the cleared notification is
                // sent either way.
                GoldChestsManager.I.SpawnChestAt(_lastDeathPosition, BuffChest.ChestType.Free);
            }

            NotifyLairClearedClientRpc();
        }
    }

    /// <summary>
    /// SendTo.Everyone includes the sending host, so the quest event is raised on every peer.
    /// </summary>
    [Rpc(SendTo.Everyone)]
    void NotifyLairClearedClientRpc()
    {
        QuestEventBus.RaiseLairCleared();
    }

    #endregion
}
