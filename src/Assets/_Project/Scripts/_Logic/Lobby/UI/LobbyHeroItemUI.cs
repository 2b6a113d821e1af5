/*
 * Shows one faction as a cell of the hero-selection grid and passes the local player's pick on.
 * Setup must run before any click: it stores the faction's list index, fills the icon and name,
 * and enables the button only when no faction database exists or the database allows the faction
 * for the local unlocks and the demo flag. It also wires the hover panel and turns every mark off.
 * A click hands the stored index to LobbyFactionManager under the local client id. Marks for the
 * players who picked this faction are set from outside through SetSelectionState.
 */
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Кнопка фракции в сетке выбора героя: иконка и имя, выбор фракции локальным игроком,
/// отметки игроков, выбравших эту фракцию, и панель героя при наведении.
/// </summary>
public class LobbyHeroItemUI : MonoBehaviour
{
    [SerializeField] private Button selectableButton;
    [SerializeField] private Image iconImage;
    [SerializeField] private TextMeshProUGUI nameText;

    [Header("Отметки выбора")]
    [SerializeField] private GameObject localSelectedMark;
    [SerializeField] private GameObject secondSelectedMark;
    [SerializeField] private GameObject thirdSelectedMark;
    [SerializeField] private GameObject fourthSelectedMark;

    /// <summary>
    /// Stays -1 until Setup runs, so OnClicked ignores clicks on a cell that was never set up.
    /// </summary>
    private int _factionIndex = -1;

    public Button SelectableButton => selectableButton;

    public void Setup(FactionDefinition faction, int index)
    {
        _factionIndex = index;

        if (iconImage != null) iconImage.sprite = faction.icon;
        if (nameText != null) nameText.text = faction.HeroName;

        bool isDemoMode = ConfigManager.I != null && ConfigManager.I.IsInDemoMode;
        var factionsAsset = Database.I != null ? Database.I.FactionsDatabase : null;
        bool selectable = factionsAsset == null || factionsAsset.IsFactionSelectable(faction, LocalUnlockRepository.I, isDemoMode);

        if (selectableButton != null)
        {
            selectableButton.interactable = selectable;
            // Removing before adding leaves a single click listener even when Setup runs again on
            // the same cell.
            selectableButton.onClick.RemoveListener(OnClicked);
            selectableButton.onClick.AddListener(OnClicked);
        }

        var hover = GetComponent<UIFactionHover>();
        // The search includes inactive objects, so a hidden info panel is still found.
        if (hover != null)
            hover.Initialize(FindFirstObjectByType<HeroInfoPanel>(FindObjectsInactive.Include), faction);

        ClearSelection();
    }

    public void ClearSelection()
    {
        SetSelectionState(false, false, false, false);
    }

    public void SetSelectionState(bool local, bool second, bool third, bool fourth)
    {
        if (localSelectedMark != null) localSelectedMark.SetActive(local);
        if (secondSelectedMark != null) secondSelectedMark.SetActive(second);
        if (thirdSelectedMark != null) thirdSelectedMark.SetActive(third);
        if (fourthSelectedMark != null) fourthSelectedMark.SetActive(fourth);
    }

    private void OnClicked()
    {
        var factionMgr = LobbyFactionManager.I;
        if (factionMgr == null || NetworkManager.Singleton == null || _factionIndex < 0) return;

        factionMgr.SetFaction(NetworkManager.Singleton.LocalClientId, _factionIndex);

        // В Steam-лобби выбор идёт и в данные участника "Faction": их читают модель героя и старт матча.
        var steamLobby = UILobbySteamController.I != null ? UILobbySteamController.I.steamLobbyData : null;
        // The index is the one Setup stored, so it picks the same faction entry that Setup
        // displayed.
        if (steamLobby != null && steamLobby.Data.IsValid)
            steamLobby.Data.Me["Faction"] = Database.I.FactionsDatabase.factions[_factionIndex].factionId;
    }
}
