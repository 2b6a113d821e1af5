/*
 * Fires on a fixed timer toward the direction the owner faces instead of at a scanned target. Its
 * Update replaces the inherited one, so no target scan runs. Whenever the cooldown runs out, it
 * starts a coroutine that fires one shot, or ProjectileCount shots spaced by ShotInterval, each
 * with no target. Spawn rotation comes from the controller's mesh root or, without a controller,
 * from the owner's forward vector.
 */
using System.Collections;
using UnityEngine;

public class WeaponDefinitionDirectional : WeaponDefinition
{
    private FreeLookKinematicController _controller;

    public override void Initialize(Unit owner)
    {
        base.Initialize(owner);
        _controller = owner.GetComponent<FreeLookKinematicController>();
    }

    protected override void Update()
    {
        if (_owner != null && _owner.IsDead) return;
        if (!IsActive) return;

        // Откат
        if (_cooldownLeft > 0f) _cooldownLeft -= Time.deltaTime;

        // Если очередь уже идёт — выходим (никаких других проверок)
        if (_burstActive) return;

        // Откат готов → начинаем выстрел
        if (_cooldownLeft <= 0f)
        {
            // The cooldown restarts when the burst begins, so time spent firing counts toward it.
            _cooldownLeft = Mathf.Max(GetInterBurstCooldown(), 0f);
            _burstActive = true;
            _burstRoutine = StartCoroutine(DirectionalBurstRoutine());
        }
    }

    private IEnumerator DirectionalBurstRoutine()
    {
        try
        {
            int shots = ForceSingleProjectile
                ? 1
                : Mathf.Max(1, weaponStatsModule.ProjectileCount);

            for (int i = 0; i < shots; i++)
            {
                if (_owner != null && _owner.IsDead)
                {
                    yield break;
                }

                DoSingleShot(null);

                if (i < shots - 1)
                    yield return new WaitForSeconds(ShotInterval);
            }
        }
        finally
        {
            // Runs on normal end and on yield break, so Update can start the next burst.
            _burstActive = false;
            _burstRoutine = null;
        }
    }

    protected override Quaternion GetProjectileSpawnRotation()
    {
        if (_controller != null)
        {
            return _controller.MeshRoot.rotation;
        }

        var dir = _owner.transform.forward;
        // A near-zero forward vector falls back to the identity rotation, because LookRotation
        // needs a usable direction.
        if (dir.sqrMagnitude < 1e-4f) return Quaternion.identity;
        return Quaternion.LookRotation(dir);
    }
}
