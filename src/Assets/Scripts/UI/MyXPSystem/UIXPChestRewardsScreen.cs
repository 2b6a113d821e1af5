/*
 * Screen listing the rewards of a chest opening. It has a localized header for chest level and
 * attempts left, and a button that tries to open a chest again. Show rebuilds the header, replaces
 * all reward rows, scrolls to the top and only then activates the object. While enabled, the
 * screen follows the chest service's availability and the selected locale. Each frame it lets the
 * right gamepad stick scroll the list and advances any smooth scroll toward
 * _targetScrollNormalized.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

public class UIXPChestRewardsScreen : MonoBehaviour
{
    [SerializeField] private TMPro.TextMeshProUGUI chestLevelText;
    [SerializeField] private TMPro.TextMeshProUGUI attemptsRemainsText;
    [SerializeField] private float scrollOffset = 100f;
    [SerializeField] private UIXPChestRewardEntry rewardEntryPrefab;
    [SerializeField] private Transform rewardsContainer;
    [SerializeField] private ScrollRect rewardsScrollRect;
    [SerializeField] private Button reopenButton;

    [SerializeField] private float rightStickScrollSpeed = 600f;
    [SerializeField, Range(0f, 1f)] private float rightStickDeadzone = 0.2f;

    [SerializeField] private float scrollSmoothSpeed = 8f;

    private readonly List<UIXPChestRewardEntry> _spawnedEntries = new List<UIXPChestRewardEntry>();
    
    private readonly LocalizedString _chestLevelLocalized =
        new LocalizedString("Valdavex_ui", "chest_level");

    private readonly LocalizedString _attemptsLocalized =
        new LocalizedString("Valdavex_ui", "chest_remain_attempts");

    private float _targetScrollNormalized;
    private bool _scrollAnimating;

    private void Awake()
    {
        // Bound in Awake rather than OnEnable, so the listener is added once however often the
        // screen is shown and hidden.
        reopenButton.onClick.AddListener(Reopen);
    }

    private void OnEnable()
    {
        ChestXPService.I.OnAvailabilityChanged += HandleAvailabilityChanged;
        LocalizationSettings.SelectedLocaleChanged += HandleLocaleChanged;
    }

    private void OnDisable()
    {
        ChestXPService.I.OnAvailabilityChanged -= HandleAvailabilityChanged;
        LocalizationSettings.SelectedLocaleChanged -= HandleLocaleChanged;
    }
    
    private void HandleLocaleChanged(UnityEngine.Localization.Locale _)
    {
        RefreshHeader();
    }

    public void Show(ChestRewardResult[] results)
    {
        RefreshHeader();
        PopulateEntries(results);
        ResetScrollPosition();
        gameObject.SetActive(true);
    }
    
    private void Update()
    {
        ScrollWithRightStick();
        UpdateScrollAnimation();
    }

    private void HandleAvailabilityChanged(bool available)
    {
        reopenButton.interactable = available;
        // The smart-string variable n is replaced before formatting so the text shows the current
        // attempt count.
        _attemptsLocalized["n"] = new UnityEngine.Localization.SmartFormat.PersistentVariables.IntVariable
        {
            Value = ChestXPService.I.Attempts
        };
        attemptsRemainsText.text =
            _attemptsLocalized.GetLocalizedString();
    }

    public void Hide() => UIManager.I.HideChestRewardsScreen();
    
    private void Reopen()
    {
        // The chest is looked up in the scene at click time; if none exists, the click does
        // nothing.
        XpChest chest = FindAnyObjectByType<XpChest>();
        chest?.TryOpen();
    }

    private void RefreshHeader()
    {
        var svc = ChestXPService.I;

        _chestLevelLocalized["n"] = new UnityEngine.Localization.SmartFormat.PersistentVariables.IntVariable
        {
            Value = svc.Level
        };
        chestLevelText.text =
            _chestLevelLocalized.GetLocalizedString();
        _attemptsLocalized["n"] = new UnityEngine.Localization.SmartFormat.PersistentVariables.IntVariable
        {
            Value = svc.Attempts
        };
        attemptsRemainsText.text =
            _attemptsLocalized.GetLocalizedString();
        // Sets the button from availability at the moment of showing, before any availability
        // event arrives.
        reopenButton.interactable = svc.IsAvailable;
    }

    private void PopulateEntries(ChestRewardResult[] results)
    {
        // Rows from a previous Show are destroyed so each call lists only the new results.
        foreach (var entry in _spawnedEntries)
        {
            Destroy(entry.gameObject);
        }
        _spawnedEntries.Clear();

        foreach (var result in results)
        {
            var entry = Instantiate(rewardEntryPrefab, rewardsContainer);
            entry.Initialize(result);
            _spawnedEntries.Add(entry);
        }

        // Any running scroll animation is cancelled, and the layout is rebuilt at once so the
        // content height read by the stick scroll is already current.
        _scrollAnimating = false;
        if (rewardsScrollRect != null && rewardsScrollRect.content != null)
        {
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(rewardsScrollRect.content);
        }
    }

    private void ResetScrollPosition()
    {
        _scrollAnimating = false;
        if (rewardsScrollRect != null)
        {
            // In a ScrollRect, a vertical normalized position of 1 is the top of the content.
            rewardsScrollRect.verticalNormalizedPosition = 1f;
        }
    }

    private void UpdateScrollAnimation()
    {
        if (!_scrollAnimating || rewardsScrollRect == null) return;

        // Lerping by unscaled delta times speed moves a fixed fraction of the remaining distance
        // each frame, so the scroll eases out and keeps running while time scale is 0; within
        // 0.001 it snaps and stops.
        rewardsScrollRect.verticalNormalizedPosition = Mathf.Lerp(
            rewardsScrollRect.verticalNormalizedPosition,
            _targetScrollNormalized,
            Time.unscaledDeltaTime * scrollSmoothSpeed);

        float diff = Mathf.Abs(rewardsScrollRect.verticalNormalizedPosition - _targetScrollNormalized);
        if (diff < 0.001f)
        {
            rewardsScrollRect.verticalNormalizedPosition = _targetScrollNormalized;
            _scrollAnimating = false;
        }
    }

    private void ScrollWithRightStick()
    {
        if (rewardsScrollRect == null) return;

        var gamepad = UnityEngine.InputSystem.Gamepad.current;
        if (gamepad == null) return;

        float stickY = gamepad.rightStick.ReadValue().y;
        if (Mathf.Abs(stickY) < rightStickDeadzone) return;

        // Stick input cancels any smooth scroll so the two do not fight.
        _scrollAnimating = false;

        // Content height and viewport height give the scrollable range in pixels
        float contentHeight = rewardsScrollRect.content != null
            ? rewardsScrollRect.content.rect.height
            : 0f;
        var viewport = rewardsScrollRect.viewport != null ? rewardsScrollRect.viewport : rewardsScrollRect.GetComponent<RectTransform>();
        float viewportHeight = viewport != null ? viewport.rect.height : 0f;
        float scrollableHeight = contentHeight - viewportHeight;

        // Content that fits in the viewport has nothing to scroll, and this check also avoids
        // dividing by zero below.
        if (scrollableHeight <= 0f) return;

        // Dividing the pixel step by the scrollable height makes the speed a rate in pixels per
        // second: at speed 600, full stick and 960 px of overflow, a 60 fps frame adds about 0.01.
        // Positive stick y raises the value, which moves toward the top.
        rewardsScrollRect.verticalNormalizedPosition = Mathf.Clamp01(
            rewardsScrollRect.verticalNormalizedPosition +
            stickY * rightStickScrollSpeed * Time.unscaledDeltaTime / scrollableHeight);
    }
}
