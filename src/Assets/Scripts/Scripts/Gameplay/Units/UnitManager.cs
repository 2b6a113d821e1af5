using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

public class UnitManager : MonoBehaviour, IService
{
    /// <summary>
    /// This must be at least 1. Zero makes the % in the despawn loop throw DivideByZeroException.
    /// </summary>
    [SerializeField]
    [Tooltip("Сколько нейтральных юнитов деспавнить за один кадр")]
    private int despawnBatchSize = 20;

    /// <summary>
    /// Both collections are static, so every instance shares them, and OnDestroy on any instance
    /// clears them for all.
    /// </summary>
    public static UnitManager I => ServiceLocator.I.GetService<UnitManager>();

    // Старый словарь для обратной совместимости
    static Dictionary<Collider, Unit> _colliderUnitMap = new Dictionary<Collider, Unit>();
    // Множество активных юнитов для быстрой итерации
    static HashSet<Unit> _activeUnits = new HashSet<Unit>();

    /// <summary>
    /// This is a live view of the set, not a copy. Do not enumerate it while units register or
    /// unregister.
    /// </summary>
    public IReadOnlyCollection<Unit> ActiveUnits => _activeUnits;

    /// <summary>
    /// Регистрирует юнита в менеджере
    /// </summary>
    /// <param name="unit">Юнит для регистрации</param>
    /// <param name="collider">Основной коллайдер юнита</param>
    public void RegisterUnit(Unit unit, Collider collider)
    {
        // Добавляем маппинг коллайдера к юниту (для обратной совместимости)
        _colliderUnitMap[collider] = unit;

        // Добавляем юнита в множество активных юнитов
        _activeUnits.Add(unit);
    }

    /// <summary>
    /// Удаляет юнита из менеджера
    /// </summary>
    /// <param name="unit">Юнит для удаления</param>
    public void UnregisterUnit(Unit unit)
    {
        // Удаляем юнита из множества активных юнитов
        _activeUnits.Remove(unit);
    }

    /// <summary>
    /// Получает юнита по коллайдеру
    /// </summary>
    /// <param name="collider">Коллайдер юнита</param>
    /// <returns>Найденный юнит или null</returns>
    public static Unit GetUnitByCollider(Collider collider)
    {
        // Returns null when the collider was never registered. A null collider throws, as
        // Dictionary keys must not be null.
        _colliderUnitMap.TryGetValue(collider, out Unit unit);
        return unit;
    }

    /// <summary>
    /// Регистрирует коллайдер для юнита (для обратной совместимости)
    /// </summary>
    /// <param name="collider">Коллайдер юнита</param>
    /// <param name="unit">Юнит, которому принадлежит коллайдер</param>
    public static void RegisterCollider(Collider collider, Unit unit)
    {
        // The first registration wins. RegisterUnit, by contrast, overwrites an existing mapping.
        if (!_colliderUnitMap.ContainsKey(collider))
        {
            _colliderUnitMap.Add(collider, unit);
        }
    }

    /// <summary>
    /// Удаляет коллайдер из маппинга (для обратной совместимости)
    /// </summary>
    /// <param name="collider">Коллайдер юнита</param>
    public static void UnregisterCollider(Collider collider)
    {
        if (_colliderUnitMap.ContainsKey(collider))
        {
            _colliderUnitMap.Remove(collider);
        }
    }

    void OnEnable()
    {
        GameStageManager.I.OnStageChanged += OnStageChanged;
    }

    void OnDisable()
    {
        GameStageManager.I.OnStageChanged -= OnStageChanged;
    }

    void OnStageChanged(int previousStage, int currentStage)
    {
        // Every stage change starts its own coroutine. Overlapping runs are handled by the
        // per-unit checks in the loop.
        StartCoroutine(DespawnNeutralUnitsCoroutine());
    }

    IEnumerator DespawnNeutralUnitsCoroutine()
    {
        // The loop works from a copy because it yields across frames. Enumerating _activeUnits
        // while other code changes it would throw. The network id is kept to notice a
        // NetworkObject that was despawned and reused in the meantime.
        var snapshot = new List<(Unit, ulong)>();
        foreach (var unit in _activeUnits)
        {
            if (unit != null && unit.Team == PlayerTeam.Neutral && !unit.isPlayerCharacter && unit.NetworkObject != null && unit.NetworkObject.IsSpawned)
            {
                snapshot.Add((unit, unit.NetworkObject.NetworkObjectId));
            }
        }

        int despawned = 0;
        foreach (var (unit, id) in snapshot)
        {
            // A unit may have been destroyed, despawned or respawned since the snapshot was taken,
            // so it is rechecked here.
            if (unit == null || unit.NetworkObject == null || !unit.NetworkObject.IsSpawned || unit.NetworkObject.NetworkObjectId != id)
                continue;

            unit.ServerDespawn();

            despawned++;
            // With a batch size of 20, 45 units are despawned over three frames: 20, 20 and then
            // 5.
            if (despawned % despawnBatchSize == 0)
                yield return null;
        }
    }

    void OnDestroy()
    {
        _colliderUnitMap.Clear();
        _activeUnits.Clear();
    }
}
