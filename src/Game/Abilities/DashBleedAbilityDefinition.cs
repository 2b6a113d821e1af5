using UnityEngine;
using System.Collections.Generic;
using UnityEngine.AI;

[CreateAssetMenu(menuName = "Valdavex arena/Abilities/Dash Bleed", fileName = "DashBleedAbility")]
public class DashBleedAbilityDefinition : AbilityDefinition, IAbilityDynamicCooldown, IDirectionalAbility
{
    [Header("Dash")]
    [Tooltip("Дистанция рывка по прямой")] public float dashDistance = 6f;
    [Tooltip("Время интерполяции (визуально). 0 = телепорт.")] public float dashDuration = 0.05f;
    [Tooltip("Слой препятствий для трассировки (Raycast) перед вычислением конечной точки")] public LayerMask obstacleMask = ~0;
    [Tooltip("Половина ширины (half-width) трассы. Визуальный телеграф использует полную ширину = halfWidth * 2")] public float halfWidth = 0.9f;
    [Tooltip("Высота капсулы выборки целей (под персонажа)")] public float sampleHeight = 2f;

    [Header("Bleed Effect")]
    public BleedBuffDefinition bleedBuff;

    [Header("Dynamic Cooldowns")]
    public float hitCooldown = 2f;
    public float missCooldown = 10f;
    public GameObject hitVFX;

    /// <summary>
    /// Set by each ServerExecute and read by GetCooldownToApply, so the cooldown follows the most
    /// recent cast of this asset.
    /// </summary>
    private bool _lastCastHitAny;

    /// <summary>
    /// At defaults, 2 s after hitting anyone and 10 s after a miss.
    /// </summary>
    public float GetCooldownToApply()
    {
        return _lastCastHitAny ? hitCooldown : missCooldown;
    }

    public float EffectWidth => halfWidth * 2;
    public float EffectLength => dashDistance;

    public override bool ServerExecute(Unit owner)
    {
        if (owner == null || !owner.IsServer || owner.IsDead) return false;
        if (bleedBuff == null)
        {
            Debug.LogWarning("DashBleedAbility: bleedBuff not assigned"); 
            return false;
        }

        var start = owner.transform.position;

        // Направление рывка: используем переопределение, если оно есть и корректно; иначе forward владельца
        Vector3 dir;
        // The override is consumed, so it applies to this cast only.
        if (owner.TryConsumeCastForwardOverride(out var overrideFwd))
        {
            dir = overrideFwd;
        }
        else
        {
            dir = owner.transform.forward;
        }
        dir.y = 0f;
        // Flattening a near-vertical direction can leave a zero vector; the facing is used before
        // normalizing.
        if (dir.sqrMagnitude < 0.0001f) dir = owner.transform.forward;
        dir.Normalize();

        // 1) Вычисляем целевую точку рывка и коррекцию препятствиями
        var desired = start + dir * Mathf.Max(0f, dashDistance);
        // The ray starts 0.2 above the feet so the ground does not stop it; an obstacle pulls the
        // end point 0.25 back from the hit.
        if (Physics.Raycast(start + Vector3.up * 0.2f, dir, out var hit, dashDistance, obstacleMask, QueryTriggerInteraction.Ignore))
        {
            // Если есть препятствие по пути — конечная точка раньше препятствия
            desired = hit.point - dir * 0.25f; // чуть отступим от поверхности
        }

        // Привязываемся к NavMesh, чтобы не "провалиться"
        if (NavMesh.SamplePosition(desired, out var navHit, 1.5f, NavMesh.AllAreas))
        {
            // The end point is snapped to the NavMesh within 1.5 units.
            desired = navHit.position;
        }
        else
        {
            // Если по какой-то причине не нашли позицию в NavMesh — ограничим дистанцию и попробуем снова
            float clamped = dashDistance * 0.5f; // отступ на полпути
            // Second attempt at half the distance, 3 units for the default 6; if that fails too
            // the owner stays put.
            if (NavMesh.SamplePosition(start + dir * clamped, out navHit, 1.5f, NavMesh.AllAreas))
                desired = navHit.position;
            else
                desired = start; // вообще не удалось — не двигаемся
        }

        // 2) Собираем цели вдоль трассы (start -> desired): OverlapCapsule
        var victims = new HashSet<Unit>();
        // Разбиваем на несколько сегментов, чтобы охватить "трассу" достаточно плотно
        const int segments = 6;
        // <= gives 7 samples at t = 0, 1/6 … 1, including both ends; a 6-unit dash places them 1
        // unit apart.
        for (int i = 0; i <= segments; i++)
        {
            float t = i / (float)segments;
            var center = Vector3.Lerp(start, desired, t) + Vector3.up * (sampleHeight * 0.5f);
            // Axis-aligned boxes, 1.8 × 2 × 1.8 at defaults, lifted by half their height so they
            // rest on the ground.
            var halfExtents = new Vector3(halfWidth, sampleHeight * 0.5f, halfWidth);
            // All layers are searched here, not obstacleMask.
            var cols = Physics.OverlapBox(center, halfExtents, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
            foreach (var col in cols)
            {
                var unit = col.GetComponentInParent<Unit>();
                if (unit == null) continue;
                if (unit == owner) continue;
                if (unit.Team == owner.Team) continue; // только враги
                if (unit.IsDead) continue;
                // The set keeps units caught by overlapping samples from getting bleed twice.
                victims.Add(unit);
            }
        }

        // 3) Применяем кровотечение
        foreach (var v in victims)
        {
            // Bleed is applied before the owner is moved.
            BuffService.I.ApplyBuff(v, bleedBuff, owner);
            if (hitVFX != null)
                Instantiate(hitVFX, v.transform.transform.position + Vector3.up * 1, Quaternion.identity);
        }

        // 4) Телеграф НЕ чистим здесь — это сделает AbilitiesManager.TryServerCast

        _lastCastHitAny = victims.Count > 0;
        // Рывок выполняется в TryServerCast через transform.SetPositionAndRotation
        owner.Movement?.Teleport(desired);

        return true;
    }
}
