using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Модуль управления оружием юнита.
/// 
/// Назначение:
/// - Автоматически обнаруживает все дочерние WeaponDefinitionBase объекты
/// - Предоставляет API для включения/выключения оружия
/// - Отслеживает состояние включённости каждого оружия
/// - Размещает визуалы активных оружий по слотам
/// - Построен на сетевой основе (сервер управляет, клиенты синхронизируют)
/// </summary>
[DisallowMultipleComponent]
public class WeaponControlModule : MatchNetworkObject, IWeaponControlModule, IUnitModule
{
    /// <summary>
    /// Словарь соответствия типов оружия и их компонентов WeaponDefinitionBase.
    /// Заполняется автоматически при старте.
    /// Ключ: WeaponType, Значение: WeaponDefinitionBase
    /// </summary>
    private Dictionary<WeaponType, WeaponDefinitionBase> _weaponsByType = new Dictionary<WeaponType, WeaponDefinitionBase>();

    /// <summary>
    /// Словарь состояний включённости оружия.
    /// Ключ: WeaponType, Значение: bool (включено/выключено)
    /// </summary>
    private Dictionary<WeaponType, bool> _weaponEnabledStates = new Dictionary<WeaponType, bool>();

    /// <summary>
    /// Подписки AttackPerformed на оружие для себя — снимаются в OnDestroy
    /// </summary>
    private readonly Dictionary<WeaponDefinitionBase, System.Action<IDamageable>> _attackListeners =
        new Dictionary<WeaponDefinitionBase, System.Action<IDamageable>>();

    /// <summary>
    /// Список постхитовых эффектов.
    /// </summary>
    private List<WeaponOnHitEffect> _postHitEffects = new List<WeaponOnHitEffect>();

    private Unit _owner;
    private WeaponDefinitionBase[] _weapons;

    public WeaponDefinitionBase[] Weapons => _weapons;

    /// <summary>
    /// Active weapons take slots in array order. An active weapon past the last slot, or on a null
    /// slot, is not repositioned but still uses up a slot index.
    /// </summary>
    [SerializeField]
    [Tooltip("Точки размещения визуалов активных оружий (до 4)")]
    private Transform[] weaponViewSlots = new Transform[4];

    public void Initialize(Unit owner)
    {
        _owner = owner;
    }

    /// <summary>
    /// Collects weapons first so the disable pass can see them. Every match then starts with all
    /// weapons off. The disable only runs on the server.
    /// </summary>
    protected override void OnMatchStarted()
    {
        base.OnMatchStarted();

        CollectWeapons();
        DisableAllWeapons();
    }

    /// <summary>
    /// Собирает все дочерние WeaponDefinitionBase компоненты.
    /// Вызывается при старте модуля.
    /// </summary>
    private void CollectWeapons()
    {
        // Снимаем прежние подписки перед повторным сбором
        UnsubscribeFromWeaponEvents();

        // Passing true includes weapons on inactive children.
        _weapons = GetComponentsInChildren<WeaponDefinitionBase>(true);
        _weaponsByType.Clear();
        _weaponEnabledStates.Clear();

        for (int i = 0; i < _weapons.Length; i++)
        {
            var weapon = _weapons[i];
            // Weapons without WeaponStats get no type entry and no subscriptions. They stay in
            // Weapons, so RefreshWeaponViewPositions still places them if they are active.
            if (weapon != null && weapon.WeaponStats != null)
            {
                // Получаем тип оружия из WeaponStats
                var weaponType = weapon.WeaponStats.DisplayName;

                // Регистрируем оружие
                if (!_weaponsByType.ContainsKey(weaponType))
                {
                    _weaponsByType[weaponType] = weapon;
                    // Запоминаем текущее состояние оружия
                    _weaponEnabledStates[weaponType] = weapon.IsActive;
                    SubscribeToWeaponAttack(weapon);
                    weapon.ActiveStateChanged += OnWeaponActiveStateChanged;
                }
                else
                {
                    // Only the first weapon of a type is reachable by type and subscribed. Later
                    // ones stay in Weapons but are never toggled by the Enable/Disable methods.
                    Debug.LogWarning($"[WeaponControlModule] Duplicate weapon type {weaponType} found on {_owner?.name}. Using first occurrence.");
                }
            }
        }

    }

    /// <summary>
    /// Keeps the state map in step with activation changes made outside this module, then re-lays
    /// out the weapon views.
    /// </summary>
    private void OnWeaponActiveStateChanged(WeaponDefinitionBase weapon, bool active)
    {
        if (weapon != null && weapon.WeaponStats != null)
            _weaponEnabledStates[weapon.WeaponStats.DisplayName] = active;
        RefreshWeaponViewPositions();
    }

