using System;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// Боевой модуль ИИ в режиме осады.
/// - При onlyBuildings=true атакует ближайшее не ключевое строение игроков вражеских команд,
///   а если таких нет — замок игрока.
/// - При onlyBuildings=false атакует ближайшего врага в зоне видимости.
/// - После уничтожения цели или изменения набора строений игроков немедленно перевыбирает цель.
/// </summary>
[DisallowMultipleComponent]
public class AICombatSiegeModule : BaseAICombatModule
{
    [Header("Тип целей")]
    [Tooltip("Если true — атакуем только строения противника. Если false — любые вражеские юниты.")]
    public bool onlyBuildings = true;

    private Vector3 _marchDestination;
    private bool _hasDestination = false;

    /// <summary>
    /// Targets change only through events and strategy activation: target death, a change in player
    /// buildings, or OnStrategyEnabled.
    /// </summary>
    protected override bool ShouldRetargetEveryTick => false;

    // Подписка на события смерти текущей цели в текущем модуле (чтобы немедленно перевыбрать)
    private IDamageable _observedTarget;

    /// <summary>
    /// Subscribing here and in OnEnable covers the case where the manager does not exist yet at
    /// OnEnable. The flag keeps the handler from being added twice.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Подписки удобнее делать в OnEnable с защитой от дублей
        SubscribeToBuildingsState();
    }

    private void OnEnable()
    {
        SubscribeToBuildingsState();
    }

    protected override void OnStrategyEnabled()
    {
        base.OnStrategyEnabled();
        RetargetNow();
    }

    protected override void OnStrategyDisabled()
    {
        base.OnStrategyDisabled();
        UnsubscribeFromBuildingsState();
        UnsubscribeFromObservedTarget();
    }

    protected override IDamageable AcquireTarget()
    {
        if (!onlyBuildings)
            return _vision.AcquireNearestEnemy();

        return AcquireNearestEnemyPlayerBuilding();
    }

    protected override void EngageTarget(IDamageable target)
    {
        if (Attack == null || target == null || (target is UnityEngine.Object targetObj && targetObj == null) || !target.IsAlive)
            return;

        Vector3 toT = DamageableAimPoint.Get(target) - _transform.position;
        float dist2 = toT.sqrMagnitude;
        UpdateAttackRangeFlag(dist2);

        if (OwnerCanMove)
        {
            // Siege always keeps moving toward the target and attacks only while the range flag is
            // set.
            _owner.SetMoveTarget(target.Transform); // NavMeshAgent будет бежать к цели
            if (_isInAttackRange && Attack.CanAttack) Attack.Attack(target);
        }
        else
        {
            // Юнит не может двигаться: только стрелять, если цель в радиусе
            float R = Attack.Range; float R2 = R * R;
            if (dist2 <= R2 && Attack.CanAttack) Attack.Attack(target);
        }
    }

    protected override void OnNoTarget()
    {
        // В осадном режиме при отсутствии цели ничего не делаем.
    }



    /// <summary>
    /// Перебираем строения игроков вражеских команд, кроме ключевых.
    /// Возвращаем ближайшую цель IDamageable, либо замок игрока, если строений нет.
    /// </summary>
    private IDamageable AcquireNearestEnemyPlayerBuilding()
    {
        var pbm = PlayerBaseManager.I;
        IDamageable best = null;
        float bestSqr = float.MaxValue;

        // Key buildings are skipped in this loop. The keep is used only as a fallback when no
        // other enemy building is alive.
        var teams = GetTargetTeams(_owner.Team);

        foreach (PlayerTeam team in teams)
        {
            var buildings = pbm.GetPlayerBuildings(team);
            if (buildings == null || buildings.Count == 0) continue;

            foreach (var b in buildings)
            {
                if (b == null) continue;

                Unit ou = b.Owner;
                if (ou == null || ou.isKeyBuilding) continue;

                IDamageable dmg = ou.Damageable;

                if (!IsTargetAlive(dmg)) continue;

                // Distance is measured to the aim point, not to the transform, matching the range
                // checks in EngageTarget.
                float d2 = (DamageableAimPoint.Get(dmg) - _transform.position).sqrMagnitude;
                if (d2 < bestSqr)
                {
                    bestSqr = d2;
                    best = dmg;
                }
            }
        }

        if (best == null)
        {
            // Строений нет — атакуем замок игрока
            best = PlayerGameDataManager.I.GetPlayerKeep()?.Damageable;
        }

        return best;

    }

    /// <summary>
    /// Проверка, есть ли хотя бы одна цель среди строений противника (или его замок)
    /// </summary>
    private bool HasAliveEnemyPlayerBuilding()
    {
        // This includes the keep fallback, so it is true whenever a keep exists, even with no
        // other buildings.
        var best = AcquireNearestEnemyPlayerBuilding();
        return best != null;
    }

    /// <summary>
    /// Цель-база/замок (важный объект), не только любое строение
    /// </summary>
    private bool IsKeepTarget(IDamageable damageable)
    {
        if (!IsTargetAlive(damageable)) return false;
        Unit u = GetUnitFromDamageable(damageable);
        return u != null && u.isKeyBuilding;
    }

    /// <summary>
    /// Each player team targets the other three. Neutral and any unlisted value target all four. A
    /// new array is allocated on every call.
    /// </summary>
    private static PlayerTeam[] GetTargetTeams(PlayerTeam my)
    {

        switch (my)
        {
            case PlayerTeam.Player1:
                return new[] { PlayerTeam.Player2, PlayerTeam.Player3, PlayerTeam.Player4 };
            case PlayerTeam.Player2:
                return new[] { PlayerTeam.Player1, PlayerTeam.Player3, PlayerTeam.Player4 };
            case PlayerTeam.Player3:
                return new[] { PlayerTeam.Player1, PlayerTeam.Player2, PlayerTeam.Player4 };
            case PlayerTeam.Player4:
                return new[] { PlayerTeam.Player1, PlayerTeam.Player2, PlayerTeam.Player3 };
            case PlayerTeam.Neutral:
                return new[] { PlayerTeam.Player1, PlayerTeam.Player2, PlayerTeam.Player3, PlayerTeam.Player4 };
            default:
                return new[] { PlayerTeam.Player1, PlayerTeam.Player2, PlayerTeam.Player3, PlayerTeam.Player4 };
        }
    }

    #region Subscriptions / Events

    private bool _isSubscribedToBuildingsState;

    private void SubscribeToBuildingsState()
    {
        if (_isSubscribedToBuildingsState) return;

        var pbm = PlayerBaseManager.I;
        if (pbm == null) return;

        pbm.PlayerBuildingsStateChanged += HandlePlayerBuildingsStateChanged;
        _isSubscribedToBuildingsState = true;
    }

    private void UnsubscribeFromBuildingsState()
    {
        if (!_isSubscribedToBuildingsState) return;

        var pbm = PlayerBaseManager.I;
        if (pbm != null)
        {
            pbm.PlayerBuildingsStateChanged -= HandlePlayerBuildingsStateChanged;
        }

        _isSubscribedToBuildingsState = false;
    }

    /// <summary>
    /// Reacts only while the unit is chasing the keep, so a newly available building draws it away
    /// from the keep. Other targets are kept.
    /// </summary>
    private void HandlePlayerBuildingsStateChanged()
    {
        if (!this.enabled) return; // Уже отключились

        // Только если у нас цель-keep
        if (!IsKeepTarget(_currentTarget)) return;

        // Если целей среди строений нет — оставляем текущую цель
        if (!HasAliveEnemyPlayerBuilding())
        {
            return;
        }

        // Иначе — перевыбрать цель среди строений
        RetargetNow();
    }

    /// <summary>Принудительный перевыбор цели прямо сейчас и подписка на её смерть</summary>
    private void RetargetNow()
    {
        // Goes through AcquireTarget, so onlyBuildings is respected. A null result leaves nothing
        // observed.
        IDamageable t = AcquireTarget();
        _currentTarget = t;

        SubscribeToObservedTarget(_currentTarget);
    }

    /// <summary>Подписка на смерть текущей цели — чтобы сразу переключиться на другую по дистанции</summary>
    private void SubscribeToObservedTarget(IDamageable target)
    {
        UnsubscribeFromObservedTarget();

        // A destroyed target is not subscribed to.
        if (target == null || (target is UnityEngine.Object unityTargetObj && unityTargetObj == null)) return;

        target.Died += OnObservedTargetDied;
        _observedTarget = target;
    }

    /// <summary>Отписаться от наблюдаемой цели</summary>
    private void UnsubscribeFromObservedTarget()
    {
        // A destroyed object cannot be unsubscribed through the interface, so only the reference
        // is dropped.
        if (_observedTarget == null || (_observedTarget is UnityEngine.Object unityTargetObj && unityTargetObj == null))
        {
            _observedTarget = null;
            return;
        }

        _observedTarget.Died -= OnObservedTargetDied;
        _observedTarget = null;
    }

    #endregion

    /// <summary>
    /// Clears the current target only if it is the one that died, then immediately picks and
    /// observes a new one.
    /// </summary>
    private void OnObservedTargetDied(IDamageable deadTarget)
    {
        // Если модуль уже выключен извне — ничего не делаем
        if (!this.enabled)
            return;

        // Обнуляем текущую цель
        if (_currentTarget == deadTarget)
            _currentTarget = null;

        // Отписываемся от мёртвой цели
        UnsubscribeFromObservedTarget();

        // Принудительно перевыбираем цель (она подпишется на новую цель при выборе)
        RetargetNow();
    }
}
