/*
 * Shows survival-mode announcements. It listens for SurvivalNotificationService.OnNotification and
 * maps each known notification type to a key in the "Valdavex_ui" localization table. When the
 * localized text arrives, it fades the canvas group in, holds it, then fades it out. Each request
 * gets an increasing id, so text that resolves late for an older request is dropped. A newer
 * notification stops the running fade and starts a fresh one.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;

public class UIGlobalNotification : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI notificationText;
    [SerializeField] private CanvasGroup canvasGroup;

    [SerializeField] private string lastWaveTextKey = "Notification_last_wave";
    [SerializeField] private string minibossTextKey = "Notification_miniboss";
    [SerializeField] private string finalBossTextKey = "Notification_final_boss";
    [SerializeField] private string largeWaveTextKey = "Notification_large_wave";

    [SerializeField] private float displayDuration = 3f;
    [SerializeField] private float fadeDuration = 0.4f;

    /// <summary>
    /// The running fade coroutine, kept so that Show can stop it before starting another.
    /// </summary>
    private Coroutine _activeRoutine;
    private LocalizedString _currentLocalizedString;
    private LocalizedString.ChangeHandler _currentHandler;
    /// <summary>
    /// Counts localization requests. Each lambda captures its own value, so OnResolvedText can tell
    /// whether the text belongs to the newest request. For example, with requests 1 and 2 in quick
    /// succession, a late callback for 1 is ignored.
    /// </summary>
    private int _requestId;

    private void OnEnable()
    {
        // The panel starts invisible until a notification actually resolves.
        if (canvasGroup != null)
            canvasGroup.alpha = 0f;

        SurvivalNotificationService.OnNotification += HandleNotification;
    }

    private void OnDisable()
    {
        SurvivalNotificationService.OnNotification -= HandleNotification;
        // Detaching the handler stops a disabled panel from reacting to locale refreshes.
        ClearLocalizedString();
        _activeRoutine = null;
    }

    private void HandleNotification(SurvivalNotificationService.NotificationType type)
    {
        string key;

        switch (type)
        {
            case SurvivalNotificationService.NotificationType.LastWave:
                key = lastWaveTextKey;
                break;

            case SurvivalNotificationService.NotificationType.Miniboss:
                key = minibossTextKey;
                break;

            case SurvivalNotificationService.NotificationType.FinalBoss:
                key = finalBossTextKey;
                break;

            case SurvivalNotificationService.NotificationType.LargeWave:
                key = largeWaveTextKey;
                break;

            default:
                return; // неизвестный тип — ничего не делаем
        }

        ShowLocalized(key);
    }

    private void ShowLocalized(string key)
    {
        // Without both references nothing can be shown, so no request is made and the id does not
        // advance.
        if (notificationText == null || canvasGroup == null)
            return;

        // Отписываем предыдущую локализацию
        ClearLocalizedString();
        int id = ++_requestId;

        _currentLocalizedString = new LocalizedString("Valdavex_ui", key);

        // This captures the local id rather than the field, so the check in OnResolvedText
        // compares against the value at request time.
        _currentHandler = text => OnResolvedText(text, id);
        _currentLocalizedString.StringChanged += _currentHandler;

        // This asks the string to resolve. The handler then receives the text, either immediately
        // or once loading finishes.
        _currentLocalizedString.RefreshString();
    }

    private void ClearLocalizedString()
    {
        if (_currentLocalizedString != null)
        {
            if (_currentHandler != null)
                _currentLocalizedString.StringChanged -= _currentHandler;

            _currentLocalizedString = null;
            _currentHandler = null;
        }
    }

    private void OnResolvedText(string text, int id)
    {
        // Отбрасываем старые callback'и
        if (id != _requestId)
            return;

        // An empty result leaves whatever is currently displayed untouched.
        if (string.IsNullOrEmpty(text))
            return;

        Show(text);
    }

    /// <summary>
    /// Setting the text first and then restarting the coroutine means a notification already on
    /// screen snaps to alpha 0 and fades in again with the new text.
    /// </summary>
    private void Show(string text)
    {
        notificationText.text = text;

        if (_activeRoutine != null)
            StopCoroutine(_activeRoutine);

        _activeRoutine = StartCoroutine(ShowRoutine());
    }

    private IEnumerator ShowRoutine()
    {
        // Fade-in
        float t = 0f;
        // The loop advances by scaled frame time, so at a timeScale of 0 the fade and the hold
        // both stall. Clamp01 keeps alpha within 0–1 when the last frame overshoots. If
        // fadeDuration is 0 or less, the loop is skipped.
        while (t < fadeDuration)
        {
            t += Time.deltaTime;
            canvasGroup.alpha = Mathf.Clamp01(t / fadeDuration);
            yield return null;
        }

        // This guarantees exactly full opacity whatever the frame timing was.
        canvasGroup.alpha = 1f;

        // Показываем текст
        yield return new WaitForSeconds(displayDuration);

        // Fade-out
        t = 0f;
        while (t < fadeDuration)
        {
            t += Time.deltaTime;
            canvasGroup.alpha = 1f - Mathf.Clamp01(t / fadeDuration);
            yield return null;
        }

        // The alpha is forced to 0 for the same reason, and the handle is cleared so Show knows
        // nothing is running.
        canvasGroup.alpha = 0f;
        _activeRoutine = null;
    }
}
