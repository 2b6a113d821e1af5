/*
 * Server-run area on a spawned network object that buffs allied units and slows enemy units while
 * they stay inside a trigger sphere. ServerInit stores the team, radius, duration and percentages,
 * builds two runtime buff definitions and sets the end time. Trigger enter and exit keep a
 * per-unit collider count in _inside, apply the matching buff on the first entry and remove this
 * zone's buffs when the count reaches zero. Update re-applies the short buffs to every counted
 * unit once per tickPeriod and despawns the object at the end time. On clients, none of these
 * paths do anything.
 */
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;

[RequireComponent(typeof(NetworkObject))]
[DisallowMultipleComponent]
public class DroneAuraZone : NetworkBehaviour
{
    [SerializeField] private SphereCollider sphere;
    [SerializeField, Tooltip("Период обновления эффектов (сек)")] private float tickPeriod = 0.25f;

    private PlayerTeam _team;
    private float _radius;
    private float _duration;
    private float _allyDamagePct;
    private float _allyMovePct;
    private float _enemySlowPct;
    private bool _excludeHeroes;
    private bool _skipBuildings;

    /// <summary>
    /// Counts how many of a unit's colliders are inside the sphere, so a unit with several
    /// colliders keeps its effects until the last collider leaves.
    /// </summary>
    private readonly Dictionary<Unit, int> _inside = new Dictionary<Unit, int>();

    private BuffDefinition _allyBuff;
    private BuffDefinition _enemyDebuff;

