/*
 * Turns its owner unit into a mine that blows up once a locally owned enemy player character comes
 * within a set radius. Update polls on a staggered interval and scans the spatial grid. TryExplode
 * then sets a one-shot flag and either explodes directly on the server or asks the server to do so
 * over an RPC. Explode spawns a damage zone carrying the computed damage, plays feedback and
 * animation here and on remote clients, then silently kills the owner. The flag and the per-target
 * hit times are reset on spawn, despawn and enable.
 */
using System;
using System.Collections.Generic;
using MoreMountains.Feedbacks;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Боссовская мина, взрывающаяся при приближении локального игрока.
///
/// Детект игрока идёт через SpatialGridService с заданным интервалом.
///
/// Вся механика взрыва выполняется только на сервере;
/// клиент, обнаруживший своего игрока, отправляет запрос в RequestExplosionServerRpc.
/// </summary>
public class ExplosionOnContactAttackModule : NetworkBehaviour, IAttackModule, IUnitModule, IDamageSource
{
    [Header("Explosion")]
    [SerializeField]
    [Tooltip("Префаб зоны урона, спавнится при касании игрока")]
    private BossDamageZone explosionZonePrefab;

    [SerializeField] private MMF_Player explosionFeedbacks;

    [Header("Collision")]
    [SerializeField]
    [Tooltip("Какие слои считаем допустимыми целями")]
    private LayerMask targetMask = ~0;

    [SerializeField]
    [Tooltip("Минимальная задержка между повторными ударами по одной цели, сек")]
    private float rehitCooldown = 0.25f;

    [Header("Player Proximity Detection")]
    [SerializeField]
    [Tooltip("Слои для поиска игрока в радиусе взрыва")]
    private LayerMask playerDetectMask = ~0;

    [SerializeField]
    [Tooltip("Радиус серверного детекта игрока")]
    private float playerDetectRadius = 3f;

    [SerializeField]
    [Tooltip("Интервал серверного скана игрока, сек")]
    private float playerDetectInterval = 0.15f;

    [SerializeField]
    [Tooltip("Размер буфера коллайдеров для OverlapSphereNonAlloc")]
    private int playerDetectBufferSize = 16;

    [SerializeField] private float DamageOverride = -1;

    private Unit _owner;
    private IStatsModule _stats;
    private IMovementModule _movementModule;

    /// <summary>
    /// Last contact-hit time per damageable, used to throttle repeated hits on the same target; it
    /// is cleared on every spawn, despawn and enable.
    /// </summary>
    private readonly Dictionary<IDamageable, float> _lastHitTime = new Dictionary<IDamageable, float>();
    private float _nextPlayerScanTime;
    private bool _exploded;

    public void Initialize(Unit owner)
    {
        _owner = owner;
        _stats = GetComponent<IStatsModule>();
        _movementModule = GetComponent<IMovementModule>();
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        // The first scan is delayed by a random amount within one interval, so scans from many
        // mines don't all land on the same frame; the interval is floored at 0.01 s.
        _nextPlayerScanTime = Time.time + UnityEngine.Random.Range(0f, Mathf.Max(0.01f, playerDetectInterval));
        _exploded = false;
        _lastHitTime.Clear();
    }

    public override void OnNetworkDespawn()
    {
        base.OnNetworkDespawn();
        // Feedback values are restored and the flag cleared, so a later spawn starts with no
        // explosion pending.
        explosionFeedbacks?.RestoreInitialValues();
        _exploded = false;
        _lastHitTime.Clear();
    }

    private void OnEnable()
    {
        _nextPlayerScanTime = Time.time + UnityEngine.Random.Range(0f, Mathf.Max(0.01f, playerDetectInterval));
        _exploded = false;
        _lastHitTime.Clear();
    }

    private void Update()
    {
        // Once exploded, this peer stops scanning entirely.
        if (!IsSpawned || _exploded) return;
        if (_owner == null || _owner.IsDead) return;

        float interval = Mathf.Max(0.01f, playerDetectInterval);
        if (Time.time < _nextPlayerScanTime) return;

        _nextPlayerScanTime = Time.time + interval;

        // Сканируем локального игрока через SpatialGrid.
        ScanLocalPlayerProximity();
    }

    private float Damage
    {
        get
        {
            // Any non-negative override wins, including 0, which makes ApplyDamage skip.
            // Otherwise, for example, Damage 10 with modifier 1.5 gives 15, and a negative product
            // is clamped to 0.
            if (DamageOverride >= 0)
            {
                return DamageOverride;
            }
            return Mathf.Max(0f, _stats.Damage * _stats.DamageModifier);
        }
    }

    /// <summary>
    /// The module reports zero range and is always able to attack, but Attack does nothing; damage
    /// only comes through the spatial scan.
    /// </summary>
    public float Range => 0f;

    public bool CanAttack => true;
    public bool IsAttacking => false;

    public string SourceName => _owner.UnitName;
    public Unit SourceUnit => _owner;
    public PlayerTeam Team => _owner.Team;

    public event Action<IDamageable> AttackPerformed;

    /// <summary>
    /// Взрыв не требует target заранее.
    /// </summary>
    public void Attack(IDamageable target)
    {
        // Намеренно пусто.
        // Механика полностью реактивная: boom-on-contact.
    }

