using UnityEngine.Localization;
using UnityEngine;
using TMPro;

/// <summary>
/// UI-контроллер окна обратного отсчёта до респавна.
///
/// Тут живут:
/// - показ/скрытие окна
/// - обновление текста таймера
///
/// Не содержит gameplay-логики.
/// Сам по себе ничего не живёт в DDOL и не имеет singleton.
///
/// Важно:
/// - скрывает root не самого себя, если root задан отдельно
/// - поэтому можно использовать как компонент на окне,
///   при этом root выключить полностью, а не только переднюю плашку
/// </summary>
public class PlayerRespawnWindowController : MonoBehaviour
{
    [SerializeField]
    private string key = "respawn_timer";
    
    [Header("Bindings")]
    [SerializeField] private GameObject root;
    [SerializeField] private TMP_Text countdownText;
    [SerializeField] private GameObject deathVolume;

    [Header("Settings")]
    [SerializeField] private string countdownFormat = "Respawn at: {00:00}";
    [SerializeField] private bool hideAutomaticallyAtZero = true;
    
    private string localizedString;

    private float _timeLeft;
    private bool _visible;

    private void Awake()
    {
        // With no separate root, SetRootActive and gameObject.SetActive act on the same object.
        if (root == null)
            root = gameObject;
    }

    private void Update()
    {
        if (!_visible)
            return;

        // Covers Show(0): with auto-hide on, the window closes on the next frame. Otherwise it
        // stays open showing 00:00.
        if (_timeLeft <= 0f)
        {
            if (hideAutomaticallyAtZero)
                Hide();

            return;
        }

        // Clamped so the countdown never goes negative.
        _timeLeft = Mathf.Max(0f, _timeLeft - Time.deltaTime);
        RefreshLabel();

        if (_timeLeft <= 0f && hideAutomaticallyAtZero)
            Hide();
    }

    // =========================================================
    // PUBLIC API
    // =========================================================

    public void Show(float timeLeftSeconds)
    {
		// The localized prefix is fetched on every Show, and RefreshLabel prints it before the
		// time.
		localizedString = new LocalizedString("Valdavex_ui", key).GetLocalizedString();
        
        _timeLeft = Mathf.Max(0f, timeLeftSeconds);
        _visible = true;

        SetRootActive(true);
        gameObject.SetActive(true);
        
        RefreshLabel();
        
        deathVolume.SetActive(true);
    }

    public void UpdateCountdown(float timeLeftSeconds)
    {
        _timeLeft = Mathf.Max(0f, timeLeftSeconds);

        // Updating a hidden window opens it through Show.
        if (!_visible)
        {
            Show(_timeLeft);
            return;
        }

        RefreshLabel();

        if (_timeLeft <= 0f && hideAutomaticallyAtZero)
            Hide();
    }

    public void Hide()
    {
        _visible = false;

        SetRootActive(false);
        
        deathVolume.SetActive(false);
        
        // Disabling this object also stops Update until the next Show.
        gameObject.SetActive(false);
    }

    // =========================================================
    // VISUAL
    // =========================================================

    private void RefreshLabel()
    {
        if (countdownText != null)
        {
            // Rounding up keeps 00:00 for exactly zero. For example, 0.2 s shows 00:01, and 125.3
            // s becomes 126, shown as 02:06.
            int totalSeconds = Mathf.CeilToInt(_timeLeft);

            int minutes = totalSeconds / 60;
            int seconds = totalSeconds % 60;

            countdownText.text = $"{localizedString} {minutes:00}:{seconds:00}";
        }
    }

    private void SetRootActive(bool state)
    {
        if (root != null && root.activeSelf != state)
            root.SetActive(state);
    }

    private void HideImmediate()
    {
        _visible = false;
        SetRootActive(false);
    }
}
