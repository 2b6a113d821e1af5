/*
 * Runs a networked match clock that the server controls and every peer can read. The server keeps
 * three network variables: whether the clock is running, the server time when the current run
 * began, and the seconds gathered before that run. Each peer derives the elapsed time from these
 * and its own view of server time. The match start hook begins the clock. The server also
 * publishes whole minutes, which every peer forwards to a static event, and each peer locally
 * reports every new whole second to the quest event bus.
 */
using System;
using Unity.Netcode;
using UnityEngine;

namespace TorreTo
{
    [RequireComponent(typeof(NetworkObject))]
    [DisallowMultipleComponent]
    public class SessionTimerService : MatchNetworkObject, IService
    {
        public static SessionTimerService I => ServiceLocator.I.GetService<SessionTimerService>();

        private readonly NetworkVariable<int> _elapsedMinutesNet = new(0);
        /// <summary>
        /// Local to each peer and not cleared by ResetTimer, so after a reset the seconds event
        /// resumes only once elapsed time passes the previous highest second.
        /// </summary>
        private int _lastRaisedSecond = -1;

        public static event Action<int> OnMinuteElapsed;

        private readonly NetworkVariable<bool> _isRunningNet = new(false);
        private readonly NetworkVariable<double> _timerStartServerTimeNet = new(0d);
        /// <summary>
        /// Seconds counted by earlier runs. StopTimer folds the current run into this value, so a
        /// later StartTimer resumes instead of restarting.
        /// </summary>
        private readonly NetworkVariable<double> _elapsedBeforeRunNet = new(0d);

        // Текущее прошедшее время в секундах
        public float ElapsedTime
        {
            get
            {
                double elapsedServerSeconds = _elapsedBeforeRunNet.Value;
                // Example: the clock was stopped earlier at 90 s, started again at server time
                // 500, and is read at 530, giving 90 + (530 - 500) = 120 s.
                if (_isRunningNet.Value) elapsedServerSeconds += GetCurrentServerNetworkTime() - _timerStartServerTimeNet.Value;
                return Mathf.Max(0f, (float)elapsedServerSeconds);
            }
        }

        public int ElapsedMinutes => _elapsedMinutesNet.Value;

        // Статус таймера
        public bool IsRunning => _isRunningNet.Value;

        // Форматированная строка времени (MM:SS)
        public string FormattedTime
        {
            get
            {
                float time = ElapsedTime;
                int minutes = Mathf.FloorToInt(time / 60f);
                // Minutes are not wrapped at 60, so 3725 s shows as "62:05", while the hours
                // variant shows "01:02:05".
                int seconds = Mathf.FloorToInt(time % 60f);
                return $"{minutes:00}:{seconds:00}";
            }
        }

        // Форматированная строка времени с часами (HH:MM:SS)
        public string FormattedTimeWithHours
        {
            get
            {
                float time = ElapsedTime;
                int hours = Mathf.FloorToInt(time / 3600f);
                int minutes = Mathf.FloorToInt((time % 3600f) / 60f);
                int seconds = Mathf.FloorToInt(time % 60f);
                return $"{hours:00}:{minutes:00}:{seconds:00}";
            }
        }

        #region Unity Lifecycle

        public override void OnNetworkSpawn()
        {
            // Subscribed on every peer and removed again in OnNetworkDespawn.
            _elapsedMinutesNet.OnValueChanged += OnMinutesChanged;

            // The server begins each spawn with a cleared, stopped clock. It runs only after
            // OnMatchStarted calls StartTimer.
            if (IsServer)
            {
                _elapsedBeforeRunNet.Value = 0d;
                _timerStartServerTimeNet.Value = GetCurrentServerNetworkTime();
                _elapsedMinutesNet.Value = 0;
                _isRunningNet.Value = false;
            }

            base.OnNetworkSpawn();
        }

        public override void OnNetworkDespawn()
        {
            _elapsedMinutesNet.OnValueChanged -= OnMinutesChanged;
            base.OnNetworkDespawn();
        }

        protected override void OnMatchStarted()
        {
            StartTimer();
        }

        private void Update()
        {
            if (!IsSpawned)
                return;

            if (IsServer && _isRunningNet.Value)
            {
                // Minutes are only ever raised here, so the count goes back down only through
                // ResetTimer.
                int currentMinutes = Mathf.FloorToInt(ElapsedTime / 60f);
                if (currentMinutes > _elapsedMinutesNet.Value)
                    _elapsedMinutesNet.Value = currentMinutes;
            }

            if (_isRunningNet.Value)
            {
                int currentSecond = Mathf.FloorToInt(ElapsedTime);
                // If one frame spans several seconds, only one event is raised, carrying the
                // current elapsed time. Second 0 is never reported.
                if (currentSecond > _lastRaisedSecond && currentSecond > 0)
                {
                    _lastRaisedSecond = currentSecond;
                    QuestEventBus.RaiseSessionTimeElapsed(ElapsedTime);
                }
            }
        }

        #endregion

        #region Event Handlers

        private void OnMinutesChanged(int previousValue, int newValue)
        {
            OnMinuteElapsed?.Invoke(newValue);
        }

        #endregion

        #region Public Methods

        [ContextMenu("Start Timer (Server Only)")]
        public void StartTimer()
        {
            if (!IsServer)
            {
                Debug.LogWarning("[SessionTimerService] StartTimer можно вызывать только на сервере.");
                return;
            }

            // The start time is set here but the gathered seconds are kept, so starting after
            // StopTimer continues from the stopped value.
            if (_isRunningNet.Value)
            {
                Debug.LogWarning("[SessionTimerService] Таймер уже запущен.");
                return;
            }

            _timerStartServerTimeNet.Value = GetCurrentServerNetworkTime();
            _isRunningNet.Value = true;
            Debug.Log("[SessionTimerService] Таймер запущен.");
        }

        public void StopTimer()
        {
            if (!IsServer)
            {
                Debug.LogWarning("[SessionTimerService] StopTimer можно вызывать только на сервере.");
                return;
            }

            if (!_isRunningNet.Value)
            {
                Debug.LogWarning("[SessionTimerService] Таймер уже остановлен.");
                return;
            }

            // Read before clearing the running flag, because ElapsedTime includes the current run
            // only while the clock is running.
            _elapsedBeforeRunNet.Value = ElapsedTime;
            _isRunningNet.Value = false;
            Debug.Log($"[SessionTimerService] Таймер остановлен на {FormattedTime}.");
        }

        public void ResetTimer()
        {
            if (!IsServer)
            {
                Debug.LogWarning("[SessionTimerService] ResetTimer можно вызывать только на сервере.");
                return;
            }

            // Setting the minute count to zero changes the network variable, so OnMinuteElapsed
            // fires with 0 if the count was above zero.
            _elapsedBeforeRunNet.Value = 0d;
            _timerStartServerTimeNet.Value = GetCurrentServerNetworkTime();
            _elapsedMinutesNet.Value = 0;
            _isRunningNet.Value = false;
            Debug.Log("[SessionTimerService] Таймер сброшен.");
        }

        private double GetCurrentServerNetworkTime()
        {
            // Falls back to the local unscaled clock when networking is not listening, so values
            // read then are not on the server's timeline.
            if (NetworkManager != null && NetworkManager.IsListening)
                return NetworkManager.ServerTime.Time;
            return Time.unscaledTimeAsDouble;
        }

        public void RestartTimer()
        {
            // Reset followed by start begins a new run from zero. This also works while the clock
            // is running, because ResetTimer clears the running flag before StartTimer checks it.
            ResetTimer();
            StartTimer();
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
        }

        #endregion
    }
}
