/*
 * Base component for pooled weapon projectiles. Launch records the damage source, places the
 * object, starts every main VFX entry flagged for launch and then passes its arguments into the
 * overridable OnLaunch chain. Each started MMF player gets a coroutine that stops it shortly
 * before its resolved duration ends. These coroutines are tracked per player, so starting a player
 * again replaces its pending stop. ReturnToPool first runs ResetState, which stops coroutines and
 * feedbacks and shows the visual again, then gives the object to GameObjectPool or destroys it
 * when no pool instance exists.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using MoreMountains.Feedbacks;

/// <summary>
/// Базовый класс вещи-снаряда оружия: кольцо разрезов,
/// ульта, зона урона и т.п. Общий для всех таких префабов: VFX-схема,
/// launch-контракт и пул.
///
/// Основные VFX (mainVFX) — список ЛЮБОЙ длительности. Для каждого entry:
///   - если playOnLaunch = true, vfxPlayer.PlayFeedbacks() проигрывается при запуске;
///   - за vfxStopBeforeDestroyTime до конца длительности плеер останавливается;
///   - длительность берётся как максимум из: vfxPlayer.TotalDuration и длительностей
///     незацикленных ParticleSystem под этим entry (duration + startLifetime).
/// </summary>
public class WeaponProjectile : MonoBehaviour
{
    public const float RICOCHET_DAMAGE_PERCENT_LEFT = 0.7f;

    /// <summary>
    /// Inspector entry that pairs an MMF player with optional transforms, which launches reposition
    /// and rescale.
    /// </summary>
    [Serializable]
    public class WeaponVFXEntry
    {
        public MMF_Player vfxPlayer;
        // При Launch проигрывает MMF-фидбэки и планирует их остановку
        public bool playOnLaunch = true;

        public Transform vfxPosition;
        public Transform vfxScaler;

        // За сколько до выключения префаба останавливать VFX. Суммарная длительность берётся из
        // MMF-плеера и ParticleSystem под entry.
        public float vfxStopBeforeDestroyTime = 0f;

        /// <summary>
        /// Captured from the scaler on the first SetScale call, with Vector3.zero meaning "not
        /// captured yet". Scaling always multiplies this base, so repeated calls replace the scale
        /// instead of compounding it.
        /// </summary>
        private Vector3 originalScale;
        /// <summary>
        /// -1 means "not computed". It stays -1 while vfxPlayer is null, so GetDuration retries on
        /// later calls.
        /// </summary>
        private float _durationCache = -1f;

        /// <summary>
        /// Полная длительность = максимум из общей длительности MMF-плеера и ParticleSystem под entry.
        /// </summary>
        public float duration => GetDuration();

        /// <summary>
        /// Starts from the player's TotalDuration and raises it to the largest duration +
        /// startLifetime.constantMax over non-looping child particle systems, inactive ones
        /// included. Example: TotalDuration 1.0 and a one-shot system with duration 1.5 and
        /// lifetime up to 0.8 give 2.3.
        /// </summary>
        private float GetDuration()
        {
            // Длительность кэшируем: обход дочерних ParticleSystem выполняется один раз
            if (_durationCache < 0f && vfxPlayer != null)
            {
                _durationCache = vfxPlayer.TotalDuration;

                foreach (var particleSys in vfxPlayer.transform.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = particleSys.main;
                    // A looping system yields the current value, so it can never raise the
                    // maximum.
                    float partdur = main.loop == false ?
                        main.duration + main.startLifetime.constantMax :
                        _durationCache;

                    if (partdur > _durationCache) _durationCache = partdur;
                }
            }

            return _durationCache;
        }

        /// <summary>
        /// A positive own duration wins, then a positive fallback, otherwise the non-positive own
        /// value is returned. Example: with no player, fallback 2 gives 2, while fallback -1 gives
        /// -1, which StopVfxRoutine treats as nothing to time.
        /// </summary>
        public float GetDurationOrFallback(float fallbackDuration)
        {
            float resolvedDuration = GetDuration();
            if (resolvedDuration > 0f) return resolvedDuration;
            return fallbackDuration > 0f ? fallbackDuration : resolvedDuration;
        }

        public void SetScale(float size)
        {
            if (vfxScaler != null)
            {
                if (originalScale == Vector3.zero) originalScale = vfxScaler.localScale;
                vfxScaler.localScale = originalScale * size;
            }
        }

        /// <summary>
        /// Width scales X and length scales Z of the captured scale, and Y is kept. Both factors
        /// are floored at 0.0001, so zero or negative input cannot collapse or mirror the scaler.
        /// </summary>
        public void SetScale(float width, float length)
        {
            if (vfxScaler != null)
            {
                if (originalScale == Vector3.zero) originalScale = vfxScaler.localScale;
                Vector3 scale = new Vector3(
                    originalScale.x * Mathf.Max(0.0001f, width),
                    originalScale.y,
                    originalScale.z * Mathf.Max(0.0001f, length));
                vfxScaler.localScale = scale;
            }
        }

        public void SetOffset(Vector3 offset)
        {
            if (vfxPosition != null)
                vfxPosition.localPosition = offset;
        }
    }

    [Header("Основные VFX снаряда")]
    [SerializeField] protected List<WeaponVFXEntry> mainVFX;
    /// <summary>
    /// Started by subclasses as an end-of-flight fade; nothing in this class plays it.
    /// </summary>
    [SerializeField] protected MMF_Player fadeVfxPlayer;

    [Header("VFX при попадании по цели")]
    [SerializeField] protected VFXType hitOnEnemyVFX = VFXType.None;

    protected IDamageSource sourceWeapon;

    [Header("Мешка для ориентации по направлению движения (стрела например)")]
    public Transform visual;

    [HideInInspector] public int maxRicochets = 0;

    /// <summary>
    /// Pending stop coroutine per MMF player. ScheduleStopBeforeDestroy uses it to cancel an
    /// earlier stop for the same player. ResetState clears it right after StopAllCoroutines so it
    /// matches what is still running.
    /// </summary>
    private readonly Dictionary<MMF_Player, Coroutine> _scheduledVfxStops = new Dictionary<MMF_Player, Coroutine>();

    /// <summary>
    /// Проигрывает VFX hitOnEnemyVFX на юните, в которого попал снаряд.
    /// </summary>
    protected void PlayHitOnEnemyVfx(IDamageable damageable)
    {
        // Each early return silently skips the effect: no VFX type set, no target, a target
        // without an owning unit, or a unit without a VFX module.
        if (hitOnEnemyVFX == VFXType.None)
            return;

        if (damageable == null)
            return;

        Unit unit = damageable.Owner;
        if (unit == null)
            return;

        UnitVFXModule vfx = unit.VFXModule;
        if (vfx == null)
            return;

        try
        {
            vfx.PlayVFX(hitOnEnemyVFX, -1f, -1f);
        }
        catch (MissingReferenceException)
        {
            // юнит уничтожен между проверкой и вызовом
        }
    }

    /// <summary>
    /// sourceWeapon is set before OnLaunch so subclasses can read weapon stats from it. VFX start
    /// before OnLaunch, so any scale or offset that OnLaunch applies changes effects that are
    /// already playing.
    /// </summary>
    public virtual void Launch(IDamageSource weaponDef, Unit owner, IDamageable target, float damage, Vector3 startPos, Vector3 hitOffset, float arcHeight, float duration, Action<IDamageable> onHit = null, bool applyDamage = true, float size = 1f, float range = 1f, float effectDuration = 1f)
    {
        sourceWeapon = weaponDef;

        transform.position = startPos;
        PlayLaunchVfx(startPos);
        OnLaunch(owner, target, damage, startPos, hitOffset, arcHeight, duration, onHit, applyDamage, size, range, effectDuration);
    }

    /// <summary>
    /// Запускает все VFX с playOnLaunch = true и планирует корректную остановку каждого MMF-плеера до потери ссылки на префаб.
    /// </summary>
    protected void PlayLaunchVfx(Vector3 startPos, float fallbackDuration = -1f)
    {
        if (mainVFX == null) return;

        for (int i = 0; i < mainVFX.Count; i++)
        {
            WeaponVFXEntry entry = mainVFX[i];
            if (entry == null || !entry.playOnLaunch) continue;

            MMF_Player player = entry.vfxPlayer;
            if (player == null) continue;

            player.PlayFeedbacks();
            ScheduleStopBeforeDestroy(entry, fallbackDuration);
        }
    }

    /// <summary>
    /// If two entries share one player, the later entry's schedule cancels and replaces the earlier
    /// one.
    /// </summary>
    private void ScheduleStopBeforeDestroy(WeaponVFXEntry entry, float fallbackDuration)
    {
        MMF_Player player = entry.vfxPlayer;
        if (player == null) return;

        if (_scheduledVfxStops.TryGetValue(player, out Coroutine prevCoroutine) && prevCoroutine != null)
            StopCoroutine(prevCoroutine);

        float resolvedDuration = entry.GetDurationOrFallback(fallbackDuration);
        Coroutine coroutine = StartCoroutine(StopVfxRoutine(entry, resolvedDuration));
        _scheduledVfxStops[player] = coroutine;
    }

    /// <summary>
    /// Waits max(0, duration - vfxStopBeforeDestroyTime) and then stops the player. Example:
    /// duration 2.3 and stop-before 0.5 stop it after 1.8 s. If stop-before is at least the
    /// duration, the stop happens at once, inside StartCoroutine.
    /// </summary>
    private IEnumerator StopVfxRoutine(WeaponVFXEntry entry, float resolvedDuration)
    {
        float duration = Mathf.Max(0f, resolvedDuration);
        float stopBeforeDestroyTime = Mathf.Max(0f, entry.vfxStopBeforeDestroyTime);
        float waitTime = Mathf.Max(0f, duration - stopBeforeDestroyTime);

        // A non-positive duration gives nothing to time against, so the player keeps playing and
        // only the tracking entry is dropped.
        if (duration <= 0f)
        {
            _scheduledVfxStops.Remove(entry.vfxPlayer);
            yield break;
        }

        if (waitTime > 0f)
            yield return new WaitForSeconds(waitTime);

        if (entry.vfxPlayer != null)
            entry.vfxPlayer.StopFeedbacks();

        _scheduledVfxStops.Remove(entry.vfxPlayer);
    }

    /// <summary>
    /// No-op hook for subclasses that need neither range nor effectDuration. The wider overload
    /// forwards here, so a subclass can override either overload.
    /// </summary>
    protected virtual void OnLaunch(Unit owner, IDamageable target, float damage, Vector3 startPos, Vector3 hitOffset, float arcHeight, float duration, Action<IDamageable> onHit, bool applyDamage, float size) { }

    protected virtual void OnLaunch(Unit owner, IDamageable target, float damage, Vector3 startPos, Vector3 hitOffset, float arcHeight, float duration, Action<IDamageable> onHit, bool applyDamage, float size, float range, float effectDuration)
    {
        OnLaunch(owner, target, damage, startPos, hitOffset, arcHeight, duration, onHit, applyDamage, size);
    }
    
    /// <summary>
    /// ResetState runs first so that coroutines and feedbacks are stopped before the object can be
    /// handed out again. Detaching with worldPositionStays false keeps the local transform values
    /// instead of converting them.
    /// </summary>
    public void ReturnToPool()
    {
        ResetState();

        GameObjectPool pool = GameObjectPool.I;
        if (pool != null)
        {
            transform.SetParent(null, false);
            pool.ReturnObject(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Overrides must call this base. StopAllCoroutines also cancels every scheduled VFX stop, and
    /// each main player is then stopped directly.
    /// </summary>
    protected virtual void ResetState()
    {
        sourceWeapon = null;
        StopAllCoroutines();
        _scheduledVfxStops.Clear();

        if (mainVFX != null)
        {
            for (int i = 0; i < mainVFX.Count; i++)
            {
                WeaponVFXEntry entry = mainVFX[i];
                if (entry?.vfxPlayer != null)
                    entry.vfxPlayer.StopFeedbacks();
            }
        }

        // Восстанавливаем видимость визуала (на случай, если мы его только что прятали перед ReturnToPool)
        if (visual != null)
        {
            visual.gameObject.SetActive(true);
        }
    }
}
