using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Панель, которая следует за объектом производства (IProductionProgress).
/// Находится на World Space канвасе, привязывается к своему источнику через SetTarget.
/// </summary>
public class UIProductionPanel : MonoBehaviour
{
    [SerializeField] private Image  fillImage;
    [SerializeField] private TextMeshProUGUI timeText;
    [SerializeField] private Transform _camera;
    [SerializeField] private Transform _transform;

    private IProductionProgress _target;
    /// <summary>
    /// Progress at or above this counts as finished, so float error just short of 1 still hides the
    /// panel.
    /// </summary>
    private const float CompletedProgressThreshold = 0.999f;

    /// <summary>
    /// Назначает, за каким источником производства следить.
    /// Привязывает панель к его дочернему трансформу (WorldTransform) и подгоняет по позиции.
    /// </summary>
    public void SetTarget(IProductionProgress target)
    {
        _target = target;

        // A null target hides the panel and clears the binding.
        if (_target == null)
        {
            Hide();
            return;
        }

        // Следим за объектом, к которому привязались:
        // делаем панель дочерней WorldTransform и обнуляем локальную позицию.
        transform.SetParent(_target.WorldTransform, false);
        var rect = GetComponent<RectTransform>();
        if (rect != null)
        {
            rect.localPosition = Vector3.zero;
        }

        // The camera is captured here and again in LateUpdate if it is still missing.
        if (Camera.main != null)
            _camera = Camera.main.transform;
            
        _transform = transform;

        gameObject.SetActive(true);
        // Draws right away so the panel doesn't show its previous target's values for a frame.
        UpdateVisuals();
    }

    /// <summary>
    /// Разрешает задавать смещение панели относительно своего родителя (WorldTransform цели).
    /// </summary>
    public void SetOffset(Vector3 offset)
    {
        // The offset is relative to the target's WorldTransform. Call this after SetTarget, which
        // resets the position to zero.
        var rect = GetComponent<RectTransform>();
        if (rect != null)
        {
            rect.localPosition = offset;
        }
    }

    public void Hide()
    {
        if (gameObject.name == "test")
            Debug.LogError("Hide production panel");
        gameObject.SetActive(false);
        _target = null;
    }

    private void OnEnable()
    {
        // Covers panels that are enabled without going through SetTarget.
        if (_transform == null)
        {
            _transform = transform;
        }
    }

    private void LateUpdate()
    {
        if (_target == null)
            return;

        // Цель потеряла прогресс — считаем работу завершенной и скрываем панель.
        if (!_target.IsProducing || _target.Progress01 >= CompletedProgressThreshold)
        {
            Hide();
            return;
        }

        UpdateVisuals();
        if (_camera == null && Camera.main != null)
        {
            _camera = Camera.main.transform;
        }
        
        if (_camera != null)
        {
            // Simple billboard
            _transform.rotation = Quaternion.LookRotation(_camera.forward, _camera.up);
        }
    }

    private void UpdateVisuals()
    {
        if (_target == null)
            return;

        float progress = _target.Progress01;

        if (fillImage != null)
        {
            fillImage.fillAmount = Mathf.Clamp01(progress);
        }

        if (timeText != null)
        {
            float total = _target.TotalDurationSeconds;
            if (total > 0f)
            {
                // Remaining time is the unfinished fraction of the total. For example, progress
                // 0.25 of 8 s shows 06.00.
                float t = Mathf.Clamp01(1f - progress) * total;
                timeText.text = FormatTime(t);
            }
            else
            {
                timeText.text = string.Empty;
            }
        }
    }

    private string FormatTime(float seconds)
    {
        if (seconds < 0) seconds = 0;
        int sec = Mathf.FloorToInt(seconds);
        // The two digits are hundredths: 3.456 s gives 03.45. They are clamped to 0..99 against
        // float error. Times of 100 s or more print three digits.
        int ms = Mathf.FloorToInt((seconds - sec) * 100f);
        if (ms < 0) ms = 0;
        if (ms > 99) ms = 99;
        return $"{sec:00}.{ms:00}";
    }
}
