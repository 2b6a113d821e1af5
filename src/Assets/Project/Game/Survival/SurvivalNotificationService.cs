/*
 * Sends survival alerts for large waves, the last wave, minibosses and final bosses. The alerts go
 * from the server to clients through a client RPC. On each server frame, Update reads the session
 * timer and checks two schedules: the burst start times in the current spawn settings, measured on
 * the spawn service's stage clock, and the end of the last day before the endless night. Boss
 * alerts come from BossModule's spawn event instead. The set of warned burst indices and the
 * last-wave flag stop an alert from repeating; both reset on network spawn, and the burst set also
 * resets whenever the stage clock goes backwards.
 */
using Unity.Netcode;
using TorreTo.Audio;
using UnityEngine;

public partial class SurvivalNotificationService: NetworkBehaviour
{
    [SerializeField] private SoundEvent soundEvent;
    
    public enum NotificationType : byte
    {
        LastWave,
        Miniboss,
        FinalBoss,
        LargeWave
    }

    public static event System.Action<NotificationType> OnNotification;

    /// <summary>
    /// Width of the warning window before an event. A burst warning is sent only if some server
    /// frame lands within these 0.1 s before the burst starts.
    /// </summary>
    private const float AdvanceWarningSeconds = 0.1f;

    /// <summary>
    /// Indices into burstStartTimesSeconds that have already been warned in the current stage.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<int> _notifiedBurstIndices = new System.Collections.Generic.HashSet<int>();
    private bool _lastWaveNotified;
    /// <summary>
    /// Stage clock from the previous frame. A smaller value now means a new stage has started.
    /// </summary>
    private float _lastStageTime;

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        if (IsServer)
        {
            // OnBossSpawned is static, so the handler has to be removed again in OnNetworkDespawn.
            BossModule.OnBossSpawned += HandleBossSpawned;
            _notifiedBurstIndices.Clear();
            _lastWaveNotified = false;
        }
    }

    public override void OnNetworkDespawn()
    {
        if (IsServer)
            BossModule.OnBossSpawned -= HandleBossSpawned;
        base.OnNetworkDespawn();
    }

    private void Update()
    {
        if (!IsServer) return;

        var timer = TorreTo.SessionTimerService.I;
        if (timer == null) return;

        float now = timer.ElapsedTime;

        DetectUpcomingBurst(now);
        DetectUpcomingLastWave(now);
    }

    private void DetectUpcomingBurst(float now)
    {
        var spawnService = SurvivalSpawnService.I;
        if (spawnService == null || spawnService.Settings == null) return;

        var burstTimes = spawnService.Settings.burstStartTimesSeconds;
        if (burstTimes == null) return;

        // Bursts run on stage time (SurvivalSpawnService.EvaluateSpawnCount); a new stage restarts that clock.
        now = spawnService.StageElapsedTime;
        // Example: 200 last frame and 0.5 now means a new stage, so every burst can warn again.
        if (now < _lastStageTime) _notifiedBurstIndices.Clear();
        _lastStageTime = now;

        for (int i = 0; i < burstTimes.Count; i++)
        {
            if (_notifiedBurstIndices.Contains(i)) continue;

            float burstStart = Mathf.Max(0f, burstTimes[i]);
            // The window is [start − 0.1, start). For a burst at 120, a frame at 119.95 warns and
            // a frame at 120.0 does not.
            if (now >= burstStart - AdvanceWarningSeconds && now < burstStart)
            {
                _notifiedBurstIndices.Add(i);
                ServerSendNotification(NotificationType.LargeWave);
            }
        }
    }

    private void DetectUpcomingLastWave(float now)
    {
        // This warning fires once per network spawn; a stage change does not clear the flag.
        if (_lastWaveNotified) return;

        var dayNight = DayNightController.I;
        if (dayNight == null || dayNight.IsEndlessNight) return;

        if (dayNight.CurrentState != GameCicleState.Day) return;
        if (dayNight.DayNumber < dayNight.EndlessNightNumber) return;

        float elapsed = now - dayNight.SegmentStartTime;
        // There is no lower bound here, so any frame after the day has run out also warns.
        // Example: dayDuration 60, segment start 100 and now 159.95 leave 0.05 s, which fires.
        if (dayNight.dayDuration - elapsed <= AdvanceWarningSeconds)
        {
            _lastWaveNotified = true;
            ServerSendNotification(NotificationType.LastWave);
        }
    }

    private void HandleBossSpawned(Unit bossUnit)
    {
        if (bossUnit == null) return;
        var boss = bossUnit.GetComponent<BossModule>();
        if (boss == null) return;
        // Units without a BossModule send nothing.
        ServerSendNotification(boss.IsFinalBoss ? NotificationType.FinalBoss : NotificationType.Miniboss);
    }

    private void ServerSendNotification(NotificationType type)
    {
        // A client RPC can only be sent from the server.
        if (!IsServer) return;
        ShowNotificationClientRpc(type);
    }
}
