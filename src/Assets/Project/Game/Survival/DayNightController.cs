using System;
using TorreTo;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Day/night cycle of a match: from the match start, days of dayDuration and nights of nightDuration seconds of
/// session time alternate; the night after day EndlessNightNumber never ends (endless night).
/// The server drives the cycle; every peer reads the state and shows it on the time display.
/// </summary>
public class DayNightController : MatchNetworkObject, IService
{
    public static DayNightController I => ServiceLocator.I.GetService<DayNightController>();

    /// <summary>Raised with the day's number when a day starts.</summary>
    public static event Action<int> OnDayStarted;

    [Tooltip("Length of a day, s")]
    public float dayDuration = 180f;
    [Tooltip("Length of a night, s")]
    public float nightDuration = 90f;
    [Tooltip("The night after this day is endless")]
    [SerializeField] private int endlessNightNumber = 5;

    private readonly NetworkVariable<GameCicleState> _state = new(GameCicleState.Day);
    private readonly NetworkVariable<int> _dayNumber = new(0);
    private readonly NetworkVariable<float> _segmentStartTime = new(0f);
    private readonly NetworkVariable<bool> _isEndlessNight = new(false);

    public GameCicleState CurrentState => _state.Value;
    public int DayNumber => _dayNumber.Value;
    public int EndlessNightNumber => endlessNightNumber;
    /// <summary>Session time at which the current day or night began.</summary>
    public float SegmentStartTime => _segmentStartTime.Value;
    public bool IsEndlessNight => _isEndlessNight.Value;

    private bool _running;

    private static float Now => SessionTimerService.I != null ? SessionTimerService.I.ElapsedTime : Time.timeSinceLevelLoad;

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        _dayNumber.OnValueChanged += HandleDayNumberChanged;
    }

    public override void OnNetworkDespawn()
    {
        _dayNumber.OnValueChanged -= HandleDayNumberChanged;
        base.OnNetworkDespawn();
    }

    protected override void OnMatchStarted()
    {
        base.OnMatchStarted();
        if (!IsServer) return;

        _running = true;
        _isEndlessNight.Value = false;
        StartSegment(GameCicleState.Day, 1);
    }

    private void Update()
    {
        if (_dayNumber.Value <= 0) return;

        float now = Now;
        float elapsed = now - SegmentStartTime;
        float duration = CurrentState == GameCicleState.Day ? dayDuration : nightDuration;

        if (IsServer && _running && !IsEndlessNight && elapsed >= duration)
        {
            if (CurrentState == GameCicleState.Day)
            {
                StartSegment(GameCicleState.Night, DayNumber);
                if (DayNumber >= endlessNightNumber)
                    _isEndlessNight.Value = true;
            }
            else
            {
                StartSegment(GameCicleState.Day, DayNumber + 1);
            }

            elapsed = 0f;
            duration = CurrentState == GameCicleState.Day ? dayDuration : nightDuration;
        }

        TimeDisplayController display = UIManager.I != null ? UIManager.I.dayTimeController : null;
        if (display != null)
            display.UpdateDayNightTimer(Mathf.Max(0f, duration - elapsed), CurrentState, IsEndlessNight);
    }

    private void StartSegment(GameCicleState state, int dayNumber)
    {
        _segmentStartTime.Value = Now;
        _state.Value = state;
        _dayNumber.Value = dayNumber;
    }

    private void HandleDayNumberChanged(int previous, int current)
    {
        if (current > previous)
            OnDayStarted?.Invoke(current);
    }
}
