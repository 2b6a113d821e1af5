/*
 * Keeps a UI element pinned above a world object. Each LateUpdate it takes an estimated top point
 * of the target and adds the vertical and world offsets. It projects that point through the world
 * camera to a screen point, then converts it into the canvas's local space to set
 * anchoredPosition. Target height is estimated once per assignment (in Awake or SetTarget) from a
 * capsule collider, a character controller or the combined mesh bounds, and is then cached. When
 * offscreen hiding is on, a CanvasGroup's alpha drops to 0 whenever the point leaves the screen
 * rectangle or falls behind the camera.
 */
using UnityEngine;
using UnityEngine.UI;

public class CanvasScreenSpacePositioner : MonoBehaviour
{
    [Header("Target")]
    [Tooltip("Объект в мире, над которым будет висеть UI-элемент.")]
    [SerializeField] private Transform target;

    [Header("Placement")]
    [Tooltip("Вертикальное смещение (в мировых единицах) относительно головы цели.")]
    [SerializeField] private float verticalOffset = 0.2f;

    [Tooltip("Дополнительное мировое смещение (XYZ) относительно цели.")]
    [SerializeField] private Vector3 worldOffset = Vector3.zero;

    [Header("Canvas & Camera")]
    [Tooltip("Canvas, в системе координат которого позиционируется UI-элемент. Если пусто — возьмём ближайший в родителях.")]
    [SerializeField] private Canvas targetCanvas;

    [Tooltip("Камера мира. Если пусто, будет использована Camera.main.")]
    [SerializeField] private Camera worldCamera;

    [Header("Visibility")]
    [Tooltip("Если включено — элемент будет незаметен (alpha=0) при выходе за границы экрана.")]
    [SerializeField] private bool hideWhenOffscreen = true;

    private RectTransform _selfRect;
    private RectTransform _canvasRect;
    private CanvasGroup _canvasGroup;

    // Кэшируем высоту цели, чтобы не вычислять каждый кадр
    private float _cachedTargetHeight = 2f;

    public Transform Target => target;

    /// <summary>
    /// The object is activated only for a non-null target. LateUpdate deactivates the object once
    /// its target is gone, so calling this with a live transform is what brings it back. Height is
    /// re-estimated here, or reset to 2 for null.
    /// </summary>
    public void SetTarget(Transform newTarget)
    {
        target = newTarget;
        gameObject.SetActive(target != null);
        _cachedTargetHeight = target != null ? EstimateTargetHeight(target) : 2f;
    }

    public void SetOffsets(float vertical, Vector3 world)
    {
        verticalOffset = vertical;
        worldOffset = world;
    }

    /// <summary>
    /// A null canvas or camera leaves the current one in place. The canvas rect is updated together
    /// with the canvas so LateUpdate converts into the new canvas's space.
    /// </summary>
    public void Configure(Canvas canvas, Camera camera, bool hideOffscreen)
    {
        if (canvas != null)
        {
            targetCanvas = canvas;
            _canvasRect = targetCanvas.transform as RectTransform;
        }
        if (camera != null)
        {
            worldCamera = camera;
        }
        SetHideWhenOffscreen(hideOffscreen);
    }

    /// <summary>
    /// Turning hiding on adds a new CanvasGroup if none is cached yet. Turning it off forces alpha
    /// back to 1, so an element hidden while offscreen does not stay invisible.
    /// </summary>
    public void SetHideWhenOffscreen(bool hide)
    {
        hideWhenOffscreen = hide;
        if (hideWhenOffscreen)
        {
            if (_canvasGroup == null)
                _canvasGroup = gameObject.AddComponent<CanvasGroup>();
        }
        else
        {
            if (_canvasGroup != null)
                _canvasGroup.alpha = 1f;
        }
    }

    private void Awake()
    {
        _selfRect = transform as RectTransform;
        if (_selfRect == null)
        {
            Debug.LogWarning("CanvasScreenSpacePositioner должен быть на UI-объекте с RectTransform.");
        }

        if (targetCanvas == null)
        {
            targetCanvas = GetComponentInParent<Canvas>();
        }
        // Stays null when no canvas is assigned or found in the parents; LateUpdate then returns
        // early and never moves the element.
        _canvasRect = targetCanvas != null ? targetCanvas.transform as RectTransform : null;

        if (worldCamera == null)
        {
            worldCamera = Camera.main;
        }

        // The CanvasGroup is fetched or added only when hiding is enabled at Awake; otherwise
        // SetHideWhenOffscreen adds it later if hiding is switched on.
        if (hideWhenOffscreen)
        {
            _canvasGroup = GetComponent<CanvasGroup>();
            if (_canvasGroup == null)
            {
                _canvasGroup = gameObject.AddComponent<CanvasGroup>();
            }
        }

        // начальный расчет высоты цели
        if (target != null)
        {
            _cachedTargetHeight = EstimateTargetHeight(target);
        }
    }

