/*
 * Shows one bonus in the shop: its name, its icon, a current/max level label with a fill bar, and
 * the description of the level a purchase would reach. Setup binds the bonus and subscribes to
 * level, balance and locale events, and each of these calls Refresh. OnDestroy removes the
 * subscriptions. A click passes this entry to the nearest UIShopGrid among its parents.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

public class UIShopBonusEntry : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI nameLabel;
    [SerializeField] private TextMeshProUGUI descLabel;
    [SerializeField] private Image icon;
    [SerializeField] private Image levelImagePrefab;
    [SerializeField] private Transform levelImageContainer;
    [SerializeField] private GameObject maxOutObject;
    [SerializeField] private GameObject selectedHighlight;
    [SerializeField] private TextMeshProUGUI currentLevel;
    [SerializeField] private Image currentLevelFill;
    [SerializeField] private Button selectableButton;

    public Button SelectableButton => selectableButton;

    public BonusDefinition _bonus;

    public void Setup(BonusDefinition bonus)
    {
        _bonus = bonus;
        nameLabel.text = bonus.DisplayName;
        icon.sprite = bonus.icon;
        // Clearing the old listeners stops a reused entry from stacking click handlers.
        selectableButton.onClick.RemoveAllListeners();
        selectableButton.onClick.AddListener(OnClicked);

        Refresh();

        BonusService.I.OnBonusLevelChanged += OnBonusLevelChanged;
        MetaCurrencyService.I.OnBalanceChanged += OnBalanceChanged;
        LocalizationSettings.SelectedLocaleChanged += OnLocaleChanged;
    }

    private void OnDestroy()
    {
        BonusService.I.OnBonusLevelChanged -= OnBonusLevelChanged;
        MetaCurrencyService.I.OnBalanceChanged -= OnBalanceChanged;
        LocalizationSettings.SelectedLocaleChanged -= OnLocaleChanged;
    }

    private void Refresh()
    {
        int currentLevel = BonusService.I.GetLevel(_bonus);
        // A MaxLevel of 0 counts as maxed even at level 0.
        bool isMax = currentLevel >= _bonus.MaxLevel;

        this.currentLevel.text = $"{currentLevel}/{_bonus.MaxLevel}";
        // Example: level 2 of 5 shows "2/5" and a fill of 0.4. A MaxLevel of 0 skips the division
        // and shows an empty bar.
        currentLevelFill.fillAmount = _bonus.MaxLevel > 0
            ? Mathf.Clamp01((float)currentLevel / _bonus.MaxLevel)
            : 0f;

        // Before max, the text previews the next level (level 2 shows the text for level 3). At
        // max it shows the current level.
        int displayLevel = isMax ? currentLevel : currentLevel + 1;

        descLabel.text = _bonus.GetDescription(displayLevel);
        maxOutObject.SetActive(isMax);
    }
    
    public void OnClicked()
    {
        var grid = GetComponentInParent<UIShopGrid>();
        if (grid != null)
            grid.OnBonusSelected(this);
    }

    public void SetSelected(bool selected)
    {
        selectedHighlight.SetActive(selected);
    }

    private void OnBonusLevelChanged(string bonusId, int a)
    {
        // Only this entry's bonus redraws. The level argument is ignored because Refresh reads the
        // level again from BonusService.
        if (bonusId == _bonus.BonusId) Refresh();
    }

    private void OnBalanceChanged()
    {
        Refresh();
    }

    private void OnLocaleChanged(Locale _)
    {
        // The name is read again here because Refresh does not set nameLabel.
        nameLabel.text = _bonus.DisplayName;
        Refresh();
    }
}
