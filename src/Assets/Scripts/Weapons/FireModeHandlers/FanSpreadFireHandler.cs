/*
 * Fires a horizontal fan of shots in a single frame. The aim direction from the weapon to the
 * target is flattened onto the ground plane; when there is no live target and ForceShot is set,
 * the weapon's forward direction at Range is used instead. Each shot gets a yaw offset, spread
 * evenly and centred on that direction, which is written into ShotEndPositionOverride before the
 * shot fires. The override is cleared when the loop ends or when a shot fails.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Обработчик режима стрельбы FanSpread - пули под углом много раз.
/// </summary>
public class FanSpreadFireHandler : IFireModeHandler
{
    public IEnumerator ExecuteShots(int shots, IDamageable target, IWeaponFireContext ctx)
    {
        bool forceShots = ctx.ForceShot;
        bool targetValid = target != null && target.IsAlive;
        if (!targetValid && !forceShots) yield break;

        Vector3 start = ctx.WeaponTransform.position;
        Vector3 end = targetValid ? DamageableAimPoint.Get(target) : start + ctx.WeaponTransform.forward * ctx.Range;

        // --- 1. Dir + dist в горизонтальной плоскости ---
        Vector3 dir = end - start;
        dir.y = 0;
        float dist = dir.magnitude;

        // Защита от нулевого направления или NaN
        if (dist < 0.001f)
        {
            dir = ctx.WeaponTransform.forward;
            dir.y = 0;
            dist = dir.magnitude;
            if (dist < 0.001f) { dir = Vector3.forward; dist = 1f; }
            else dir /= dist;
        }
        else
        {
            dir /= dist;
        }

        // --- 2. Пропорциональное распределение углов по FanSpreadMaxAngle ---
        float maxAngle = ctx.FanSpreadMaxAngle;
        float step = ctx.FanSpreadAngleStep;
        // The spread is capped by maxAngle: with 5 shots, a step of 10 and a max of 30, the spread
        // is 30, shots are 7.5 degrees apart, and they fire at -15, -7.5, 0, 7.5 and 15.
        float totalSpread = Mathf.Min((shots > 1) ? (shots - 1) * step : 0f, maxAngle);
        float stepAngle = (shots > 1) ? (totalSpread / (shots - 1)) : 0f;
        float totalHalf = totalSpread * 0.5f;

        // --- 3. Выполняем выстрелы ---
        for (int i = 0; i < shots; i++)
        {
            float angle = (shots > 1) ? (-totalHalf + i * stepAngle) : 0f;
            Vector3 newDir = Quaternion.Euler(0, angle, 0) * dir;
            // Every fan point keeps the same horizontal distance and takes the aim point's height.
            Vector3 targetPos = start + (newDir * dist);
            targetPos.y = end.y;

            ctx.ShotEndPositionOverride = targetPos;

            bool didShoot = false;
            // The range check uses the real target rather than the rotated point, so every shot in
            // the fan passes or fails it together.
            if (targetValid && Vector3.Distance(start, DamageableAimPoint.Get(target)) <= ctx.Range)
            {
                ctx.InvokeAttackCast();
                ctx.DoSingleShot(target);
                didShoot = true;
            }
            if (!didShoot && forceShots)
            {
                didShoot = ctx.TryDoShotWithoutLiveTarget();
            }
            if (!didShoot)
            {
                ctx.ShotEndPositionOverride = null;
                yield break;
            }
        }

        ctx.ShotEndPositionOverride = null;
        yield break;
    }
}
