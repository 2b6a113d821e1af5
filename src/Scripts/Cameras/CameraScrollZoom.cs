/*
 * Zooms an orbital Cinemachine camera with the mouse wheel through the new Input System. Each
 * LateUpdate reads the scroll delta, scales it, subtracts it from the orbit radius and clamps the
 * result to the min/max distance.
 */
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem; // Для новой Input System

[RequireComponent(typeof(CinemachineOrbitalFollow))]
public class CameraScrollZoom : MonoBehaviour
{
    [SerializeField] private float scrollSensitivity = 10f;
    [SerializeField] private float minCameraDistance = 2f;
    [SerializeField] private float maxCameraDistance = 100f;

    private CinemachineOrbitalFollow _orbitalFollow;

    private void Awake()
    {
        _orbitalFollow = GetComponent<CinemachineOrbitalFollow>();
    }

    private void LateUpdate()
    {
        // Получаем данные со скролла через новую Input System
        // Используем Mouse.current.scroll.ReadValue().y
        if (Mouse.current == null) return;
        
        // A raw reading of 120 becomes 1; with sensitivity 10, scrolling forward moves a radius of
        // 30 to 20.
        float scrollDelta = Mouse.current.scroll.ReadValue().y / 120f;

        // On frames without scroll the radius is left unchanged.
        if (Mathf.Abs(scrollDelta) > Mathf.Epsilon)
        {
            // Вычисляем новое расстояние
            float newDistance = _orbitalFollow.Radius - scrollDelta * scrollSensitivity;

            // Применяем ограничения
            newDistance = Mathf.Clamp(newDistance, minCameraDistance, maxCameraDistance);

            // Устанавливаем новое расстояние
            _orbitalFollow.Radius = newDistance;
        }
    }
}
