/*
 * Spawns enemy units around the player base, but only on the network server and only while the
 * day/night controller reports endless night. OnEnable fetches the spawn, session-timer and pool
 * singletons and sets the first spawn time. After that, each Update on the server runs
 * TickSpawnLogic. It drops dead units from _aliveUnits, waits for the session timer to reach
 * _nextSpawnTime, and then asks the pool to spawn a batch capped by the max-alive limit. The
 * pool's callback adds each spawned unit to _aliveUnits and raises OnFinalWaveEnemySpawned, so the
 * cap counts only units that have actually arrived.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

public class FinalWaveSpawner : MonoBehaviour
{
    [Tooltip("Максимальное расстояние от края коллайдера базы для спавна")]
    public float maxDistanceFromBase = 10f;
    
    [Tooltip("Минимальное расстояние от края коллайдера базы для спавна")]
    public float minDistanceFromBase = 5f;
    
    [Tooltip("Слой для проверки препятствий (опционально)")]
    public LayerMask obstacleMask;
    
    [Tooltip("Коллайдер базы игрока для расчета дистанций")]
    public SphereCollider playerBaseCollider;
    
    /// <summary>
    /// Static event raised from the pool's spawn callback with each final-wave unit that spawned
    /// and has a Unit component.
    /// </summary>
    public static Action<Unit> OnFinalWaveEnemySpawned;

    private float _nextSpawnTime;
    private readonly List<Unit> _aliveUnits = new();
    private int _playerBaseLayer = -1;
    private SurvivalSpawnService _spawnService;
    private TorreTo.SessionTimerService _sessionTimerService;
    private NetworkObjectPool _networkObjectPool;

    /// <summary>
    /// Falls back to this object's own transform when no base collider is assigned; the spawn ring
    /// is then centred here and has no base radius added.
    /// </summary>
    public Transform anchor =>
        playerBaseCollider != null ? playerBaseCollider.transform : transform;

    private SurvivalSpawnSettings settings => _spawnService.Settings;

    private void Awake()
    {
        // Получаем слой PlayerBase один раз
        _playerBaseLayer = LayerMask.NameToLayer("PlayerBase");
    }

    private void OnEnable()
    {
        _spawnService = SurvivalSpawnService.I;
        _sessionTimerService = TorreTo.SessionTimerService.I;
        _networkObjectPool = NetworkObjectPool.I;

        ScheduleFirstSpawn();
    }

    private void OnDisable()
    {
        // The alive list starts empty again after re-enabling, and OnEnable also reschedules the
        // first spawn.
        _aliveUnits.Clear();
    }

    private void ScheduleFirstSpawn()
    {
        // A negative start delay is clamped to zero. For example, an elapsed time of 12 and a
        // delay of 3 put the first spawn at 15.
        float delay = settings != null ? Mathf.Max(0f, settings.startDelaySeconds) : 0f;
        _nextSpawnTime = (_sessionTimerService != null ? _sessionTimerService.ElapsedTime : 0f) + delay;
    }

    private void Update()
    {
        // Clients return here, so spawning and alive-unit tracking happen only on the server.
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
        {
            return;
        }

        TickSpawnLogic();
    }

    // During the endless night: every spawn interval, units of the stage's pool (the final-wave pool) up to the
    // max alive count, on a ring around the player base between min and max distance from its collider's edge.
    private void TickSpawnLogic()
    {
        // _spawnService is checked before settings because the settings property dereferences it.
        if (Time.timeScale <= 0f || _spawnService == null || settings == null || _sessionTimerService == null || _networkObjectPool == null)
            return;
        if (DayNightController.I == null || !DayNightController.I.IsEndlessNight)
            return;

        // Drops units that have been destroyed (Unity null) or are dead, before they are counted
        // against the max-alive cap.
        _aliveUnits.RemoveAll(u => u == null || u.IsDead);
        if (_sessionTimerService.ElapsedTime < _nextSpawnTime)
            return;
        // The next time is measured from the current elapsed time, so a late tick pushes the whole
        // schedule back rather than catching up.
        _nextSpawnTime = _sessionTimerService.ElapsedTime + _spawnService.EvaluateInterval();

        // For example, a spawn count of 5, a max alive of 20 and 18 alive give 2. A result of zero
        // or less skips the loop.
        int count = Mathf.Min(_spawnService.EvaluateSpawnCount(), _spawnService.EvaluateMaxAlive() - _aliveUnits.Count);
        for (int i = 0; i < count; i++)
        {
            Unit prefab = _spawnService.PickEnemyPrefab();
            // A missing prefab ends the rest of this batch, not just this iteration.
            if (prefab == null)
                return;

            _networkObjectPool.ScheduleSpawn(prefab.gameObject, PickSpawnPosition(), Quaternion.identity, netObj =>
            {
                Unit unit = netObj != null ? netObj.GetComponent<Unit>() : null;
                if (unit == null)
                    return;
                _aliveUnits.Add(unit);
                OnFinalWaveEnemySpawned?.Invoke(unit);
            });
        }
    }

    private Vector3 PickSpawnPosition()
    {
        // The collider radius is scaled by the x component of lossyScale only, so distances are
        // measured from the sphere's edge. For example, radius 2 at scale 3 gives 6, and with min
        // 5 and max 10 the spawn lands 11 to 16 units from the anchor.
        float baseRadius = playerBaseCollider != null ? playerBaseCollider.radius * playerBaseCollider.transform.lossyScale.x : 0f;
        Vector2 direction = UnityEngine.Random.insideUnitCircle.normalized;
        float distance = baseRadius + UnityEngine.Random.Range(minDistanceFromBase, maxDistanceFromBase);
        // The circle's y is mapped onto world z, so spawns stay at the anchor's height.
        return anchor.position + new Vector3(direction.x, 0f, direction.y) * distance;
    }
}
