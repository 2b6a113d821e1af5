/*
 * Server-side melee strike that hits enemies inside a box stretching forward from the owner.
 * ServerExecute sizes the box from boxLength and boxWidth, gathers the overlapping colliders and
 * reduces them to distinct units. It then deals flat damage to each living enemy, skipping
 * buildings when skipBuildings is set. EffectLength and EffectWidth report the same box size
 * through IDirectionalAbility.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "Valdavex arena/Abilities/Cone Slash", fileName = "ConeSlashAbility")]
public class ConeSlashAbilityDefinition : AbilityDefinition, IDirectionalAbility
{
    [Header("Shape (Box)")]
    [Tooltip("Длина (вперёд от владельца) прямоугольной зоны удара (EffectLength)")]
    public float boxLength = 4f;
    [Tooltip("Полная ширина прямоугольной зоны (EffectWidth)")]
    public float boxWidth = 2f;
    private readonly float boxHeight = 3f; // Высота прямоугольной зоны (для OverlapBox)

    [Header("Effect")] public float damage = 20f;
    [Tooltip("Слоёвая маска для поиска коллайдеров целей")] public LayerMask hitMask = ~0;

    [Header("Filters")]
    [Tooltip("Считать ли зданиями объекты с отсутствующим IMovementModule (как в Unit.isBuilding)")]
    public bool skipBuildings = true;
    /// <summary>
    /// Shared by every owner that casts this asset. The query reports at most 64 colliders, so any
    /// beyond that are not seen.
    /// </summary>
    private readonly Collider[] _overlapCache = new Collider[64]; // Кэш для OverlapBox

    public override bool ServerExecute(Unit owner)
    {
        if (owner == null || !owner.IsServer) return false;

        Vector3 origin = owner.transform.position;
        Vector3 forward = owner.transform.forward;

        // Вычисляем центр прямоугольной зоны: сдвигаем от origin вперёд на половину длины
        Vector3 boxCenter = origin + forward * (boxLength * 0.5f);
        // Example: length 4 and width 2 give half extents (1, 1.5, 2), centred 2 units ahead, so
        // the box spans from the owner's position to 4 units forward.
        Vector3 halfExtents = new Vector3(boxWidth * 0.5f, boxHeight * 0.5f, boxLength * 0.5f);

        // Используем OverlapBoxNonAlloc с ориентацией вдоль forward
        int count = Physics.OverlapBoxNonAlloc(boxCenter, halfExtents, _overlapCache, Quaternion.LookRotation(forward, Vector3.up), hitMask, QueryTriggerInteraction.Ignore);
        if (count == 0) return true;

        // Собираем уникальные юниты-владельцы из коллайдеров
        var collected = new HashSet<Unit>();
        // A unit with several colliders in the box is collected only once, so it takes damage once
        // per cast.
        for (int i = 0; i < count; i++)
        {
            var col = _overlapCache[i];
            if (col == null) continue;
            var unit = col.GetComponentInParent<Unit>();
            if (unit != null) collected.Add(unit);
        }

        int hitCount = 0;
        foreach (var c in collected)
        {
            if (c == null || c == owner) continue;
            if (c.Team == owner.Team) continue;
            if (skipBuildings && c.isBuilding) continue;

            var dmg = c.GetComponent<IDamageable>();
            if (dmg == null || !dmg.IsAlive) continue;

            // Урон будет применён в TryServerCast через владельца (StatType.OwnDamage)
            // Pick the hit direction as toward target
            Vector3 dir = (c.transform.position - origin);
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) dir = forward;
            dmg.TakeDamage(damage, null);
            hitCount++;
        }

        // Returns true whether or not anything was hit; it returns false only when there is no
        // owner or the code is not running on the server.
        return true;
    }

    public float EffectLength => boxLength;
    public float EffectWidth => boxWidth;
}