    // Важно: используем LateUpdate, чтобы позиция обновлялась после анимаций/физики
    private void LateUpdate()
    {
        // The implicit bool check on Unity objects treats a destroyed transform as missing.
        // Deactivating this object also stops LateUpdate until SetTarget reactivates it.
        if (!target || !target.gameObject.activeInHierarchy)
        {
            gameObject.SetActive(false);
            return;
        }

        if (_selfRect == null || _canvasRect == null)
            return;

        // если камера не назначена, возьмём главную
        if (worldCamera == null)
            worldCamera = Camera.main;

        // Оценим мировую позицию "головы" цели
        Vector3 worldPos = GetHeadWorldPosition(target, _cachedTargetHeight) + Vector3.up * verticalOffset + worldOffset;

        // если камера не назначена, возьмём главную
        Camera cam = worldCamera != null ? worldCamera : Camera.main;

        // Переводим в скрин
        Vector2 screenPos = RectTransformUtility.WorldToScreenPoint(cam, worldPos);

        // Камера для overlay — null
        Camera uiCam = (targetCanvas != null && targetCanvas.renderMode == RenderMode.ScreenSpaceOverlay) ? null : cam;

        // Преобразуем в локальные координаты канваса
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_canvasRect, screenPos, uiCam, out Vector2 localPoint))
        {
            // When the conversion fails, the element keeps its position from the previous frame.
            _selfRect.anchoredPosition = localPoint;
        }

        if (hideWhenOffscreen && _canvasGroup != null)
        {
            // The z value of WorldToScreenPoint is the depth in front of the camera. A point
            // behind the camera can still project to in-bounds x and y, so z > 0 is required as
            // well. With no camera, only the bounds check applies.
            _canvasGroup.alpha = IsOnScreen(screenPos) && (cam == null || cam.WorldToScreenPoint(worldPos).z > 0f) ? 1f : 0f;
        }
    }

    /// <summary>
    /// Edges are inclusive. On a 1920x1080 screen, (1920, 1080) counts as on screen, while (-1,
    /// 500) does not.
    /// </summary>
    private static bool IsOnScreen(Vector2 screenPoint)
    {
        // в точках экрана, проверяем, что points внутри экранной рамки
        int width = Screen.width;
        int height = Screen.height;
        return screenPoint.x >= 0f && screenPoint.x <= width && screenPoint.y >= 0f && screenPoint.y <= height;
    }

    // Попытаемся оценить высоту цели, чтобы взять "голову"
    private static float EstimateTargetHeight(Transform t)
    {
        // Used only when the target has no capsule collider, no character controller and no
        // MeshRenderer in its hierarchy.
        float height = 2f;

        // 1) Пробуем CapsuleCollider
        var capsule = t.GetComponentInChildren<CapsuleCollider>();
        if (capsule != null)
        {
            var bounds = capsule.bounds;
            // The collider's world-space bounds already include rotation and scale. The minimum of
            // 1 means a 0.6-tall capsule yields 1.
            return Mathf.Max(1f, bounds.size.y);
        }

        // 2) CharacterController
        var controller = t.GetComponentInChildren<CharacterController>();
        if (controller != null)
        {
            // Unlike the capsule branch, this uses the controller's configured height, not world
            // bounds.
            return Mathf.Max(1f, controller.height);
        }

        // 3) Фоллбэк: объединяем границы всех MeshRenderer'ов
        var renderers = t.GetComponentsInChildren<MeshRenderer>();
        if (renderers != null && renderers.Length > 0)
        {
            // Example: a body spanning y 0 to 1.8 and a hat spanning 1.7 to 2.1 combine into
            // height 2.1.
            Bounds combined = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
            {
                combined.Encapsulate(renderers[i].bounds);
            }
            height = Mathf.Max(1f, combined.size.y);
        }

        return height;
    }

    // Возвращает примерную мировую позицию 'головы' юнита
    private static Vector3 GetHeadWorldPosition(Transform t, float estimatedHeight)
    {
        // Если есть рендереры, берем их верхнюю точку
        var renderers = t.GetComponentsInChildren<MeshRenderer>();
        // Renderer bounds are recomputed every frame here, so the head follows animation. The
        // cached height is used only when no MeshRenderer exists; for example, height 2 at
        // position y 0 gives y 1. A SkinnedMeshRenderer is not a MeshRenderer, so skinned models
        // take that fallback.
        if (renderers != null && renderers.Length > 0)
        {
            Bounds combined = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
            {
                combined.Encapsulate(renderers[i].bounds);
            }
            // голова примерно по верх combined.max.y, центр по XZ
            return new Vector3(combined.center.x, combined.max.y, combined.center.z);
        }

        // Если рендерера нет — берем позицию цели + estimatedHeight/2 (центр тела) как приближение "головы"
        return t.position + Vector3.up * (estimatedHeight * 0.5f);
    }
}
