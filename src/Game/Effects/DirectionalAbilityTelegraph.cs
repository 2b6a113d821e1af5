using UnityEngine;
using UnityEngine.Rendering.Universal;

// Компонент активен, ТОЛЬКО когда каст доступен (отсутствует КД).
// Способность просто вызывает SetState(true/false), а затем задает позицию.
[DisallowMultipleComponent]
public class DirectionalAbilityTelegraph : MonoBehaviour
{
    [SerializeField] private DecalProjector _projector;
    [Tooltip("Дополнительный оффсет по yaw (в градусах) для подгонки ориентации спрайта декали.")]
    public float yawRotationOffset = 0f;

    public bool decalActive { get; private set; } // Публичный доступ только для чтения

    private float _length;
    private float _width;

    private Vector3 _pivot;
    private Vector3 _forward;
    private bool _hasPose;
    private Transform decalTransform;

    private void Awake()
    {
        // Без ссылки на декаль ничего не настраиваем.
        if (!_projector) return;

        // The other methods all use _projector, so it must be assigned for them to work.
        decalTransform = _projector.transform;
        decalActive = _projector.gameObject.activeSelf; // Запоминаем исходное состояние
    }

    // Метод, вызываемый AbilitiesManager для включения/выключения
    public void SetState(bool state)
    {
        _projector.gameObject.SetActive(state);
        decalActive = state;
    }

    // Размеры
    public void SetSize(float length, float width)
    {
        _length = length;
        _width = width;
        var size = _projector.size;
        // Projector x is the ability width and y its length along forward.
        size.x = _width;
        size.y = _length;
        _projector.size = size;
        
        // Если позиция уже установлена, применяем её с новыми размерами
        if (_hasPose) ApplyPose();
    }

    // Позиция/ориентация (NaN-сейф/нормализация вне)
    public void SetPose(Vector3 worldPosition, Vector3 forward)
    {
        forward.y = 0f;
        // A zero or vertical forward falls back to world forward so normalizing never gets a zero
        // vector.
        if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward;

        _pivot = worldPosition;
        _forward = forward.normalized;
        _hasPose = true;

        ApplyPose();
    }

    private void ApplyPose()
    {
        // Декаль должна смотреть вперед (forward)
        
        // Центр декали: смещаем от pivot вперед на половину длины
        Vector3 position = _pivot + _forward * (_length * 0.5f);

        // Получаем мировой Yaw из forward: yaw = atan2(forward.x, forward.z) + offset
        Vector3 euler = decalTransform.rotation.eulerAngles;
        // yawRotationOffset corrects for how the decal sprite is oriented.
        float yaw = Quaternion.LookRotation(_forward, Vector3.up).eulerAngles.y + yawRotationOffset;
        
        // Устанавливаем позицию и ротацию
        var rot = Quaternion.Euler(euler.x, yaw, euler.z);
        decalTransform.SetPositionAndRotation(position, rot);
        
        // Размер обновляется в SetSize
    }
}
