using Unity.Cinemachine;
using UnityEngine;

/// <summary>
/// Контроллер для управления зумом камеры Cinemachine с помощью колесика мыши
/// Поддерживает сглаживание зума
/// </summary>
public class CinemachineZoomController : MonoBehaviour
{
    /// <summary>
    /// Distances are in world units. Clamping keeps every target between minDistance and
    /// maxDistance, so minDistance must not exceed maxDistance.
    /// </summary>
    [Header("Zoom Settings")]
    [SerializeField] private float zoomSpeed = 2f;        // Скорость зума
    [SerializeField] private float smoothTime = 0.3f;     // Время сглаживания зума
    [SerializeField] private float minDistance = 2f;      // Минимальное расстояние ZoomInOut от цели
    [SerializeField] private float maxDistance = 20f;    // Максимальное расстояние ZoomInOut от цели

    // Компоненты Cinemachine для ZoomInOut
    private CinemachineCamera cinemachineCamera;
    private CinemachineThirdPersonFollow thirdPersonFollow;
    private CinemachineOrbitalFollow orbitalFollow;

    // Переменные для сглаживания зума
    private float targetDistance;
    /// <summary>
    /// This is the SmoothDamp velocity state. A single value is enough because only one follow
    /// component is ever driven.
    /// </summary>
    private float currentVelocity;

    /// <summary>
    /// Third-person follow takes priority. The orbital follow is looked up only when there is no
    /// third-person follow, and the script disables itself if neither is present.
    /// </summary>
    private void Start()
    {   
        // Получаем компоненты Cinemachine
        cinemachineCamera = GetComponent<CinemachineCamera>();
        
        if (cinemachineCamera == null)
        {
            Debug.LogError("CinemachineZoomController requires a CinemachineCamera component!");
            enabled = false;
            return;
        }

        // Пытаемся получить компонент CinemachineThirdPersonFollow
        thirdPersonFollow = cinemachineCamera.GetComponent<CinemachineThirdPersonFollow>();
        
        // Если не найден, пытаемся получить CinemachineOrbitalFollow
        if (thirdPersonFollow == null)
        {
            orbitalFollow = cinemachineCamera.GetComponent<CinemachineOrbitalFollow>();
        }

        if (thirdPersonFollow == null && orbitalFollow == null)
        {
            Debug.LogError("CinemachineZoomController requires either CinemachineThirdPersonFollow or CinemachineOrbitalFollow component!");
            enabled = false;
            return;
        }

        // Инициализируем целевое расстояние ZoomInOut
        if (thirdPersonFollow != null)
        {
            targetDistance = thirdPersonFollow.CameraDistance;
        }
        else if (orbitalFollow != null)
        {
            // The initial target is clamped below, so a camera authored outside the range eases
            // into it on the first frames.
            targetDistance = orbitalFollow.Radius;
        }

        // Ограничиваем начальное значение
        targetDistance = Mathf.Clamp(targetDistance, minDistance, maxDistance);
    }

    private void Update()
    {
        // Input runs before smoothing, so a scroll affects the distance in the same frame.
        HandleZoomInput();
        ApplyZoom();
    }

    private void HandleZoomInput()
    {
        // Check if camera input is blocked
        if (PlayerInputModule.IsFullyBlocked && !UILobbyWindow.IsCameraRotationAllowed)
        {
            // Only the input is skipped here. ApplyZoom still runs, so a zoom already in progress
            // finishes while input is blocked.
            return;
        }

        // Получаем ввод от колесика мыши
        float scroll = Input.GetAxis("Mouse ScrollWheel");
        
        // Если колесико повернуто, изменяем целевое расстояние ZoomInOut
        if (Mathf.Abs(scroll) > 0.01f)
        {
            // Scrolling forward gives a positive value, which reduces the distance and zooms in.
            // For example, a scroll of 0.1 with zoomSpeed 2 moves the target 0.2 units closer.
            targetDistance -= scroll * zoomSpeed;
            targetDistance = Mathf.Clamp(targetDistance, minDistance, maxDistance);
        }
    }

    private void ApplyZoom()
    {
        // Применяем сглаженное ZoomInOut к соответствующему компоненту
        if (thirdPersonFollow != null)
        {
            // SmoothDamp starts from the live component value, so a distance changed elsewhere is
            // eased back toward targetDistance.
            float smoothedDistance = Mathf.SmoothDamp(
                thirdPersonFollow.CameraDistance,
                targetDistance,
                ref currentVelocity,
                smoothTime
            );
            
            thirdPersonFollow.CameraDistance = smoothedDistance;
        }
        else if (orbitalFollow != null)
        {
            float smoothedDistance = Mathf.SmoothDamp(
                orbitalFollow.Radius,
                targetDistance,
                ref currentVelocity,
                smoothTime
            );
            
            orbitalFollow.Radius = smoothedDistance;
        }
    }

    /// <summary>
    /// Публичный метод для установки ZoomInOut извне
    /// </summary>
    /// <param name="zoomLevel">Уровень ZoomInOut от 0 (минимальный) до 1 (максимальный)</param>
    public void SetZoom(float zoomLevel)
    {
        // The ends are reversed: 0 is maxDistance (farthest) and 1 is minDistance (closest).
        // Mathf.Lerp clamps its t to 0..1. With 2..20, a level of 0.5 gives 11.
        targetDistance = Mathf.Lerp(maxDistance, minDistance, zoomLevel);
    }

    /// <summary>
    /// Публичный метод для получения текущего уровня ZoomInOut
    /// </summary>
    /// <returns>Уровень ZoomInOut от 0 (минимальный) до 1 (максимальный)</returns>
    public float GetZoomLevel()
    {
        // This is the inverse of SetZoom, computed from the target rather than the smoothed
        // distance. A target of 2 gives 1, and 20 gives 0.
        return 1f - (targetDistance - minDistance) / (maxDistance - minDistance);
    }

    /// <summary>
    /// Публичный метод для сброса ZoomInOut к среднему значению
    /// </summary>
    public void ResetZoom()
    {
        // This is the midpoint of the range, 11 with the defaults. That is a zoom level of 0.5.
        targetDistance = (minDistance + maxDistance) * 0.5f;
    }
}
