/*
 * Represents one build option in the menu. Setup or SetupLevelUp stores a price and fills the
 * labels. The cost text switches to the negative colour when the local player's coins are below
 * the price, and it is rechecked on every coin change for the local team. Hovering swaps the
 * highlight and icon colour, leaving also hides the shared tooltip, and clicking forwards the
 * stored entry to the root panel.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;

public class UIOLdBuildingButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField] private TextMeshProUGUI buildingName;
    [SerializeField] private Image buildingIcon;
    [SerializeField] private TextMeshProUGUI costText;
    [SerializeField] private TextMeshProUGUI hotkey;
    [SerializeField] private GameObject highlight;

    [SerializeField] private Color iconDefaultColor = Color.white;
    [SerializeField] private Color iconHighlightColor = Color.gray;
    [SerializeField] private Color costDefaultColor = Color.white;
    [SerializeField] private Color costNegativeColor = Color.red;

    private UIBuildingPanel rootPanel;
    private HouseStatsEntry buildingEntry;
    private int price;

    private Color defaultCostColor;
    private bool defaultColorCaptured;

    private void OnEnable()
    {
        if (costText != null && !defaultColorCaptured)
        {
            defaultCostColor = costText.color;
            defaultColorCaptured = true;
        }

        // The event is static, so the handler must be removed in OnDisable to avoid firing on a
        // disabled or destroyed button.
        PlayerCoinCounter.CoinsChanged += HandleCoinsChanged;
        UpdateAffordabilityColor();
        SetHighlighted(false);
    }

    private void OnDisable()
    {
        PlayerCoinCounter.CoinsChanged -= HandleCoinsChanged;
    }

    public void Setup(UIBuildingPanel root, HouseStatsEntry entry)
    {
        buildingName.text = entry.prefabType.ToString();
        buildingEntry = entry;
        rootPanel = root;
        price = entry.cost;
        costText.text = price.ToString();
        buildingIcon.sprite = entry.icon;
        SetHighlighted(false);
        UpdateAffordabilityColor();
    }

    // режим апгрейда — устанавливаем цену и подпись, без записи о доме
    public void SetupLevelUp(LevelUpgradeSpot levelUpgradeSpot, UIBuildingPanel root, string label = "Level Up")
    {
        // Leaves the icon unchanged and clears the house entry, so OnClick later passes a null
        // entry to the root panel.
        price = levelUpgradeSpot.cost;
        costText.text = price.ToString();
        buildingName.text = label;
        buildingEntry = null;
        rootPanel = root;
        SetHighlighted(false);
        UpdateAffordabilityColor();
    }

    public void OnClick()
    {
        // The second argument is always null.
        rootPanel.OnBuildingSelected(buildingEntry, null);
    }

    public void SetHotkeyNumber(int number)
    {
        if (hotkey != null)
        {
            // Zero or a negative number hides the hotkey label entirely.
            hotkey.text = number > 0 ? number.ToString() : string.Empty;
            hotkey.gameObject.SetActive(number > 0);
        }
    }

    public void SetHighlighted(bool value)
    {
        if (highlight != null)
            highlight.SetActive(value);

        // Unlike highlight, buildingIcon has no null check and must be assigned.
        if (value)
            buildingIcon.color = iconHighlightColor;
        else
            buildingIcon.color = iconDefaultColor;
    }

    private void HandleCoinsChanged(PlayerTeam team, float newValue, float oldValue)
    {
        PlayerTeam myTeam = PlayerGameDataManager.I.localPlayerTeam;
        // Coin changes for other teams are ignored.
        if (team != myTeam)
            return;

        UpdateAffordabilityColor();
    }

    private void UpdateAffordabilityColor()
    {
        if (costText == null)
            return;

        PlayerTeam myTeam = PlayerGameDataManager.I.localPlayerTeam;
        // A price of 0 or less is always affordable. Coins are a float: with a price of 50, 49.5
        // coins shows the negative colour and 50 shows the default.
        bool hasEnough = price <= 0 || PlayerCoinCounter.I.GetCoins(myTeam) >= price;

        costText.color = hasEnough ? costDefaultColor : costNegativeColor;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        SetHighlighted(true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        SetHighlighted(false);
        UIBuildingTooltip.I.HideTooltip();
    }
}
