using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Заполняет сетку доступных модификаторов АЛОРОИ для лобби.
/// Требования: в сцене должен быть Grid Container (GridLayout/HLayout/VLayout В составе), а также префаб элемента и счётчик выбранных.
/// </summary>
public class LobbyModificatorsController : MonoBehaviour
{
    /// <summary>
    /// The grid container, the item template and the counter text are all used without null checks,
    /// so all three must be assigned before the grid is generated.
    /// </summary>
    [Header("Ссылки UI")]
    [SerializeField] private Transform _gridContainer;          // Контейнер сетки (например, AlorairaMods)
    [SerializeField] private UILobbyModificator _gridItemTemplate; // Префаб элемента (например, ModEntryPrefab)
    [SerializeField] private TextMeshProUGUI _counterText;          // Текст счётчика (например, ModSelectedCounter)

    [Header("Настройки")]
    [SerializeField] private int maxSelected = 2; // Сколько модификаторов можно выбрать
    [SerializeField] private bool generateOnStart = true;

    [Header("Источник модификаторов (опционально)")]
    [SerializeField] private ModificatorsDatabase _database; // Если назначен, заполняем из него

    /// <summary>
    /// These built-in labels stay in use only when neither the preset service nor the database
    /// yields anything, because both loaders clear and replace this list.
    /// </summary>
    [Header("Доступные модификаторы (если Database не задан)")]
    private List<string> _available = new List<string>
    {
        "+30% урона", "+25% скорости", "+20% брони", "Вампиризм 15%", "+200 HP", "-10% перезарядки", "+10% крит. урона", "Стойкость"
    };

    [Header("Описание модификаторов (если Database не задан)")]
    [SerializeField] private List<ModInfoEntry> _infos = new List<ModInfoEntry>();

    [System.Serializable]
    class ModInfoEntry
    {
        /// <summary>
        /// Matched with exact, case-sensitive string equality against the label shown in the grid.
        /// A near match gives the item no icon or description from here.
        /// </summary>
        public string label; // Ключ совпадает с лейблом доступных модификаторов
        public Sprite icon;
        [TextArea] public string description;
    }

    [Header("Панель инфо")]
    [SerializeField] private ModificatorInfoPanel _infoPanel; // Общая панель описания справа
    /// <summary>
    /// Keyed by label. If two labels are equal, the later item overwrites the earlier one here, and
    /// the earlier item then gets no mode or interactable updates.
    /// </summary>
    private readonly Dictionary<string, UILobbyModificator> _gridByLabel = new Dictionary<string, UILobbyModificator>();

    /// <summary>
    /// Holds display labels, not preset IDs, compared by exact string.
    /// </summary>
    [SerializeField] private List<string> _selected = new List<string>(); // Выбранное

    [Header("Debug")] [SerializeField] private bool _debugLogs = false;

    /// <summary>
    /// Set only after the first GenerateGrid, so Update and OnEnable never apply lobby state to a
    /// grid that was never built.
    /// </summary>
    private bool _initialized;

    private void D(string msg)
    {
        if (_debugLogs) Debug.Log("[LobbyMods] " + msg);
    }

    /// <summary>
    /// Устанавливает базу модификаторов пресетов (используется при динамическом создании сеток).
    /// </summary>
    public void SetDatabase(ModificatorsDatabase db)
    {
        _database = db;
        // Reports 0 presets when either the database or its list is null.
        D($"SetDatabase: db={(db != null ? "OK" : "null")} presets={(db != null && db.presets != null ? db.presets.Count : 0)}");
    }

    void Reset()
    {
        // Значения по умолчанию на случай пустых редактов
        if (_available == null || _available.Count == 0)
        {
            _available = new List<string>
            {
                "+30% урона", "+25% скорости", "+20% брони", "Вампиризм 15%", "+200 HP", "-10% перезарядки", "+10% крит. урона", "Стойкость"
            };
        }
    }

    void Start()
    {
        // With this off, something else must call InitializeAndGenerate, for example after
        // SetDatabase. Until then Update does nothing.
        if (!generateOnStart) return;
        D("Start: generateOnStart=true → InitializeAndGenerate()");
        InitializeAndGenerate();
    }

    void OnEnable()
    {
        if (_initialized)
        {
            D("OnEnable: refresh counter");
            UpdateCounter();
            UpdateVisualStateFromLobby();
        }
    }

    public void InitializeAndGenerate()
    {
        // The grid is built first so that the lobby-state pass has items to tint and lock.
        GenerateGrid();
        _initialized = true;
        UpdateVisualStateFromLobby();
    }