    /// <summary>
    /// Размещает визуалы активных оружий по слотам в порядке их следования.
    /// </summary>
    private void RefreshWeaponViewPositions()
    {
        // slotIndex counts active weapons, not filled slots. Example: with 4 slots, the third
        // active weapon goes to slot 2 even if slot 1 is null.
        int slotIndex = 0;
        for (int i = 0; i < _weapons.Length; i++)
        {
            if (_weapons[i] == null || !_weapons[i].IsActive)
                continue;

            if (slotIndex < weaponViewSlots.Length && weaponViewSlots[slotIndex] != null)
                _weapons[i].PositionWeaponView(weaponViewSlots[slotIndex]);
            slotIndex++;
        }
    }

    /// <summary>
    /// Подписывается на AttackPerformed оружия.
    /// </summary>
    private void SubscribeToWeaponAttack(WeaponDefinitionBase weapon)
    {
        if (weapon == null)
            return;
        // Prevents a second subscription when the same weapon is collected again.
        if (_attackListeners.ContainsKey(weapon))
            return;

        // The lambda captures the weapon so the handler knows which weapon attacked. It is stored
        // because a new lambda could not be used to unsubscribe.
        System.Action<IDamageable> handler = target => OnWeaponAttackPerformed(weapon, target);
        weapon.AttackPerformed += handler;
        _attackListeners[weapon] = handler;
    }

    /// <summary>
    /// Отписывается от всех событий оружия
    /// </summary>
    private void UnsubscribeFromWeaponEvents()
    {
        // ActiveStateChanged is removed through the current _weapons array. This must run before
        // CollectWeapons replaces the array, or the old weapons keep calling this module.
        if (_weapons != null)
        {
            for (int i = 0; i < _weapons.Length; i++)
            {
                if (_weapons[i] != null)
                    _weapons[i].ActiveStateChanged -= OnWeaponActiveStateChanged;
            }
        }

        if (_attackListeners.Count == 0)
            return;

        // По слушателям AttackPerformed
        foreach (var pair in _attackListeners)
        {
            var weapon = pair.Key;
            var handler = pair.Value;
            if (weapon != null)
                weapon.AttackPerformed -= handler;
        }
        _attackListeners.Clear();
    }

    /// <summary>
    /// Включает оружие по типу.
    /// Вызывается только на сервере.
    /// </summary>
    /// <param name="weaponType">Тип оружия для включения</param>
    public void EnableWeapon(WeaponType weaponType)
    {
        if (!IsServer)
        {
            Debug.LogWarning("[WeaponControlModule] EnableWeapon can only be called on server");
            return;
        }

        if (!_weaponsByType.TryGetValue(weaponType, out var weapon))
        {
            Debug.LogError($"[WeaponControlModule] Weapon type {weaponType} not found");
            return;
        }

        // Включаем оружие - это автоматически вызовет синхронизацию на клиентах
        weapon.SetActive(true);
        _weaponEnabledStates[weaponType] = true;
    }

    /// <summary>
    /// Выключает оружие по типу.
    /// Вызывается только на сервере.
    /// </summary>
    /// <param name="weaponType">Тип оружия для выключения</param>
    public void DisableWeapon(WeaponType weaponType)
    {
        if (!IsServer)
        {
            Debug.LogWarning("[WeaponControlModule] DisableWeapon can only be called on server");
            return;
        }

        if (!_weaponsByType.TryGetValue(weaponType, out var weapon))
        {
            Debug.LogWarning($"[WeaponControlModule] Weapon type {weaponType} not found");
            return;
        }

        if (weapon != null)
        {
            // Выключаем оружие - это автоматически вызовет синхронизацию на клиентах
            weapon.SetActive(false);
            _weaponEnabledStates[weaponType] = false;
            
            Debug.Log($"[WeaponControlModule] Disabled weapon {weaponType}: {weapon.name}");
        }
    }

    /// <summary>
    /// Включает все оружия в юните.
    /// Вызывается только на сервере.
    /// </summary>
    public void EnableAllWeapons()
    {
        if (!IsServer)
        {
            Debug.LogWarning("[WeaponControlModule] EnableAllWeapons can only be called on server");
            return;
        }

        if (_weaponsByType == null || _weaponsByType.Count == 0)
        {
            Debug.LogWarning("[WeaponControlModule] No weapons to enable");
            return;
        }

        // Only registered weapons are toggled. Duplicates and weapons without stats are left as
        // they are.
        foreach (var kvp in _weaponsByType)
        {
            if (kvp.Value != null)
            {
                kvp.Value.SetActive(true);
                _weaponEnabledStates[kvp.Key] = true;
            }
        }
    }

