/*
 * Polls the day-night state every frame. When it goes from Night to Day, it spawns coinsOnMorning
 * local coins through CoinDropService at a point verticalOffset above this object. With
 * triggerOnlyOnce, only the first morning spawns coins.
 */
using UnityEngine;

[DisallowMultipleComponent]
[System.Obsolete("MorningCoinEmitter is deprecated. Use a different mechanism for morning coin emission.")]
public class MorningCoinEmitter : MonoBehaviour
{
    [Min(0)]
    public int coinsOnMorning = 5;

    [Tooltip("Однократно ли сработает в первый рассвет (true) или каждое утро (false)")]
    public bool triggerOnlyOnce = false;

    [Tooltip("Смещение вверх для спавна центра")]
    public float verticalOffset = 0f;

    private bool _hasTriggeredOnce = false;
    private GameCicleState _lastState;

    void Start()
    {
        // Starting from the current state keeps a scene that opens in daytime from counting as a
        // dawn.
        if (DayNightController.I != null)
            _lastState = DayNightController.I.CurrentState;
    }

    void Update()
    {
        if (DayNightController.I == null || CoinDropService.I == null)
            return;

        GameCicleState current = DayNightController.I.CurrentState;
        if (_lastState == GameCicleState.Night && current == GameCicleState.Day)
        {
            if (!(triggerOnlyOnce && _hasTriggeredOnce))
            {
                Vector3 spawnCenter = transform.position + Vector3.up * verticalOffset;
                CoinDropService.I.SpawnLocalCoins(spawnCenter, coinsOnMorning);
                _hasTriggeredOnce = true;
            }
        }
        // Stored every frame, so each Night-to-Day change is seen on exactly one frame.
        _lastState = current;
    }
}