    /// <summary>
    /// Пытается загрузить список из TeamUnitBuffPresetService.I.GetAvailableBuffs(),
    /// заполняя маппинг ярлык→ID пресета.
    /// </summary>
    private bool TryLoadFromBuffServiceCatalog()
    {
        // The mapping is cleared even when the service returns nothing. If the database is also
        // absent, every label later maps to itself.
        _labelToPresetId.Clear();
        var list = TeamUnitBuffPresetService.I.GetAvailableBuffs();
        // Returning here leaves _available untouched, so the previous or built-in labels survive.
        if (list == null || list.Count == 0) return false;
        _available.Clear();
        // Clearing this means FindInfo finds nothing for service-loaded items. Their icon then
        // comes from the item's own preset lookup instead.
        _infos.Clear();
        for (int i = 0; i < list.Count; i++)
        {
            var preset = list[i];
            if (preset == null) continue;
            // The asset name stands in when displayName is empty. If two presets share a label,
            // both appear in the grid, but the mapping keeps the later one's ID.
            string label = string.IsNullOrEmpty(preset.displayName) ? preset.name : preset.displayName;
            _available.Add(label);
            _labelToPresetId[label] = preset.name; // стабильный ID
        }
        D($"TryLoadFromBuffServiceCatalog: loaded {_available.Count} from service");
        return _available.Count > 0;
    }

    private void LoadFromDatabaseIfAny()
    {
        _available.Clear();
        _infos.Clear();
        _labelToPresetId.Clear();
        // The caller guarantees that _database and presets are not null.
        for (int i = 0; i < _database.presets.Count; i++)
        {
            var preset = _database.presets[i];
            if (preset == null) continue;
            string label = string.IsNullOrEmpty(preset.displayName) ? preset.name : preset.displayName;
            _available.Add(label);
            _labelToPresetId[label] = preset.name; // стабильный ID
        }
        D($"LoadFromDatabaseIfAny: loaded {_available.Count} presets");
    }

    private void GenerateGrid()
    {
        D("GenerateGrid: clear & instantiate items");
        // Удаляем сгенерированные элементы (кроме самого префаба, если вдруг совпадает)
        for (int i = _gridContainer.childCount - 1; i >= 0; i--)
        {
            var child = _gridContainer.GetChild(i);
            if (child == null) continue;
            if (child == _gridItemTemplate.transform) continue;
            Destroy(child.gameObject);
        }

        // Очищаем кэш ссылок на элементы
        _gridByLabel.Clear();

        // Скрываем и используем префаб как шаблон
        _gridItemTemplate.gameObject.SetActive(false);

        // Перезагружаем на случай, если пресет-сервис готов после ожидания
        if (!TryLoadFromBuffServiceCatalog() && _database != null && _database.presets != null)
        {
            // Доп. резервный источник: локальная база данных, если задана
            LoadFromDatabaseIfAny();
        }

        // Спавним элементы
        foreach (var label in _available)
        {
            // After a service or database load this is always null, because _infos was cleared.
            var info = FindInfo(label);
            // The copy inherits the template's inactive state, hence the explicit SetActive below.
            var item = Instantiate(_gridItemTemplate, _gridContainer);
            item.gameObject.SetActive(true);
            // Init silently resets selection, so the previous selection is restored from _selected
            // on the next line.
            item.Init(label, info != null ? info.icon : null, interactable: true, description: info != null ? info.description : null);
            bool isSelected = _selected != null && _selected.Contains(label);
            item.SetSelected(isSelected, silent: true);
            // This replaces the click listener that Init just added.
            item.SetOnClick(OnGridItemClicked);
            item.HoverEnter += OnItemHoverEnter;
            _gridByLabel[label] = item;
        }

        UpdateCounter();
        D($"GenerateGrid: built {_available.Count} items; selected={_selected.Count}");
    }

    void Update()
    {
        if (!_initialized) return;
        // Lobby flags are polled every frame. Re-tinting happens only on a mode change, but
        // interactability is reapplied to every item each frame.
        UpdateVisualStateFromLobby();
    }

    private ModInfoEntry FindInfo(string label)
    {
        if (_infos == null) return null;
        for (int i = 0; i < _infos.Count; i++)
        {
            var e = _infos[i];
            if (e != null && e.label == label) return e;
        }
        return null;
    }

    private void OnItemHoverEnter(UILobbyModificator item)
    {
        if (_infoPanel == null || item == null) return;
        _infoPanel.SetInfo(item.Label, item.IconSprite, item.Description);
    }