    private double _endTime;
    private double _nextTick;

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        if (!IsServer) return;
        if (sphere == null) sphere = GetComponent<SphereCollider>();
        if (sphere != null)
        {
            sphere.isTrigger = true;
            // Until ServerInit runs, _radius is zero, so the sphere gets its real size only when
            // ServerInit assigns the radius again.
            sphere.radius = _radius;
        }
    }

    void Update()
    {
        if (!IsServer) return;
        if (IsServer && NetworkManager != null)
        {
            var now = NetworkManager.ServerTime.Time;
            // A duration of zero sets _endTime to double.MaxValue in ServerInit, so such a zone
            // never reaches this despawn.
            if (now >= _endTime) DespawnSelf();
            if (now >= _nextTick)
            {
                // The next tick is scheduled from the current time rather than from the previous
                // tick, so a late frame does not trigger catch-up ticks.
                _nextTick = now + tickPeriod;
                TickRefresh();
            }
        }
    }

    public void ServerInit(PlayerTeam team, float radius, float duration,
        float allyDamagePercent, float allyMovePercent, float enemySlowPercent,
        bool excludeHeroes, bool skipBuildings)
    {
        if (!IsServer) return;

        _team = team;
        _radius = Mathf.Max(0.1f, radius);
        _duration = Mathf.Max(0f, duration);
        _allyDamagePct = Mathf.Max(0f, allyDamagePercent);
        _allyMovePct = Mathf.Max(0f, allyMovePercent);
        _enemySlowPct = Mathf.Max(0f, enemySlowPercent);
        _excludeHeroes = excludeHeroes;
        _skipBuildings = skipBuildings;

        // Подготовим definitions без сохранения в ассеты: создаём рантайм-инстансы
        _allyBuff = ScriptableObject.CreateInstance<BuffDefinition>();
        _allyBuff.displayName = "Drone Ally Aura";
        // Example: a tickPeriod of 0.25 gives 0.5 s, twice the refresh interval, so the buff
        // survives between ticks and lapses on its own soon after refreshing stops.
        _allyBuff.durationSeconds = Mathf.Max(0.1f, tickPeriod * 2f); // коротко продлеваем каждую проверку
        _allyBuff.stackable = false;
        _allyBuff.maxStacks = 0; // одиночный бафф-модификатор
        _allyBuff.modifiers.Add(new StatModifierDefinition { stat = StatType.DamageModifier, type = StatModType.PercentAdd, value = _allyDamagePct, order = 0 });
        _allyBuff.modifiers.Add(new StatModifierDefinition { stat = StatType.OwnDamage, type = StatModType.PercentAdd, value = _allyDamagePct, order = 0 });
        _allyBuff.modifiers.Add(new StatModifierDefinition { stat = StatType.MovementSpeed, type = StatModType.PercentAdd, value = _allyMovePct, order = 0 });

        _enemyDebuff = ScriptableObject.CreateInstance<BuffDefinition>();
        _enemyDebuff.displayName = "Drone Enemy Slow";
        _enemyDebuff.durationSeconds = Mathf.Max(0.1f, tickPeriod * 2f);
        _enemyDebuff.stackable = false;
        _enemyDebuff.maxStacks = 0;
        // The slow percentage is negated, so an enemySlowPercent of 0.3 becomes a -0.3 PercentAdd
        // movement modifier.
        _enemyDebuff.modifiers.Add(new StatModifierDefinition { stat = StatType.MovementSpeed, type = StatModType.PercentAdd, value = -_enemySlowPct, order = 0 });

        // Обновим коллайдер на случай, если радиус задан позже OnNetworkSpawn
        if (sphere == null) sphere = GetComponent<SphereCollider>();
        if (sphere != null)
        {
            sphere.isTrigger = true;
            sphere.radius = _radius;
        }

        // Время жизни и первый тик
        var now = NetworkManager?.ServerTime.Time ?? Time.timeAsDouble;
        // Example: a time of 100 and a duration of 10 give an _endTime of 110 and a first tick at
        // 100.25 with the default period.
        _endTime = _duration > 0f ? now + _duration : double.MaxValue;
        _nextTick = now + tickPeriod;
    }

    void OnTriggerEnter(Collider other)
    {
        if (!IsServer) return;
        var unit = other.GetComponentInParent<Unit>();
        if (!unit) unit = other.GetComponent<Unit>();
        if (unit == null) return;
        // Filtered units are never counted, so their exits find no entry and return early.
        if (_skipBuildings && unit.isBuilding) return;
        if (_excludeHeroes && unit.isPlayerCharacter) return;

        // Увеличиваем счётчик нахождения внутри зоны
        if (!_inside.TryGetValue(unit, out var cnt)) cnt = 0;
        cnt++;
        _inside[unit] = cnt;

        // При первом входе обязательно применяем эффект
        if (cnt == 1)
        {
            TryApply(unit);
        }
    }

    void OnTriggerExit(Collider other)
    {
        if (!IsServer) return;
        var unit = other.GetComponentInParent<Unit>();
        if (unit == null) return;

        if (!_inside.TryGetValue(unit, out var cnt)) return;
        cnt = Mathf.Max(0, cnt - 1);
        if (cnt == 0)
        {
            _inside.Remove(unit);
            // Removes every buff this zone applied to the unit, whether ally buff or enemy slow,
            // since both use this zone as their source.
            RemoveAll(unit);
        }
        else
        {
            _inside[unit] = cnt;
        }
    }

    private void TryApply(Unit unit)
    {
        if (!IsServer) return;
        if (unit == null) return;
        if (_skipBuildings && unit.isBuilding) return;
        if (_excludeHeroes && unit.isPlayerCharacter) return;

        // Any unit whose team differs from the zone's team gets the slow.
        if (unit.Team == _team)
        {
            BuffService.I.ApplyBuff(unit, _allyBuff, source: this);
        }
        else
        {
            BuffService.I.ApplyBuff(unit, _enemyDebuff, source: this);
        }
    }

    private void TickRefresh()
    {
        if (!IsServer) return;
        if (_inside.Count == 0) return;
        // Переприменяем баффы для всех, кто внутри — обновим длительность, если баффы истекли/были сняты
        var keys = new List<Unit>(_inside.Keys);
        foreach (var u in keys)
        {
            if (u == null) continue;
            TryApply(u);
        }
    }

    private void RemoveAll(Unit unit)
    {
        if (!IsServer) return;
        if (unit == null) return;
        BuffService.I.RemoveBuffs(unit, sourceFilter: this);
    }

    /// <summary>
    /// Does not call RemoveAll, so units still inside keep the short buffs until their duration
    /// runs out.
    /// </summary>
    private void DespawnSelf()
    {
        if (!IsServer) return;
        // Забываем всех, кто был внутри зоны
        _inside.Clear();
        // Деспавн сетевого объекта и уничтожение
        if (TryGetComponent<NetworkObject>(out var no))
        {
            no.Despawn(true);
        }
        Destroy(gameObject);
    }
}
