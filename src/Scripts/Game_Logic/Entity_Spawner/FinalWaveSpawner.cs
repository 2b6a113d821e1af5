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
    
    public static Action<Unit> OnFinalWaveEnemySpawned;

    private float _nextSpawnTime;
    private readonly List<Unit> _aliveUnits = new();
    private int _playerBaseLayer = -1;
    private SurvivalSpawnService _spawnService;
    private TorreTo.SessionTimerService _sessionTimerService;
    private NetworkObjectPool _networkObjectPool;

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
        _aliveUnits.Clear();
    }

    private void ScheduleFirstSpawn()
    {
        float delay = settings != null ? Mathf.Max(0f, settings.startDelaySeconds) : 0f;
        _nextSpawnTime = (_sessionTimerService != null ? _sessionTimerService.ElapsedTime : 0f) + delay;
    }

    private void Update()
    {
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
        {
            return;
        }

        TickSpawnLogic();
    }

    private void TickSpawnLogic()
    {

    }
}
