using System.Collections;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Дистанционная атака: сервер наносит урон по прилёте снаряда, клиенты отображают снаряд и удар.
/// </summary>
[DisallowMultipleComponent]
public class RangedAttackModule : NetworkBehaviour, IAttackModule, IUnitModule, IDamageSource
{
    [SerializeField, Tooltip("Префаб визуала снаряда. Перемещается по дуге и уничтожается/проигрывает Impact")]
    private GameObject projectileVisualPrefab;
    [Header("Ranged Attack")]
    [SerializeField, Tooltip("Время полёта стрелы до цели при дистанции в пределах Range")]
    private float projectileFlightTime = 0.6f;
    [SerializeField, Tooltip("Высота дуги стрелы")]
    private float arcHeight = 2.5f;
    [SerializeField, Tooltip("Точка спавна стрелы (если null — позиция модуля)")]
    private Transform muzzle;
    [SerializeField, Tooltip("Смещение точки попадания относительно Transform цели (например, к центру тела)")]
    private Vector3 hitOffset = new Vector3(0f, 1f, 0f);

    [SerializeField] private float cooldown = 1.2f;
    private float _cooldownLeft;
    private Unit _owner;
    private bool _isAttacking;
    private IDamageable _pendingTarget;
    private IStatsModule _stats;

    [Header("Animation")]
    [Tooltip("Bool параметр аниматора, включающий анимацию атаки")]
    public string attackBoolParam = "isAttack";

    public float Range => _stats != null ? _stats.AttackRange : 0f;
    public bool CanAttack => _cooldownLeft <= 0f && !_isAttacking;
    public bool IsAttacking => _isAttacking;
    public string SourceName => _owner != null ? _owner.UnitName : "Unknown";

    public Unit SourceUnit => _owner;
    public PlayerTeam Team => _owner != null ? _owner.Team : PlayerTeam.Neutral;

    public event System.Action<IDamageable> AttackPerformed;

    public void Initialize(Unit owner)
    {
        _owner = owner;
        _stats = GetComponent<IStatsModule>();
    }

    // Настройка параметров снаряда
    public void ApplyProjectileSettings(GameObject prefab, float flightTime, float arcH)
    {
        // Null or non-positive arguments keep the current serialized values.
        if (prefab != null) projectileVisualPrefab = prefab;
        if (flightTime > 0f) projectileFlightTime = flightTime;
        if (arcH > 0f) arcHeight = arcH;
    }

    private void Update()
    {
        if (!IsServer) return;
        if (_owner != null && _owner.IsDead) return;

        if (_cooldownLeft > 0f) _cooldownLeft -= Time.deltaTime;

        if (_isAttacking)
        {
            // Проверяем, что цель ещё жива и в зоне атаки — иначе сбрасываем состояние
            if (_pendingTarget == null || (UnityEngine.Object)_pendingTarget == null || !_pendingTarget.IsAlive)
            {
                EndAttack();
                return;
            }
            // ВАЖНО: считаем дистанцию по ПОВЕРХНОСТИ коллайдера цели, а не по pivot/transform.
            // Иначе враг, который стоит вплотную (ближе чем его transform-центр ~ на его радиусе),
            // будет считаться вне досягаемости и атака будет сброшена — отсюда ощущение
            // "рывка": завис, отменил, снова пытается догнать, снова упирается.
            if (GetSurfaceDistance(_pendingTarget) <= Range + 0.01f) return;
            EndAttack();
        }
    }

