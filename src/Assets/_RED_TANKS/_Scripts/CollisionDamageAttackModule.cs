/*
 * Deals contact damage from a mob. Update throttles scans to one per scanPeriod. Each scan gathers
 * overlapping SpatialEntity cylinders and passes on only units that this client owns.
 * TryDamageTarget filters out invalid, invulnerable, dead and allied targets and applies a
 * per-target rehit cooldown. It then applies damage directly on the server, or asks the server
 * through an RPC. The RPC repeats the checks, confirms the sender owns the target and checks
 * horizontal distance. ApplyDamage deals the damage, raises AttackPerformed and pushes the target
 * back, less by its weight.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Урон при столкновении: раз в <see cref="scanPeriod"/> секунд модуль сканирует пространственную сетку
/// <see cref="SpatialEntity"/> и наносит урон целям в радиусе коллизии моба, которыми владеет локальный клиент.
/// </summary>
public class CollisionDamageAttackModule : NetworkBehaviour, IAttackModule, IUnitModule, IDamageSource
{
    [Header("Collision")]
    [SerializeField]
    [Tooltip("Минимальная задержка между повторными ударами по одной цели, сек")]
    private float rehitCooldown = 0.25f;

    [SerializeField]
    [Tooltip("Интервал сканирования пространственной сетки, сек")]
    private float scanPeriod = 0.05f;

    [SerializeField]
    [Tooltip("Запас к сумме радиусов при поиске кандидатов (покрывает крупных врагов)")]
    private float scanRangeBuffer = 3.0f;

    [SerializeField]
    [Tooltip("Включить виньетку GhostDamageVignette у локального игрока при получении урона от этого моба")]
    private bool triggerPlayerVignette = false;

    private Unit _owner;
    private IStatsModule _stats;
    private SpatialEntity _spatialEntity;
    /// <summary>
    /// Time of the last accepted hit per target. The client path and the server RPC path each check
    /// it and write it on the instance where they run. It is cleared on disable.
    /// </summary>
    private readonly Dictionary<IDamageable, float> _lastHitTime = new Dictionary<IDamageable, float>();
    private readonly List<SpatialEntity> _overlapResults = new List<SpatialEntity>(16);

    private float _nextScan;
    
    public void Initialize(Unit owner)
    {
        _owner = owner;
        _stats = GetComponent<IStatsModule>();
        movementModule = GetComponent<IMovementModule>();
        _spatialEntity = GetComponent<SpatialEntity>();
        unitManager = UnitManager.I;
    }

    /// <summary>
    /// For example, stat damage 10 with modifier 1.5 gives 15. A negative product clamps to 0, and
    /// ApplyDamage then does nothing.
    /// </summary>
    private float Damage => Mathf.Max(0f, _stats.Damage * _stats.DamageModifier);
    public float Range => 0f;
    public bool CanAttack => true;
    public bool IsAttacking => false;
    public string SourceName => _owner.UnitName;
    public Unit SourceUnit => _owner;
    public PlayerTeam Team => _owner.Team;
    public event Action<IDamageable> AttackPerformed;

    public void Attack(IDamageable target) { }

    private void Update()
    {
        if (_owner == null || _owner.IsDead) return;

        float now = Time.time;
        // With scanPeriod 0.05 at about 60 frames per second, a scan happens roughly every third
        // frame.
        if (now < _nextScan) return;
        _nextScan = now + scanPeriod;

        ScanForCollisions();
    }

    private void ScanForCollisions()
    {
        if (_spatialEntity == null || !_spatialEntity.IsValidTarget) return;

        Vector3 center = _spatialEntity.WorldPosition;
        float radius = _spatialEntity.CollisionRadiusFloat;
        float height = _spatialEntity.CollisionHeightFloat;
        float centerY = _spatialEntity.CollisionCenterYFloat;

        SpatialGridQuery.GatherCylinderOverlapsNonAlloc(
            center, radius, height, centerY,
            _owner.Team, scanRangeBuffer, _overlapResults, _spatialEntity);

        for (int i = 0; i < _overlapResults.Count; i++)
        {
            SpatialEntity entry = _overlapResults[i];
            Unit unit = entry.Owner;
            if (unit == null || unit == _owner) continue;
            // Each target is handled only by the client that owns it, so every other client skips
            // it.
            if (!unit.IsOwner) continue;

            TryDamageTarget(entry.Damageable);
        }
    }

    private void TryDamageTarget(IDamageable target)
    {
        // The cast to UnityEngine.Object uses Unity's overloaded equality, which also catches
        // destroyed components that are not C# null.
        if (target == null || (target as UnityEngine.Object) == null || target.IsInvulnerable) return;
        if (!target.IsAlive) return;
        if (GameManager.isAlly(target.Team, _owner.Team)) return;

        float now = Time.time;
        // For example, with cooldown 0.25 and a last hit at 10.0, contact at 10.2 is ignored and
        // contact at 10.25 hits. A negative cooldown counts as 0.
        if (_lastHitTime.TryGetValue(target, out var last) &&
            now - last < Mathf.Max(0f, rehitCooldown))
            return;

        // Recorded before the server answers, so this client waits out the cooldown even if the
        // server rejects the request.
        _lastHitTime[target] = now;

        // Игрок: включаем локальную виньетку.
        if (triggerPlayerVignette &&
            target.Owner != null && target.Owner.isPlayerCharacter)
        {
            GhostDamageVignette.I?.Trigger();
        }

        PlayAttackSound();

        if (IsServer)
        {
            ApplyDamage(target);
        }
        else
        {
            RequestCollisionDamageServerRpc(GetNetId(target));
        }
    }

    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void RequestCollisionDamageServerRpc(ulong targetId, RpcParams rpcParams = default)
    {
        var target = Helper.ResolveDamageableById(targetId);

        if (target == null || !target.IsAlive) return;
        if (target.IsInvulnerable) return;
        if (GameManager.isAlly(target.Team, _owner.Team)) return;
        if (target.Owner == null) return;
        // The server accepts the request only from the client that owns the targeted unit.
        if (target.Owner.OwnerClientId != rpcParams.Receive.SenderClientId) return;

        Vector3 delta = target.Owner.transform.position - _owner.transform.position;
        delta.y = 0f;
        // Distance is checked on the XZ plane only. For example, radius 1 plus buffer 3 gives a
        // limit of 4, compared against a squared distance of 16.
        float maxDist = (_spatialEntity != null ? _spatialEntity.CollisionRadiusFloat : 0f) + scanRangeBuffer;
        if (delta.sqrMagnitude > maxDist * maxDist) return;

        float now = Time.time;
        if (_lastHitTime.TryGetValue(target, out var last) &&
            now - last < Mathf.Max(0f, rehitCooldown))
            return;
        _lastHitTime[target] = now;

        ApplyDamage(target);
    }

    private void ApplyDamage(IDamageable target)
    {
        float amount = Damage;
        if (amount <= 0f) return;

        target.TakeDamage(amount, this);
        AttackPerformed?.Invoke(target);

        TryApplyKnockback(target);
    }

    private void TryApplyKnockback(IDamageable target)
    {
        if (target?.Owner == null || target.Owner.Movement == null) return;
        if (_stats == null) return;

        float knockback = _stats.Knockback;
        if (knockback <= 0f) return;

        // Mass reduces knockback (tougher targets get pushed less).
        float targetWeight = target.Owner.Stats != null ? target.Owner.Stats.Weight : 0f;
        // For example, knockback 5 against weight 2 pushes with strength 3. Any weight at or above
        // the knockback means no push.
        float effective = knockback - targetWeight;
        if (effective <= 0f) return;

        Vector3 dir = target.Owner.transform.position - _owner.transform.position;
        // If the two units share a position, world forward is used so that a near-zero vector is
        // never normalized.
        if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward;
        else dir.Normalize();

        target.Owner.Movement.ApplyKnockback(dir, effective);
    }

    private IMovementModule movementModule;
    
    private UnitManager unitManager;
    
    /// <summary>
    /// Sends the NetworkObjectId of the target's owning unit, which the server turns back into a
    /// target with Helper.ResolveDamageableById. It assumes the target has an Owner.
    /// </summary>
    private ulong GetNetId(IDamageable obj) => obj.Owner.NetworkObjectId;

    public void PlayAttackSound()
    {
        _owner.PlayAttackSound();
    }

    public void PlayHitSound(System.Nullable<Vector3> position = null)
    {
    }

    /// <summary>
    /// Clearing the history lets the mob hit any target at once after it is enabled again.
    /// </summary>
    private void OnDisable()
    {
        _lastHitTime.Clear();
    }
}
