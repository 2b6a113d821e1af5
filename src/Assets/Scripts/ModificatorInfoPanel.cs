using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Глобальная панель инфы о модификаторе: при наведении на кнопку модификатора показывает название и тултип в этом месте.
/// </summary>
public class ModificatorInfoPanel : MonoBehaviour
{
    [Header("UI")]
    [SerializeField] private TextMeshProUGUI _titleText;
    [SerializeField] private Image _iconImage;
    [SerializeField] private TextMeshProUGUI _descriptionText;

    [Header("Popup")]
    [Tooltip("Смещение панели относительно курсора")] 
    [SerializeField] private Vector2 _popupOffset = new Vector2(16, -16);

    /// <summary>
    /// Filled in Awake; with no parent Canvas the canvas rect stays null and ShowNearCursor only
    /// shows the panel without moving it.
    /// </summary>
    private RectTransform _selfRect;
    private Canvas _rootCanvas;
    private RectTransform _rootCanvasRect;

    /// <summary>
    /// Set in Awake, so the most recently awakened panel wins.
    /// </summary>
    public static ModificatorInfoPanel I { get; private set; }

    private string _lastTitle;
    private string _lastDescription;
    private Sprite _lastIcon;

    public void SetInfo(string title, Sprite icon, string description)
    {
        _lastTitle = title;
        _lastDescription = description;
        _lastIcon = icon;
        Apply();
    }

    void Awake()
    {
        I = this;
        _selfRect = GetComponent<RectTransform>();
        _rootCanvas = GetComponentInParent<Canvas>();
        if (_rootCanvas != null)
        {
            _rootCanvasRect = _rootCanvas.GetComponent<RectTransform>();
        }
    }

    void OnEnable()
    {
        Apply();
    }

    private void Apply()
    {
        if (_titleText != null)
            _titleText.text = string.IsNullOrEmpty(_lastTitle) ? "" : _lastTitle;
        if (_iconImage != null)
        {
            _iconImage.sprite = _lastIcon;
            // Hiding the Image when there is no sprite keeps an empty rectangle from showing.
            _iconImage.enabled = _lastIcon != null;
        }
        if (_descriptionText != null)
            _descriptionText.text = string.IsNullOrEmpty(_lastDescription) ? "" : _lastDescription;
    }

    public void Show()
    {
        gameObject.SetActive(true);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Показать панель около курсора. Вызывай в момент наведения или при показе из обработчика события.
    /// </summary>
    public void ShowNearCursor(UnityEngine.EventSystems.PointerEventData eventData)
    {
        if (eventData == null)
        {
            Show();
            return;
        }

        Show();

        if (_selfRect == null || _rootCanvasRect == null)
            return;

        Vector2 screenPos = eventData.position; // позиция курсора в экранных координатах

        Vector2 localPos;
        // Screen Space Overlay canvases need a null camera for this conversion; other render modes
        // use the canvas world camera.
        bool ok = RectTransformUtility.ScreenPointToLocalPointInRectangle(_rootCanvasRect, screenPos, _rootCanvas != null && _rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? _rootCanvas.worldCamera : null, out localPos);
        if (ok)
        {
            // Применяем смещение
            Vector2 popupPos = localPos + _popupOffset;

            // Клампим, чтобы попап не уходил за пределы canvas
            Vector2 panelSize = _selfRect.rect.size;
            // Example: canvas 1920x1080 and panel 400x200 give X in [-956, 556] and Y in [-536,
            // 336], so a cursor at (700, 400) plus the (16, -16) offset becomes (716, 384) and is
            // clamped to (556, 336).
            Vector2 halfCanvas = _rootCanvasRect.rect.size * 0.5f;
            float minX = -halfCanvas.x + 4f;
            float maxX = halfCanvas.x - panelSize.x - 4f;
            float minY = -halfCanvas.y + 4f;
            float maxY = halfCanvas.y - panelSize.y - 4f;

            popupPos.x = Mathf.Clamp(popupPos.x, minX, maxX);
            popupPos.y = Mathf.Clamp(popupPos.y, minY, maxY);

            _selfRect.anchoredPosition = popupPos;
        }
    }
}
