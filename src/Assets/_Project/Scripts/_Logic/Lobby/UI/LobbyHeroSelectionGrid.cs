/*
 * Builds a button for each non-null faction in the database, links them with gamepad navigation
 * that wraps around the grid, and every frame repaints each button's highlight from the lobby
 * manager's list of player choices. Start launches a coroutine that waits up to five seconds for
 * the database, then clears old buttons, instantiates the new ones, wires navigation and sets the
 * initial focus. If the object is disabled before that coroutine finishes, OnDisable stops it and
 * marks the build as pending so OnEnable restarts it. Update also puts gamepad focus back on the
 * grid whenever nothing is selected.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Random = UnityEngine.Random;

public class LobbyHeroSelectionGrid : MonoBehaviour {
    
    [SerializeField] private Transform factionButtonsContainer;
    [SerializeField] private LobbyHeroItemUI factionButtonTemplate;

    /// <summary>
    /// Holds the running build coroutine; it is reset to null when the build ends or is cancelled.
    /// </summary>
    private Coroutine buildButtonsCoroutine;
    /// <summary>
    /// Set only when a disable interrupts an unfinished build, so the next enable knows to start it
    /// again.
    /// </summary>
    private bool buildButtonsPending;
    private void Start() {
        // Start runs after the first OnEnable, where the pending flag is still false, so the first
        // build always starts here.
        if (buildButtonsCoroutine != null)
            StopCoroutine(buildButtonsCoroutine);
        buildButtonsCoroutine = StartCoroutine(BuildFactionButtonsWhenReady());
    }

    private void OnEnable() {
        if (buildButtonsPending) {
            buildButtonsPending = false;
            buildButtonsCoroutine = StartCoroutine(BuildFactionButtonsWhenReady());
        }
        // Восстанавливаем фокус геймпада при повторном открытии сетки
        if (factionButtons.Count > 0)
            SetInitialGamepadFocus();
    }

    /// <summary>
    /// Stopping the coroutine alone would lose the build for good, because Start never runs again;
    /// the pending flag carries it over to OnEnable.
    /// </summary>
    private void OnDisable() {
        if (buildButtonsCoroutine != null) {
            StopCoroutine(buildButtonsCoroutine);
            buildButtonsCoroutine = null;
            buildButtonsPending = true;
        }
    }

    /// <summary>Компонент включается до Database.Awake — без этого получаем NRE и пустая сетка.</summary>
    private IEnumerator BuildFactionButtonsWhenReady()
    {
        const float timeoutSeconds = 5f;
        float elapsed = 0f;
        // Uses unscaled time so the five-second limit still counts down when timeScale is zero;
        // after the timeout it builds anyway, and BuildFactionButtons logs an error if the data is
        // still missing.
        while ((Database.I == null || Database.I.FactionsDatabase == null) && elapsed < timeoutSeconds)
        {
            elapsed += Time.unscaledDeltaTime;
            yield return null;
        }

        BuildFactionButtons();
        buildButtonsCoroutine = null;
    }

    private void BuildFactionButtons()
    {
        if (factionButtonsContainer == null || factionButtonTemplate == null)
        {
            Debug.LogError("LobbyHeroSelectionGrid: Не задан контейнер или шаблон кнопки фракции.");
            return;
        }

        var factionsAsset = Database.I?.FactionsDatabase;
        if (factionsAsset == null || factionsAsset.factions == null || factionsAsset.factions.Count == 0)
        {
            Debug.LogError("LobbyHeroSelectionGrid: Не удалось получить список фракций из Database.");
            return;
        }

        // Очищаем старые кнопки
        ClearFactionButtons();

        // Создаём кнопки по количеству дефиниций фракций
        for (int i = 0; i < factionsAsset.factions.Count; i++)
        {
            var factionDefinition = factionsAsset.factions[i];
            if (factionDefinition == null)
            {
                continue;
            }

            // The template may sit inside the container, which is why ClearFactionButtons skips
            // it.
            var factionButton = Instantiate(factionButtonTemplate, factionButtonsContainer);
            // A clone keeps the template's active state, so it is activated here in case the
            // template is kept inactive.
            factionButton.gameObject.SetActive(true);

            // Настраиваем UI и подписку
            factionButton.Setup(factionDefinition, i);
            factionButtons.Add(factionButton);
        }

        // Настраиваем навигацию геймпада по сетке после построения всех кнопок
        BuildGridNavigation();
        // Focus is set only after navigation exists, so the first gamepad press already follows
        // the grid links.
        SetInitialGamepadFocus();
    }

    // =========================
    // ======= Gamepad Grid Navigation =======
    // =========================
    private void BuildGridNavigation()
    {
        int count = factionButtons.Count;
        if (count == 0) return;

        int columns = GetColumnsFromGrid();
        // Example: 10 buttons in 4 columns give 3 rows, and the last row holds only 2 buttons.
        int rows = Mathf.CeilToInt(count / (float)columns);

        for (int i = 0; i < count; i++)
        {
            var button = factionButtons[i].SelectableButton;
            if (button == null) continue;

            var navigation = new Navigation
            {
                // Явный режим, чтобы стрелки геймпада работали по сетке
                mode = Navigation.Mode.Explicit,
                selectOnLeft = FindHorizontalNeighbor(i, -1, columns, count),
                selectOnRight = FindHorizontalNeighbor(i, 1, columns, count),
                selectOnUp = FindVerticalNeighbor(i, -1, columns, count, rows),
                selectOnDown = FindVerticalNeighbor(i, 1, columns, count, rows),
            };
            button.navigation = navigation;
        }
    }

    private int GetColumnsFromGrid()
    {
        var grid = factionButtonsContainer?.GetComponent<GridLayoutGroup>();
        // Without a GridLayoutGroup, 4 columns are assumed.
        if (grid == null) return 4;

        switch (grid.constraint)
        {
            case GridLayoutGroup.Constraint.FixedColumnCount:
                return Mathf.Max(1, grid.constraintCount);
            case GridLayoutGroup.Constraint.FixedRowCount:
                // для fixed rows вычисляем "колонки" = ceil(count / rows)
                int countRows = Mathf.Max(1, grid.constraintCount);
                // Example: 7 buttons with 2 fixed rows give ceil(3.5) = 4 columns.
                return Mathf.Max(1, Mathf.CeilToInt(factionButtons.Count > 0 ? factionButtons.Count / (float)countRows : 1));
            default:
                var rect = factionButtonsContainer as RectTransform;
                if (rect == null) return 1;
                // For a flexible grid, one spacing is added back because n cells have only n-1
                // gaps. Example: width 420, spacing 10, padding 10+10 and cell 90 give 410 / 100,
                // which floors to 4 columns.
                float contentWidth = rect.rect.width + grid.spacing.x - grid.padding.left - grid.padding.right;
                float cell = grid.cellSize.x + grid.spacing.x;
                return Mathf.Max(1, Mathf.FloorToInt(contentWidth / cell));
        }
    }

    private Button FindHorizontalNeighbor(int idx, int delta, int cols, int count)
    {
        // Left and right wrap inside the current row only. Example: idx 9, cols 4, count 10 gives
        // rowStart 8, rowEnd 9, rowCount 2 and offset 1; moving right gives (1+1)%2 = 0, which is
        // button 8.
        int rowStart = (idx / cols) * cols;
        int rowEnd = Mathf.Min(rowStart + cols - 1, count - 1);
        int rowCount = rowEnd - rowStart + 1;
        int offset = idx - rowStart;

        for (int step = 1; step < rowCount; step++)
        {
            // Adding rowCount before the second modulo keeps the result non-negative when delta is
            // -1.
            int next = ((offset + delta * step) % rowCount + rowCount) % rowCount;
            var target = factionButtons[rowStart + next].SelectableButton;
            if (target != null && target.interactable) return target;
        }
        // If no other button in the row is interactable, or the row holds just this button,
        // navigation points back at the button itself.
        return factionButtons[idx].SelectableButton;
    }

    private Button FindVerticalNeighbor(int idx, int delta, int cols, int count, int rows)
    {
        int col = idx % cols;
        int row = idx / cols;

        for (int step = 1; step <= rows; step++)
        {
            // Rows wrap top to bottom. Example: cols 4, count 10, rows 3; moving up from idx 3
            // wraps to row 2, giving index 11, which is clamped to 9.
            int newRow = ((row + delta * step) % rows + rows) % rows;
            int newIdx = newRow * cols + col;
            if (newIdx >= count)
                newIdx = count - 1; // резерв для неполной последней строки
            // Skips the button's own index, which comes back after a full cycle of rows or through
            // the clamp.
            if (newIdx == idx) continue;

            var target = factionButtons[newIdx].SelectableButton;
            if (target != null && target.interactable) return target;
        }
        return factionButtons[idx].SelectableButton;
    }

    private void SetInitialGamepadFocus()
    {
        // Without a connected gamepad, the current selection is left untouched.
        if (Gamepad.current == null || factionButtons.Count == 0) return;

        int preferredFactionIndex = -1;

        // Ищем первую выбранную фракцию для локального игрока в LobbyFactionManager
        var factionMgr = LobbyFactionManager.I;
        if (factionMgr != null && NetworkManager.Singleton != null)
        {
            ulong localId = NetworkManager.Singleton.LocalClientId;

            // The local player's pick in the lobby outranks the saved preference. The faction
            // index is used directly as a position in factionButtons.
            foreach (var data in factionMgr.PlayerFactions)
            {
                if (data.ClientId == localId)
                {
                    preferredFactionIndex = data.FactionIndex;
                    break;
                }
            }
        }

        if (preferredFactionIndex < 0)
        {
            // Any value outside the button range is ignored by the check below, so the first
            // interactable button is used instead.
            preferredFactionIndex = LocalFactionPrefs.LoadIndex();
        }

        Button targetButton = null;

        // Сначала пробуем кнопку по сохранённой фракции
        if (preferredFactionIndex >= 0 && preferredFactionIndex < factionButtons.Count)
        {
            var pickBtn = factionButtons[preferredFactionIndex].SelectableButton;
            if (pickBtn != null && pickBtn.interactable)
            {
                targetButton = pickBtn;
            }
        }

        // Фоллбек — первая интерактивная
        if (targetButton == null)
        {
            foreach (var factionUi in factionButtons)
            {
                var b = factionUi.SelectableButton;
                if (b != null && b.interactable)
                {
                    targetButton = b;
                    break;
                }
            }
        }

        if (targetButton != null)
        {
            // If there is no EventSystem, nothing is selected.
            EventSystem.current?.SetSelectedGameObject(targetButton.gameObject);
        }
    }

    private void Update()
    {
        // Highlights are redrawn before the focus check, so both reflect the same frame.
        UpdateFactions();

        RestoreGamepadFocusIfLost();
    }

    /// <summary>
    /// При активном геймпаде держим фокус на сетке фракций: если ничего не выбрано, ставим фокус на начальную кнопку.
    /// </summary>
    private void RestoreGamepadFocusIfLost()
    {
        if (Gamepad.current == null || factionButtons.Count == 0) return;
        if (EventSystem.current == null) return;

        // Reacts only to an empty selection; a selection elsewhere in the UI is kept.
        if (EventSystem.current.currentSelectedGameObject == null)
        {
            SetInitialGamepadFocus();
        }
    }
    /// <summary>
    /// Each position matches the faction index given to Setup. UpdateFactions and
    /// SetInitialGamepadFocus index this list directly.
    /// </summary>
    [SerializeField] private List<LobbyHeroItemUI> factionButtons = new List<LobbyHeroItemUI>();
    private void UpdateFactions() {
        // Получаем менеджер фракций лобби
        var factionMgr = LobbyFactionManager.I;
        // Returns before clearing, so highlights from the last frame stay as they were while the
        // manager or network is missing.
        if (factionMgr == null || NetworkManager.Singleton == null)
        {
            return;
        }

        // Сбрасываем состояние подсветки у всех кнопок
        foreach (var factionUi in factionButtons)
        {
            factionUi.ClearSelection();
        }

        ulong localId = NetworkManager.Singleton.LocalClientId;

        // Собираем выбор по индексам фракций:
        // - если выбрана локально — подсвечиваем как Selected;
        // - если выбрана удалёнными игроками — отмечаем по порядку их выбора.
        var selectedFactions = new Dictionary<int, HeroSelectionFlags>();
        int externalSelections = 0; // сколько удалённых игроков уже выбрали фракции

        foreach (var data in factionMgr.PlayerFactions)
        {
            int idx = data.FactionIndex;

            // Keeps one flags object per faction index, so several players who pick the same
            // faction set flags on the same entry.
            if (!selectedFactions.TryGetValue(idx, out var flags))
            {
                flags = new HeroSelectionFlags();
                selectedFactions[idx] = flags;
            }

            if (data.ClientId == localId)
            {
                flags.LocalSelected = true;
            }
            else
            {
                // The counter runs over all remote entries in list order, not per faction. Remote
                // players one to three get Second, Third and Forth, and a fourth remote entry sets
                // no flag.
                externalSelections++;
                switch (externalSelections)
                {
                    case 1:
                        flags.SecondSelected = true;
                        break;
                    case 2:
                        flags.ThirdSelected = true;
                        break;
                    case 3:
                        flags.ForthSelected = true;
                        break;
                }
            }
        }

        // Обновляем внешний вид каждой кнопки в соответствии с тем, кто её выбрал
        foreach (var kvp in selectedFactions)
        {
            int factionIndex = kvp.Key;
            var flags = kvp.Value;

            // Negative indices, or indices past the built buttons, are skipped.
            if (factionIndex < 0 || factionIndex >= factionButtons.Count)
            {
                continue;
            }

            var factionUi = factionButtons[factionIndex];
            factionUi.SetSelectionState(
                flags.LocalSelected,
                flags.SecondSelected,
                flags.ThirdSelected,
                flags.ForthSelected);
        }
    }

    /// <summary>
    /// A class rather than a struct, so flags changed after TryGetValue modify the object already
    /// stored in the dictionary.
    /// </summary>
    private class HeroSelectionFlags
    {
        public bool LocalSelected;
        public bool SecondSelected;
        public bool ThirdSelected;
        public bool ForthSelected;
    }
    private void ClearFactionButtons()
    {
        if (factionButtonsContainer == null)
            return;

        // Создаём копию списка детей для безопасного уничтожения
        var childrenToDestroy = new List<Transform>();
        
        // Children are collected first so the container's child list is not changed while it is
        // being iterated.
        foreach (Transform child in factionButtonsContainer)
        {
            // Не уничтожаем шаблон, если он находится в контейнере
            if (factionButtonTemplate != null && child == factionButtonTemplate.transform)
                continue;
                
            childrenToDestroy.Add(child);
        }

        // Уничтожаем все найденные кнопки
        foreach (var child in childrenToDestroy)
        {
            // Destroy takes effect at the end of the frame, so the old children remain in the
            // hierarchy until then, alongside the new ones.
            Destroy(child.gameObject);
        }

        // Очищаем список ссылок
        factionButtons.Clear();
    }
}
