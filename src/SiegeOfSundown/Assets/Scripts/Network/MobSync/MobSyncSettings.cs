/*
 * Holds mob synchronization tuning values as a data asset; MobSyncManager reads
 * SimulationFrequency from it to set the A* timestep.
 */
using UnityEngine;

/// <summary>
/// Настройки синхронизации игровых классов (мобов/NPC) между сервером и клиентами.
/// Создаётся через Create → Siege of Sundown/Mob Sync Settings.
/// </summary>
[CreateAssetMenu(fileName = "MobSyncSettings", menuName = "Siege of Sundown/Mob Sync Settings")]
public class MobSyncSettings : ScriptableObject
{
    [Header("Experimental")]
    [Tooltip("Если включено — коррекции позиции отправляются ТОЛЬКО для боссов (unit.isBoss), без AOI-фильтрации (на всю сцену)")]
    public bool BossOnlySync;

    [Header("Position Correction")]
    [Tooltip("Интервал отправки коррекции позиции с сервера (сек)")]
    [Range(0.25f, 5f)]
    public float CorrectionInterval = 1f;

    [Tooltip("Максимальная дистанция расхождения, при которой клиент плавно интерполирует к серверной позиции")]
    [Range(0.1f, 5f)]
    public float SmoothCorrectionThreshold = 2f;

    /// <summary>
    /// The inspector ranges of this field and SmoothCorrectionThreshold overlap between 2 and 5, so
    /// the ranges alone do not keep the teleport threshold above the smooth one.
    /// </summary>
    [Tooltip("Если расхождение больше этого порога — телепорт вместо интерполяции")]
    [Range(2f, 20f)]
    public float TeleportCorrectionThreshold = 5f;

    [Tooltip("Скорость интерполяции при плавной коррекции (exp decay sharpness)")]
    [Range(1f, 30f)]
    public float CorrectionSharpness = 8f;

    [Header("Area of Interest")]
    [Tooltip("Ближняя зона: мобы получают коррекции с основным интервалом")]
    [Range(5f, 50f)]
    public float AoiNearRadius = 25f;

    /// <summary>
    /// The ranges for the near and far radii overlap between 20 and 50 in the same way, so the
    /// inspector does not stop the far radius from being set below the near one.
    /// </summary>
    [Tooltip("Дальняя зона: мобы получают коррекции с увеличенным интервалом. За пределами — не отправляются")]
    [Range(20f, 150f)]
    public float AoiFarRadius = 75f;

    /// <summary>
    /// With the defaults the far-zone interval works out to 1 s × 3 = 3 s.
    /// </summary>
    [Tooltip("Множитель интервала коррекции для дальней зоны (CorrectionInterval × множитель)")]
    [Range(1f, 10f)]
    public float AoiFarIntervalMultiplier = 3f;

    /// <summary>
    /// At the default 30 Hz, MobSyncManager sets a timestep of about 0.0333 s; with 0 it skips the
    /// change.
    /// </summary>
    [Header("A* Simulation")]
    [Tooltip("Фиксированная частота симуляции FollowerEntity (Гц). 0 = не менять (использовать дефолт A*)")]
    [Range(0, 60)]
    public int SimulationFrequency = 30;
}
