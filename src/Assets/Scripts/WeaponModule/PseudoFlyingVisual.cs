/*
 * Raises a unit's visual child toward the height of its current target while the root stays on the
 * ground. Awake caches the unit, its combat modules, its vision module and its spatial entity, and
 * rolls per-instance smoothing, damping and height jitter so a group does not move in lockstep.
 * Each LateUpdate picks a target, turns its height into a clamped offset and eases toward it in
 * two stages. It then places the visual, aligns it to the root's yaw and writes the offset to
 * SpatialEntity.VerticalOffset. SnapHeight and ResetHeight set the offset instantly and skip the
 * easing.
 */
using UnityEngine;

/// <summary>
/// Моб без физического полёта, но визуально «зависает» над землёй.
/// Вешается на тот же объект, что и Unit (root с SpatialEntity, NavMeshAgent и т.д.).
/// Визуал (child, указанный в <see cref="visual"/>) поднимается/опускается по высоте цели,
/// а root-объект остаётся на земле, чтобы работали SpatialEntity, движение и атаки.
/// </summary>
public class PseudoFlyingVisual : MonoBehaviour
{
    [Header("References")]
    [SerializeField, Tooltip("Визуал, который поднимается к цели. Если не задано — берётся Unit.UnitVisual")]
    private Transform visual;

    [Header("Height")]
    [SerializeField, Tooltip("Минимальное смещение визуала над корнем (чтобы не уходил под землю)")]
    private float minHeightOffset = 0f;

    [SerializeField, Tooltip("Скорость сглаживания высоты (больше = резче)")]
    private float heightSmoothing = 8f;

    [SerializeField, Tooltip("Максимальная высота подъёма визуала над корнем")]
    private float maxHeightOffset = 10f;

    [SerializeField, Tooltip("Разброс скорости сглаживания между экземплярами (±)")]
    private float smoothingRandomRange = 2f;

    [SerializeField, Tooltip("Случайное смещение по высоте (±), чтобы мобы не висели на одной высоте")]
    private float heightRandomRange = 0.4f;

    [Header("Height Dampening")]
    [SerializeField, Tooltip("Скорость реакции на изменение высоты цели (меньше = ленивее)")]
    private float heightDampSpeed = 3f;

    [SerializeField, Tooltip("Разброс скорости реакции между экземплярами (±)")]
    private float dampSpeedRandomRange = 1f;

    private Unit _owner;
    private BaseAICombatModule[] _combatModules;
    private UnitVisionModule _visionModule;
    private SpatialEntity _spatialEntity;

    private float _currentOffsetY;
    private float _dampedTargetOffsetY;
    private float _smoothing;
    private float _dampSpeed;
    private float _heightJitter; // фиксированное смещение на этот экземпляр

    private void Awake()
    {
        _owner = GetComponent<Unit>();
        _combatModules = GetComponents<BaseAICombatModule>();
        _visionModule = GetComponentInChildren<UnitVisionModule>();
        _spatialEntity = GetComponent<SpatialEntity>();

        if (visual == null && _owner != null)
            visual = _owner.UnitVisual;

        // Example: the defaults 8 ± 2 give a smoothing rate between 6 and 10. The 0.01 floor keeps
        // a wide random range from producing a zero or negative rate.
        _smoothing = Mathf.Max(0.01f, heightSmoothing + Random.Range(-smoothingRandomRange, smoothingRandomRange));
        _dampSpeed = Mathf.Max(0.01f, heightDampSpeed + Random.Range(-dampSpeedRandomRange, dampSpeedRandomRange));
        _heightJitter = Random.Range(-heightRandomRange, heightRandomRange);
    }

    private void LateUpdate()
    {
        if (visual == null)
            return;

        float desiredOffsetY = GetDesiredOffsetY();

        // Двухуровневое сглаживание: сначала «затухает» сама цель высоты,
        // потом визуал плавно ползёт к этой затухшей цели.
        _dampedTargetOffsetY = Mathf.Lerp(_dampedTargetOffsetY, desiredOffsetY, 1f - Mathf.Exp(-_dampSpeed * Time.deltaTime));
        _currentOffsetY = Mathf.Lerp(_currentOffsetY, _dampedTargetOffsetY, 1f - Mathf.Exp(-_smoothing * Time.deltaTime));

        Vector3 pos = transform.position;
        pos.y += _currentOffsetY;
        visual.position = pos;

        // выровнять поворот визуала по корню: берётся только поворот по оси Y
        Vector3 euler = transform.eulerAngles;
        // Only yaw is copied, so the visual stays upright even when the root tilts.
        visual.rotation = Quaternion.Euler(0f, euler.y, 0f);

        // Держим вертикальное смещение SpatialEntity в синхронизации с фактическим визуальным смещением.
        if (_spatialEntity != null)
            _spatialEntity.VerticalOffset = _currentOffsetY;
    }

    private float GetDesiredOffsetY()
    {
        IDamageable target = GetBestTargetForVisualHeight();
        if (target == null)
            return minHeightOffset;

        Transform targetTransform = target.Transform;
        if (targetTransform == null)
            return minHeightOffset;

        // The offset is the target's height relative to the root plus this instance's jitter.
        // Example: a target 4 m above with jitter 0.3 gives 4.3. A target 15 m above is clamped to
        // maxHeightOffset, which is 10 by default. A target below the root gives minHeightOffset.
        float targetY = targetTransform.position.y - transform.position.y;
        return Mathf.Clamp(targetY + _heightJitter, minHeightOffset, maxHeightOffset);
    }

    /// <summary>
    /// Returns the live target of the first enabled combat module, in the order GetComponents
    /// returned them. Only if none has one does it ask the vision module for the nearest enemy. A
    /// null result means the visual eases down to minHeightOffset.
    /// </summary>
    private IDamageable GetBestTargetForVisualHeight()
    {
        // 1. Перебор attack-модулей
        for (int i = 0; i < _combatModules.Length; i++)
        {
            BaseAICombatModule module = _combatModules[i];
            if (module == null || !module.enabled)
                continue;
            IDamageable t = module.CurrentTarget;
            if (t != null && (UnityEngine.Object)t != null && t.IsAlive)
                return t;
        }

        // 2. fallback — рядовой поиск цели через vision module
        if (_visionModule != null)
        {
            IDamageable t = _visionModule.AcquireNearestEnemy();
            if (t != null && (UnityEngine.Object)t != null && t.IsAlive)
                return t;
        }

        return null;
    }

    public void SnapHeight(float offsetY)
    {
        // Setting both the damped target and the current offset stops the easing from pulling the
        // visual back toward the old height. The clamp keeps the snapped value in the same range
        // that LateUpdate uses.
        _currentOffsetY = Mathf.Clamp(offsetY, minHeightOffset, maxHeightOffset);
        _dampedTargetOffsetY = _currentOffsetY;

        if (_spatialEntity != null)
            _spatialEntity.VerticalOffset = _currentOffsetY;

        if (visual != null)
        {
            Vector3 pos = transform.position;
            pos.y += _currentOffsetY;
            visual.position = pos;

            Vector3 euler = transform.eulerAngles;
            visual.rotation = Quaternion.Euler(0f, euler.y, 0f);
        }
    }

    public void ResetHeight()
    {
        SnapHeight(minHeightOffset);
    }

}
