/*
 * Fires at up to shots distinct targets in random order, all in one frame. If the scan finds
 * nothing, a player character falls back to its last target. With ForceShot, shots beyond the
 * target count, or at dead picks, fall back to shots without a live target. ExecuteShots only
 * wraps Execute for the coroutine interface.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Обработчик режима стрельбы MultiTarget - каждый выстрел в случайную цель.
/// </summary>
public class MultiTargetFireHandler : IFireModeHandler
{
    public void Execute(int shots, IWeaponFireContext ctx)
    {
        List<IDamageable> targets = ctx.GatherAvailableTargets();

        bool forceShots = ctx.ForceShot;
        if (targets.Count == 0 && ctx.Owner != null && ctx.Owner.isPlayerCharacter && ctx.LastTarget != null)
        {
            targets = new List<IDamageable> { ctx.LastTarget };
        }
        if (targets.Count == 0 && !forceShots) return;

        // Without ForceShot, the shot count is capped by the target count: 5 shots and 3 targets
        // give 3.
        int actualShots = forceShots ? shots : Mathf.Min(shots, targets.Count);

        // Fisher-Yates shuffle: the integer Random.Range includes i and excludes Count, so every
        // ordering is equally likely.
        for (int i = 0; i < targets.Count; i++)
        {
            int random = Random.Range(i, targets.Count);
            (targets[i], targets[random]) = (targets[random], targets[i]);
        }

        for (int i = 0; i < actualShots; i++)
        {
            IDamageable chosen = i < targets.Count ? targets[i] : null;
            // A target with a null Transform is treated as not alive.
            bool chosenAlive = chosen != null && chosen.IsAlive && chosen.Transform != null;
            bool didShoot = false;
            if (chosenAlive)
            {
                ctx.InvokeAttackCast();
                ctx.DoSingleShot(chosen);
                didShoot = true;
            }
            if (!didShoot && forceShots)
            {
                didShoot = ctx.TryDoShotWithoutLiveTarget();
            }
        }
    }

    public IEnumerator ExecuteShots(int shots, IDamageable target, IWeaponFireContext ctx)
    {
        Execute(shots, ctx);
        yield break;
    }
}
