using UnityEngine;

/// <summary>
/// Контейнер для RMB подсказок.
/// Подсказки видны, когда курсор захвачен (Cursor.lockState == Locked) или невидим.
/// Как только курсор свободен и виден, подсказки скрываются.
/// На геймпаде панель всегда скрыта.
/// </summary>
public class UIRMBPanel : MonoBehaviour
{
    private CanvasGroup _canvasGroup;

    private void Awake()
    {
        // A CanvasGroup is required. Without one the component disables itself, so
        // RefreshVisibility never reads a null group.
        _canvasGroup = GetComponent<CanvasGroup>();
        if (_canvasGroup == null)
        {
            Debug.LogError($"UIRMBPanel requires CanvasGroup on {gameObject.name}.", this);
            enabled = false;
            return;
        }
    }

    private void OnEnable()
    {
        // Подписываемся на изменения схемы ввода
        if (InputSchemeService.I != null)
        {
            // If the service doesn't exist at enable, no scheme events arrive. The scheme is still
            // read on every refresh.
            InputSchemeService.I.OnSchemeChanged += OnSchemeChanged;
        }
        RefreshVisibility();
    }

    private void OnDisable()
    {
        // Отписываемся от событий
        if (InputSchemeService.I != null)
        {
            InputSchemeService.I.OnSchemeChanged -= OnSchemeChanged;
        }
    }

    /// <summary>
    /// Cursor state has no change event here, so it is polled every frame.
    /// </summary>
    private void Update()
    {
        // Проверяем состояние курсора каждый кадр
        RefreshVisibility();
    }

    private void OnSchemeChanged(InputScheme _)
    {
        RefreshVisibility();
    }

    private void RefreshVisibility()
    {
        // Подсказки видны, когда курсор захвачен: lockState == Locked ИЛИ visible == false
        bool cursorCaptured = Cursor.lockState == CursorLockMode.Locked || !Cursor.visible;
        bool isGamepad = InputSchemeService.I != null && InputSchemeService.I.CurrentScheme == InputScheme.Gamepad;
        bool shouldShow = cursorCaptured && !isGamepad;

        // Writes only when the alpha must change. Interactable and raycasts follow visibility, so
        // hidden hints don't block clicks.
        if (_canvasGroup.alpha != (shouldShow ? 1f : 0f))
        {
            _canvasGroup.alpha = shouldShow ? 1f : 0f;
            _canvasGroup.interactable = shouldShow;
            _canvasGroup.blocksRaycasts = shouldShow;
        }
    }
}
