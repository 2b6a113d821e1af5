using System.Collections;
using UnityEngine;

/// <summary>
/// Контроллер для способности Targetable с использованием legacy-анимации.
/// Визуал абилки запускается через LegacyAnimationUnitModule.
///
/// Длительность анимации берётся из <see cref="animationDurationOverride"/>,
/// а если он не задан — из длины ability-клипа LegacyAnimationHelper.
/// На время каста владелец доворачивается к цели, а на сервере ещё и лочит вращение.
/// </summary>
public class UnitAnimationController : MonoBehaviour, IWeaponAnimationController
{
    /// <summary>
    /// Явная длительность анимации. 0 → брать длину ability-клипа из LegacyAnimationHelper.
    /// </summary>
    [Tooltip("Явная длительность анимации (сек). 0 = взять длину ability-клипа из LegacyAnimationHelper.")]
    [SerializeField] private float animationDurationOverride = 0f;

    private Unit _owner;
    [SerializeField] private LegacyAnimationHelper _legacyHelper;
    [SerializeField] private LegacyAnimationUnitModule _legacyModule;

    private float _baseDuration;
    private bool _baseDurationCached;

    private Coroutine _lockRoutine;
    
    [Tooltip("Индекс слота способности для AnimatorUnitModule / LegacyAnimationUnitModule (обычно 3.")]
    [SerializeField] private int abilityIndex = 3;
    
    [Tooltip("Время плавного доворота к цели перед локом вращения (сек). 0 = мгновенно, как раньше.")]
    [SerializeField] private float preLockTurnDuration = 0.15f;
    
    private float _speedMultiplier = 1f;

    private void Awake()
    {
        _owner = GetComponentInParent<Unit>();
        if (_legacyHelper == null)
            _legacyHelper = GetComponentInChildren<LegacyAnimationHelper>();
        if (_legacyHelper == null)
            _legacyHelper = _owner.GetComponentInChildren<LegacyAnimationHelper>();
    }

    /// <summary>
    /// Базовая (немасштабированная) длительность. Приоритет: override → длина аби-клипа → 0.
    /// Каст из WeaponDefinition в расчёт не входит: оружие может быть любым (в т.ч. ranged),
    /// ориентируемся только на реальный AbilityActionClip способности. Кэшируется.
    /// </summary>
    private float GetBaseDuration()
    {
        if (animationDurationOverride > 0f)
            return animationDurationOverride;
        
        if (_baseDurationCached)
            return _baseDuration;
    
        _baseDuration = 0f;
        if (_legacyHelper != null && _legacyHelper.abilityClip != null)
            _baseDuration = _legacyHelper.abilityClip.length;
    
        _baseDurationCached = true;
        return _baseDuration;
    }
    
    // ================= IWeaponAnimationController =================

    /// <summary>
    /// Базовая длительность анимации абилки (без учёта скорости атаки).
    /// </summary>
    public float GetAnimationDuration()
    {
        return  GetBaseDuration();
    }

    /// <summary>
    /// Запоминает множитель скорости атаки, на который делится длительность лока вращения.
    /// Значение ограничивается снизу 0.0001.
    /// </summary>
    public void SetAnimationSpeed(float speed)
    {
        _speedMultiplier = Mathf.Max(0.0001f, speed);
    }

    /// <summary>
    /// Запуск анимации абилки:
    ///  • визуал через LegacyAnimationUnitModule,
    ///  • доворот к цели и залок вращения на время базовой длительности, делённой на скорость.
    /// </summary>
    public void PlayAttackAnimation(IDamageable target, float range)
    {
        TriggerAbilityVisual();
        // Длительность лока с учётом скорости атаки.
        float baseDuration = GetBaseDuration();
        if (baseDuration <= 0f)
            return;
        
        float duration = baseDuration / _speedMultiplier;

        // Залочим вращение только владельца этой способности.
        if (_owner != null && _owner.Movement != null)
        {
            if (_lockRoutine != null)
                StopCoroutine(_lockRoutine);
            _lockRoutine = StartCoroutine(LockMovementRoutine(target, duration));
        }
    }

    /// <summary>
    /// Проигрывает визуал абилки через LegacyAnimationUnitModule.
    /// </summary>
    private void TriggerAbilityVisual()
    {
        _legacyModule?.TriggerAbility(false, true);
    }


private IEnumerator LockMovementRoutine(IDamageable target, float duration)
{
    if (_owner == null)
        yield break;

    Quaternion currentRotation = _owner.transform.rotation;
    Quaternion lockRotation = currentRotation;

    if (target != null)
    {
        var toTarget = DamageableAimPoint.Get(target) - _owner.transform.position;
        toTarget.y = 0f;
        if (toTarget.sqrMagnitude > 0.0001f)
            lockRotation = Quaternion.LookRotation(toTarget.normalized, Vector3.up);
    }

    float turnTime = Mathf.Clamp(preLockTurnDuration, 0f, duration * 0.5f);

    if (turnTime > 0f)
    {
        float turnT = 0f;
        while (turnT < turnTime && _owner != null && !_owner.IsDead)
        {
            turnT += Time.deltaTime;
            float k = Mathf.Clamp01(turnT / turnTime);
            if (_owner != null)
                _owner.transform.rotation = Quaternion.Slerp(currentRotation, lockRotation, k);
            yield return null;
        }

        if (_owner != null)
            lockRotation = _owner.transform.rotation;
    }
    if (!_owner.IsServer)
        yield break;


    var movement = _owner.Movement;
    if (movement == null)
        yield break;
    
    // Только залок вращения на фазу каста — позицию/пути ведут
    // AnimatorUnitModule / LegacyAnimationUnitModule (MoveSpeedZ, needAbility).
    movement.Stop();
    movement.LockRotation(lockRotation);

    float t = 0f;
    float remainingDuration = Mathf.Max(0f, duration - turnTime);
    while (t < remainingDuration && _owner != null && !_owner.IsDead)
    {
        t += Time.deltaTime;
        yield return null;
    }
    
    if (_owner != null && !_owner.IsDead && _owner.Movement != null)
        _owner.Movement.UnlockRotation();

    _lockRoutine = null;
}

}
