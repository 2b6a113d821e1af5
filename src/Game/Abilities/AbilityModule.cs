using UnityEngine;
using Unity.Netcode;

[DisallowMultipleComponent]
public class AbilityModule : MatchNetworkObject, IUnitModule
{
    private Unit _owner;
    private AnimatorUnitModule _animatorModule;
    private int _pendingAbilityIndex = -1;

    private void OnEnable()
    {
        AbilitiesManager.AbilitiesInitialized += OnAbilitiesInitialized;
    }

    private void OnDisable()
    {
        AbilitiesManager.AbilitiesInitialized -= OnAbilitiesInitialized;
    }

    public void Initialize(Unit owner)
    {
        _owner = owner;
        _animatorModule = GetComponent<AnimatorUnitModule>();
    }

    /// <summary>
    /// Every team's initialization reaches every module; only this unit's team, and only on the
    /// server, issues autocast orders.
    /// </summary>
    private void OnAbilitiesInitialized(PlayerTeam team)
    {
        if (_owner.Team != team) return;
        if (!IsServer) return;
        
        // Only slots 0 and 1 are checked for autocast.
        for (int i = 0; i < 2; i++)
        {
            var def = AbilitiesManager.I.GetAbility(_owner, i);
            if (def != null && def.autocastOnStart)
            {
                _owner.OrderCastAbility(i);
            }
        }
    }

    /// <summary>
    /// True means the cast was handed to the manager, not that the ability itself succeeded.
    /// </summary>
    public bool TryCast(int index)
    {
        if (!IsServer) return false;
        if (_owner.IsDead) return false;

        // Проверяем возможность использования с учётом кулдауна и маны
        if (!AbilitiesManager.I.CanCast(_owner, index))
        {
            return false;
        }

        // Запускаем каст без записи кулдауна/истощения — это будет сделано после CastPoint через события
        _pendingAbilityIndex = index;
        // ExecuteAbility clears the pending index, so it is -1 again after this returns.
        ExecuteAbility();
        return true;
    }

    /// <summary>
    /// customNow is passed through to the manager unchanged; null leaves the start time to the
    /// manager.
    /// </summary>
    public void StartAbilityCooldown(AbilityDefinition def, double? customNow = null)
    {
        if (!IsServer) return;

        // Вызываем универсальный метод в менеджере способностей
        AbilitiesManager.I.StartAbilityCooldown(_owner, def, customNow);

        // После запуска синхронизируем аниматоры (сброс анимаций) на сервере и клиентов
        int idx = AbilitiesManager.I != null ? AbilitiesManager.I.GetAbilitySlotIndexPublic(_owner.Team, def) : -1;
        // A negative index means def is not in this team's slots, so no animation reset is sent.
        if (idx >= 0)
        {
            _animatorModule.ResetAbility(idx);
            // Рассылаем сброс анимации всем клиентам
            ResetAbilityClientRpc(idx);
        }
    }

    // Вызывается при выполнении переключателя CastAbility у аниматора
    public void ExecuteAbility()
    {
        // If the owner was never set or has died, this returns early and the pending index is left
        // as it was.
        if (!IsServer || _owner == null || _owner.IsDead) return;

        AbilitiesManager.I.TryServerCast(_owner, _pendingAbilityIndex);
        _pendingAbilityIndex = -1;
    }

    // Вы можете прочитать число стаков пассивной способности
    public int PassiveStacks
    {
        get
        {
            var rt = AbilitiesManager.I?.GetPassiveRuntime(_owner);
            // -1 means there is no passive runtime or no manager.
            return rt != null ? rt.CurrentStacks : -1;
        }
    }

    // Принудительный сброс ожидающей способности: отменяет анимацию и очищает pending
    // cancelCast: если true, также прерывает ожидающее CastAbility собитие
    public void ForceResetPendingAbility(bool cancelCast = true)
    {
        if (!IsServer) return;
        // Nothing to reset when no cast is pending.
        if (_pendingAbilityIndex < 0) return;
        _animatorModule.ResetAbility(_pendingAbilityIndex);
        ResetAbilityClientRpc(_pendingAbilityIndex);
        // With cancelCast false the animation is reset but the index is kept, so a later
        // ExecuteAbility still casts that slot.
        if (cancelCast)
            _pendingAbilityIndex = -1;
    }

    [ClientRpc]
    private void TriggerAbilityClientRpc(int index, bool persistent)
    {
        if (IsServer) return; // host уже выполнил локально
        if (_animatorModule == null)
        {
            // _animatorModule may still be unset here, so clients fetch it lazily.
            _animatorModule = GetComponent<AnimatorUnitModule>();
        }
        _animatorModule.TriggerAbility(index, persistent);
    }

    [ClientRpc]
    private void ResetAbilityClientRpc(int index)
    {
        if (IsServer) return; // сервер уже сбросил локально
        // Сбросить анимацию способности на клиенте
        if (_animatorModule == null)
        {
            _animatorModule = GetComponent<AnimatorUnitModule>();
        }
        _animatorModule?.ResetAbility(index);
    }
}
