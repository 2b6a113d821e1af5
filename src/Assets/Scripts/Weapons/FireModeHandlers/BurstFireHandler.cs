using System.Collections;
using UnityEngine;

/// <summary>
/// Обработчик режима стрельбы Burst - последовательный выстрел на весь burst.
/// </summary>
public class BurstFireHandler : IFireModeHandler
{
    /// <summary>
    /// Up to shots shots, ShotInterval apart. The first shot that cannot fire ends the whole burst.
    /// </summary>
    public IEnumerator ExecuteShots(int shots, IDamageable target, IWeaponFireContext ctx)
    {
        bool forceShots = ctx.ForceShot;
        for (int s = 0; s < shots; s++)
        {
            // Для игрока: перед каждым выстрелом пересканируем цели рядом с пушкой
            if (ctx.Owner != null && ctx.Owner.isPlayerCharacter)
            {
                // If the rescan finds nothing, the previous target is kept.
                ctx.ScanForTarget(force: true);
                if (ctx.CurrentTarget != null)
                {
                    target = ctx.CurrentTarget;
                }
            }

            bool targetValid = target != null && target.IsAlive;
            bool didShoot = false;

            if (targetValid)
            {
                // Range is measured from the weapon to the aim point. Out of range counts as not
                // shooting.
                float dist = Vector3.Distance(ctx.WeaponTransform.position, DamageableAimPoint.Get(target));
                if (dist <= ctx.Range)
                {
                    ctx.InvokeAttackCast();
                    ctx.DoSingleShot(target); // target гарантированно IDamageable, не null
                    didShoot = true;
                }
            }

            // Фоллбэк: если цели нет (в т.ч. после смерти), всё равно спавним пулю в point air впереди
            if (!didShoot && forceShots)
            {
                didShoot = ctx.TryDoShotWithoutLiveTarget();
            }

            // Any remaining shots are dropped.
            if (!didShoot) yield break;

            if (s < shots - 1)
            {
                yield return new WaitForSeconds(ctx.ShotInterval);
            }
        }
    }
}