    private void ScanLocalPlayerProximity()
    {
        var grid = UnitSpatialManager.I?.SpatialGrid;
        if (grid == null || grid.ActiveCount == 0) return;

        Vector3 centerPoint = _owner.transform.position;
        // Squared distances avoid a square root. For example, radius 3 gives 9, so an entity at
        // distance 2.9 (8.41) triggers and one at 3.1 does not. A negative radius is clamped to 0.
        float radiusSq = Mathf.Max(0f, playerDetectRadius) * Mathf.Max(0f, playerDetectRadius);

        for (int i = 0, count = grid.ActiveCount; i < count; i++)
        {
            var entity = grid.GetEntity(i);
            if (entity == null || !entity.IsValidTarget) continue;

            var unit = entity.Owner;
            // Only the player character owned by this peer is considered, so each peer detects
            // just its own player.
            if (unit == null || !unit.isPlayerCharacter || !unit.IsOwner) continue;

            // Проверка радиуса
            if ((entity.WorldPosition - centerPoint).sqrMagnitude > radiusSq) continue;

            TryExplode(unit);
            // The scan stops at the first player that actually sets the flag.
            if (_exploded) return;
        }
    }

    private void TryExplode(Unit playerUnit)
    {
        if (_exploded) return;
        if (_owner == null || _owner.IsDead) return;
        if (playerUnit == null || playerUnit.IsDead) return;

        // Только враги
        if (GameManager.isAlly(playerUnit.Team, _owner.Team)) return;

        // The flag is set before the server call or RPC, so later scans on this peer don't send
        // the request again.
        _exploded = true;

        if (IsServer)
        {
            Explode();
        }
        else
        {
            RequestExplosionServerRpc();
        }
    }

    /// <summary>
    /// Клиент запрашивает у сервера взрыв (когда заметил своего игрока локально).
    /// </summary>
    [Rpc(SendTo.Server)]
    private void RequestExplosionServerRpc()
    {
        if (_owner == null || _owner.IsDead) return;
        Explode();
    }

    private void Explode()
    {
        if (_owner.Damageable != null)
        {
            // The owner is invulnerable only while feedback, animation and the zone spawn run, and
            // it is made vulnerable again before the silent kill.
            _owner.Damageable.IsInvulnerable = true;
        }
        
        if (explosionFeedbacks)
        {
            explosionFeedbacks.PlayFeedbacks();
        }

        _owner.GetComponent<LegacyAnimationUnitModule>().TriggerAbility(false, true);
        // The server plays its own effects directly; the ClientRpc replays them on the other
        // peers.
        TriggerExplosionAnimationClientRpc();

        if (explosionZonePrefab != null)
        {
            // The zone is spawned at the owner's position and given the damage value computed at
            // this moment.
            GameObjectSpawner.I.SpawnObject(explosionZonePrefab.gameObject, 
                _owner.transform.position, Quaternion.identity, true)
                .GetComponent<BossDamageZone>().Initialize(_owner, Damage);
        }
        
        if (_owner.Damageable != null)
        {
            _owner.Damageable.IsInvulnerable = false;
        }

        if (_owner.Damageable is SimpleDamageable sDamageable && sDamageable.IsAlive)
        {
            sDamageable.KillSilently(this);
        }
    }

    [ClientRpc]
    private void TriggerExplosionAnimationClientRpc()
    {
        // A host already played the effects inside Explode, so it returns here to avoid playing
        // them twice.
        if (IsServer) return; // Уже обработано на сервере в Explode
        if (_owner == null) return;

        if (explosionFeedbacks != null)
        {
            explosionFeedbacks.PlayFeedbacks();
        }

        _owner.GetComponent<LegacyAnimationUnitModule>().TriggerAbility(false, true);
    }

    private void TryDamageTarget(IDamageable target)
    {
        if (target == null || (target as UnityEngine.Object) == null || target.IsInvulnerable) return;

        // Отсекаем мёртвых
        if (!target.IsAlive) return;

        // Не бьём союзников
        if (GameManager.isAlly(target.Team, _owner.Team)) return;

        // Per-target rehit cooldown для контактных ударов
        float now = Time.time;
        // With a 0.25 s cooldown, a hit at 1.0 s blocks a second hit at 1.2 s, while one at 1.3 s
        // passes. A negative cooldown counts as 0.
        if (_lastHitTime.TryGetValue(target, out float last) && now - last < Mathf.Max(0f, rehitCooldown))
            return;

        // The timestamp is stored before the RPC is sent, so clients throttle their own requests
        // too.
        _lastHitTime[target] = now;
        PlayAttackSound();

        if (IsServer)
        {
            ApplyDamage(target);
        }
        else
        {
            // The target is sent as its owner's network object id and resolved again on the
            // server.
            ulong targetId = GetNetId(target);
            RequestCollisionDamageServerRpc(targetId);
        }
    }

    [Rpc(SendTo.Server)]
    private void RequestCollisionDamageServerRpc(ulong targetId)
    {
        var target = Helper.ResolveDamageableById(targetId);
        // The server repeats the alive, invulnerable and ally checks, because the client's view
        // may have been out of date.
        if (target == null || !target.IsAlive) return;
        if (target.IsInvulnerable) return;
        if (GameManager.isAlly(target.Team, _owner.Team)) return;

        ApplyDamage(target);
    }

    private void ApplyDamage(IDamageable target)
    {
        float finalDamage = Damage;
        // Zero or negative damage causes no hit, and AttackPerformed is not raised.
        if (finalDamage <= 0f)
            return;

        target.TakeDamage(finalDamage, this);
        AttackPerformed?.Invoke(target);
    }

    private ulong GetNetId(IDamageable obj)
    {
        return obj.Owner.NetworkObjectId;
    }

    public void PlayAttackSound()
    {
        _owner.PlayAttackSound();
    }

    public void PlayHitSound(Vector3? position = null)
    {
    }
}
