/*
 * Shows the global count of living neutral units; it fills the count in on enable and updates it
 * on each count-change event until disabled.
 */
using TMPro;
using UnityEngine;

#nullable enable

public class UINeutralAliveUnitsCounter : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI? counterText;

    /// <summary>
    /// The count fills {0}; for example, 12 gives "Neutral alive: 12".
    /// </summary>
    [SerializeField]
    private string textFormat = "Neutral alive: {0}";

    private void OnEnable()
    {
        PlayerSurvivalSpawner.OnGlobalAliveCountChanged += HandleCountChanged;
        UpdateText(PlayerSurvivalSpawner.GlobalAliveCount);
    }

    private void OnDisable()
    {
        PlayerSurvivalSpawner.OnGlobalAliveCountChanged -= HandleCountChanged;
    }

    private void HandleCountChanged(int count)
    {
        UpdateText(count);
    }

    private void UpdateText(int count)
    {
        if (counterText == null)
        {
            return;
        }

        counterText.text = string.Format(textFormat, count);
    }
}
