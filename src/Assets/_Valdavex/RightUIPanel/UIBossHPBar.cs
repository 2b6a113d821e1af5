/*
 * Shows one boss's health on a fill image and a "current / max" label, plus a localized name.
 * Initialize binds the boss, reads the name key from its BossModule and shows the bar. Update
 * refreshes the values every frame and hides the bar once the boss is gone or dead. The name is
 * re-resolved whenever the selected locale changes.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIBossHPBar : MonoBehaviour
{
    [SerializeField] private Image hpFill;
    [SerializeField] private TextMeshProUGUI bossHpText;
    [SerializeField] private TextMeshProUGUI bossNameText;

    private Unit bossUnit;
    private IDamageable _damageable;
    private string _bossNameKey;

    public void Initialize(Unit boss)
    {
        bossUnit = boss;
        _damageable = boss.GetComponent<IDamageable>();
        BossModule bossModule = boss.GetComponent<BossModule>();
        // Without a BossModule the key stays null and the name text is left as it is.
        _bossNameKey = bossModule != null ? bossModule.BossName : null;
        RefreshBossName();
        gameObject.SetActive(true);
    }

    private void OnEnable()
    {
        UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocaleChanged += OnLocaleChanged;
    }

    private void OnDisable()
    {
        UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocaleChanged -= OnLocaleChanged;
    }

    private void OnLocaleChanged(UnityEngine.Localization.Locale _)
    {
        RefreshBossName();
    }

    private void RefreshBossName()
    {
        if (bossNameText == null || string.IsNullOrEmpty(_bossNameKey)) return;
        // Looks up the boss name key in the "Valdavex_lore" string table for the current locale.
        bossNameText.text = new UnityEngine.Localization.LocalizedString("Valdavex_lore", _bossNameKey).GetLocalizedString();
    }

    private void Update()
    {
        // A destroyed or dead boss hides the bar, which also stops these per-frame updates.
        if (bossUnit == null || _damageable == null || bossUnit.IsDead)
        {
            gameObject.SetActive(false);
            return;
        }

        float currentHp = _damageable.CurrentHealth;
        float maxHp = _damageable.MaxHealth;
        float fillAmount = currentHp / maxHp;
        hpFill.fillAmount = fillAmount;
        // Both numbers round up. For 45.2 of 100 the fill is 0.452 and the label reads "46 / 100".
        bossHpText.text = $"{Mathf.CeilToInt(currentHp)} / {Mathf.CeilToInt(maxHp)}";
    }
}
