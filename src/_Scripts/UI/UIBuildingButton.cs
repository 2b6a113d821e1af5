/*
 * Card for one building choice in the building panel. Setup fills in the name, description and
 * icon from a HouseStatsEntry and keeps the UIBuildingPanel that created the card. OnClick hands
 * the entry and this card back to that panel. Hover and focus events drive animator triggers and a
 * select frame. A static coin event keeps the cost text colored by whether the local team can
 * afford the panel's current build cost.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class UIBuildingButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
{
    [SerializeField] private TextMeshProUGUI buildingName;
    [SerializeField] private UnityEngine.UI.Image buildingIcon;
    [SerializeField] private TextMeshProUGUI hotkey;
    [SerializeField] private GameObject highlight;
    [SerializeField] private TextMeshProUGUI costText;
    [SerializeField] private TextMeshProUGUI descriptionText;
    /// <summary>
    /// Cost text color while the local team has at least the build cost; costNegativeColor is used
    /// when it has less.
    /// </summary>
    [SerializeField] private Color costDefaultColor = Color.white;
    [SerializeField] private Color costNegativeColor = Color.red;
    /// <summary>
    /// Pairs a buff type with the icon object shown when an entry has that buff; [Serializable]
    /// lets the list be edited in the inspector.
    /// </summary>
    [Serializable]
    private class BuildingBuffIconMapper
    {
        public BuildingBuffType BuffType;
        public GameObject iconObject;
    }
    [SerializeField] private List<BuildingBuffIconMapper> buffIconMappers;
    [SerializeField] private GameObject selectFrame;
    [SerializeField] private Animator animator;

    // Animator parameter hashes.
    private static readonly int AnimAppear    = Animator.StringToHash("Appear");
    private static readonly int AnimDisappear = Animator.StringToHash("Disappear");
    private static readonly int AnimSelect    = Animator.StringToHash("Select");
    private static readonly int AnimSelected  = Animator.StringToHash("Selected");
    private static readonly int AnimUnselect  = Animator.StringToHash("Unselect");

    private UIBuildingPanel rootPanel;
    private HouseStatsEntry buildingEntry;

    /// <summary>
    /// Subscribes to the static coin event only while enabled; OnDisable removes the handler, so a
    /// disabled or destroyed card is not called.
    /// </summary>
    void OnEnable()
    {
        PlayerCoinCounter.CoinsChanged += HandleCoinsChanged;
    }

    void OnDisable()
    {
        PlayerCoinCounter.CoinsChanged -= HandleCoinsChanged;
    }
    public void Setup(UIBuildingPanel root, HouseStatsEntry entry)
    {
        buildingName.text = entry.displayName;
        descriptionText.text = entry.description;
        buildingEntry = entry;
        // rootPanel must be set before UpdateCostAndAffordability below, because that method reads
        // the build cost from it.
        this.rootPanel = root;
        buildingIcon.sprite = entry.icon;
        UpdateCostAndAffordability();
        UpdateBuffIcons(entry);
    }

    public void PlayAppear() => animator?.SetTrigger(AnimAppear);
    public void PlayDisappear() => animator?.SetTrigger(AnimDisappear);
    /// <summary>
    /// Hover or focus shows the select frame; PlaySelected, after a click, and PlayUnselect hide it
    /// again.
    /// </summary>
    public void PlaySelect()
    {
        animator?.SetTrigger(AnimSelect);
        selectFrame?.SetActive(true);
    }
    public void PlaySelected()
    {
        animator?.SetTrigger(AnimSelected);
        selectFrame?.SetActive(false);
    }
    public void PlayUnselect()
    {
        animator?.SetTrigger(AnimUnselect);
        selectFrame?.SetActive(false);
    }

    public void OnPointerEnter(PointerEventData eventData) => PlaySelect();
    public void OnPointerExit(PointerEventData eventData) => PlayUnselect();
    public void OnSelect(BaseEventData eventData) => PlaySelect();
    public void OnDeselect(BaseEventData eventData) => PlayUnselect();


    public void OnClick()
    {
        rootPanel.OnBuildingSelected(buildingEntry, this);
    }

    public void SetHotkeyNumber(int number)
    {
        if (hotkey != null)
        {
            // Zero or negative hides the label; the building panel numbers its cards from 1.
            hotkey.text = number > 0 ? number.ToString() : string.Empty;
            hotkey.gameObject.SetActive(number > 0);
        }
    }

    private void HandleCoinsChanged(PlayerTeam team, float newValue, float oldValue)
    {
        // Coin changes of other teams are ignored, so only the local player's balance recolors the
        // cost.
        PlayerTeam localTeam = PlayerGameDataManager.I.localPlayerTeam;
        if (team != localTeam)
            return;

        UpdateCostAndAffordability(newValue);
    }

    private void UpdateCostAndAffordability(float? currentCoins = null)
    {
        if (costText == null)
            return;

        PlayerTeam localTeam = PlayerGameDataManager.I.localPlayerTeam;
        int cost = rootPanel.GetCurrentBuildCost();
        costText.text = cost.ToString();

        // Uses the value passed by the coin event when there is one, and otherwise asks
        // PlayerCoinCounter; for example, a cost of 50 with 40 coins gives costNegativeColor.
        bool canAfford = (currentCoins ?? PlayerCoinCounter.I.GetCoins(localTeam)) >= cost;
        costText.color = canAfford ? costDefaultColor : costNegativeColor;
    }

    private void UpdateBuffIcons(HouseStatsEntry entry)
    {
        if (buffIconMappers == null)
            return;

        foreach (var mapper in buffIconMappers)
        {
            if (mapper == null || mapper.iconObject == null)
                continue;

            // Each mapped icon is shown only if the entry lists its buff type; a null buffTypes
            // list hides them all.
            bool shouldShow = entry.buffTypes != null &&
                              entry.buffTypes.Contains(mapper.BuffType);

            mapper.iconObject.SetActive(shouldShow);
        }
    }
}