    // Расстояние от нас до ближайшей точки любого коллайдера цели (в плоскости XZ).
    // Это и есть фактическое расстояние до "спины/плеча" цели, а не до её центра.
    private float GetSurfaceDistance(IDamageable target)
    {
        Vector3 myPos = transform.position;
        Transform tTransform = target.Transform;
        // Returning MaxValue makes a target with no transform always count as out of range.
        if (tTransform == null) return float.MaxValue;

        Collider[] colliders = tTransform.GetComponentsInChildren<Collider>();
        float bestSq = float.PositiveInfinity;
        for (int i = 0; i < colliders.Length; i++)
        {
            Collider c = colliders[i];
            // Disabled colliders are ignored. If every collider is disabled, the transform
            // fallback below is used.
            if (c == null || !c.enabled) continue;
            Vector3 p = c.ClosestPoint(myPos);
            // Height is flattened so only XZ distance counts, and a taller or lower target is not
            // pushed out of range.
            p.y = myPos.y;
            float sq = (p - myPos).sqrMagnitude;
            if (sq < bestSq) bestSq = sq;
        }
        // Если коллайдеров нет — фоллбэк на дистанцию до transform
        if (float.IsInfinity(bestSq))
        {
            Vector3 fallback = tTransform.position;
            fallback.y = myPos.y;
            bestSq = (fallback - myPos).sqrMagnitude;
        }
        return Mathf.Sqrt(bestSq);
    }

    // Атака выбирается внешней AI/логикой игрока: зашли в зону — стреляй.
    public void Attack(IDamageable target)
    {
        if (!IsServer || (_owner != null && _owner.IsDead)) return;
        if (target == null || (UnityEngine.Object)target == null || !target.IsAlive) return;
        if (!CanAttack) return;
        if (GetSurfaceDistance(target) > Range + 0.01f) return;
        // With no owner the team check is skipped.
        if (_owner != null && target.Team == _owner.Team) return;
        if ((UnityEngine.Object)target == null) return;

        transform.LookAt(DamageableAimPoint.Get(target));
        _pendingTarget = target;
        _isAttacking = true;
        BroadcastAttackState(true);
    }

    // Анимация-все-клиенты + снаряд-все-клиенты + урон-только-сервер
    private void FireProjectile()
    {
        if (!IsServer) return;
        IDamageable target = _pendingTarget;
        if (target == null || (UnityEngine.Object)target == null || !target.IsAlive) { EndAttack(); return; }

        Vector3 start = muzzle != null ? muzzle.position : transform.position + Vector3.up * 1.2f;
        Vector3 end = DamageableAimPoint.Get(target) + hitOffset;
        float dist = Vector3.Distance(start, end);
        // Flight time scales with the straight-line distance between the muzzle and the aim point.
        // It has a 0.25 s floor and reaches projectileFlightTime at Range. For example, with Range
        // 10 and flight time 0.6, a 5 m shot takes 0.25 + 0.5 × 0.35 = 0.425 s, and anything at or
        // beyond 10 m takes 0.6 s. The Max guard keeps a zero Range from dividing by zero.
        float duration = Mathf.Lerp(0.25f, projectileFlightTime, Mathf.Clamp01(dist / Mathf.Max(0.001f, Range)));
        float dmg = _stats.Damage * _stats.DamageModifier;

        // На сервере запускаем снаряд для расчёта и нанесения урона
        PlayerGameDataManager.I.StartCoroutine(ServerProjectileRoutine(target, dmg, start, end, duration));

        // На всех клиентах спавним визуал
        _owner.PlayAttackSound();
        SpawnProjectileClientRpc(start, end, arcHeight, duration);
        // Cooldown starts at launch. _isAttacking stays true until impact, so CanAttack stays
        // false for the whole flight as well.
        _cooldownLeft = cooldown;
    }

    private void EndAttack()
    {
        if (!_isAttacking) return;
        _isAttacking = false;
        _pendingTarget = null;
        if (IsServer) BroadcastAttackState(false);
    }

    private void BroadcastAttackState(bool value)
    {
        if (!IsServer) return;
        SyncAttackStateClientRpc(value);
    }

    [ClientRpc]
    private void SyncAttackStateClientRpc(bool attacking)
    {
        // The server already holds the state it broadcast.
        if (IsServer) return;
        _isAttacking = attacking;
    }

    [ClientRpc]
    private void SpawnProjectileClientRpc(Vector3 startPos, Vector3 endPos, float arcH, float duration)
    {
        // A host also receives ClientRpcs. ServerProjectileRoutine already spawned its visual and
        // the sound was already played.
        if (IsServer) return; // сервер обрабатывает сам, чтобы не дублировать визуал
        _owner.PlayAttackSound();
        var go = Instantiate(projectileVisualPrefab, startPos, Quaternion.identity);
        PlayerGameDataManager.I.StartCoroutine(MoveAndDestroyClient(go, startPos, endPos, duration, arcH));
    }

