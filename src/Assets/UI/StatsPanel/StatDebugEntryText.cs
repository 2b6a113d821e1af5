/*
 * Fills one stat row in the stats UI. Setup uses the stat name as a key in a localization table to
 * get the label, and shortens the value with FormatCompact. It picks an icon through IconDatabase,
 * falling back to a local sprite. The weapon-level and damage-per-second texts are shown only when
 * those values are passed and hidden otherwise.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;
using UnityEngine.UI;

public class StatDebugEntryText : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI statText;
    [SerializeField] private TextMeshProUGUI valueText;
    [SerializeField] private Image image;
    [SerializeField] private IconDatabase iconDatabase;
    [SerializeField] private Sprite fallbackIcon;
    [SerializeField] private TextMeshProUGUI levelText;
    [SerializeField] private TextMeshProUGUI damagePerSecondText;
    
    private LocalizedString entryName;

    public void Setup(
        string statName,
        float value,
        int? weaponLevel = null,
        float? damagePerSecond = null)
    {
        // The stat name is used directly as the table entry key, and the same string is the icon
        // key in UpdateIcon.
        entryName = new LocalizedString(
            new TableReference("Valdavex_lore"), 
            new TableEntryReference(statName)
        );

        statText.text = entryName.GetLocalizedString();
        valueText.text = FormatCompact(value);

        UpdateIcon(statName);

        if (damagePerSecondText != null)
        {
            bool hasDps = damagePerSecond.HasValue;
            damagePerSecondText.gameObject.SetActive(hasDps);

            if (hasDps)
            {
                // Negative damage per second is clamped to zero before formatting.
                damagePerSecondText.text = FormatCompact(Mathf.Max(0f, damagePerSecond.Value));
            }
        }
        
        if (levelText != null)
        {
            bool hasLevel = weaponLevel.HasValue;
            levelText.gameObject.SetActive(hasLevel);

            if (hasLevel)
            {
                levelText.text = weaponLevel.Value.ToString();
            }
        }

        statText.enabled = true;
        valueText.enabled = true;
        gameObject.SetActive(true);
    }

    private void UpdateIcon(string key)
    {
        if (image == null)
            return;

        Sprite sprite = null;

        if (iconDatabase != null)
        {
            sprite = iconDatabase.GetIconOrDefault(key);
        }

        // Covers both a missing database and a database with no match and no default; if
        // fallbackIcon is also unset, the Image is disabled instead of showing an empty sprite.
        if (sprite == null)
        {
            sprite = fallbackIcon;
        }

        image.sprite = sprite;
        image.enabled = sprite != null;
    }

    private static string FormatCompact(float value)
    {
        float absValue = Mathf.Abs(value);

        // Below 1000, whole numbers print without decimals and others keep up to two, e.g. 12
        // gives "12" and 12.345 gives "12.35".
        if (absValue < 1000f)
        {
            return Mathf.Approximately(value % 1f, 0f)
                ? value.ToString("0")
                : value.ToString("0.##");
        }

        string suffix;
        float reduced;

        if (absValue >= 1000000f)
        {
            reduced = value / 1000000f;
            suffix = "KK";
        }
        else
        {
            reduced = value / 1000f;
            suffix = "K";
        }

        // One decimal is kept only below 10 of the unit: 1500 reduces to 1.5 and prints "1.5K",
        // 25000 prints "25K", and 2500000 prints "2.5KK"; negatives keep their sign.
        string numberText = Mathf.Abs(reduced) >= 10f
            ? reduced.ToString("0")
            : reduced.ToString("0.#");

        return numberText + suffix;
    }
}
