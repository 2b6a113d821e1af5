/*
 * Tracks a unit's health as a replicated float that only the server writes, and turns hits into
 * health loss, death handling and on-screen feedback. Damage reaches the server through TakeDamage
 * (computed by DamageCalculator), ApplyPredictedDamage (a client-supplied HitResult),
 * TakeDirectDamage or KillSilently. Each of these writes _netHealth and queues hit, lifesteal or
 * knockback records in DamageBatchManager. Every health write raises OnNetHealthChanged, which
 * detects life/death transitions and stops or restarts regeneration. On the server it also calls
 * TryMarkDead once per death to pay coins, drop chests, raise events and report quest progress. If
 * Initialize has not run by OnNetworkSpawn, the team-change subscription and key-building
 * invulnerability are skipped.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Cinemachine;
using Unity.Netcode;
using MoreMountains.Feedbacks;
using UnityEngine;
using UnityEngine.InputSystem;

[DisallowMultipleComponent]
[RequireComponent(typeof(ObjectHighlighter))]
public class SimpleDamageable : NetworkBehaviour, IDamageable, IUnitModule
{
  #region Events

  /// <summary>
  /// Raised on the server from TryMarkDead, once per death, with this component as the argument.
  /// </summary>
  public event System.Action<IDamageable> Died;
  /// <summary>
  /// Arguments are the victim and the killer unit, which is null when the source or its unit is
  /// null.
  /// </summary>
  public static event System.Action<Unit, Unit> UnitKilled;
  #endregion

  #region IUnitModule properties

  public Unit Owner => _owner;
  public bool isBuilding => _owner != null && _owner.isBuilding;
  public Transform Transform => _transform;
  public ulong NetId => NetworkObjectId;

  #endregion

  #region Public properties

  /// <summary>
  /// IsDead and IsAlive both read the replicated value, so they agree on every peer; health of
  /// exactly 0 counts as dead.
  /// </summary>
  public bool IsDead => _netHealth.Value <= 0;
  public bool IsAlive => _netHealth.Value > 0;
  public float CurrentHealth => _netHealth.Value;
  /// <summary>
  /// Wraps the public field invulnerable, which UpdateKeyBuildingInvulnerability overwrites for key
  /// buildings whenever a player character dies or is resurrected.
  /// </summary>
  public bool IsInvulnerable { get => invulnerable; set => invulnerable = value; }

  #endregion

  #region Private fields

  private IStatsModule stats;
  private PopUpsManager popUpsManager;

  /// <summary>
  /// Health written only on the server; its OnValueChanged callback drives all death and rebirth
  /// handling on every peer.
  /// </summary>
  private NetworkVariable<float> _netHealth = new();
  private Transform _transform;
  private Unit _owner;
  /// <summary>
  /// May be null if the singleton is absent; every use below is null-conditional.
  /// </summary>
  private DamageBatchManager _damageBatch;

  /// <summary>
  /// Checked by TakeDamage and ApplyPredictedDamage, and by TakeDirectDamage unless bypassed;
  /// KillSilently and regeneration ignore it.
  /// </summary>
  public bool invulnerable = false;

  /// <summary>
  /// Non-null while the server regeneration coroutine runs; checked before starting so two never
  /// run at once.
  /// </summary>
  private Coroutine _regenRoutine;
  private Coroutine _serverDeathRoutine;

  // --- FEEL эффекты получения урона ---
  [SerializeField]
  private MMF_Player damageFeedbackPlayer;
  
  [SerializeField]
  private CinemachineImpulseSource damageImpulseSource;
  
  /// <summary>
  /// Called in list order, each listener receiving the amount returned by the previous one.
  /// </summary>
  [SerializeField]
  private List<IIncomingDamageListener> _incomingDamageListeners = new();
  
  [SerializeField]
  private float _gamepadRumbleDuration = 0.2f;
  [SerializeField]
  private float _gamepadRumbleLowFreq = 0.3f;
  [SerializeField]
  private float _gamepadRumbleHighFreq = 0.6f;
  
  /// <summary>
  /// Only one rumble runs at a time; a new hit restarts it.
  /// </summary>
  private Coroutine _rumbleRoutine;

  #endregion

  /// <summary>
  /// Looked up lazily; if there is no IStatsModule the field stays null and the lookup repeats on
  /// each access.
  /// </summary>
  private IStatsModule _stats
  {
    get
    {
      if (stats == null)
      {
        stats = GetComponent<IStatsModule>();
      }
      return stats;
    }
  }

  public float MaxHealth => _stats.MaxHealth;
  // Team берётся из Unit.Team владельца.
  public PlayerTeam Team => _owner != null ? _owner.Team : PlayerTeam.Neutral;
  #region Unity lifecycle
  
  /// <summary>
  /// _transform is the owner's transform, not this component's; the impulse source reference is
  /// replaced by the GetComponent result.
  /// </summary>
  public void Initialize(Unit owner)
  {
    _owner = owner;
    _transform = owner.transform;
    damageImpulseSource = GetComponent<CinemachineImpulseSource>();
  }

  /// <summary>
  /// Server only; the floor of 1 keeps a unit whose MaxHealth still reads 0 from starting dead.
  /// </summary>
  public void SetHealthToMax()
  {
    if (!IsServer)
      return;

    _netHealth.Value = Mathf.Max(1f, MaxHealth);
  }

  void Awake()
  {
  }

  /// <summary>
  /// Resets server state, aligns the local death flag with the replicated value, and subscribes to
  /// stats, health, team and player-character events.
  /// </summary>
  public override void OnNetworkSpawn()
  {
    base.OnNetworkSpawn();

    // предотвращение смерти экземпляра после заспавна
    if (IsServer)
    {
      // Example: MaxHealth 0 before stats are read gives health 1, so IsAlive is true right after
      // spawn.
      _netHealth.Value = Mathf.Max(1f, MaxHealth);
      _serverDeathRaised = false;
      _lastKnownMaxHealth =  Mathf.Max(1f, MaxHealth);
    }
    // A late-joining client may see health 0 here; seeding the flag keeps HandleDeathStateChanged
    // from replaying a death it never saw.
    _isDeadLocal = IsDead;

    _stats.StatsChanged += OnStatsChanged;
    _netHealth.OnValueChanged += OnNetHealthChanged;
    if (_owner != null)
    {
      _owner.TeamChanged += OnTeamChanged;
    }
    popUpsManager = PopUpsManager.I;
    _damageBatch = DamageBatchManager.I;

    Unit.playerCharacterDied += HandlePlayerCharacterDied;
    Unit.playerCharacterResurrected += HandlePlayerCharacterResurrected;
    UpdateKeyBuildingInvulnerability();
  }

  /// <summary>
  /// Order is calculator, lifesteal, evade, listeners, damage reduction, then the health write.
  /// Example: FinalDamage 50, a listener returns 40, DamageReduction 0.25 gives 30; with health 20,
  /// health becomes 0 and applied is 20.
  /// </summary>
  public void TakeDamage(float amount, IDamageSource source)
  {
    // Checked before IsServer, so an invulnerable target ignores the call on every peer.
    if (invulnerable)
      return;

    if (!IsServer)
      return;

    if (!IsAlive)
      return;

    HitResult hitResult = DamageCalculator.CalculateDamage(_owner, source?.SourceUnit, amount, source);
    amount = hitResult.FinalDamage;

    // Only queues a lifesteal record for an attacker whose damageable is a SimpleDamageable; this
    // method does not change the attacker's health itself.
    if (hitResult.LifestealAmount > 0)
    {
      if (source?.SourceUnit != null)
      {
        var dmge = source.SourceUnit.Damageable as SimpleDamageable;
        if (dmge != null)
        {
          _damageBatch?.EnqueueLifesteal(dmge.NetworkObjectId, hitResult.LifestealAmount, source.Team);
        }
      }
    }

    // Lifesteal is already queued above, so an evaded hit still produces it.
    if (hitResult.Type == HitResultType.Evaded)
    {
      _damageBatch?.EnqueueHit(NetworkObjectId, 0f, HitResultType.Evaded, false, (PlayerTeam)(source?.Team ?? 0), Team);
      return;
    }

    if (amount <= 0)
      return;

    // The loop stops at the first non-positive result, so later listeners never see zero or
    // negative damage.
    for (int i = 0; i < _incomingDamageListeners.Count; i++)
    {
      amount = _incomingDamageListeners[i].OnIncomingDamage(amount, source?.SourceUnit, _owner);
      if (amount <= 0)
        break;
    }

    if (amount <= 0)
    {
      _damageBatch?.EnqueueHit(NetworkObjectId, 0f, HitResultType.Blocked, false, (PlayerTeam)(source?.Team ?? 0), Team);
      return;
    }

    if (_stats != null)
    {
      // Clamped to [0,1]: a reduction of 1.5 acts as 1 and removes all damage, and a negative one
      // acts as 0 instead of amplifying.
      float reduction = Mathf.Clamp01(_stats.DamageReduction);
      amount *= 1.0f - reduction;
    }

    float previous = _netHealth.Value;
    float updated = Mathf.Max(0, previous - amount);
    // applied is the health actually removed; it is smaller than amount on overkill.
    float applied = previous - updated;

    // Stored before the write because setting Value on the server fires OnNetHealthChanged at
    // once, and TryMarkDead reads this source.
    _lastServerDamageSource = source;
    _netHealth.Value = updated;

    if (applied > 0)
    {
      // The hit record carries the full amount after reduction, while statistics below receive
      // only applied.
      _damageBatch?.EnqueueHit(NetworkObjectId, amount, hitResult.Type, false, (PlayerTeam)(source?.Team ?? 0), Team);

      // DPS: учитываем только урон от чужой, не нейтральной команды.
      if (source != null && source.Team != Team && source.Team != PlayerTeam.Neutral)
      {
        PlayerStatisticsManager.I?.AddDamage(source.Team, source.SourceName, applied);
      }

      // Knockback is only attempted when health actually dropped.
      TryApplyKnockback(source);
    }
  }

  /// <summary>
  /// Skips the calculator, listeners, damage reduction and knockback; isIgnoerInvulnerable lets the
  /// hit pass the invulnerable flag.
  /// </summary>
  public void TakeDirectDamage(float amount, IDamageSource source, bool isIgnoerInvulnerable = false)
  {
    if (invulnerable && !isIgnoerInvulnerable)
      return;

    if (!IsServer)
      return;

    if (!IsAlive)
      return;

    if (amount <= 0)
      return;

    float previous = _netHealth.Value;
    float updated = Mathf.Max(0f, previous - amount);
    float applied = previous - updated;
    if (applied <= 0)
      return;

    _lastServerDamageSource = source;
    _netHealth.Value = updated;

    if (applied > 0)
    {
      _damageBatch?.EnqueueHit(NetworkObjectId, amount, HitResultType.DirectDamage, false, (PlayerTeam)(source?.Team ?? 0), Team);

      // DPS: урон своей командой или нейтралом не учитывается в статистике.
      if (source != null && source.Team != Team && source.Team != PlayerTeam.Neutral)
      {
        PlayerStatisticsManager.I?.AddDamage(source.Team, source.SourceName, applied);
      }
    }
  }

  /// <summary>
  /// Ignores invulnerable and queues no hit record, but rewards, Died and UnitKilled still follow
  /// through TryMarkDead.
  /// </summary>
  public void KillSilently(IDamageSource source)
  {
    if (!IsServer)
      return;

    if (!IsAlive)
      return;

    _lastServerDamageSource = source;
    // Ставим здоровье в 0, дальше срабатывает OnNetHealthChanged.
    _netHealth.Value = 0f;
  }

  /// <summary>Отбрасывает цель при атаке оружием с отбрасыванием.</summary>
  private void TryApplyKnockback(IDamageSource source)
  {
    if (source?.SourceUnit == null)
      return;
    if (_owner == null || _owner.Movement == null)
      return;

    // Только оружие (таран дэша и т.п.) с WeaponKnockback; контактные скиллы — нет.
    float weaponKnockback = 0f;
    if (source is WeaponDefinitionBase weapon)
      weaponKnockback = weapon.WeaponKnockback;
    if (weaponKnockback <= 0f)
      return;

    float weight = _stats != null ? _stats.Weight : 0f;
    float net = weaponKnockback - weight;
    if (net <= 0f)
      return;

    float power = net * 0.2f;
    Vector3 direction = _owner.transform.position - source.SourceUnit.transform.position;
    // Player characters are pushed only horizontally.
    if (_owner.isPlayerCharacter)
      direction.y = 0f;
    // Falls back to world forward when attacker and target share a position, which would otherwise
    // normalize a zero vector.
    if (direction.sqrMagnitude < 0.0001f)
      direction = Vector3.forward;
    else
      direction.Normalize();

    _owner.Movement.ApplyKnockback(direction, power);
    _damageBatch?.EnqueueKnockback(NetworkObjectId, weaponKnockback, direction);
  }

  /// <summary>
  /// Works on a dead unit, so a write from 0 to a positive value triggers the rebirth path in
  /// OnNetHealthChanged.
  /// </summary>
  public void RestoreFullHealth()
  {
    if (!IsServer)
      return;

    _netHealth.Value = Mathf.Max(1f, MaxHealth);
    _serverDeathRaised = false;
  }

  /// <summary>
  /// Does nothing on a dead unit; the result is capped at MaxHealth. Example: max 100, health 90,
  /// amount 25 gives 100.
  /// </summary>
  public void RestoreHealth(float amount)
  {
    if (!IsServer)
      return;

    if (!IsAlive)
      return;

    float max = MaxHealth;
    float updated = Mathf.Min(max, _netHealth.Value + amount);
    _netHealth.Value = updated;
  }


  /// <summary>
  /// Deals 100000 through the normal TakeDamage pipeline with a null source, so no coins are
  /// awarded.
  /// </summary>
  [ContextMenu("Debug: Deal 10 Damage (Server Only)")]
  private void DebugDeal100000Damage()
  {
    if (IsServer)
    {
      TakeDamage(100000, null);
    }
  }

  /// <summary>
  /// Keeps damage already taken constant when max health rises and clamps health when it falls.
  /// Example: max 100→120 with health 70 gives 90; max 120→80 with health 90 gives 80, and health
  /// 50 stays 50.
  /// </summary>
  private void OnStatsChanged()
  {
    if (!IsServer)
    {
      return;
    }

    float max = MaxHealth;
    if (max <= 0f)
    {
      max = 1f;
    }

    // While dead only the new max is recorded, so a later rise is not added to a dead unit.
    if (IsDead)
    {
      _lastKnownMaxHealth = max;
      return;
    }

    // An unset previous max (0) is treated as equal to the current one, so health is left
    // unchanged.
    float previousMax = _lastKnownMaxHealth > 0f ? _lastKnownMaxHealth : max;
    if (max > previousMax)
    {
      float diff = max - previousMax;
      _netHealth.Value = Mathf.Min(max, _netHealth.Value + diff);
    }
    else if (max < previousMax && _netHealth.Value > max)
    {
      _netHealth.Value = max;
    }

    _lastKnownMaxHealth = max;
  }

  /// <summary>
  /// Mirrors the teardown in OnNetworkDespawn; zeroing the motors stops a rumble cut off midway
  /// from continuing.
  /// </summary>
  public override void OnDestroy()
  {
    base.OnDestroy();
    if (_stats != null)
    {
      _stats.StatsChanged -= OnStatsChanged;
    }
    _netHealth.OnValueChanged -= OnNetHealthChanged;
    if (_owner != null)
    {
      _owner.TeamChanged -= OnTeamChanged;
    }
    Unit.playerCharacterDied -= HandlePlayerCharacterDied;
    Unit.playerCharacterResurrected -= HandlePlayerCharacterResurrected;

    if (_regenRoutine != null)
    {
      StopCoroutine(_regenRoutine);
      _regenRoutine = null;
    }

    if (_serverDeathRoutine != null)
    {
      StopCoroutine(_serverDeathRoutine);
      _serverDeathRoutine = null;
    }

    if (_rumbleRoutine != null)
    {
      StopCoroutine(_rumbleRoutine);
      _rumbleRoutine = null;
      Gamepad.current?.SetMotorSpeeds(0f, 0f);
    }
  }

  /// <summary>
  /// Unsubscribes before the server resets health, so the reset write does not run rebirth
  /// handling.
  /// </summary>
  public override void OnNetworkDespawn()
  {
    base.OnNetworkDespawn();

    if (_stats != null)
    {
      _stats.StatsChanged -= OnStatsChanged;
    }
    _netHealth.OnValueChanged -= OnNetHealthChanged;
    if (_owner != null)
    {
      _owner.TeamChanged -= OnTeamChanged;
    }
    Unit.playerCharacterDied -= HandlePlayerCharacterDied;
    Unit.playerCharacterResurrected -= HandlePlayerCharacterResurrected;

    if (_regenRoutine != null)
    {
      StopCoroutine(_regenRoutine);
      _regenRoutine = null;
    }

    if (_serverDeathRoutine != null)
    {
      StopCoroutine(_serverDeathRoutine);
      _serverDeathRoutine = null;
    }

    if (_rumbleRoutine != null)
    {
      StopCoroutine(_rumbleRoutine);
      _rumbleRoutine = null;
      Gamepad.current?.SetMotorSpeeds(0f, 0f);
    }

    // Объект может вернуться в пул, поэтому явно сбрасываем серверные поля здесь.
    if (IsServer)
    {
      float max = Mathf.Max(1f, MaxHealth);
      _netHealth.Value = max;
      _lastKnownMaxHealth = max;
      _serverDeathRaised = false;
      _lastServerDamageSource = null;
    }

    _isDeadLocal = false;
  }

  /// <summary>
  /// Starts regeneration for a player character once it gets a team; the coroutine ends itself when
  /// the team is Neutral.
  /// </summary>
  void OnTeamChanged(PlayerTeam oldTeam, PlayerTeam newTeam)
  {
    if (!IsServer)
    {
      return;
    }

    if (_owner.isPlayerCharacter && _regenRoutine == null)
    {
      _regenRoutine = StartCoroutine(ServerRegenRoutine());
    }
  }

  #endregion

  #region Networking

  private const float RegenTickInterval = 0.25f;

  /// <summary>
  /// HealthRegeneration is treated as health per minute. Example: 120 gives 120 × 0.25 / 60 = 0.5
  /// per tick, 2 per second. The outer loop outlives a death and resumes after rebirth.
  /// </summary>
  private IEnumerator ServerRegenRoutine()
  {
    WaitForSeconds regenWait = new WaitForSeconds(RegenTickInterval);

    while (IsServer && _owner != null && _owner.Team != PlayerTeam.Neutral)
    {
      while (IsServer && _owner != null && _owner.Team != PlayerTeam.Neutral && IsAlive)
      {
        float max = MaxHealth;
        // Защита от max=0 (начальное значение до чтения статов).
        if (max <= 0f)
        {
          yield return regenWait;
          continue;
        }
        // At or above max, health is written back to exactly max and no regeneration is added.
        if (_netHealth.Value >= max)
        {
          _netHealth.Value = max;
          yield return regenWait;
          continue;
        }

        float regenPerTick = (_stats != null ? _stats.HealthRegeneration : 0f)
          * RegenTickInterval / 60f;
        _netHealth.Value = Mathf.Min(max, _netHealth.Value + regenPerTick);

        yield return regenWait;
      }

      // пока мёртв — ждём возрождения, реген возобновится после него
      while (IsServer && _owner != null && _owner.Team != PlayerTeam.Neutral && !IsAlive)
      {
        yield return regenWait;
      }

      yield return regenWait;
    }

    // Team == Neutral — корутина больше не нужна
    _regenRoutine = null;
  }

  /// <summary>
  /// Runs on every peer because health change callbacks fire everywhere; the flag makes repeated
  /// calls with the same state no-ops. Regeneration is only started on the server.
  /// </summary>
  private void HandleDeathStateChanged(bool isDeadNow)
  {
    if (_isDeadLocal == isDeadNow)
      return;

    _isDeadLocal = isDeadNow;

    if (!isDeadNow)
    {
      // Возродился: игровому персонажу снова запускаем реген на сервере.
      if (IsServer && _owner != null && _owner.isPlayerCharacter && _regenRoutine == null)
      {
        _regenRoutine = StartCoroutine(ServerRegenRoutine());
      }
      return;
    }

    // The death sound plays on every peer that sees the transition.
    _owner.PlayDeathSound();

    if (_regenRoutine != null)
    {
      StopCoroutine(_regenRoutine);
      _regenRoutine = null;
    }
  }

  /// <summary>
  /// Changes between two positive values, or between two non-positive ones, do nothing here.
  /// </summary>
  private void OnNetHealthChanged(float oldVal, float newVal)
  {
    // переход из жизни в смерть
    bool diedNow = oldVal > 0f && newVal <= 0f;
    bool wasReborn = oldVal <= 0f && newVal > 0f;

    if (diedNow)
    {
      HandleDeathStateChanged(true);
      if (IsServer)
      {
        // The source is cleared after use so a later death without a recorded source does not
        // credit an old attacker.
        TryMarkDead(_lastServerDamageSource);
        _lastServerDamageSource = null;
      }
      return;
    }

    // переход из смерти в жизнь (рессурекшн)
    if (wasReborn)
    {
      HandleDeathStateChanged(false);
      if (IsServer)
      {
        _serverDeathRaised = false;
      }
    }
  }

  #endregion

  #region Client prediction/reconciliation

  /// <summary>
  /// Blocked shows nothing; Crit and MegaCrit show their label and then the damage number like
  /// Normal hits.
  /// </summary>
  public void ShowHitResultLocally(HitResult hitResult)
  {
    switch (hitResult.Type)
    {
      case HitResultType.Evaded:
        popUpsManager.SpawnEvadeText(transform);
        break;
      case HitResultType.Barrier:
        if (hitResult.FinalDamage > 0f)
          popUpsManager?.SpawnBarrierNumber(transform, hitResult.FinalDamage);
        break;
      case HitResultType.Crit:
      case HitResultType.MegaCrit:
      case HitResultType.Normal:
      case HitResultType.DirectDamage:
        if (hitResult.Type == HitResultType.Crit)
          popUpsManager.SpawnCritText(transform);
        else if (hitResult.Type == HitResultType.MegaCrit)
          popUpsManager.SpawnMegaCritText(transform);

        if (hitResult.FinalDamage > 0f)
        {
          if (!_owner.isPlayerCharacter)
            popUpsManager.SpawnDamageNumber(transform, hitResult.FinalDamage);
          else
            popUpsManager.SpawnDamageToHero(transform, hitResult.FinalDamage);

          EnsureDamageFeedback();
          _owner.PlayHitSound();
          damageFeedbackPlayer?.PlayFeedbacks();
          
          // Camera impulse and rumble fire only on the client that owns the hit hero.
          if (_owner.isPlayerCharacter && IsOwner)
          {
            damageImpulseSource?.GenerateImpulse();
            TriggerGamepadRumble(_gamepadRumbleLowFreq, _gamepadRumbleHighFreq, _gamepadRumbleDuration);
          }
        }
        break;
      case HitResultType.Blocked:
        break;
    }
  }

  public void ShowLifestealLocally(float amount)
  {
    popUpsManager?.SpawnLifestealText(transform, amount);
  }

  /// <summary>
  /// Same pipeline as TakeDamage but it starts from a client-supplied HitResult and skips
  /// knockback. Lifesteal heals the attacker here directly through RestoreHealth as well as queuing
  /// a record. predictorClientId is forwarded in every record.
  /// </summary>
  public void ApplyPredictedDamage(HitResult predictedResult, IDamageSource source, ulong predictorClientId)
  {
    if (!IsServer)
      return;

    if (invulnerable)
      return;

    if (!IsAlive)
      return;

    float finalDamage = predictedResult.FinalDamage;

    if (predictedResult.LifestealAmount > 0)
    {
      if (source?.SourceUnit != null)
      {
        source.SourceUnit.Damageable.RestoreHealth(predictedResult.LifestealAmount);
        var dmge = source.SourceUnit.Damageable as SimpleDamageable;
        if (dmge != null)
        {
          _damageBatch?.EnqueueLifesteal(dmge.NetworkObjectId, predictedResult.LifestealAmount, source.Team, predictorClientId);
        }
      }
    }

    if (predictedResult.Type == HitResultType.Evaded)
    {
      _damageBatch?.EnqueueHit(NetworkObjectId, 0f, HitResultType.Evaded, false, (PlayerTeam)(source?.Team ?? 0), Team, predictorClientId);
      return;
    }

    if (finalDamage <= 0)
      return;

    for (int i = 0; i < _incomingDamageListeners.Count; i++)
    {
      finalDamage = _incomingDamageListeners[i].OnIncomingDamage(finalDamage, source?.SourceUnit, _owner);
      if (finalDamage <= 0)
        break;
    }

    if (finalDamage <= 0)
    {
      _damageBatch?.EnqueueHit(NetworkObjectId, 0f, HitResultType.Blocked, false, (PlayerTeam)(source?.Team ?? 0), Team, predictorClientId);
      return;
    }

    if (_stats != null)
    {
      float reduction = Mathf.Clamp01(_stats.DamageReduction);
      finalDamage *= 1.0f - reduction;
    }

    float previous = _netHealth.Value;
    float updated = Mathf.Max(0, previous - finalDamage);
    float applied = previous - updated;

    _lastServerDamageSource = source;
    _netHealth.Value = updated;

    if (applied > 0)
    {
      _damageBatch?.EnqueueHit(NetworkObjectId, finalDamage, predictedResult.Type, false, (PlayerTeam)(source?.Team ?? 0), Team, predictorClientId);

      // DPS: учитываем только урон от чужой, не нейтральной команды.
      if (source != null && source.Team != Team && source.Team != PlayerTeam.Neutral)
      {
        PlayerStatisticsManager.I?.AddDamage(source.Team, source.SourceName, applied);
      }
    }
  }

  private void TriggerGamepadRumble(float lowFreq, float highFreq, float duration)
  {
    var gamepad = Gamepad.current;
    if (gamepad == null)
      return;

    if (_rumbleRoutine != null)
      StopCoroutine(_rumbleRoutine);

    _rumbleRoutine = StartCoroutine(GamepadRumbleRoutine(gamepad, lowFreq, highFreq, duration));
  }

  /// <summary>
  /// Realtime wait, so a changed time scale does not stretch the rumble.
  /// </summary>
  private IEnumerator GamepadRumbleRoutine(Gamepad gamepad, float lowFreq, float highFreq, float duration)
  {
    gamepad.SetMotorSpeeds(lowFreq, highFreq);
    yield return new WaitForSecondsRealtime(duration);
    gamepad.SetMotorSpeeds(0f, 0f);
    _rumbleRoutine = null;
  }

  /// <summary>
  /// Searches children, including inactive ones, for a feedback player named for buildings or
  /// units; if none matches, the field stays null and the search repeats on the next hit.
  /// </summary>
  private void EnsureDamageFeedback()
  {
    if (damageFeedbackPlayer != null)
      return;

    var players = GetComponentsInChildren<MMF_Player>(true);
    string targetName = _owner != null && _owner.isBuilding
      ? "Feel_Building_Damage"
      : "Feel_Units_Damage";

    for (int i = 0; i < players.Length; i++)
    {
      var player = players[i];
      if (player != null && player.gameObject.name == targetName)
      {
        damageFeedbackPlayer = player;
        return;
      }
    }
  }

  /// <summary>
  /// No duplicate check; a listener added twice runs twice per hit.
  /// </summary>
  public void AddIncomingDamageListener(IIncomingDamageListener listener)
  {
    _incomingDamageListeners.Add(listener);
  }

  /// <summary>
  /// Makes TryMarkDead run once per death; reset on rebirth, RestoreFullHealth, spawn and despawn.
  /// </summary>
  private bool _serverDeathRaised;
  private IDamageSource _lastServerDamageSource;

  /// <summary>
  /// Per-peer copy of the death state that HandleDeathStateChanged compares against.
  /// </summary>
  private bool _isDeadLocal;
  private float _lastKnownMaxHealth;

  /// <summary>
  /// Coins are the victim's CoinValueByTier times a multiplier: the killer hero's GoldByKill, else
  /// the killer team's hero's, else 1. Example: value 10 and GoldByKill 1.5 give 15. With a null
  /// source no coins or elite drops are given, but the boss chest and events still fire.
  /// </summary>
  private void TryMarkDead(IDamageSource source)
  {
    if (!IsServer)
      return;

    if (_serverDeathRaised)
      return;

    if (_netHealth.Value > 0)
      return;

    _serverDeathRaised = true;

    if (source != null)
    {
      var sourceUnit = source.SourceUnit;
      float goldMult;
      if (sourceUnit != null && sourceUnit.isPlayerCharacter)
      {
        goldMult = sourceUnit.Stats.GoldByKill;
      }
      else
      {
        // Убийца не герой: берём множитель героя его команды.
        var team = PlayerGameDataManager.I?.GetTeamHeroUnit(source.Team);
        goldMult = team != null ? team.Stats.GoldByKill : 1f;
      }
      PlayerCoinCounter.I.AddCoins(source.Team, _owner.CoinValueByTier * goldMult);
    }

    if (Owner.isBoss)
    {
      // A boss always drops a free chest, whoever killed it.
      GoldChestsManager.I.SpawnChestAt(transform.position, BuffChest.ChestType.Free);
    }

    // An elite kill rolls the killer team hero's ChestChance for a chest, then drops a building
    // upgrade with a 0.75 chance. The upgrade also needs a team building that needs it and no
    // builder upgrade already present.
    if (Owner.isEliteUnit && source != null)
    {
      var team = PlayerGameDataManager.I.GetTeamHeroUnit(source.Team);
      float chestChance = team != null ? team.Stats.ChestChance : 0f;
      if (UnityEngine.Random.value < chestChance)
      {
        GoldChestsManager.I.SpawnChestAt(transform.position, BuffChest.ChestType.Free);
      }

      // Дроп улучшения зданий: есть хотя бы одно здание команды убийцы,
      // которое нужно улучшить, и улучшения строителя ещё нет.
      bool canUpgrade = PlayerBaseManager.I.GetPlayerBuildings(source.Team)
        .Any(b => b.LevelModule && b.LevelModule.IsUniqueLevelNeedUpgrade());
      if (canUpgrade
          && !CollectableSpatialManager.I.IsExistBuilderUpgrade()
          && UnityEngine.Random.value < 0.75f)
      {
        CustomItemDropService.I.DropBuildingUpgrade(Owner);
      }
    }


    // Events fire after rewards, once per death.
    Died?.Invoke(this);
    UnitKilled?.Invoke(_owner, source?.SourceUnit);

    // Only kills of non-hero, non-building units by a player hero count for quests.
    if (!_owner.isPlayerCharacter && !_owner.isBuilding)
    {
      // Прогресс квестов: учитываются только убийства героем игрока.
      var killerUnit = source?.SourceUnit;
      if (killerUnit != null && killerUnit.isPlayerCharacter)
      {
        var faction = FactionManager.I?.GetTeamFaction(killerUnit.Team);
        string killerFactionId = faction?.factionId ?? string.Empty;

        if (_owner.isBoss)
        {
          // Убийство босса рассылается всем через RPC.
          var boss = _owner.GetComponent<BossModule>();
          float timeAlive = boss != null ? boss.SpawnSessionTime : -1f;
          // Boss kills go to every peer through the RPC; ordinary kills are raised only when the
          // killer unit is owned on this server peer.
          RaiseBossKilledQuestRpc(killerFactionId, timeAlive);
        }
        else if (killerUnit.IsOwner)
        {
          var weaponDef = source is WeaponDefinitionBase wd ? wd : null;
          QuestEventBus.RaiseMobKilled(_owner.UnitName, false, killerFactionId, weaponDef?.WeaponStats?.DisplayName);
        }
      }
    }
  }

  [Rpc(SendTo.Everyone)]
  private void RaiseBossKilledQuestRpc(string killerFactionId, float timeAliveSeconds)
  {
    QuestEventBus.RaiseMobKilled(_owner.UnitName, true, killerFactionId, null, timeAliveSeconds);
  }

  private void HandlePlayerCharacterDied(Unit deadUnit)
  {
    UpdateKeyBuildingInvulnerability();
  }

  private void HandlePlayerCharacterResurrected(Unit resurrectedUnit)
  {
    UpdateKeyBuildingInvulnerability();
  }

  /// <summary>
  /// Key buildings are invulnerable exactly while both player characters are alive.
  /// </summary>
  private void UpdateKeyBuildingInvulnerability()
  {
    if (_owner == null || !_owner.isKeyBuilding)
      return;

    invulnerable = AreBothPlayerCharactersAlive();
  }

  /// <summary>
  /// Returns false as soon as any player character is dead. Example: two alive gives true; one
  /// alive and one dead gives false; a missing manager gives false.
  /// </summary>
  private bool AreBothPlayerCharactersAlive()
  {
    var pgdm = PlayerGameDataManager.I;
    if (pgdm == null)
      return false;

    int aliveCount = 0;
    var units = pgdm.GetAllPlayerUnits();
    for (int i = 0; i < units.Count; i++)
    {
      var unit = units[i];
      if (unit == null || !unit.isPlayerCharacter)
        continue;

      if (unit.IsDead)
        return false;

      aliveCount++;
    }

    return aliveCount >= 2;
  }

  #endregion

}