    public void SetItemsVisualMode(UILobbyModificator.ModsVisualMode mode)
    {
        if (_gridByLabel == null) return;
        foreach (var kv in _gridByLabel)
        {
            var ui = kv.Value;
            if (ui == null) continue;
            ui.ApplyVisualMode(mode);
        }
        // Keeps _lastMode in step so ApplyModeAndInteractable does not re-tint for the same mode.
        _lastMode = mode;
    }

    private void UpdateVisualStateFromLobby()
    {
        var lm = LobbyManager.Instance;
        var lobby = lm != null ? lm.GetJoinedLobby() : null;
        if (lobby == null || lobby.Players == null)
        {
            // Вне лобби — считаем режим выбора героя (интерактивно, если могли бы менять, но фактически там их лайтбокс)
            ApplyModeAndInteractable(UILobbyModificator.ModsVisualMode.HeroSelecting, interactable: false);
            return;
        }

        string myId = Unity.Services.Authentication.AuthenticationService.Instance.PlayerId;
        bool local_heroLocked = false;
        bool remote_heroLocked = false;
        bool local_modsLocked = false;
        bool remote_modsLocked = false;
        for (int i = 0; i < lobby.Players.Count; i++)
        {
            var p = lobby.Players[i];
            if (p == null) continue;
            // With more than one other player, the last one in the list decides the remote flags.
            bool isLocal = p.Id == myId;
            string heroData = null; string modsData = null;
            if (p.Data != null)
            {
                if (p.Data.ContainsKey("HeroLocked")) heroData = p.Data["HeroLocked"].Value;
                if (p.Data.ContainsKey("ModsLocked")) modsData = p.Data["ModsLocked"].Value;
            }
            // Only the exact string "1" counts as locked. A missing key or any other value means
            // unlocked.
            bool hero = heroData == "1";
            bool mods = modsData == "1";
            if (isLocal) { local_heroLocked = hero; local_modsLocked = mods; }
            else { remote_heroLocked = hero; remote_modsLocked = mods; }
        }

        // Правила:
        // 1) Пока оба героя не зафиксированы: модификаторы неактивны.
        // 2) После пары героев: активен выбор модификаторов, пока свои моды не зафиксированы.
        // 3) Если моды зафиксированы у себя (или у обоих): выбор закрыт, выбранные остаются видимыми.
        UILobbyModificator.ModsVisualMode mode;
        bool interactable;

        bool bothHeroesLocked = local_heroLocked && remote_heroLocked;
        bool localModsLocked = local_modsLocked;
        bool remoteModsLocked = remote_modsLocked;

        // Decision order: heroes not both locked → HeroSelecting; both mods locked → ModsLocked;
        // own mods open → ModsSelecting; only own mods locked → ModsLocked.
        if (!bothHeroesLocked)
        {
            // Ждём героев → светлый режим, грид неактивен (HeroSelecting показываем с alpha 0.7)
            mode = UILobbyModificator.ModsVisualMode.HeroSelecting;
            interactable = false;
        }
        else if (localModsLocked && remoteModsLocked)
        {
            // Оба нажали старт → выбор завершён; закрываем взаимодействие
            mode = UILobbyModificator.ModsVisualMode.ModsLocked;
            interactable = false;
        }
        else if (!localModsLocked)
        {
            // Наш ход выбирать моды
            mode = UILobbyModificator.ModsVisualMode.ModsSelecting;
            interactable = true;
        }
        else
        {
            // Ждём второго игрока → наши моды зафиксированы, но им видимы
            mode = UILobbyModificator.ModsVisualMode.ModsLocked;
            interactable = false;
        }

        ApplyModeAndInteractable(mode, interactable);
    }

    private void ApplyModeAndInteractable(UILobbyModificator.ModsVisualMode mode, bool interactable)
    {
        // _lastMode starts at -1, which is no enum member, so the first call always applies a
        // mode.
        if (mode != _lastMode)
        {
            SetItemsVisualMode(mode);
            _lastMode = mode;
        }
        foreach (var kv in _gridByLabel)
        {
            var ui = kv.Value; if (ui == null) continue;
            // Selected items stay clickable even while the grid is closed, so one can be
            // deselected during HeroSelecting. In ModsLocked, OnGridItemClicked drops the click.
            ui.SetInteractable(interactable || ui.Selected);
        }
    }