    // Compatibility path if someone calls interface Attack() without target.
    public void Attack()
    {
        if (!IsServer) return;
        // Firing only happens while an attack started by Attack(target) is still in progress.
        if (_isAttacking) FireProjectile();
    }

    // ── СЕРВЕРНЫЕ КОРУТИНЫ ────────────────────────────────────────────────

    // Запускается на сервере: летим, проигрываем Impact и после этого наносим урон.
    private IEnumerator ServerProjectileRoutine(IDamageable targetSnapshot, float dmg, Vector3 start, Vector3 end, float duration)
    {
        var visual = Instantiate(projectileVisualPrefab, start, Quaternion.identity);
        yield return MoveAlongArc(visual.transform, start, end, duration, arcHeight);

        // Снаряд долетел — воспроизводим Impact
        var impact = visual.GetComponent<ProjectileImpactVisual>();
        if (impact != null)
        {
            impact.Impact();
            yield return null; // Impact скрывает рендереры, объект остаётся до завершения анимации эффектов
        }
        else
        {
            Destroy(visual);
        }

        // Урон наносится ТОЛЬКО здесь — после долёта снаряда
        if (targetSnapshot != null && (UnityEngine.Object)targetSnapshot != null && targetSnapshot.IsAlive)
        {
            targetSnapshot.TakeDamage(dmg, this);
            AttackPerformed?.Invoke(targetSnapshot);
        }

        // If Update has already cancelled the attack, the guard in EndAttack makes this a no-op.
        EndAttack();
    }

    // Клиентская копия: просто летим и проигрываем impact. Урон не наносим.
    private IEnumerator MoveAndDestroyClient(GameObject go, Vector3 start, Vector3 end, float duration, float arcH)
    {
        yield return MoveAlongArc(go.transform, start, end, duration, arcH);

        var impact = go.GetComponent<ProjectileImpactVisual>();
        if (impact != null)
        {
            impact.Impact();
        }
        else
        {
            Destroy(go);
        }
    }

    // Общая физика полёта по параболе (по дуге)
    private IEnumerator MoveAlongArc(Transform tr, Vector3 start, Vector3 end, float duration, float arcH)
    {
        float t = 0f;
        // The floor prevents division by zero and a zero-length flight.
        duration = Mathf.Max(0.05f, duration);
        // This is the Bezier control point, not the apex. The curve peaks at t = 0.5, half of arcH
        // above the chord midpoint, so an arcHeight of 2.5 gives a 1.25 rise.
        Vector3 flatMid = (start + end) * 0.5f + Vector3.up * arcH;
        Vector3 prevPos = start;

        while (t < 1f)
        {
            t += Time.deltaTime / duration;
            float clampedT = Mathf.Clamp01(t);
            Vector3 pos = EvaluateQuadBezier(start, flatMid, end, clampedT);
            tr.position = pos;

            Vector3 dir = pos - prevPos;
            // Rotation is skipped on near-zero steps because LookRotation needs a non-zero
            // direction.
            if (dir.sqrMagnitude > 0.000001f)
            {
                dir.Normalize();
                tr.rotation = Quaternion.LookRotation(dir, Vector3.up);
            }
            prevPos = pos;
            yield return null;
        }
    }

    private static Vector3 EvaluateQuadBezier(Vector3 p0, Vector3 p1, Vector3 p2, float t)
    {
        float u = 1f - t;
        return u * u * p0 + 2f * u * t * p1 + t * t * p2;
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(0.2f, 0.8f, 1f, 0.3f);
        float r = Application.isPlaying && _stats != null ? _stats.AttackRange : 0f;
        Gizmos.DrawWireSphere(transform.position, r);
    }

    public void PlayAttackSound()
    {
    }

    public void PlayHitSound(Vector3? position = null)
    {
    }
}
