/*
 * Drives hero-only feedback players on top of the base unit VFX container. It handles one-shot
 * effects, timed effects that stop after a duration, a barrier that can be hidden after a delay,
 * and a slide effect that follows the parent movement controller. Timed effects store an end time
 * on the session clock, and Update stops them once that time is reached. Update also polls the
 * movement controller each frame and starts or stops the slide effect only on changes. OnDisable
 * stops the slide effect and cancels any pending barrier hide.
 */
using DG.Tweening;
using MoreMountains.Feedbacks;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class HeroViewInternalVFXContainer : UnitViewInternalVFXContainer
{
    /// <summary>
    /// Values map to player fields in GetHeroVFXPlayer and PlayHeroVFX; Barrier has no value here
    /// and is driven only through its own methods.
    /// </summary>
    public enum HeroVFXType
    {
        None,
        Drop_Item_HP,
        Drop_Item_Speed_Effect,
        Shield,
        Drop_Item_Exp_Effect,
        Drop_Item_Attack_Effect,
        Slide_VFX
    }

    public MMF_Player Drop_Item_HP;
    public MMF_Player Drop_Item_Speed_Effect;
    public MMF_Player Shield;
    public MMF_Player Barrier;
    public MMF_Player Drop_Item_Exp_Effect;
    public MMF_Player Drop_Item_Attack_Effect;
    public MMF_Player Slide_VFX;

    private Coroutine _barrierHideRoutine;
    /// <summary>
    /// Speeds at or below this count as standing still, so sliding at rest shows no effect.
    /// </summary>
    private const float SlideSpeedEpsilon = 0.01f;
    /// <summary>
    /// End time for each timed effect, in the units returned by GetSessionTime.
    /// </summary>
    private readonly Dictionary<HeroVFXType, float> _timedVfxEndTimes = new Dictionary<HeroVFXType, float>();
    /// <summary>
    /// Reusable buffer that lets Update remove expired entries after it finishes iterating the
    /// dictionary, since changing a Dictionary during enumeration throws.
    /// </summary>
    private readonly List<HeroVFXType> _expiredVfxTypes = new List<HeroVFXType>(4);
    /// <summary>
    /// Effects playing under a timer; a repeat request for one of them extends the timer instead of
    /// replaying it.
    /// </summary>
    private readonly HashSet<HeroVFXType> _activeVfxTypes = new HashSet<HeroVFXType>();
    private FreeLookKinematicController _movementController;
    private bool _isSlideVfxPlaying;

    /// <summary>
    /// Проигрывает VFX на хиро-стороне с опциональной длительностью.
    /// durationSeconds &lt;= 0 — разовый эффект (без таймера, без тикания Update).
    /// </summary>
    public void LocalReceivePlayHeroVFX(HeroVFXType type, float durationSeconds)
    {
        if (type == HeroVFXType.None)
            return;

        // A non-positive duration clears any timer so Update will not stop the effect later, then
        // plays it once.
        if (durationSeconds <= 0f)
        {
            _timedVfxEndTimes.Remove(type);
            _activeVfxTypes.Remove(type);
            PlayHeroVFX(type);
            return;
        }

        // Example: Shield for 5 s at time 10 plays and ends at 15; Shield for 5 s again at time 12
        // does not replay, and the end moves to 17.
        if (!_activeVfxTypes.Contains(type))
        {
            PlayHeroVFX(type);
            _activeVfxTypes.Add(type);
        }

        UpdateVfxDuration(type, durationSeconds);
    }

    private void Update()
    {
        UpdateSlideVFXState();

        if (_timedVfxEndTimes.Count == 0)
            return;

        float now = GetSessionTime();
        _expiredVfxTypes.Clear();
        foreach (var kv in _timedVfxEndTimes)
        {
            // The comparison is inclusive, so an effect ending at 15 stops on the first frame
            // where the clock reads 15 or later.
            if (now >= kv.Value)
                _expiredVfxTypes.Add(kv.Key);
        }

        for (int i = 0; i < _expiredVfxTypes.Count; i++)
        {
            var type = _expiredVfxTypes[i];
            StopHeroVFX(type);
            _timedVfxEndTimes.Remove(type);
            _activeVfxTypes.Remove(type);
        }
    }

    private void UpdateVfxDuration(HeroVFXType type, float durationSeconds)
    {
        if (durationSeconds > 0f)
            _timedVfxEndTimes[type] = GetSessionTime() + durationSeconds;
        else
            _timedVfxEndTimes.Remove(type);
    }

    private float GetSessionTime()
    {
        // Uses the session's elapsed time while that service exists and is spawned, otherwise
        // Unity's Time.time.
        if (TorreTo.SessionTimerService.I != null && TorreTo.SessionTimerService.I.IsSpawned)
            return TorreTo.SessionTimerService.I.ElapsedTime;

        return Time.time;
    }

    private void UpdateSlideVFXState()
    {
        if (Slide_VFX == null)
            return;

        // The controller lookup is cached after the first successful find.
        if (_movementController == null)
            _movementController = GetComponentInParent<FreeLookKinematicController>();

        bool shouldPlaySlide = _movementController.IsSliding &&
                               _movementController.CurrentSpeed > SlideSpeedEpsilon;

        // Play and Stop are called only when the state changes, so the feedback is not restarted
        // every frame.
        if (shouldPlaySlide == _isSlideVfxPlaying)
            return;

        _isSlideVfxPlaying = shouldPlaySlide;

        if (shouldPlaySlide)
            Slide_VFX.PlayFeedbacks();
        else
            Slide_VFX.StopFeedbacks();
    }

    private void OnDisable()
    {
        // Resetting the flag means the first Update after re-enabling replays the slide if the
        // hero is still sliding.
        _isSlideVfxPlaying = false;
        if (Slide_VFX != null)
            Slide_VFX.StopFeedbacks();

        if (_barrierHideRoutine != null)
        {
            StopCoroutine(_barrierHideRoutine);
            _barrierHideRoutine = null;
        }
    }

    /// <summary>
    /// Включает щит-барьер. Отменяет отложенный вызов HideBarrier, если он запланирован.
    /// </summary>
    public void ShowBarrier()
    {
        if (Barrier == null)
            return;

        // Cancelling a pending hide stops an earlier HideBarrier(delay) from switching off the
        // barrier that was just shown.
        if (_barrierHideRoutine != null)
        {
            StopCoroutine(_barrierHideRoutine);
            _barrierHideRoutine = null;
        }

        Barrier.gameObject.SetActive(true);
    }

    /// <summary>
    /// Выключает щит-барьер с задержкой (сек). delay &lt;= 0 — мгновенно.
    /// </summary>
    public void HideBarrier(float delay)
    {
        if (Barrier == null)
            return;

        // A new hide replaces any pending one, so the latest call wins: HideBarrier(3) then
        // HideBarrier(1) hides one second after the second call.
        if (_barrierHideRoutine != null)
        {
            StopCoroutine(_barrierHideRoutine);
            _barrierHideRoutine = null;
        }

        if (delay <= 0f)
        {
            Barrier.gameObject.SetActive(false);
            return;
        }

        _barrierHideRoutine = StartCoroutine(HideBarrierDelayed(delay));
    }

    private IEnumerator HideBarrierDelayed(float delay)
    {
        yield return new WaitForSeconds(delay);
        if (Barrier != null)
            Barrier.gameObject.SetActive(false);
        // Clears the handle so later calls do not try to stop a routine that has finished.
        _barrierHideRoutine = null;
    }

    /// <summary>
    /// Разовый VFX попадания пули в щит (проиграть барьер один раз).
    /// </summary>
    public void PlayBarrierHitVFX()
    {
        Barrier.PlayFeedbacks();
    }

    /// <summary>
    /// Used when stopping effects; None and values not listed return null, which StopHeroVFX
    /// ignores.
    /// </summary>
    private MMF_Player GetHeroVFXPlayer(HeroVFXType type)
    {
        switch (type)
        {
            case HeroVFXType.Drop_Item_HP:
                return Drop_Item_HP;
            case HeroVFXType.Drop_Item_Speed_Effect:
                return Drop_Item_Speed_Effect;
            case HeroVFXType.Drop_Item_Exp_Effect:
                return Drop_Item_Exp_Effect;
            case HeroVFXType.Drop_Item_Attack_Effect:
                return Drop_Item_Attack_Effect;
            case HeroVFXType.Shield:
                return Shield;
            case HeroVFXType.Slide_VFX:
                return Slide_VFX;
            default:
                return null;
        }
    }

    private void StopHeroVFX(HeroVFXType type)
    {
        MMF_Player player = GetHeroVFXPlayer(type);
        if (player != null)
            player.StopFeedbacks();
    }

    /// <summary>
    /// Plays once with no timer bookkeeping; an unassigned player is skipped.
    /// </summary>
    public void PlayHeroVFX(HeroVFXType type)
    {
        switch (type)
        {
            case HeroVFXType.Drop_Item_HP:
                if (Drop_Item_HP != null) Drop_Item_HP.PlayFeedbacks();
                break;
            case HeroVFXType.Drop_Item_Speed_Effect:
                if (Drop_Item_Speed_Effect != null) Drop_Item_Speed_Effect.PlayFeedbacks();
                break;
            case HeroVFXType.Drop_Item_Exp_Effect:
                if (Drop_Item_Exp_Effect != null) Drop_Item_Exp_Effect.PlayFeedbacks();
                break;
            case HeroVFXType.Drop_Item_Attack_Effect:
                if (Drop_Item_Attack_Effect != null) Drop_Item_Attack_Effect.PlayFeedbacks();
                break;
            case HeroVFXType.Shield:
                if (Shield != null) Shield.PlayFeedbacks();
                break;
            case HeroVFXType.Slide_VFX:
                if (Slide_VFX != null) Slide_VFX.PlayFeedbacks();
                break;
        }
    }
}