    private void OnGridItemClicked(UILobbyModificator item)
    {
        if (item == null) return;
        // A locked selection ignores clicks even on items that are still interactable.
        if (_lastMode == UILobbyModificator.ModsVisualMode.ModsLocked) return;
        D($"OnGridItemClicked: '{item.Label}', currently selected={_selected.Count}, contains={_selected.Contains(item.Label)}");
        bool wasSelected = _selected.Contains(item.Label);
        if (wasSelected)
        {
            _selected.Remove(item.Label);
            item.SetSelected(false, silent: false);

            D("Removed → now: " + string.Join(", ", _selected));
        }
        else
        {
            // With the list full, the click changes nothing: no counter update and no lobby sync.
            if (_selected.Count >= maxSelected)
            {
                // planAlreadyFull — просто не даём выбрать еще, без спама
                return;
            }
            _selected.Add(item.Label);
            item.SetSelected(true, silent: false);

            D("Added → now: " + string.Join(", ", _selected));
        }

        UpdateCounter();
        // Reapplied so the item just (de)selected gets its interactable state right away.
        UpdateVisualStateFromLobby();
        // Синхронизация выбора прямо из контроллера — надезнее всего
        LobbyManager.Instance?.UpdatePlayerSelectedMods(new List<string>(_selected));

        TransmitSelectionToBuffService();
    }

    private void UpdateCounter()
    {
        int count = _selected != null ? _selected.Count : 0;
        // An empty local list falls back to the lobby data. For example, after a re-enable with 2
        // mods stored in the lobby, the counter reads "Выбрано: 2 / 2".
        if (count == 0)
        {
            // Резервный вывод: если локальный список пуст, пробуем считать из Lobby
            try
            {
                var lm = LobbyManager.Instance;
                var lobby = lm?.GetJoinedLobby();
                if (lobby != null && lobby.Players != null)
                {
                    // me is null if the local player is not in the lobby. Any exception here is
                    // swallowed and the count stays 0.
                    var me = lobby.Players.Find(p => p != null && p.Id == Unity.Services.Authentication.AuthenticationService.Instance.PlayerId);
                    var myMods = lm?.GetPlayerSelectedMods(me);
                    if (myMods != null) count = myMods.Count;
                }
            }
            catch { }
        }
        if (_counterText != null)
        {
            _counterText.text = $"Выбрано: {count} / {maxSelected}";
        }
        D($"Counter: {count}/{maxSelected}");
    }

    // Кэш: ярлык → ID пресета (для стабильной идентификации)
    private readonly Dictionary<string, string> _labelToPresetId = new Dictionary<string, string>();

    /// <summary>
    /// -1 is outside the enum so that it never equals a real mode.
    /// </summary>
    private UILobbyModificator.ModsVisualMode _lastMode = (UILobbyModificator.ModsVisualMode)(-1);

    private void TransmitSelectionToBuffService()
    {
        // Построим списки выбора по каждой стороне по данным лобби
        var team1 = new List<string>();
        var team2 = new List<string>();
        var lm = LobbyManager.Instance;
        var lobby = lm != null ? lm.GetJoinedLobby() : null;
        if (lobby != null && lobby.Players != null)
        {
            // Берём пару игроков в текущем порядке присоединения: первый — левый (team1), второй — правый (team2)
            if (lobby.Players.Count >= 1)
            {
                var p1 = lobby.Players[0];
                var m1 = lm.GetPlayerSelectedMods(p1) ?? new List<string>();
                team1 = MapLabelsToPresetIds(m1);
            }
            if (lobby.Players.Count >= 2)
            {
                var p2 = lobby.Players[1];
                var m2 = lm.GetPlayerSelectedMods(p2) ?? new List<string>();
                team2 = MapLabelsToPresetIds(m2);
            }
        }
        else
        {
            // Невозможно сопоставить игроков — текущий выбор в team1, team2 пусто
            team1 = MapLabelsToPresetIds(_selected);
        }
    }

    /// <summary>
    /// Null or empty labels are dropped. A label with no preset mapping is passed through
    /// unchanged, so the result can mix IDs and labels.
    /// </summary>
    private List<string> MapLabelsToPresetIds(List<string> labels)
    {
        var ids = new List<string>();
        if (labels == null) return ids;
        for (int i = 0; i < labels.Count; i++)
        {
            var label = labels[i];
            if (string.IsNullOrEmpty(label)) continue;
            if (_labelToPresetId != null && _labelToPresetId.TryGetValue(label, out var presetId) && !string.IsNullOrEmpty(presetId))
            {
                ids.Add(presetId);
            }
            else
            {
                // Fallback: если маппинг не найден, передаём ярлык
                ids.Add(label);
            }
        }
        return ids;
    }
}
