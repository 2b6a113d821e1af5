/*
 * Builds the meta-shop grid from the bonus database and keeps a detail panel (name, icon,
 * description, price, buy button) in sync with the chosen entry. Purchases go through the bonus
 * service. Selection comes from OnBonusSelected or from whichever entry button the event system
 * has selected, which Update polls every frame. With a gamepad connected, explicit grid navigation
 * is built once in Start, and focus is moved back onto an entry whenever it is lost. Level and
 * balance events from the services re-run the detail refresh, and the subscriptions made in Start
 * are removed in OnDestroy.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Pool;
using UnityEngine.UI;

public class UIShopGrid : MonoBehaviour
{
    [SerializeField] private UIShopBonusEntry bonusEntryPrefab;
    [SerializeField] private Transform bonusEntryContainer;
    [SerializeField] private BonusDatabase database;
    [SerializeField] private TextMeshProUGUI selectedBonusName;
    [SerializeField] private TextMeshProUGUI selectedBonusDesc;
    [SerializeField] private Image selectedBonusIcon;
    [SerializeField] private TextMeshProUGUI selectedBonusPrice;
    [SerializeField] private Color selectedBonusPriceDefaultColor = Color.white;
    [SerializeField] private Color selectedBonusPriceNotEnoughColor = Color.red;

    [SerializeField] private UIShopBonusEntry selectedBonusEntry;
    [SerializeField] private Button buyButton;

    /// <summary>
    /// Filled in Start in database order; that list order is the row-major grid order the
    /// navigation helpers assume.
    /// </summary>
    [SerializeField] private List<UIShopBonusEntry> bonusEntries = new List<UIShopBonusEntry>();
    private GameObject _lastSelected;

    // Защита от двойного вызова Buy с одной кнопки (OnClick + Submit в режиме геймпада).
    private const float BuyDebounceSeconds = 0.08f;
    private int _lastBuyHandledFrame = -1;
    private float _lastBuyHandledTime = -10f;


    private void Start()
    {
        buyButton.onClick.RemoveAllListeners();
        buyButton.onClick.AddListener(BuySelectedBonus);

        foreach (var bonus in database.All)
        {
            var bonusEntry = Instantiate(bonusEntryPrefab, bonusEntryContainer);
            bonusEntry.Setup(bonus);
            bonusEntries.Add(bonusEntry);
        }

        // The first entry starts selected so the detail panel is filled before any input; with an
        // empty database null is passed and OnBonusSelected returns early.
        OnBonusSelected(bonusEntries.Count > 0 ? bonusEntries[0] : null);
        BuildGridNavigation();
        SetInitialGamepadFocus();

        BonusService.I.OnBonusLevelChanged += OnBonusLevelChanged;
        MetaCurrencyService.I.OnBalanceChanged += OnBalanceChanged;
    }

    private void OnDestroy()
    {
        buyButton.onClick.RemoveListener(BuySelectedBonus);
        BonusService.I.OnBonusLevelChanged -= OnBonusLevelChanged;
        MetaCurrencyService.I.OnBalanceChanged -= OnBalanceChanged;
    }


    private void Update()
    {
        // Keep at least one entry selected whenever a gamepad is connected.
        RestoreGamepadFocusIfLost();

        var eventSystem = EventSystem.current;
        var currentSelected = eventSystem?.currentSelectedGameObject;
        // Work happens only when the event system's selection changes; moving onto an object that
        // is not an entry button just records it.
        if (currentSelected != _lastSelected)
        {
            _lastSelected = currentSelected;

            foreach (var bonusEntry in bonusEntries)
            {
                if (bonusEntry.SelectableButton != null && bonusEntry.SelectableButton.gameObject == currentSelected)
                {
                    OnBonusSelected(bonusEntry);
                    eventSystem.SetSelectedGameObject(currentSelected);
                    break;
                }
            }
        }
    }

    private void RestoreGamepadFocusIfLost()
    {
        if (Gamepad.current == null) return;
        if (bonusEntries.Count == 0) return;

        var currentSelected = EventSystem.current.currentSelectedGameObject;
        if (currentSelected == null)
        {
            SetInitialGamepadFocus();
            return;
        }

        // If the selection isn't on any entry button, move it back to an entry.
        foreach (var entry in bonusEntries)
        {
            if (entry.SelectableButton != null
                && entry.SelectableButton.gameObject == currentSelected)
                return;
        }
        SetInitialGamepadFocus();
    }

    private void SetInitialGamepadFocus()
    {
        if (Gamepad.current == null) return;

        // Start on the selected bonus entry if there is one, otherwise on the first entry.
        Button initial = null;
        foreach (var entry in bonusEntries)
        {
            if (entry == selectedBonusEntry)
            {
                initial = entry.SelectableButton;
                break;
            }
        }
        if (initial == null)
            initial = bonusEntries[0].SelectableButton;

        EventSystem.current.SetSelectedGameObject(initial.gameObject);
    }

    private void BuildGridNavigation()
    {
        int count = bonusEntries.Count;
        int cols = GetColumnsFromGrid();
        // Ceiling division: 7 entries in 3 columns give 3 rows. GetColumnsFromGrid returns at
        // least 1, so this never divides by zero.
        int rows = (count + cols - 1) / cols;
        if (count == 0) return;

        for (int idx = 0; idx < count; idx++)
        {
            bonusEntries[idx].SelectableButton.navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnLeft  = FindHorizontalNeighbor(idx, -1, cols, count),
                selectOnRight = FindHorizontalNeighbor(idx, +1, cols, count),
                selectOnUp    = FindVerticalNeighbor(idx, -1, cols, count, rows),
                selectOnDown  = FindVerticalNeighbor(idx, +1, cols, count, rows),
            };
        }
    }

    private int GetColumnsFromGrid()
    {
        var gridGroup = bonusEntryContainer?.GetComponent<GridLayoutGroup>();
        if (gridGroup == null)
            return 1;

        switch (gridGroup.constraint)
        {
            case GridLayoutGroup.Constraint.FixedColumnCount:
                return Mathf.Max(1, gridGroup.constraintCount);
            case GridLayoutGroup.Constraint.FixedRowCount:
            {
                if (bonusEntries.Count == 0) return 1;
                // With a fixed row count the column count is the ceiling of entries over rows,
                // e.g. 7 entries in 2 rows give 4 columns.
                return Mathf.Max(1, (bonusEntries.Count + gridGroup.constraintCount - 1) / gridGroup.constraintCount);
            }
            default:
            {
                var containerRect = bonusEntryContainer as RectTransform;
                if (containerRect == null)
                    return 1;

                // Adding one spacing accounts for n cells having only n-1 gaps: width 500, spacing
                // 10, padding 20 and 20, and cell 100 give 470 / 110, so 4 columns.
                float availableWidth =
                    containerRect.rect.width +
                    gridGroup.spacing.x -
                    gridGroup.padding.left -
                    gridGroup.padding.right;

                float cellWidthStep = gridGroup.cellSize.x + gridGroup.spacing.x;
                return Mathf.Max(1, Mathf.FloorToInt(availableWidth / cellWidthStep));
            }
        }
    }

    private Button FindHorizontalNeighbor(int idx, int delta, int cols, int count)
    {
        // Left and right wrap within the current row only, and the last row may be shorter. With 3
        // columns and 7 entries, index 4 going right lands on 5, index 5 wraps to 3, and index 6
        // is alone in its row and returns itself.
        int rowStart = (idx / cols) * cols;
        int rowEnd = Mathf.Min(rowStart + cols - 1, count - 1);
        int rowItems = rowEnd - rowStart + 1;
        int current = idx - rowStart;

        // An entry without a button is skipped by stepping further in the same direction.
        for (int step = 1; step < rowItems; step++)
        {
            int wrapped = ((current + delta * step) % rowItems + rowItems) % rowItems;
            var candidate = bonusEntries[rowStart + wrapped].SelectableButton;
            if (candidate != null)
                return candidate;
        }

        return bonusEntries[idx].SelectableButton;
    }

    private Button FindVerticalNeighbor(int idx, int delta, int cols, int count, int rows)
    {
        int col = idx % cols;
        int row = idx / cols;

        for (int step = 1; step <= rows; step++)
        {
            // Up and down wrap across rows in the same column. A target past the end of a short
            // last row is clamped to the last entry: with 3 columns and 7 entries, index 5 moving
            // down gives target 8, which becomes 6.
            int wrappedRow = ((row + delta * step) % rows + rows) % rows;
            int target = wrappedRow * cols + col;

            if (target >= count)
                target = count - 1;

            // Skips the starting entry itself, which is reached after a full wrap or when the
            // clamp lands on it.
            if (target == idx)
                continue;

            var candidate = bonusEntries[target].SelectableButton;
            if (candidate != null)
                return candidate;
        }

        return bonusEntries[idx].SelectableButton;
    }

    public void OnBonusSelected(UIShopBonusEntry bonusEntry)
    {
        if (bonusEntry == null)
            return;

        selectedBonusEntry = bonusEntry;
        RefreshSelectedBonusUI();

        foreach (var entry in bonusEntries)
        {
            entry.SetSelected(entry == bonusEntry);
        }
    }

    public void BuySelectedBonus()
    {
        // Rejects a second call in the same frame or within 0.08 s of unscaled time. The
        // timestamps are stored before the selection and max-level checks, so even a call that
        // buys nothing starts the window.
        if (_lastBuyHandledFrame == Time.frameCount ||
            Time.unscaledTime - _lastBuyHandledTime < BuyDebounceSeconds)
        {
            Debug.LogWarning("[UIShopGrid] Duplicate BuySelectedBonus ignored.");
            return;
        }

        _lastBuyHandledFrame = Time.frameCount;
        _lastBuyHandledTime = Time.unscaledTime;

        if (selectedBonusEntry == null)
            return;

        var selectedBonus = selectedBonusEntry._bonus;
        if (BonusService.I.GetLevel(selectedBonus) >= selectedBonus.MaxLevel)
            return;

        // The callback refreshes the panel whatever the result; the level and balance events may
        // refresh it again.
        BonusService.I.RequestPurchaseNextLevel(selectedBonus, _ => RefreshSelectedBonusUI());
    }

    private void OnBonusLevelChanged(string bonusId, int level)
    {
        if (selectedBonusEntry == null) return;
        // Only a level change of the bonus currently shown needs a redraw.
        if (selectedBonusEntry._bonus.BonusId != bonusId) return;
        RefreshSelectedBonusUI();
    }

    private void OnBalanceChanged()
    {
        RefreshSelectedBonusUI();
    }

    private void RefreshSelectedBonusUI()
    {
        if (selectedBonusEntry == null)
            return;

        BonusDefinition bonus = selectedBonusEntry._bonus;
        selectedBonusName.text = bonus.DisplayName;
        selectedBonusIcon.sprite = bonus.icon;

        int level = BonusService.I.GetLevel(bonus);
        bool isMax = level >= bonus.MaxLevel;
        // The description previews the level that would be bought next; at max level it shows the
        // current one.
        int descLevel = isMax ? level : level + 1;
        selectedBonusDesc.text = bonus.GetDescription(descLevel);

        var nextData = BonusService.I.GetNextLevelData(bonus);
        // Any result other than NotEnoughCurrency counts as affordable, and a maxed bonus never
        // does, which turns the price red and makes the button non-interactable.
        bool canAfford = !isMax && BonusService.I.CheckPurchaseNextLevel(bonus) != BonusPurchaseResult.NotEnoughCurrency;
        selectedBonusPrice.text = nextData != null ? nextData.cost.ToString() : "MAX";
        selectedBonusPrice.color = canAfford ? selectedBonusPriceDefaultColor : selectedBonusPriceNotEnoughColor;

        buyButton.gameObject.SetActive(!isMax);
        buyButton.interactable = canAfford;
    }
}
