/*
 * Plays a spear attack as one coroutine in three timed phases. First it turns the spear toward the
 * target while sliding it along a short path from the owner. Then it re-aims and thrusts it
 * forward by the given range, and finally eases it back to the local pose it had when the attack
 * began. The idle hover tweener is off for the whole attack, and currentAnimation lets a new
 * attack stop the running one after restoring the saved rest pose.
 */
using System.Collections;
using TorreTo.Effects;
using UnityEngine;

public class SpearAnimationController : MonoBehaviour, IWeaponAnimationController
{
    [SerializeField] private float rotateDuration = 0.2f;
    [SerializeField] private float returnDuration = 0.3f;
    [SerializeField] private float thrustDuration = 0.08f;
    
    [SerializeField] private Transform ownerTransform;
    [SerializeField] private Transform spearTransform;
    [SerializeField] private HoverTweener spearHoverTweener;

    private Coroutine currentAnimation;
    private Vector3 restLocalPos;
    private Quaternion restLocalRot;
    /// <summary>
    /// -1 marks that the base durations have not been captured yet; SetAnimationSpeed and
    /// GetAnimationDuration both test for a negative value.
    /// </summary>
    private float baseRotateDuration = -1f;
    private float baseThrustDuration;
    private float baseReturnDuration;
    
    public float ThrustStartDelay => rotateDuration;
    public float ReturnStartDelay => rotateDuration + thrustDuration;
    public float TotalAttackDuration => rotateDuration + thrustDuration + returnDuration;
    
    /// <summary>
    /// Once a speed has been set, this returns the unscaled sum rather than TotalAttackDuration:
    /// after SetAnimationSpeed(2) it still gives 0.58 while TotalAttackDuration gives 0.29.
    /// </summary>
    public float GetAnimationDuration() => baseRotateDuration < 0f ? TotalAttackDuration : baseRotateDuration + baseThrustDuration + baseReturnDuration;

    public void SetAnimationSpeed(float speed)
    {
        // The inspector values are captured only on the first call, so later calls scale from the
        // originals instead of compounding: speed 2 and then speed 4 gives a rotate time of 0.05,
        // not 0.025.
        if (baseRotateDuration < 0f)
        {
            baseRotateDuration = rotateDuration;
            baseThrustDuration = thrustDuration;
            baseReturnDuration = returnDuration;
        }
        rotateDuration  = baseRotateDuration / speed;
        thrustDuration = baseThrustDuration / speed;
        returnDuration  = baseReturnDuration / speed;
    }

    /// <summary>
    /// An attack that is still running is stopped and the spear snapped back to the rest pose that
    /// run recorded, so the new run does not take a mid-thrust pose as its rest pose.
    /// </summary>
    public void PlayAttackAnimation(IDamageable target, float range)
    {
        if (currentAnimation != null)
        {
            StopCoroutine(currentAnimation);
            currentAnimation = null;
            spearTransform.localPosition = restLocalPos;
            spearTransform.localRotation = restLocalRot;
        }

        currentAnimation = StartCoroutine(AttackRoutine(target, range));
    }

    private IEnumerator AttackRoutine(IDamageable target, float range)
    {
        Vector3 startLocalPos = spearTransform.localPosition;
        Quaternion startLocalRot = spearTransform.localRotation;
        restLocalPos = startLocalPos;
        restLocalRot = startLocalRot;
        
        // Отключаем idle-анимацию для tween
        spearHoverTweener.enabled = false;

        Quaternion targetWorldRot = spearTransform.rotation;
        if (TryGetTargetPosition(target, out Vector3 targetPos))
        {
            Vector3 dir = targetPos - spearTransform.position;
            if (dir.sqrMagnitude > 0.0001f)
                targetWorldRot = Quaternion.LookRotation(dir.normalized, Vector3.up);
        }

        float t = 0f;
        Quaternion startWorldRot = spearTransform.rotation;

        // Плавно наводимся на цель (с маленькой траекторией в сторону цели)
        bool doPrepMove = false;
        Vector3 prepWorldPos = Vector3.zero;
        Vector3 prepStartPos = spearTransform.position;

        // The preparatory path starts 1 m above the owner and runs toward the target for at most 1
        // m: a target 5 m away gives a point 1 m along that line. Without an owner or a target,
        // the spear only turns in the first phase.
        if (ownerTransform != null && TryGetTargetPosition(target, out Vector3 prepTargetPos))
        {
            Vector3 from = ownerTransform.position + Vector3.up * 1;
            Vector3 toTarget = prepTargetPos - from;
            float dist0 = toTarget.magnitude;
            if (dist0 > 0.0001f)
            {
                Vector3 dir0 = toTarget / dist0;
                float moveStep = Mathf.Min(dist0, 1f);
                prepWorldPos = from + dir0 * moveStep;
                doPrepMove = true;
                prepStartPos = spearTransform.position;
            }
        }
        
        while (t < rotateDuration)
        {
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / rotateDuration);
            spearTransform.rotation = Quaternion.Slerp(startWorldRot, targetWorldRot, k);
            if (doPrepMove)
                spearTransform.position = Vector3.Lerp(prepStartPos, prepWorldPos, k);
            yield return null;
        }

        spearTransform.rotation = targetWorldRot;
        if (doPrepMove)
            spearTransform.position = prepWorldPos;

        // Точно наводимся на цель после фазы наведения
        if (TryGetTargetPosition(target, out targetPos))
        {
            // The target is looked up again because it may have moved or been destroyed during the
            // turn; if it is gone, the spear keeps the rotation from the first phase.
            Vector3 dir = targetPos - spearTransform.position;
            if (dir.sqrMagnitude > 0.0001f)
                spearTransform.rotation = Quaternion.LookRotation(dir.normalized, Vector3.up);
        }

        Vector3 thrustStartPos = spearTransform.position;
        Vector3 thrustEndPos = thrustStartPos + spearTransform.forward * range;
        
        t = 0f;
        
        while (t < thrustDuration)
        {
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / thrustDuration);
            spearTransform.position = Vector3.Lerp(thrustStartPos, thrustEndPos, k);
            yield return null;
        }

        spearTransform.position = thrustEndPos;

        // --- Возврат в исходное (локальное) положение ---
        
        t = 0f;
        // The return is interpolated in local space toward the pose saved at the start, so it ends
        // at the rest pose relative to the parent even if the parent moved.
        Vector3 returnStartLocalPos = spearTransform.localPosition;
        Quaternion returnStartLocalRot = spearTransform.localRotation;
        
        while (t < returnDuration)
        {
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / returnDuration);
            spearTransform.localPosition = Vector3.Lerp(returnStartLocalPos, startLocalPos, k);
            spearTransform.localRotation = Quaternion.Slerp(returnStartLocalRot, startLocalRot, k);
            yield return null;
        }
        
        spearTransform.localPosition = startLocalPos;
        spearTransform.localRotation = startLocalRot;
        
        currentAnimation = null;
        
        // Включаем idle-анимацию обратно
        spearHoverTweener.enabled = true;
    }

    private bool TryGetTargetPosition(IDamageable target, out Vector3 pos)
    {
        // The separate null test makes a destroyed Unity component count as no target, because
        // Unity's overloaded != treats it as null. Aim points lie 1 m above the target's pivot.
        if (target is Component targetComponent && targetComponent != null)
        {
            pos = targetComponent.transform.position + Vector3.up * 1f;
            return true;
        }
        pos = Vector3.zero;
        return false;
    }
}
