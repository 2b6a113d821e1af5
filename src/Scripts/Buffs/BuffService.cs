/*
 * Keeps every active buff per unit on the server and runs them over time. ApplyBuff adds an
 * instance to the unit's list in _active. It also applies the buff's stat modifiers, custom
 * modifiers and, for player characters, on-hit effects, passive abilities and a prefab. Update
 * runs each server frame: it ticks periodic damage and collects expired instances, then removes
 * them through TryRemoveInstance. That call strips the instance's recorded stat modifiers and
 * drops a unit's entry once its list empties. A Died subscription clears buffs from non-player
 * units when they die.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Pool;

/// <summary>
/// Центральный сервер-авторитетный сервис баффов.
/// Держит состояние баффов по юниту, задаёт периодический тик урона,
/// снимает баффы по истечению длительности. Применение/снятие эффектов на юнит —
/// через существующие механизмы характеристик/оружия.
/// </summary>
[DefaultExecutionOrder(-50)]
public class BuffService : NetworkBehaviour, IService
{
    /// <summary>
    /// Looked up through ServiceLocator on every access; it is not cached here.
    /// </summary>
    public static BuffService I => ServiceLocator.I.GetService<BuffService>();

    /// <summary>
    /// Per-unit buff instances. TryRemoveInstance deletes a unit's key when its list becomes empty,
    /// so Count == 0 here means no unit has a buff.
    /// </summary>
    readonly Dictionary<Unit, List<BuffInstance>> _active = new Dictionary<Unit, List<BuffInstance>>();

    void Update()
    {
        // Buff timing and damage are simulated only on the server; clients run nothing here.
        if (!IsServer) return;
        if (_active.Count == 0) return;

        // Uses the same clock as ApplyBuff and the refresh helpers: server time when a
        // NetworkManager exists, otherwise local time. This keeps EndTime and NextTickTime
        // comparable with now.
        double now = NetworkManager?.ServerTime.Time ?? UnityEngine.Time.timeAsDouble;

        // Works on a pooled copy of the keys, because removal during this frame can change
        // _active. That happens when damage leads to a death handler that calls RemoveBuffs.
        var scriptPoolUnits = ListPool<Unit>.Get();
        foreach (Unit u in _active.Keys)
            scriptPoolUnits.Add(u);

        // Allocated only on the first expiry, so frames with nothing to expire allocate no list.
        List<(Unit unit, BuffInstance inst)> toRemove = null;

        for (int j = 0; j < scriptPoolUnits.Count; j++)
        {
            Unit unit = scriptPoolUnits[j];
            // The unit may have lost all its buffs earlier in this frame, so it is looked up again
            // rather than assumed present.
            if (!_active.TryGetValue(unit, out var list) || list == null || list.Count == 0) continue;

            for (int i = 0; i < list.Count; i++)
            {
                // Guards against the list shrinking inside the loop when removal runs during
                // TakeDamage.
                if (i >= list.Count) break;
                var inst = list[i];

                // истечение длительности
                if (inst.Definition.durationSeconds > 0f && now >= inst.EndTime)
                {
                    // Only finite buffs expire. For example, a 5 s buff applied at now = 100 has
                    // EndTime 105 and is queued on the first frame where now ≥ 105. The continue
                    // means an expiring buff deals no damage that frame.
                    toRemove ??= new List<(Unit unit, BuffInstance inst)>();
                    toRemove.Add((unit, inst));
                    continue;
                }

                // периодический урон
                if (inst.Definition is IPeriodicDamageBuff dot)
                {
                    // A NextTickTime of zero or less never ticks; otherwise the tick fires once
                    // the scheduled time is reached.
                    if (inst.NextTickTime > 0 && now >= inst.NextTickTime)
                    {
                        Unit target = unit;
                        IDamageable dmg = target != null ? target.Damageable : null;
                        if (dmg != null && dmg.IsAlive)
                        {
                            float amount = dot.DamagePerTick;
                            
                            // Bosses ignore DamagePerTick and the percent mode: with
                            // DifficultyModifier 1.5 each tick deals 10 × 1.5 = 15.
                            if (target.isBoss)
                            {
                                amount = 10 * EnemyBuffService.I.DifficultyModifier;
                            }
                            else if (dot.DamageAsPercentMaxHealth)
                            {
                                // In percent mode DamagePerTick is a fraction of max health:
                                // MaxHealth 200 and DamagePerTick 0.05 give 10 per tick. Max
                                // clamps a negative max health to 0.
                                amount = Mathf.Max(0f, target.Damageable.MaxHealth) * dot.DamagePerTick;
                            }

                            // Zero or negative amounts are skipped, so a tick never heals.
                            if (amount > 0f)
                            {
                                dmg.TakeDamage(amount, null);
                            }
                        }
                        // The next tick is scheduled from the current frame, not from the previous
                        // tick time. It is rescheduled even when the target is dead or the amount
                        // was zero. The interval is clamped to at least 0.01 s, so an interval of
                        // 0 ticks every 0.01 s.
                        inst.NextTickTime = now + Math.Max(0.01, dot.TickIntervalSeconds);
                    }
                }
            }
        }

        // снятие по истечении (после цикла — чтобы не ломать итерацию)
        if (toRemove != null)
        {
            // Removal runs after both loops, because TryRemoveInstance mutates the unit's list and
            // can delete its dictionary key.
            foreach (var r in toRemove) TryRemoveInstance(r.unit, r.inst);
        }

        // Returns the pooled list; it must not be used after this.
        ListPool<Unit>.Release(scriptPoolUnits);
    }

    #region Public API

    /// <summary>
    /// Returns the live list stored in _active, not a copy, so the caller sees later additions and
    /// removals. An empty array comes back for a null target, a target without a NetworkObject, or
    /// a unit with no buffs.
    /// </summary>
    public IReadOnlyList<BuffInstance> GetActiveBuffs(Unit target)
    {
        if (target == null) return Array.Empty<BuffInstance>();
        NetworkObject no = target.NetworkObject;
        if (no == null) return Array.Empty<BuffInstance>();
        return (_active.TryGetValue(target, out var list) && list != null && list.Count > 0)
            ? list
            : Array.Empty<BuffInstance>();
    }

    /// <summary>
    /// Stacking rules, traced: a non-stackable buff already present only refreshes its timer. A
    /// stackable buff with maxStacks 3 and three instances refreshes the one ending soonest.
    /// Otherwise a new instance is created, and maxStacks 0 means no limit. Effects are applied
    /// only on the new-instance path; both refresh paths only reset timers and replay the VFX.
    /// </summary>
    public void ApplyBuff(Unit target, BuffDefinition buff, object source = null, TeamUnitBuffPreset.Rarity rarity = TeamUnitBuffPreset.Rarity.Common)
    {
        if (!IsServer)
        {
            Debug.LogWarning("ApplyBuff called on client. Ignored.");
            return;
        }
        if (target == null || buff == null) return;

        // Despite its name this holds the unit's IStatsModule, which receives the stat modifiers
        // below.
        var netObj = target.GetComponent<IStatsModule>();
        _ = target.GetComponent<NetworkObject>().NetworkObjectId;

        // The list is created before the stacking checks, so the refresh paths and the
        // new-instance path all use the same entry.
        if (!_active.TryGetValue(target, out var list))
        {
            list = new List<BuffInstance>();
            _active[target] = list;
        }
        
        // следим за смертью, чтобы чистить эффекты (стартует один раз на юнит)
        if (target.Damageable != null)
        {
            target.Damageable.Died -= OnTargetDied;
            // Removing the handler before adding it keeps a single OnTargetDied subscription per
            // Damageable, however many buffs are applied.
            target.Damageable.Died += OnTargetDied;
        }

        int existing = CountStacks(list, buff);

        if (!buff.stackable && existing > 0)
        {
            RefreshExisting(list, buff);
            TryPlayBuffApplyVfxServer(target, buff);
            return;
        }
        if (buff.maxStacks > 0 && existing >= buff.maxStacks)
        {
            RefreshOldest(list, buff);
            TryPlayBuffApplyVfxServer(target, buff);
            return;
        }

        double now = NetworkManager?.ServerTime.Time ?? UnityEngine.Time.timeAsDouble;
        // Buffs with no positive duration get EndTime double.MaxValue, so the expiry check never
        // removes them.
        double end = buff.durationSeconds > 0f ? now + buff.durationSeconds : double.MaxValue;

        // The stack index is the number of instances of this definition already present, so the
        // first stack is 0.
        int stack = existing;
        // When no source is given the definition itself is the source, so RemoveBuffs(target,
        // buff) matches these instances.
        var inst = new BuffInstance(buff, stack, end, source ?? buff);

        // Each modifier uses the instance as its source and is recorded in inst.Applied.
        // TryRemoveInstance later removes exactly these modifiers, inside one batch.
        if (buff.modifiers is { Count: > 0 })
        {
            netObj.BeginBatchModifiers();
            foreach (var sm in buff.modifiers)
            {
                var mod = new StatModifier(sm.value, sm.type, sm.order, inst); // source = сам инстанс баффа -> фильтр по баффу
                netObj.AddStatModifier(sm.stat, mod);
                inst.Applied.Add(new AppliedModifier { stat = sm.stat, modifier = mod });
            }
            netObj.EndBatchModifiers();
        }

        if (buff.customModifiers != null)
        {
            // Custom modifiers are scaled by the rarity multiplier. They are not recorded on the
            // instance, so TryRemoveInstance does not revert them. The same holds for the on-hit
            // effects, passive abilities and prefab added below.
            float mult = Database.I.LuckCalculatorSettings.GetBuffMultiplier(rarity);
            foreach (var mod in buff.customModifiers)
            {
                mod.Apply(target, mult);
            }
        }
        
        // добавляем post hit effect, если есть, ток для игроков
        if (target.isPlayerCharacter)
        {
            // On-hit effects, passive abilities and the custom prefab are added only for player
            // characters.
            if (buff.onHitEffects.Count > 0)
            {
                var weaponControlModule = target.GetComponent<WeaponControlModule>();
                if (weaponControlModule != null)
                {
                    foreach (var effect in buff.onHitEffects)
                    {
                        weaponControlModule?.AddPostHitEffect(effect);
                    }
                }
            }

            // добавляем пассивки, дабы на них подписаться
            foreach (var passiveAbility in buff.passiveAbilities)
            {
                // Passive abilities are registered for the target's whole team, not for the single
                // unit.
                AbilitiesManager.I.AddPassiveAbility(target.Team, passiveAbility);
            }

            if (buff.customPrefab != null)
            {
                // The prefab is created at the target's pose. Each IUnitModule on it is
                // initialised with the target before any network spawn.
                var unitBuffModuleInstance = UnityEngine.Object.Instantiate(buff.customPrefab, target.transform.position, target.transform.rotation);
                var modules = unitBuffModuleInstance.GetComponents<IUnitModule>();

                foreach (var module in modules)
                {
                    module.Initialize(target);
                }

                // networking if needed
                var netObjModule = unitBuffModuleInstance.GetComponent<NetworkObject>();
                if (netObjModule != null)
                {
                    // A prefab with a NetworkObject is spawned and then parented over the network,
                    // keeping its world position. A prefab without one is parented locally only.
                    netObjModule.Spawn();
                    netObjModule.TrySetParent(target.NetworkObject, true);
                }
                else
                {
                    unitBuffModuleInstance.transform.SetParent(target.transform, true);
                }
            }
        }

        // The instance joins the list last, after all its effects are in place; Update picks it up
        // from the next frame.
        list.Add(inst);
        TryPlayBuffApplyVfxServer(target, buff);
    }

    /// <summary>
    /// Проиграть VFX баффа для всех (только на сервере).
    /// </summary>
    void TryPlayBuffApplyVfxServer(Unit target, BuffDefinition buff)
    {
        // Called on every apply, including both refresh paths.
        if (!IsServer || target == null || buff == null) return;
        var vfx = target.VFXModule;
        if (vfx == null) return;
        
        if (buff.vfxOnApply == HeroViewInternalVFXContainer.HeroVFXType.None) return;
        // The VFX lifetime is the buff duration, which is 0 for permanent buffs.
        vfx.ServerPlayHeroVFXForEveryone(buff.vfxOnApply, lifetime: buff.durationSeconds);
    }

    /// <summary>
    /// Снять баффы с юнита. sourceFilter — удалить только баффы от этого источника.
    /// onlyDefinition — удалить только экземпляры этого определения (если не null).
    /// </summary>
    public void RemoveBuffs(Unit target, object sourceFilter = null, BuffDefinition onlyDefinition = null)
    {
        // Filters combine: an instance is removed only if it matches both the source and the
        // definition. A null filter matches everything, so RemoveBuffs(u) clears all of u's buffs.
        if (!IsServer) return;
        if (target == null) return;
        var netObj = target.GetComponent<NetworkObject>();
        if (netObj == null) return;
        if (!_active.TryGetValue(target, out var list) || list.Count == 0) return;

        // Iterates a copy because TryRemoveInstance removes from the live list.
        var snapshot = new List<BuffInstance>(list);
        foreach (var inst in snapshot)
        {
            if (onlyDefinition != null && inst.Definition != onlyDefinition) continue;
            // Sources are compared by reference.
            if (sourceFilter != null && inst.Source != sourceFilter) continue;
            TryRemoveInstance(target, inst);
        }
    }

    #endregion

    /// <summary>
    /// Returns false when the unit has no list or the instance is not in it. The stat modifiers are
    /// removed only when the unit is found among spawned network objects. Either way the instance
    /// leaves the list, and the unit's key is dropped once the list is empty.
    /// </summary>
    bool TryRemoveInstance(Unit target, BuffInstance inst)
    {
        if (!_active.TryGetValue(target, out var list)) return false;

        // Unit обязан быть NetworkObject и быть заспавнен в сети (в мультиплее).
        var netObj = NetworkManager != null && NetworkManager.SpawnManager != null
            ? NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(target.NetworkObjectId, out var no) ? no : null
            : null;

        var netObjModule = netObj != null ? netObj.GetComponent<IStatsModule>() : null;

        if (netObjModule != null && inst.Applied.Count > 0)
        {
            netObjModule.BeginBatchModifiers();
            foreach (var applied in inst.Applied)
            {
                netObjModule.RemoveStatModifier(applied.stat, applied.modifier);
            }
            netObjModule.EndBatchModifiers();
        }

        bool res = list.Remove(inst);
        if (res && list.Count == 0)
        {
            _active.Remove(target);
        }
        return res;
    }

    /// <summary>
    /// Handles deaths of units with a NetworkObject. Player characters keep their buffs through
    /// death.
    /// </summary>
    void OnTargetDied(IDamageable dmg)
    {
        if (!IsServer || dmg == null) return;
        var comp = dmg as Component;
        if (comp != null && comp.GetComponent<NetworkObject>() == null) return;
        
        var unit = comp != null ? comp.GetComponent<Unit>() : null;
        if (unit != null && unit.isPlayerCharacter) return;
        
        // When the dead component is not a Unit, unit is null and RemoveBuffs returns at once.
        RemoveBuffs(unit);
    }

    #region Helpers

    /// <summary>
    /// Counts instances of this exact definition, compared by reference.
    /// </summary>
    static int CountStacks(List<BuffInstance> list, BuffDefinition def)
    {
        int c = 0;
        for (int i = 0; i < list.Count; i++) if (list[i].Definition == def) c++;
        return c;
    }

    /// <summary>
    /// Replaces only the first matching instance. The new instance keeps the StackIndex, Source and
    /// Applied list, so removal still finds its stat modifiers. Its other fields take the
    /// constructor's values and its EndTime restarts from now. Being static, it reads the clock
    /// through NetworkManager.Singleton.
    /// </summary>
    static void RefreshExisting(List<BuffInstance> list, BuffDefinition def)
    {
        double now = NetworkManager.Singleton?.ServerTime.Time ?? UnityEngine.Time.timeAsDouble;
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i].Definition != def) continue;
            var old = list[i];
            double end = def.durationSeconds > 0f ? now + def.durationSeconds : double.MaxValue;
            list[i] = new BuffInstance(def, old.StackIndex, end, old.Source) { Applied = old.Applied };
            return;
        }
    }

    /// <summary>
    /// Picks the matching instance with the earliest EndTime; on ties the first one found wins.
    /// When every match is permanent (EndTime double.MaxValue), none beats the initial value,
    /// oldest stays −1 and nothing is refreshed.
    /// </summary>
    static void RefreshOldest(List<BuffInstance> list, BuffDefinition def)
    {
        double now = NetworkManager.Singleton?.ServerTime.Time ?? UnityEngine.Time.timeAsDouble;
        int oldest = -1;
        double oldestTime = double.MaxValue;
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i].Definition != def) continue;
            if (list[i].EndTime < oldestTime) { oldestTime = list[i].EndTime; oldest = i; }
        }
        if (oldest >= 0)
        {
            var old = list[oldest];
            double end = def.durationSeconds > 0f ? now + def.durationSeconds : double.MaxValue;
            list[oldest] = new BuffInstance(def, old.StackIndex, end, old.Source) { Applied = old.Applied };
        }
    }

    #endregion
}
