/*
 * Plays a sword slash as one coroutine. The sword jumps to one end of an arc around its local X
 * angle, sweeps to the other end along arcProgressCurve, then returns linearly to its starting
 * angle, with the idle hover tweener off meanwhile. A new attack stops the running one and
 * restores the saved angles first, and SetAnimationSpeed rescales both phase durations from the
 * values it first captured.
 */
using System.Collections;
using TorreTo.Effects;
using UnityEngine;

public class SwordAnimationController : MonoBehaviour, IWeaponAnimationController
{    
    [SerializeField] private float slashDuration = 0.25f;
    [SerializeField] private float returnDuration = 0.2f;

    [SerializeField] private float arcAngleDegrees = 110f;

    /// <summary>
    /// Keyframe arguments are time, value, in tangent and out tangent: a slope of 2.5 at the start
    /// and 0.2 at the end make the sweep fast early and slow into its end.
    /// </summary>
    [SerializeField] private AnimationCurve arcProgressCurve = new AnimationCurve(
        new Keyframe(0f, 0f, 0f, 2.5f),
        new Keyframe(1f, 1f, 0.2f, 0f));

    [SerializeField] private Transform swordTransform;
    [SerializeField] private HoverTweener swordHoverTweener;
    
    private Coroutine currentAnimation;
    private Vector3 restEuler;
    private float baseSlashDuration = -1f;
    private float baseReturnDuration;
    
    /// <summary>
    /// The hit point is half of the current slash time: 0.125 s with the default 0.25 s.
    /// </summary>
    public float HitStartDelay => slashDuration * 0.5f; //Сastpoint 
    public float TotalAttackDuration => slashDuration + returnDuration;
    
    public float GetAnimationDuration() => baseSlashDuration < 0f ? TotalAttackDuration : baseSlashDuration + baseReturnDuration;

    public void SetAnimationSpeed(float speed)
    {
        if (baseSlashDuration < 0f)
        {
            baseSlashDuration = slashDuration;
            baseReturnDuration = returnDuration;
        }
        slashDuration = baseSlashDuration / speed;
        returnDuration = baseReturnDuration / speed;
    }

    public void PlayAttackAnimation(IDamageable target, float range)
    {
        if (currentAnimation != null)
        {
            StopCoroutine(currentAnimation);
            currentAnimation = null;
            (swordTransform != null ? swordTransform : transform).localEulerAngles = restEuler;
        }

        currentAnimation = StartCoroutine(SlashRoutine());
    }
    
    private IEnumerator SlashRoutine()
    {
        // Without an assigned sword transform, the component's own transform is animated, here and
        // in the restore on interruption.
        Transform tTransform = swordTransform != null ? swordTransform : transform;
        Vector3 startEuler = tTransform.localEulerAngles;
        restEuler = startEuler;

        // localEulerAngles reports 0 to 360, so X is mapped to -180..180 first: a rest angle of
        // 350 becomes -10, and the default 110-degree arc runs from -65 to 45 rather than around
        // 350.
        float baseX = NormalizeAngle(startEuler.x);

        if (swordHoverTweener != null)
            swordHoverTweener.enabled = false;
        
        float half = arcAngleDegrees * 0.5f;
        float startArc = -half;
        float endArc = half;

        float startArcX = baseX + startArc;
        float endArcX = baseX + endArc;

        tTransform.localEulerAngles = new Vector3(startArcX, startEuler.y, startEuler.z);

        // Выход (замах)
        float t = 0f;
        while (t < slashDuration)
        {
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / slashDuration);
            // The curve value is clamped, so a curve edited to overshoot cannot swing past the arc
            // ends; without a curve the sweep is linear.
            float prog = (arcProgressCurve != null)
                ? Mathf.Clamp01(arcProgressCurve.Evaluate(k))
                : k;
            float aTriggerX = Mathf.Lerp(startArcX, endArcX, prog);
            tTransform.localEulerAngles = new Vector3(aTriggerX, startEuler.y, startEuler.z);
            yield return null;
        }

        tTransform.localEulerAngles = new Vector3(endArcX, startEuler.y, startEuler.z);

        // Возврат в исходное положение
        t = 0f;
        float returnStartX = endArcX;
        float returnTargetX = baseX;

        while (t < returnDuration)
        {
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / returnDuration);
            float aCurrentX = Mathf.Lerp(returnStartX, returnTargetX, k);
            tTransform.localEulerAngles = new Vector3(aCurrentX, startEuler.y, startEuler.z);
            yield return null;
        }

        // The final X is the normalized angle, which gives the same orientation as the stored one.
        tTransform.localEulerAngles = new Vector3(baseX, startEuler.y, startEuler.z);
        
        currentAnimation = null;
        
        // Включаем idle-анимацию обратно
        if (swordHoverTweener != null)
            swordHoverTweener.enabled = true;
    }

    private static float NormalizeAngle(float angle)
    {
        return Mathf.Repeat(angle + 180f, 360f) - 180f;
    }

    /// <summary>Ease-out-in: быстрый старт, замедление к середине, ускорение к концу.</summary>
    private static float EaseOutIn(float t)
    {
        if (t < 0.5f)
        {
            float u = t * 2f;
            return 0.5f * (1f - (1f - u) * (1f - u));
        }
        float v = (t - 0.5f) * 2f;
        return 0.5f + 0.5f * (v * v);
    }
}
