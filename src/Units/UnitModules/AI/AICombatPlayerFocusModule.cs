using UnityEngine;
using System.Linq;

/// <summary>
/// Режим атаки игрока.
/// ИИ юнита атакует ближайших врагов в зоне видимости, а при их отсутствии —
/// приоритетного юнита игрока. Если живых игроков не осталось, юнит
/// автоматически переключается в режим осады.
/// </summary>
[DisallowMultipleComponent]
public class AICombatPlayerFocusModule : BaseAICombatModule
{
    [Header("Ближний бой (наследовано от обычного модуля)")]
    [Tooltip("Порог радиуса для определения ближней атаки")]
    public float meleeRangeThreshold = 4f;
    [Tooltip("При ближнем бое: двигаться вплотную, не останавливаясь полностью")]
    public bool meleePressIntoTarget = true;

    [SerializeField] private Unit priorityPlayerUnit;

    /// <summary>
    /// The strategy is switched before the target is assigned, so whatever enabling this module
    /// does runs first. A null or dead unit leaves no current target.
    /// </summary>
    public void SetPriorityPlayerUnit(Unit playerUnit)
    {
        _strategyController.ServerSetStrategy(AICombatStrategyController.CombatStrategy.PlayerFocus);
        priorityPlayerUnit = playerUnit;
        _currentTarget = priorityPlayerUnit != null && !priorityPlayerUnit.IsDead ? priorityPlayerUnit.Damageable : null;
        _retargetTimer = 0f;
    }

    protected override bool ShouldIgnoreUnit(Unit other)
    {
        if (other == null) return true;

        // Key buildings and buildings that can attack always remain valid targets. Other buildings
        // are skipped only when CanAttackBuildings is false.
        if (!CanAttackBuildings && other.isBuilding
            && !other.isKeyBuilding && !other.CanAttack)
            return true;
        return false;
    }

    /// <summary>
    /// Any living enemy in vision outranks the priority unit.
    /// </summary>
    protected override IDamageable AcquireTarget()
    {
        // Всегда сначала ищем врагов в зрении
        IDamageable target = _vision.AcquireNearestEnemy();

        if (target != null && target.IsAlive)
        {
            return target;
        }

        // Если врагов поблизости нет - возвращаем priorityPlayerUnit
        if (priorityPlayerUnit != null && !priorityPlayerUnit.IsDead && priorityPlayerUnit.Damageable != null && priorityPlayerUnit.Damageable.IsAlive)
        {
            return priorityPlayerUnit.Damageable;
        }

        return null;
    }


    protected override void EngageTarget(IDamageable target)
    {
        if (Attack == null || target == null || (target is UnityEngine.Object unityTargetObj && unityTargetObj == null) || !target.IsAlive)
            return;

        Vector3 toTarget = DamageableAimPoint.Get(target) - _transform.position;
        float dist2 = toTarget.sqrMagnitude;
        float R = Attack.Range;
        float R2 = R * R;
        UpdateAttackRangeFlag(dist2);

        bool isMelee = Attack.Range <= meleeRangeThreshold;

        if (OwnerCanMove)
        {
            if (_isInAttackRange)
            {
                if (meleePressIntoTarget && isMelee)
                {
                    _owner.SetMoveTarget(target.Transform);
                    if (Attack.CanAttack) Attack.Attack(target);
                }
                else
                {
                    _owner.OrderStop();
                    if (Attack.CanAttack) Attack.Attack(target);
                }
            }
            else
            {
                _owner.SetMoveTarget(target.Transform);
                return;
            }
        }
        else
        {
            if ((dist2 <= R2) && Attack.CanAttack) Attack.Attack(target);
        }
    }

    protected override void OnNoTarget()
    {
        // При отсутствии целей атакуем priorityPlayerUnit
        AttackPlayerUnit();
    }

    protected override void OnStrategyDisabled()
    {
        base.OnStrategyDisabled();
        // Clearing the unit makes the next activation choose afresh.
        priorityPlayerUnit = null;
    }

    /// <summary>
    /// Логика атаки priorityPlayerUnit
    /// </summary>
    private void AttackPlayerUnit()
    {
        // Если priorityPlayerUnit не выбран - выбираем ближайшего живого игрока
        if (priorityPlayerUnit == null || priorityPlayerUnit.IsDead)
        {
            // Picks the living player unit nearest by squared distance. An empty list yields null.
            var playerUnits = PlayerGameDataManager.I.GetAllPlayerUnits().Where(u => u != null && !u.IsDead);
            priorityPlayerUnit = playerUnits.OrderBy(u => (u.transform.position - transform.position).sqrMagnitude).FirstOrDefault();
        }

        // Устанавливаем цель - priorityPlayerUnit
        if (priorityPlayerUnit != null)
        {
            _currentTarget = priorityPlayerUnit.Damageable;
        }
        else
        {
            _currentTarget = null;

            // Нет игрока → переключаемся на осаду
            if (_strategyController != null)
            {
                // With no living player units left, the unit switches to siege, which disables
                // this module.
                _strategyController.ServerSetStrategy(AICombatStrategyController.CombatStrategy.Siege);
            }
        }
    }
}
