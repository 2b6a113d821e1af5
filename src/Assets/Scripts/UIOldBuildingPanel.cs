/*
 * Drives the build menu over a hovered or selected spot. Hover calls only update the label, icon
 * and positioner. SetTarget records either a BuildingSpot or a LevelUpgradeSpot, clearing the
 * other, then rebuilds the buttons and remembers the interacting player; ResetInteractable undoes
 * this only for that same player. While a spot is set, Update lets Tab flip between large and
 * small on large spots, and lets the digit keys press the first ten buttons. OnBuildingSelected
 * builds only after the player's coins are spent successfully.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIOldBuildingPanel : MonoBehaviour
{
    [SerializeField] private UIBuildingButton buildingButtonPrefab;
    [SerializeField] private BuildingSpot       buildingSpot;              // спот под курсором
    [SerializeField] private LevelUpgradeSpot   levelUpgradeSpot;          // апгрейд
    [SerializeField] private CanvasScreenSpacePositioner positioner;
    [SerializeField] private Transform  buttonsContainer;
    [SerializeField] private TextMeshProUGUI spotTypeText;

    [SerializeField] private GameObject textContainer;
    [SerializeField] private Image buildingTypeImage;
    [SerializeField] private Sprite largeBuildingIcon;
    [SerializeField] private Sprite smallBuildingIcon;

    private PlayerInteract playerInteract;
    /// <summary>
    /// List order matches hotkey order: the button at index i answers to hotkey i + 1.
    /// </summary>
    private List<UIBuildingButton> instantiatedButtons = new List<UIBuildingButton>();

    /// <summary>
    /// Decides which database entries are listed. On a large spot, Tab can set this to Small, so it
    /// may differ from the spot's real size.
    /// </summary>
    private BuildingSize displayedBuildingSize;
    [SerializeField] private GameObject switcher;      // «Tab» или что-то такое

    public static UIBuildingPanel I => ServiceLocator.I.GetService<UIBuildingPanel>();

    /// <summary>
    /// Две фазы подтверждения удалены — флаг всегда false.
    /// Свойство оставлено чтобы не ломать внешние вызовы.
    /// </summary>
    public bool inSelectionProcess => false;

    /* ---------------- IInteractable HOVER ---------------- */

    public void SelectInteractable(IInteractable interactable)
    {
        if (interactable is BuildingSpot spot)
        {
            displayedBuildingSize = spot.BuildingSize;
            // Underscores become spaces, for example Large_building becomes "Large building".
            spotTypeText.text = spot.BuildingSize.ToString().Replace("_", " ");
            buildingTypeImage.sprite = displayedBuildingSize == BuildingSize.Large_building
                ? largeBuildingIcon
                : smallBuildingIcon;
            positioner.SetTarget(spot.Transform);
        }
        else if (interactable is LevelUpgradeSpot lvlSpot)
        {
            // hover по апгрейд-споту — показываем тип дома
            displayedBuildingSize = BuildingSize.None;
            spotTypeText.text =  interactable.housePrefabType.ToString().Replace("_", " ");
            positioner.SetTarget(lvlSpot.Transform);
        }

        textContainer.SetActive(true);
    }

    public void DeselectInteractable()
    {
        // Only the hover state and buildingSpot are cleared; a selected upgrade spot and its
        // buttons remain.
        buildingSpot = null;
        positioner.SetTarget(null);
        textContainer.SetActive(false);
    }

    /* ---------------- Задать цель (BuildingSpot или LevelUpgradeSpot) ---------------- */

    public void SetTarget(IInteractable interactable, PlayerInteract playerInteract)
    {
        if (interactable is BuildingSpot bspot)
        {
            buildingSpot       = bspot;
            levelUpgradeSpot   = null;
            // The switcher is shown only for large spots, since only those accept the Tab toggle
            // in Update.
            displayedBuildingSize = bspot.BuildingSize;

            // переключатель большого/малого актуален только для спота
            if (displayedBuildingSize == BuildingSize.Large_building)
                switcher.SetActive(true);
            else
                switcher.SetActive(false);

            positioner.SetTarget(bspot.Transform);
        }
        else if (interactable is LevelUpgradeSpot lvl)
        {
            levelUpgradeSpot     = lvl;
            buildingSpot         = null;
            displayedBuildingSize= BuildingSize.None;
            switcher.SetActive(false);
            positioner.SetTarget(lvl.Transform);
        }

        RefreshButtons();

        this.playerInteract = playerInteract;

        // The random-buff panel stays hidden while this menu is active; ResetInteractable shows it
        // again.
        UIManager.I.HideRandBuffSelectionPanel();
    }

    /* ---------------- Кнопки ---------------- */

    /// <summary>
    /// Создаёт по кнопке на каждую запись из БД; hotkey нумеруются с 1.
    /// </summary>
    public void SetupButtons(List<HouseStatsEntry> houseEntries)
    {
        ClearButtons();
        // Numbering runs 1 to n. Buttons past the tenth still get a number, but Update binds no
        // key to them.
        int index = 0;

        // Обычные кнопки из базы
        foreach (var entry in houseEntries)
        {
            var newButton = Instantiate(buildingButtonPrefab, buttonsContainer);
            instantiatedButtons.Add(newButton);
            
            // Обычные кнопки стартуют с hotkey = 1
            index++;
            newButton.SetHotkeyNumber(index);
            newButton.gameObject.SetActive(true);
        }
    }

    private void ClearButtons()
    {
        foreach (var btn in instantiatedButtons)
            Destroy(btn.gameObject);
        instantiatedButtons.Clear();
    }

    /// <summary>
    /// Вызывается из кнопки: если levelUpgradeSpot задан — строим апгрейд, иначе строим дом.
    /// </summary>
    public void OnBuildingSelected(HouseStatsEntry entry)
    {
        // Уровневый спот — стоимость и действие из него
        if (levelUpgradeSpot != null)
        {
            // The upgrade cost comes from the spot regardless of the entry. If spending fails,
            // nothing is built and no coins are taken.
            if (!PlayerCoinCounter.I.TrySpendCoins(playerInteract.team, levelUpgradeSpot.cost))
                return;

            levelUpgradeSpot.Build(playerInteract);
            playerInteract?.RefreshAfterInteraction();
            return;
        }

        // Обычный спот — тип дома из выбранной записи
        if (buildingSpot == null || entry == null)
            return;

        if (!PlayerCoinCounter.I.TrySpendCoins(playerInteract.team, entry.cost))
            return;

        buildingSpot.Build(playerInteract, entry.prefabType);
        playerInteract?.RefreshAfterInteraction();

        // The upgrade branch returns earlier, so the tooltip is hidden here only after a house is
        // built.
        UIBuildingTooltip.I.HideTooltip();
    }

    public void ResetInteractable(PlayerInteract playerInteract)
    {
        // A reset from any player other than the current one is ignored, so it cannot close the
        // menu opened for someone else.
        if (this.playerInteract != playerInteract)
            return;

        levelUpgradeSpot = null;
        buildingSpot     = null;
        ClearButtons();
        positioner.SetTarget(null);
        this.playerInteract = null;

        UIManager.I.ShowRandBuffSelectionPanel();
        UIBuildingTooltip.I.HideTooltip();
    }

    /* ---------------- Хоткеи больших‑малых ---------------- */

    private void Update()
    {
        if (buildingSpot == null && levelUpgradeSpot == null)
            return;

        // Переключатель актуален только для BuildingSpot (большой/малый)
        if (buildingSpot != null)
        {
            // Only a spot that is itself large accepts Tab, which flips Large to Small and back
            // and rebuilds the list.
            if (buildingSpot.BuildingSize == BuildingSize.Large_building &&
                Input.GetKeyDown(KeyCode.Tab))
            {
                displayedBuildingSize =
                    displayedBuildingSize == BuildingSize.Large_building
                        ? BuildingSize.Small_building
                        : BuildingSize.Large_building;

                RefreshButtons();
            }
        }

        var buttonCount = instantiatedButtons.Count;
        if (buttonCount > 0)
        {
            // Первые десять кнопок: клавиши 1..9,0 (KeyCode Alpha1..Alpha9, Alpha0) и цифровая клавиатура Keypad1..0
            // Нумерация начинается с 1
            for (int i = 1; i <= buttonCount && i <= 10; i++)
            {
                // Alpha1..Alpha9 и Alpha0 = 49..57 и 48
                int mainKeyAscii = i == 10 ? 48 : 49 + (i - 1); // 48='0', 49='1'..57='9'
                KeyCode mainKey = (KeyCode)(i == 10 ? 256 : 257 + (i - 1)); // Keypad0=256, Keypad1=257..
                // For example, i = 3 checks both Alpha3 and Keypad3.
                if (Input.GetKeyDown((KeyCode)mainKeyAscii) || Input.GetKeyDown(mainKey))
                {
                    var button = instantiatedButtons[i - 1];
                    if (button != null)
                    {
                        button.OnClick();
                        // At most one button fires per frame. A null slot does not stop the loop,
                        // so later keys are still checked.
                        break;
                    }
                }
            }
        }
    }

    private void RefreshButtons()
    {
        // Режим апгрейда — одна кнопка
        if (levelUpgradeSpot != null)
        {
            // Upgrade mode always shows exactly one button on hotkey 1.
            ClearButtons();
            var newButton = Instantiate(buildingButtonPrefab, buttonsContainer);
            newButton.SetHotkeyNumber(1);
            instantiatedButtons.Add(newButton);
            newButton.gameObject.SetActive(true);
            return;
        }

        if (buildingSpot == null)
        {
            ClearButtons();
            return;
        }

        // Entries follow the displayed size, so a large spot toggled to Small lists small houses.
        var entries = Database.I.HouseStatsDatabase.GetEntries(displayedBuildingSize);
        SetupButtons(entries);

        // The label keeps showing the spot's real size while the icon follows the displayed size.
        spotTypeText.text = buildingSpot.BuildingSize.ToString().Replace("_", " ");
        buildingTypeImage.sprite = displayedBuildingSize == BuildingSize.Large_building
            ? largeBuildingIcon
            : smallBuildingIcon;
    }
}
