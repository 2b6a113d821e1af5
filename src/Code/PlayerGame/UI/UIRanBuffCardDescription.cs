/*
 * Fills one stat row on a buff card in one of two layouts. Setup shows a current value, an arrow
 * and a green projected value, while SetupLegacy hides that group and shows a single coloured
 * change line. Each method switches off the other layout's objects, so the same row can be used
 * either way.
 */
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using WebSocketSharp;

public class UIRanBuffCardDescription : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI statText;
    [SerializeField] private GameObject DescriptionGroup;
    [SerializeField] private TextMeshProUGUI statCurrentValueText;
    [SerializeField] private TextMeshProUGUI statPotentialValueText;
    [SerializeField] private TextMeshProUGUI legacyDescriptionText;
    [SerializeField] private Image arrowBtwValues;

    public void Setup(string statName, string baseValue, string potentialValue)
    {
        DescriptionGroup.SetActive(true);
        statText.gameObject.SetActive(true);
        legacyDescriptionText.gameObject.SetActive(false);

        statText.text = statName;

        // Numeric input is reformatted to two decimals, so 12.5 reads 12.50; text such as 45% or a
        // dash does not parse as a number and is shown as given.
        statCurrentValueText.text = float.TryParse(baseValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var baseNumeric)
            ? baseNumeric.ToString("F2", CultureInfo.InvariantCulture)
            : baseValue;
        statPotentialValueText.text = float.TryParse(potentialValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var potentialNumeric)
            ? potentialNumeric.ToString("F2", CultureInfo.InvariantCulture)
            : potentialValue;
        statPotentialValueText.color = new Color(0f, 1f, 0f);

        // The arrow appears only when both values have text, and a dash counts as text.
        arrowBtwValues.enabled = !statCurrentValueText.text.IsNullOrEmpty() && !statPotentialValueText.text.IsNullOrEmpty();
    }

    /// <summary>
    /// Renders a single delta row (e.g. "Health: <color=#00FF00>+5%</color>") using the legacy
    /// group text field, used when the player has no data to project against.
    /// </summary>
    public void SetupLegacy(string statName, string formattedDelta)
    {
        DescriptionGroup.SetActive(false);
        statText.gameObject.SetActive(false);
        legacyDescriptionText.gameObject.SetActive(true);
        legacyDescriptionText.text = statName + ": <color=#00FF00>" + formattedDelta + "</color>";
    }
}
