/*
 * Tooltip that shows a house type's name, description and icon from the house stats database. It
 * remembers the last type shown, so that when the selected locale changes while the tooltip is
 * visible, ShowTooltip runs again and rereads the texts.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Settings;

public class UIBuildingTooltip : MonoBehaviour, IService
{
    [SerializeField] private TextMeshProUGUI buildingNameText;
    [SerializeField] private TextMeshProUGUI buildingDescriptionText;
    [SerializeField] private UnityEngine.UI.Image buildingIcon;
    [SerializeField] private GameObject tooltipRoot;

    private HouseType currentHouseType;
    private bool hasCurrentHouseType;

    public static UIBuildingTooltip I => ServiceLocator.I.GetService<UIBuildingTooltip>();

    private void OnEnable()
    {
        LocalizationSettings.SelectedLocaleChanged += OnSelectedLocaleChanged;
    }

    private void OnDisable()
    {
        LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
    }

    public void ShowTooltip(HouseType houseType)
    {
        var stats = Database.I.HouseStatsDatabase.GetStats(houseType);
        // An unknown type hides the tooltip and forgets the type, so locale changes no longer
        // redraw it.
        if (stats == null)
        {
            hasCurrentHouseType = false;
            HideTooltip();
            return;
        }

        currentHouseType = houseType;
        hasCurrentHouseType = true;

        buildingNameText.text = stats.displayName;
        buildingDescriptionText.text = stats.description;

        // Without an icon, the previous sprite is left in place.
        if (stats.icon != null)
        {
            buildingIcon.sprite = stats.icon;
        }

        tooltipRoot.SetActive(true);
    }

    public void HideTooltip()
    {
        tooltipRoot.SetActive(false);
    }

    private void OnSelectedLocaleChanged(UnityEngine.Localization.Locale _)
    {
        if (!hasCurrentHouseType || tooltipRoot == null || !tooltipRoot.activeInHierarchy)
            return;

        ShowTooltip(currentHouseType);
    }
}
