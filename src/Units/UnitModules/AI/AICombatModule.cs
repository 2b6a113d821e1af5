using System;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// Боевой модуль ИИ.
/// - Цель — ближайший враг в зоне видимости
/// - Ближняя атака (Range ≤ meleeRangeThreshold) идёт "без остановки": юнит продолжает двигаться к цели
/// - Дальняя атака: юнит останавливается, когда цель в радиусе атаки
/// - Днём юниты не нейтральной команды игнорируют строения
/// - Если атаковать нечего — возвращаемся на место
///   (LastFollowTarget с LastFollowOffset или LastMoveDestination)
/// - Если юнит не может двигаться, он только пытается атаковать цель в радиусе.
/// </summary>
[DisallowMultipleComponent]
public class AICombatModule : BaseAICombatModule
{
    private bool _inPlayerCommanderSquad;

    [Header("Ближний бой")]
    [Tooltip("Считать атаку ближней, если её радиус не превышает это значение")]
    public float meleeRangeThreshold = 4f;
    [Tooltip("При ближнем бою: продолжать двигаться в позицию цели, останавливаясь только на время удара")]
    public bool meleePressIntoTarget = true;

    public bool IsReturnOnNonTarget = true;

    /// <summary>
    /// Returns true only for null, or for a building during the day when this unit is not neutral.
    /// Without a DayNightController, nothing else is ignored.
    /// </summary>
    protected override bool ShouldIgnoreUnit(Unit other)
    {
        if (other == null) return true;

        DayNightController d = DayNightController.I;
        if (d == null) return false;

        if (d.CurrentState != GameCicleState.Day) return false;
        if (_owner.Team == PlayerTeam.Neutral) return false;

        if (other.isBuilding) return true;

        return false;
    }


    protected override IDamageable AcquireTarget()
    {
        return _vision.AcquireNearestEnemy();
    }

    protected override void EngageTarget(IDamageable target)
    {
        // A destroyed Unity object compares equal to null only through UnityEngine.Object, while
        // the interface reference stays non-null. The pattern check catches that case.
        if (Attack == null || target == null || (target is UnityEngine.Object unityTargetObj && unityTargetObj == null) || !target.IsAlive)
            return;

        Vector3 toTarget = DamageableAimPoint.Get(target) - _transform.position;
        float dist2 = toTarget.sqrMagnitude;
        float R = Attack.Range;
        float R2 = R * R;

        // +++ ЖЁСТКАЯ ЛОГИКА НАДБАВКИ СКОРОСТИ ДЛЯ ОТРЯДА КОМАНДИРА +++
        if (_inPlayerCommanderSquad && OwnerCanMove)
        {
            var nav = _owner.Movement as NavMeshAgentMovement;
            bool isMeleeNow = Attack.Range <= meleeRangeThreshold;

            if (!isMeleeNow && dist2 > R2)
            {
                // Цель ДАЛЕКО (дальняя атака).
                nav?.BeginMatchSpeedTo(_owner.LastFollowTarget, 2f);
                return;
            }
            else if (isMeleeNow)
            {
                // Ближний бой: проверяем дистанцию от ЛИДЕРА ОТРЯДА до ТЕКУЩЕГО МЕСТОПОЛОЖЕНИЯ ЭТОГО БОТА
                bool isTargetTooFarFromPlayer = (_owner.LastFollowTarget.position - _transform.position).sqrMagnitude > (20f * 20f);
                if (isTargetTooFarFromPlayer)
                {
                    nav?.BeginMatchSpeedTo(_owner.LastFollowTarget, 2f);
                    // ВОЗВРАЩАЕМ БОТА к лидеру отряда!
                    _owner.OrderMoveTo(_owner.LastFollowTarget.position);
                    return;
                }
            }
        }

        UpdateAttackRangeFlag(dist2);

        if (OwnerCanMove)
        {
            bool isMelee = Attack.Range <= meleeRangeThreshold;

            if (_isInAttackRange)
            {
                // Melee keeps pushing onto the target while it swings. Ranged attacks stop the
                // unit first.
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
            // Юнит не может двигаться — только попытка атаковать
            if ((dist2 <= R2) && Attack.CanAttack) Attack.Attack(target);
        }
    }

    protected override void OnNoTarget()
    {
        if (IsReturnOnNonTarget)
        {
            ReturnToHomeOrFormation();
        }
    }

    /// <summary>
    /// Возврат к месту следования за юнитом или предыдущей точке приказа.
    /// </summary>
    private void ReturnToHomeOrFormation()
    {
        // A follow target takes priority over the last move destination. If neither exists, the
        // unit stays where it is.
        if (!OwnerCanMove) return;

        if (_owner.LastFollowTarget != null)
        {
            _owner.OrderFollow(_owner.LastFollowTarget, _owner.LastFollowOffset);
            return;
        }

        if (_owner.LastMoveDestination.HasValue)
        {
            _owner.OrderMoveTo(_owner.LastMoveDestination.Value);
            return;
        }
    }

    public void SetInPlayerCommanderSquad(bool v) { _inPlayerCommanderSquad = v; }

    protected override void OnStrategyDisabled() { }

}
