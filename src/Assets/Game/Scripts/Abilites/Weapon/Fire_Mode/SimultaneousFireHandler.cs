/*
 * Fires up to shots shots in one frame with no yield between them, rescanning targets before each
 * shot for player units and stopping at the first shot that cannot be fired.
 */
using System.Collections;
using UnityEngine;

public class SimultaneousFireHandler : IFireModeHandler
{
	public IEnumerator ExecuteShots(int shots, IDamageable target, IWeaponFireContext ctx)
	{
		bool forceFirstShot = ctx.ForceShot;

		for (int i = 0; i < shots; i++)
		{
			if (ctx.Owner != null && ctx.Owner.isPlayerCharacter)
			{
				ctx.ScanForTarget(true);
				if (ctx.CurrentTarget != null)
					target = ctx.CurrentTarget;
			}

			bool targetValid = target != null && target.IsAlive;
			bool shotFired = false;

			if (targetValid)
			{
				float distSqr = (ctx.WeaponTransform.position - DamageableAimPoint.Get(target)).sqrMagnitude;
				// Compares squared distances, so no square root is taken; a range of 5 accepts
				// targets up to 25 squared units away.
				if (distSqr <= ctx.Range * ctx.Range)
				{
					ctx.InvokeAttackCast();
					ctx.DoSingleShot(target);
					shotFired = true;
				}
			}

			if (!shotFired && forceFirstShot)
				shotFired = ctx.TryDoShotWithoutLiveTarget();

			if (!shotFired)
				yield break;
		}
	}
}