    /// <summary>
    /// Выключает все оружия в юните.
    /// Вызывается только на сервере.
    /// </summary>
    public void DisableAllWeapons()
    {
        if (!IsServer)
        {
            Debug.LogWarning("[WeaponControlModule] DisableAllWeapons can only be called on server");
            return;
        }

        if (_weaponsByType == null || _weaponsByType.Count == 0)
        {
            Debug.LogWarning("[WeaponControlModule] No weapons to disable");
            return;
        }

        foreach (var kvp in _weaponsByType)
        {
            if (kvp.Value != null)
            {
                kvp.Value.SetActive(false);
                _weaponEnabledStates[kvp.Key] = false;
            }
        }
    }

    /// <summary>
    /// Removes handlers so weapons that outlive this module don't call into it.
    /// </summary>
    private void OnDestroy()
    {
        UnsubscribeFromWeaponEvents();
    }

    /// <summary>
    /// Проверяет, включено ли оружие по типу.
    /// Работает и на сервере, и на клиенте.
    /// </summary>
    /// <param name="weaponType">Тип оружия для проверки</param>
    /// <returns>true, если оружие включено</returns>
    public bool IsWeaponEnabled(WeaponType weaponType)
    {
        // An unknown type reports false.
        return _weaponEnabledStates.TryGetValue(weaponType, out var enabled) && enabled;
    }

    /// <summary>
    /// Обрабатывает атаку оружия: у владельца применяет постхитовые эффекты.
    /// </summary>
    private void OnWeaponAttackPerformed(WeaponDefinitionBase weapon, IDamageable target)
    {
        // Post-hit effects run only on the owner's instance. The server mirrors its additions to
        // the owner through SyncAddPostHitEffectOwnerRpc.
        if (!IsOwner)
            return;

        if (weapon == null || target == null)
            return;

        ApplyPostHitEffects(weapon, target);
    }

    /// <summary>
    /// Применяет постхитовые эффекты с учётом их вероятности
    /// </summary>
    private void ApplyPostHitEffects(
        WeaponDefinitionBase weapon,
        IDamageable target)
    {
        for (int i = 0; i < _postHitEffects.Count; i++)
        {
            var effect = _postHitEffects[i];
            // Each effect rolls independently on each hit. A Probability of 1 always applies; 0.25
            // applies on roughly one hit in four.
            if (effect != null && UnityEngine.Random.value <= effect.Probability)
                effect.ApplyEffect(target, weapon);            
        }
    }

    /// <summary>
    /// Добавляет постхитовый эффект и синхронизирует его с владельцем.
    /// </summary>
    public void AddPostHitEffect(WeaponOnHitEffect effect)
    {
        if (effect == null) return;

        // Duplicates are allowed. Adding the same effect twice gives it two separate rolls per
        // hit.
        _postHitEffects.Add(effect);
        // Синхронизируем добавление эффекта у владельца
        // Владелец найдёт эффект по имени ассета
        if (IsServer && !IsOwner)
            SyncAddPostHitEffectOwnerRpc(effect.name);
    }

    /// <summary>
    /// Matches by asset name among loaded objects only. The first match wins, and an effect not
    /// loaded on the owner is dropped with a warning.
    /// </summary>
    [Rpc(SendTo.Owner)]
    private void SyncAddPostHitEffectOwnerRpc(string effectAssetName)
    {
        // Ищем эффект на клиенте по имени ассета
        var effects = Resources.FindObjectsOfTypeAll<WeaponOnHitEffect>();
        foreach (var effect in effects)
        {
            if (effect != null && effect.name == effectAssetName)
            {
                _postHitEffects.Add(effect);
                return;
            }
        }

        Debug.LogWarning($"[WeaponControlModule] PostHitEffect '{effectAssetName}' not found on client");
    }

    /// <summary>
    /// Получает оружие по типу.
    /// Работает и на сервере, и на клиенте.
    /// </summary>
    /// <param name="weaponType">Тип оружия</param>
    /// <returns>WeaponDefinitionBase или null, если оружие не найдено</returns>
    public WeaponDefinitionBase GetWeapon(WeaponType weaponType)
    {
        return _weaponsByType.TryGetValue(weaponType, out var weapon) ? weapon : null;
    }

    public WeaponStatsModule GetWeaponStatsModule(WeaponType weaponType)
    {
        if (_weaponsByType.TryGetValue(weaponType, out var weapon))
        {
            if (weapon != null)
            {
                return weapon.GetComponent<WeaponStatsModule>();
            }
        }
        return null;
    }
}
