/*
 * Black-hole projectile with a live phase and a fade phase: Launch places it, sizes its VFX to the
 * radius and sets an end time. While live, Update fires a tick every tickPeriod and drifts the
 * hole toward its owner when the owner is beyond half range. Each tick gathers enemies in a
 * vertical cylinder around it. When applyDamage is set, the tick damages each target through the
 * source weapon, invokes the hit callback and pulls the target's unit toward the centre. After the
 * end time it stops the main VFX, waits vfxFadeDuration and returns to the pool. Nothing runs
 * until Launch sets _launched, and ResetState clears owner and callback for pooled reuse.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Чёрная дыра: проектайл, который висит у точки запуска (подтягиваясь к владельцу,
/// если тот дальше половины дальности), периодически притягивает врагов в радиусе
/// и тикает по ним урон. Радиус задаётся size, дальность и длительность берутся с
/// WeaponStatsModule соурс-веапона.
/// </summary>
[DisallowMultipleComponent]
public class BlackHoleProjectile : WeaponProjectile
{
 [Header("Зона притяжения и урона")]
 [SerializeField, Tooltip("Период тика урона и притяжения, сек")] float tickPeriod = 0.5f;
 [SerializeField, Tooltip("Запас по высоте при поиске целей (покрывает разницу Y между снарядом и пивотом моба)")] float queryHeightPadding = 2f;
 [SerializeField, Tooltip("Скорость притяжения (юн/сек), передаётся в ApplyPull")] float pullForce = 8f;
 [SerializeField, Tooltip("Штраф к оставшемуся времени жизни за каждое попадание, сек (0 = нет штрафа)")] float durationPenaltyPerHit;
 [SerializeField, Tooltip("Притягивать боссов (unit.isBoss)")] bool pullBosses;

 [Header("Следование за владельцем")]
 [SerializeField, Tooltip("Скорость движения к владельцу, когда тот дальше halfRange (юн/сек)")] float followSpeed = 0.5f;

 [Header("VFX")]
 [SerializeField, Tooltip("Время затухания VFX после окончания жизни, сек")] float vfxFadeDuration = 1f;

 Unit _owner;
 Transform _ownerTransform;
 float _damage;
 float _radius;
 float _halfRangeSqr;
 bool _applyDamage;
 Action<IDamageable> _onHit;

 float _endTime;
 float _nextTickTime;
 bool _launched;
 bool _fading;
 float _fadeEndTime;

 /// <summary>
 /// Reused as the output list of the spatial query on every tick, so ticks do not allocate a new
 /// list.
 /// </summary>
 readonly List<IDamageable> _gathered = new List<IDamageable>(32);

 /// <summary>Абсолютное время окончания жизни (для презентационного таймера).</summary>
 public float EndTime => _endTime;

 /// <summary>
 /// Объект ставится в startPos и живёт, пока не истечёт длительность
 /// (из WeaponStatsModule, иначе из duration, не меньше 1 сек).
 /// </summary>
 public override void Launch(
 IDamageSource weaponDef,
 Unit owner,
 IDamageable target,
 float damage,
 Vector3 startPos,
 Vector3 hitOffset,
 float arcHeight,
 float duration,
 Action<IDamageable> onHit = null,
 bool applyDamage = true,
 float size = 1f,
 float range = 1f,
 float effectDuration = 1f)
 {
 sourceWeapon = weaponDef;

 transform.position = startPos;
 _owner = owner;
 _ownerTransform = owner != null ? owner.transform : null;
 // Negative damage is clamped to 0.
 _damage = Mathf.Max(0f, damage);
 _onHit = onHit;
 _applyDamage = applyDamage;

 // Sizes below 0.1 are raised to 0.1, so the radius is never zero.
 _radius = Mathf.Max(0.1f, size);
 SetupVfxScale();
 PlayMainVfx();

 // половина дальности — порог, после которого дыра начинает подтягиваться к владельцу
 float weaponRange = GetWeaponRange();
 // The threshold is half the WeaponStatsModule range; the range argument is used only when the
 // stats range is missing or not positive. A weapon range of 10 gives 5, stored squared as 25 for
 // comparison with sqrMagnitude.
 float halfRange = weaponRange > 0f ? weaponRange * 0.5f : range * 0.5f;
 _halfRangeSqr = halfRange * halfRange;

 float weaponDuration = GetWeaponDuration();
 // The stats duration wins when positive; otherwise the duration argument is used, floored at 1
 // second, so 0.3 becomes 1.
 if (weaponDuration <= 0f) weaponDuration = Mathf.Max(1f, duration);
 float now = Time.time;
 _endTime = now + weaponDuration;
 _nextTickTime = now + Mathf.Max(0.01f, tickPeriod); // первый тик — после периода, не сразу

 _fading = false;
 _fadeEndTime = 0f;
 _launched = true;
 }

 void PlayMainVfx()
 {
 if (mainVFX == null) return;
 for (int i = 0; i < mainVFX.Count; i++)
 {
 var entry = mainVFX[i];
 if (entry == null || !entry.playOnLaunch) continue;
 var p = entry.vfxPlayer;
 if (p == null) continue;
 p.Initialization(false);
 p.PlayFeedbacks();
 }
 }

 void SetupVfxScale()
 {
 if (mainVFX == null) return;
 // диаметр = радиус * 2
 for (int i = 0; i < mainVFX.Count; i++)
 mainVFX[i]?.SetScale(_radius * 2f);
 }

 void StopAllMainVfx()
 {
 if (mainVFX == null) return;
 for (int i = 0; i < mainVFX.Count; i++)
 {
 var entry = mainVFX[i];
 if (entry?.vfxPlayer != null) entry.vfxPlayer.StopFeedbacks();
 }

 // fadeVfxPlayer не входит в mainVFX: запускаем его отдельно
 if (fadeVfxPlayer != null)
 fadeVfxPlayer.PlayFeedbacks();
 }

 /// <summary>
 /// Returns -1 when the source is not a WeaponDefinitionBase or has no WeaponStatsModule; Launch
 /// treats any non-positive value as missing.
 /// </summary>
 float GetWeaponDuration()
 {
 if (sourceWeapon is WeaponDefinitionBase weaponDef)
 {
 var stats = weaponDef.GetComponent<WeaponStatsModule>();
 if (stats != null) return stats.Duration;
 }
 return -1f;
 }

 float GetWeaponRange()
 {
 if (sourceWeapon is WeaponDefinitionBase weaponDef)
 {
 var stats = weaponDef.GetComponent<WeaponStatsModule>();
 if (stats != null) return stats.Range;
 }
 return -1f;
 }

 void FollowOwnerIfFar()
 {
 if (_ownerTransform == null || followSpeed <= 0f) return;
 Vector3 delta = _ownerTransform.position - transform.position;
 if (delta.sqrMagnitude <= _halfRangeSqr) return;
 // Moves at most followSpeed times deltaTime per frame toward the owner and stops once inside half
 // range.
 transform.position += delta.normalized * (followSpeed * Time.deltaTime);
 }

 void Update()
 {
 if (!_launched) return;

 float now = Time.time;

 // In the fade phase there are no ticks and no following; the object only waits for the fade to
 // end, then Finish returns it to the pool.
 if (_fading)
 {
 if (now >= _fadeEndTime) Finish();
 return;
 }

 // durationPenaltyPerHit can pull the end time earlier, so fading may begin before the nominal
 // duration.
 if (now >= _endTime)
 {
 BeginFading();
 return;
 }

 if (now >= _nextTickTime)
 {
 TickDamageAndPull();
 // A zero or negative tickPeriod still schedules the next tick at least 0.01 seconds later.
 _nextTickTime = now + Mathf.Max(0.01f, tickPeriod);
 }

 FollowOwnerIfFar();
 }

 void BeginFading()
 {
 _fading = true;
 _fadeEndTime = Time.time + Mathf.Max(0f, vfxFadeDuration);
 StopAllMainVfx();
 }

 void TickDamageAndPull()
 {
 // Without an owner there is no team to query with, so the tick affects nothing.
 if (_owner == null) return;

 SpatialGridQuery.GatherEnemiesInCylinderNonAlloc(
 transform.position, _radius, queryHeightPadding, _owner.Team, _gathered);

 for (int i = 0; i < _gathered.Count; i++)
 {
 ApplyToTarget(_gathered[i]);
 }
 }

 void ApplyToTarget(IDamageable target)
 {
 if (target == null || (UnityEngine.Object)target == null || !target.IsAlive) return;
 // Allies of the owner's team are skipped here, whatever the spatial query returned.
 if (_owner != null && GameManager.isAlly(target.Team, _owner.Team)) return;

 if (_applyDamage)
 {
 if (sourceWeapon is WeaponDefinitionBase weaponDef)
 {
 // Damage and attack reporting go through the weapon definition; with any other source type no
 // damage is dealt here, but the hit callback and the pull still run.
 weaponDef.ApplyDamageFromProjectile(target, _damage);
 weaponDef.ReportAttackPerformed(target);
 }

 _onHit?.Invoke(target);

 Unit targetUnit = target.Owner;
 if (targetUnit != null && targetUnit.Movement != null)
 {
 // Bosses are pulled only when pullBosses is set, and units without Movement are never pulled.
 if (pullBosses || !targetUnit.isBoss)
 {
 // длительность pull чуть больше периода: следующий тик продлевает её без разрыва,
 // а после выхода из радиуса притяжение само истекает
 float pullDur = tickPeriod * 1.5f;
 targetUnit.Movement.ApplyPull(transform.position, pullForce, pullDur);
 // The pull is applied locally and, for spawned networked targets, also queued on
 // DamageBatchManager by network object id when that manager exists.
 if (target is NetworkBehaviour nb && nb.IsSpawned)
 DamageBatchManager.I?.EnqueuePull(nb.NetworkObjectId, pullForce, transform.position, pullDur);
 }
 }
 }

 // The penalty applies for every target hit, even with damage disabled: with 0.5 seconds per hit,
 // four targets in one tick cut the remaining life by 2 seconds.
 if (durationPenaltyPerHit > 0f) _endTime -= durationPenaltyPerHit;

 sourceWeapon?.PlayHitSound(DamageableAimPoint.Get(target));
 PlayHitOnEnemyVfx(target);
 }

 void Finish()
 {
 _launched = false;
 // The visual is hidden before pooling; ResetState clears the launch and fade flags for the next
 // Launch.
 if (visual != null) visual.gameObject.SetActive(false);
 ReturnToPool();
 }

 void OnDisable()
 {
 // Keeps Update idle if the object is disabled while live; only Launch sets the flag again.
 _launched = false;
 }

 void OnDestroy()
 {
 }

 protected override void ResetState()
 {
 base.ResetState();
 _launched = false;
 _fading = false;
 _fadeEndTime = 0f;
 _owner = null;
 _ownerTransform = null;
 _onHit = null;
 }
}
