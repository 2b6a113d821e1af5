/*
 * Keeps a label with each active LevelModule's level, as Roman numerals, above its unit on a
 * shared canvas. Scans on configuration, on enable and every rescanInterval give untracked modules
 * a label that stays hidden until first placed. Each Update refreshes the text, projects the
 * unit's head point into canvas space and records it in a per-target group. ApplyStacking then
 * places the visible labels and clears the groups, so both steps must run in that order in one
 * frame. Entries are dropped when the module or unit is gone, inactive or dead; F1 and DisableHuds
 * hide all labels.
 */
using System;
using System.Collections.Generic;
using HeathenEngineering.Scripting;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.Pool;

/// <summary>
/// Order 50 makes Unity call this component's callbacks after scripts left at the default order 0
/// in the same frame.
/// </summary>
[DefaultExecutionOrder(50)]
public class WorldBarsMasterManager : MonoBehaviour, IService
{
    // ---------- Inspector ----------
    [Header("Shared References")]
    public Camera worldCamera;                  // Если не задана — Camera.main
    /// <summary>
    /// Required: without it Update stops early, scans return at once and ApplyConfiguration only
    /// logs a warning, so no labels are made.
    /// </summary>
    public Canvas sharedCanvas;                 // Финальный Canvas
    [Tooltip("Родительский Transform для всех генерируемых HUD-элементов")]
    public Transform barsParent;                // Если не задан — Canvas (RectTransform)

    [Header("Level Label")]
    [Tooltip("Префаб TextMeshProUGUI для отображения уровня (римская цифра) поверх всех полосок")]
    public TMP_Text levelLabelPrefab;
    [Tooltip("Смещение лейбла уровня по X (в пикселях UI) относительно базовой позиции стэка")]
    public float levelLabelPixelOffsetX = 0f;
    [Tooltip("Смещение лейбла уровня по Y (в пикселях UI) относительно базовой позиции стэка")]
    public float levelLabelPixelOffsetY = 0f;
    [Tooltip("Дополнительный глобальный сдвиг всех мировых полосок по Y (в пикселях UI, применяется после стэкинга)")]
    public float globalPixelYOffset = 0f;
    public WorldBarsVisualConfig visualConfig;
    [Tooltip("Единый интервал ресканирования всех типов полосок")]
    public float rescanInterval = 1f;
    [Tooltip("Задержка перед тем как новая полоска может стать видимой (сек)")]
    public float initialAppearDelay = 0.1f;


    // ---------- Внутренние данные ----------
    private readonly Dictionary<LevelModule, LevelBarEntry> _levelLabels = new();

    // Обратный индекс по damageable для быстрой очистки при смерти
    private readonly Dictionary<IDamageable, LevelBarEntry> _levelByDamageable = new();

    /// <summary>
    /// Rect that label positions are computed in; set only by ApplyConfiguration, to barsParent
    /// when it is a RectTransform, otherwise to the canvas.
    /// </summary>
    private RectTransform _canvasRect;
    /// <summary>
    /// Accumulates unscaled time toward the next ScanAllTypes.
    /// </summary>
    private float _rescanTimer;
    /// <summary>
    /// False after F1 or DisableHuds; Update then keeps every label hidden instead of placing it.
    /// </summary>
    private bool _hudVisible = true;

    /// <summary>
    /// Resolved through the service locator on every access rather than held in a field.
    /// </summary>
    public static WorldBarsMasterManager I => ServiceLocator.I.GetService<WorldBarsMasterManager>();
    /// <summary>
    /// ApplyConfiguration also scans, so the rescan in the following OnEnable finds those modules
    /// already tracked and adds nothing for them.
    /// </summary>
    private void Awake()
    {
        ApplyConfiguration();
    }

    private void OnEnable()
    {
        ForceRescanAll();
    }

    /// <summary>
    /// Destroys every label and clears the indexes, so the next OnEnable rebuilds them from a fresh
    /// scan.
    /// </summary>
    private void OnDisable()
    {
        ClearAllBars();
    }

    /// <summary>
    /// Same cleanup as OnDisable; running it twice does nothing more because the dictionaries are
    /// already empty.
    /// </summary>
    private void OnDestroy()
    {
        ClearAllBars();
    }

    // ---------- Основной цикл ----------

    private void Update()
    {
        // Переключение отображения HUD по F1
        HandleHudToggleInput();

        // While hidden, roots are forced off and group data is discarded each frame, so nothing is
        // positioned and no rescan runs until F1 is pressed again.
        if (!_hudVisible)
        {
            HideAllRootsOncePerFrame();
            return;
        }

        // Re-resolved each frame while the field is null, e.g. after the assigned camera has been
        // destroyed.
        if (worldCamera == null) worldCamera = Camera.main;
        // Without a canvas, label text, positions and rescans are all skipped.
        if (sharedCanvas == null) return;

        // ---------- ЛЕЙБЛЫ УРОВНЯ (мировые UI-лейблы над юнитами) ----------
        UpdateLevelLabels();

        // ---------- СТЭКИНГ (ВАЖНО: применять один раз ПОСЛЕ обновления обеих очередей) ----------
        ApplyStacking();

        // ---------- ТАЙМЕР РЕСКАНИРОВАНИЯ ----------
        _rescanTimer += Time.unscaledDeltaTime;
        // The timer resets to zero rather than subtracting the interval, so one long frame delays
        // later rescans instead of triggering several.
        if (_rescanTimer >= rescanInterval)
        {
            _rescanTimer = 0f;
            ScanAllTypes();
        }
    }
    // --- Переключение HUD по F1 ---
    private void HandleHudToggleInput()
    {
        // Keyboard.current is null when no keyboard device is present, and the toggle is then
        // skipped.
        var kb = Keyboard.current;
        if (kb != null && kb.f1Key.wasPressedThisFrame)
        {
            _hudVisible = !_hudVisible;
            // Turning the HUD back on needs no reactivation here: PlaceEntry re-enables each label
            // on its next visible frame.
            if (!_hudVisible)
            {
                SetAllRootsActive(false);
            }
        }
    }
    /// <summary>
    /// Unlike the F1 toggle this only hides; the flag goes back to true only through F1.
    /// </summary>
    public void DisableHuds()
    {
        _hudVisible = false;
        SetAllRootsActive(false);
    }
    #region Configuration

    public void ApplyConfiguration()
    {
        EnsureManagers();
        if (sharedCanvas == null)
        {
            Debug.LogWarning("WorldBarsMasterManager: Shared Canvas не назначен.");
            return;
        }
        // Корневой контейнер — barsParent если задан (и он RectTransform), иначе Canvas
        var selfRect = barsParent as RectTransform;
        // barsParent is used as the position space only when it is a RectTransform; otherwise the
        // canvas rect is.
        if (selfRect != null)
        {
            _canvasRect = selfRect;
        }
        else
        {
            _canvasRect = sharedCanvas.transform as RectTransform;
        }

        // Полное пересканирование после применения конфигурации
        ScanAllTypes();
    }
    #endregion

    #region Public API

    /// <summary>
    /// Полное пересканирование всех типов в мире (например, после применения новых префабов).
    /// </summary>
    public void ForceRescanAll()
    {
        // Existing entries are kept; only modules not yet tracked get new labels.
        ScanAllTypes();
    }

    #endregion

    #region Scanning

    private void EnsureManagers()
    {
        if (worldCamera == null) worldCamera = Camera.main;
    }

    private void ScanAllTypes()
    {
        if (sharedCanvas == null) return;

        ScanLevels();
    }

    private void ScanLevels()
    {
        // Inactive LevelModules are excluded, and no sort order is requested, so labels may be
        // created in any order.
        var levels = UnityEngine.Object.FindObjectsByType<LevelModule>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        foreach (var lm in levels)
        {
            TryAddLevel(lm);
        }
    }
    #endregion

    #region Level Entries

    private void TryAddLevel(LevelModule lm)
    {
        // The dictionary check makes rescans repeatable: an already tracked module keeps its
        // existing label.
        if (lm == null || _levelLabels.ContainsKey(lm)) return;
        Transform t = lm.transform;

        // Both height fields take the same estimate; UpdateLevelLabels lifts the anchor point by
        // headOffsetY above the pivot.
        var entry = new LevelBarEntry
        {
            levelModule = lm,
            target = t,
            cachedHeight = EstimateTargetHeight(t),
            headOffsetY = EstimateTargetHeight(t),
            createdTime = Time.unscaledTime
        };

        CreateLevelLabel(entry);

        // Скрываем корневой объект в начале, чтобы избежать мигания до первого обновления позиции/видимости
        if (entry.root != null)
            entry.root.gameObject.SetActive(false);

        // GetComponent with an interface type finds a component on this same GameObject
        // implementing IDamageable; children and parents are not searched.
        var dmg = t.GetComponent<IDamageable>();
        if (dmg != null)
        {
            entry.damageable = dmg;
            if (!_levelByDamageable.ContainsKey(dmg)) _levelByDamageable.Add(dmg, entry);
            else _levelByDamageable[dmg] = entry; // если вдруг несколько LevelModule на одном теле — последний побеждает
        }

        // Added after the label is built, so the entry is tracked even when no prefab produced a
        // root.
        _levelLabels.Add(lm, entry);
    }

    // Общий словарь позиций для всех полосок (индексация по Transform)
    private readonly Dictionary<Transform, TargetGroup> _targetGroups = new();

    /// <summary>
    /// Groups live only for the current frame: ApplyStacking and the hidden-HUD path clear the
    /// dictionary, so each frame starts with fresh groups.
    /// </summary>
    private TargetGroup GetOrCreateGroup(Transform t)
    {
        if (!_targetGroups.TryGetValue(t, out var g))
        {
            g = new TargetGroup { target = t };
            _targetGroups.Add(t, g);
        }
        return g;
    }

    private void UpdateLevelLabels()
    {
        if (_levelLabels.Count == 0) return;
        // Falls back to Camera.main in case the field is still null; a null camera is tolerated
        // further down.
        var cam = worldCamera != null ? worldCamera : Camera.main;

        // Пул для временных вычислений, чтобы не аллоцировать каждый кадр
        var tmpRemove = ListPool<LevelModule>.Get();
        // Keys to remove are collected and removed after the loop, because changing _levelLabels
        // while enumerating it would throw.
        foreach (var kvp in _levelLabels)
        {
            var entry = kvp.Value;
            var lm = entry.levelModule;
            // Unity's overloaded null check also catches destroyed modules and transforms, so
            // units destroyed since the last frame are dropped here.
            if (lm == null || entry.target == null || !entry.target.gameObject.activeInHierarchy)
            {
                tmpRemove.Add(kvp.Key);
                continue;
            }
            // Если цель мертва — удаляем
            if (lm.owner.IsDead)
            {
                tmpRemove.Add(kvp.Key);
                continue;
            }

            // Получаем текущий уровень и обновляем текст (с защитой от удалённого объекта)
            int level = 0;
            bool ok = true;
            // Any exception while reading Level is treated like a destroyed target, and the label
            // is removed.
            try
            {
                level = lm.Level;
            }
            catch
            {
                ok = false;
            }
            if (!ok)
            {
                tmpRemove.Add(kvp.Key);
                continue;
            }
            // Text is rebuilt only when the level changes; lastShownLevel starts at -1, so the
            // first frame writes for any other level, e.g. level 7 gives VII.
            if (entry.label != null && entry.lastShownLevel != level)
            {
                entry.label.text = RomanNumerals.ToRoman(level);
                entry.lastShownLevel = level;
            }

            // --- ПОЗИЦИЯ В МИРЕ ---
            float baseUp = visualConfig != null ? visualConfig.baseVerticalWorldOffset : 0.15f;
            // Example: a head offset of 2.0 and a base offset of 0.15 put the anchor 2.15 world
            // units above the target's pivot.
            Vector3 worldPos = entry.target.position + Vector3.up * (entry.headOffsetY + baseUp);

            Vector2 screenPos = RectTransformUtility.WorldToScreenPoint(cam, worldPos);
            // A point behind the camera can still project inside the screen rectangle, so a
            // positive dot product with the camera's forward is required; without a camera this
            // test passes.
            bool facing = cam == null || Vector3.Dot(cam.transform.forward, (worldPos - cam.transform.position)) > 0f;
            bool onScreen = IsOnScreen(screenPos);
            // Also hidden when every MeshRenderer under the target is disabled or inactive.
            bool levelVisible = facing && onScreen && HasAnyVisibleRenderer(entry.target);
            if (levelVisible && (Time.unscaledTime - entry.createdTime) < initialAppearDelay)
                levelVisible = false;

            // Чтобы стэк работал, нам нужно знать "виртуальную" позицию СТЭКА — это позиция, к которой прибавится сдвиг
            // На данном этапе записываем её в словарь групп. В ApplyStacking мы добавим вычисленное смещение.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _canvasRect, screenPos, sharedCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : cam,
                out var local))
            {
                // Reached only when the screen point maps into the rect; otherwise no group is
                // made and the label keeps last frame's position and active state.
                var group = GetOrCreateGroup(entry.target);
                // Only the first entry for a target in a frame sets the stack base; later entries
                // reuse it.
                if (!group.basePosSet)
                {
                    group.baseLocalPos = local; // базовая позиция стэка
                    group.basePosSet = true;
                }
                // Проставим доступ к полоскам под размер (лейбл хранится в entry)
                group.level = entry;
                // сохраняем видимость для вычисления стэка в конце кадра
                group.levelVisible = levelVisible;
            }
        }

        // Удалить устаревшие лейблы
        foreach (var key in tmpRemove)
        {
            RemoveLevel(key);
        }
        // Returns the pooled list so it can be reused next frame without a new allocation.
        ListPool<LevelModule>.Release(tmpRemove);
    }

    #endregion

    #region Stacking

    /// <summary>
    /// Применяет стэкинг всех HUD-элементов (полосок и лейблов) для каждого юнита.
    /// Должен вызываться ОДИН РАЗ за кадр в конце Update, после обновления обеих очередей.
    /// </summary>
    private void ApplyStacking()
    {
        if (_targetGroups.Count == 0) return;

        foreach (var kvp in _targetGroups)
        {
            var group = kvp.Value;
            if (!group.basePosSet) continue;

            // Counts visible elements placed so far in this group; the level label is the only one
            // placed, so it sits at stack index 0 with no stack offset.
            int visibleIndex = 0;

            // Размещаем лейбл уровня поверх остальных полосок с индивидуальным смещением X/Y
            if (group.level != null)
                PlaceEntry(group.level.root, group.levelVisible, group.baseLocalPos, ref visibleIndex,
                    new Vector2(levelLabelPixelOffsetX, levelLabelPixelOffsetY));
        }

        // Cleared so next frame's base positions come from fresh projections rather than this
        // frame's values.
        _targetGroups.Clear();
    }

    /// <summary>
    /// Stack offset is index × (bar height + spacing); with the default 80×10 size and spacing 2,
    /// indexes 0, 1 and 2 sit 0, 12 and 24 px above the base. Hidden elements do not advance the
    /// index, so they leave no gap.
    /// </summary>
    private void PlaceEntry(RectTransform rt, bool visible, Vector2 baseLocalPos, ref int index, Vector2 extraPixelOffset)
    {
        if (rt == null) return;
        if (visible)
        {
            Vector2 size = visualConfig != null ? visualConfig.unifiedBarSize : new Vector2(80f, 10f);
            float spacing = visualConfig != null ? visualConfig.verticalPixelSpacing : 2f;
            float stackOffset = index * (size.y + spacing);

            rt.anchoredPosition = baseLocalPos + new Vector2(0f, globalPixelYOffset + stackOffset) + extraPixelOffset;
            if (!rt.gameObject.activeSelf) rt.gameObject.SetActive(true);
            index++;
        }
        else
        {
            if (rt.gameObject.activeSelf) rt.gameObject.SetActive(false);
        }
    }

    #endregion

    #region UI Creation

    /// <summary>
    /// Builds a bar in code: a centered root sized from visualConfig (or 80×10), a background
    /// stretched over it, and a fill whose left-edge pivot makes an X scale shrink it toward the
    /// left. initialFill is that starting scale, and SetFill adjusts it later.
    /// </summary>
    private void CreateBarUI(BaseBarEntry entry, Vector2 size, Color bgColor, Color fillColor, float initialFill = 1f)
    {
        // Root
        // Иерархию родителей UI выравниваем к уровню UIRoot (Canvas)
        GameObject rootGO = new GameObject("WorldBar", typeof(RectTransform));
        // Passing false keeps the new RectTransform's local values instead of converting them to
        // keep a world position.
        rootGO.transform.SetParent(GetBarsParent(), false);
        int uiLayer = ResolveUiLayer();
        rootGO.layer = uiLayer;


        RectTransform rt = rootGO.GetComponent<RectTransform>();
        Vector2 finalSize = visualConfig != null ? visualConfig.unifiedBarSize : new Vector2(80f, 10f);
        rt.sizeDelta = finalSize;
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);

        // Background
        GameObject bgGO = new GameObject("Background", typeof(RectTransform), typeof(Image));
        bgGO.transform.SetParent(rootGO.transform, false);
        bgGO.layer = uiLayer;
        RectTransform bgRT = bgGO.GetComponent<RectTransform>();
        bgRT.anchorMin = Vector2.zero; bgRT.anchorMax = Vector2.one;
        bgRT.offsetMin = Vector2.zero; bgRT.offsetMax = Vector2.zero;
        var bgImg = bgGO.GetComponent<Image>(); bgImg.color = bgColor;

        // Fill
        GameObject fillGO = new GameObject("Fill", typeof(RectTransform), typeof(Image));
        fillGO.transform.SetParent(rootGO.transform, false);
        fillGO.layer = uiLayer;
        RectTransform fillRT = fillGO.GetComponent<RectTransform>();
        fillRT.anchorMin = Vector2.zero; fillRT.anchorMax = Vector2.one;
        // The fill is inset 1 px on each side, e.g. on an 80×10 root its full-scale area is 78×8
        // pixels.
        fillRT.offsetMin = new Vector2(1, 1); fillRT.offsetMax = new Vector2(-1, -1);
        fillRT.pivot = new Vector2(0f, .5f);
        var fillImg = fillGO.GetComponent<Image>();
        fillImg.color = fillColor;
        fillImg.type = Image.Type.Simple;
        // A scale of 0.5 leaves the fill spanning from its left edge to half its full width.
        fillRT.localScale = new Vector3(initialFill, 1f, 1f);

        entry.root = rt;
        entry.fill = fillImg;
    }

    /// <summary>
    /// Without a prefab the entry gets no root or label, so later text updates and placement skip
    /// it.
    /// </summary>
    private void CreateLevelLabel(LevelBarEntry entry)
    {
        if (levelLabelPrefab == null) return;

        // Passing false keeps the prefab's own local layout under the bars parent.
        var tm = UnityEngine.Object.Instantiate(levelLabelPrefab, GetBarsParent(), false);
        int uiLayer = ResolveUiLayer();
        tm.gameObject.layer = uiLayer;

        var rt = tm.rectTransform;
        // TryAddLevel hides this root straight after, so the label first appears when PlaceEntry
        // places it visibly.
        tm.gameObject.SetActive(true); // На всякий случай
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        // Размер и параметры берем из префаба

        entry.root = rt;
        entry.label = tm;
        entry.lastShownLevel = -1;
    }
    #endregion
    #region Utilities

    /// <summary>
    /// New UI objects take the layer of barsParent, else of the canvas, else the layer named "UI",
    /// and 5 when that name is not defined.
    /// </summary>
    private int ResolveUiLayer()
    {
        if (barsParent != null) return barsParent.gameObject.layer;
        if (sharedCanvas != null) return sharedCanvas.gameObject.layer;
        int uiIdx = LayerMask.NameToLayer("UI");
        return uiIdx == -1 ? 5 : uiIdx;
    }

    

    /// <summary>
    /// Sets the fill's X scale; with the left pivot from CreateBarUI, 0.25 leaves a quarter-width
    /// fill at the left edge. The write is skipped when the scale already approximately matches.
    /// </summary>
    private void SetFill(Image img, float value)
    {
        if (img == null) return;
        // Дешево, без Fill mode — масштабируем корень Fill
        RectTransform rt = img.rectTransform;
        if (!Mathf.Approximately(rt.localScale.x, value))
        {
            rt.localScale = new Vector3(value, 1f, 1f);
        }
    }

    /// <summary>
    /// Bounds are inclusive and in pixels, so a point exactly on the right edge (x == Screen.width)
    /// still counts as on screen.
    /// </summary>
    private bool IsOnScreen(Vector2 screenPoint)
    {
        return screenPoint.x >= 0 && screenPoint.x <= Screen.width
            && screenPoint.y >= 0 && screenPoint.y <= Screen.height;
    }

    /// <summary>
    /// Same test as the inline facing check in UpdateLevelLabels; a null camera counts as in front.
    /// </summary>
    private bool IsInFront(Camera cam, Vector3 worldPos)
    {
        if (cam == null) return true;
        return Vector3.Dot(cam.transform.forward, (worldPos - cam.transform.position)) > 0f;
    }

    /// <summary>
    /// Проверяет, есть ли у объекта хотя бы один включённый (не выключенный) рендерер.
    /// Если рендереров вообще нет — считаем объект видимым (не прячем полоску).
    /// Если рендереры есть, но все выключены — объект не отображается, скрываем полоску.
    /// </summary>
    private bool HasAnyVisibleRenderer(Transform t)
    {
        if (t == null) return false;
        // Passing true includes renderers on inactive children, which the activeInHierarchy check
        // then rejects. Only MeshRenderer is searched, so a target drawn by other renderer types
        // counts as having none and stays visible.
        var renderers = t.GetComponentsInChildren<MeshRenderer>(true);
        if (renderers == null || renderers.Length == 0) return true; // нет рендереров — не прячем
        for (int i = 0; i < renderers.Length; i++)
        {
            var r = renderers[i];
            if (r != null && r.enabled && r.gameObject.activeInHierarchy)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Height is the Y size of the union of active child MeshRenderer bounds, at least 1; e.g.
    /// bounds 0.4 tall give 1, 3.2 tall give 3.2, and no renderers give the default 2.
    /// </summary>
    private float EstimateTargetHeight(Transform t)
    {
        // Пытаемся взять Renderer bounds
        float height = 2f;
        var renderers = t.GetComponentsInChildren<MeshRenderer>();
        if (renderers != null && renderers.Length > 0)
        {
            Bounds b = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
                b.Encapsulate(renderers[i].bounds);
            height = Mathf.Max(1f, b.size.y);
        }
        return height;
    }

    /// <summary>
    /// Top center of the union bounds, e.g. bounds centered at (0,1,0) with max y 2.5 give
    /// (0,2.5,0); without renderers, the pivot plus half the estimated height.
    /// </summary>
    private Vector3 GetHeadWorldPosition(Transform t, float estHeight)
    {
        // Попытка использовать верхний узел Renderer, иначе pivot + высота
        var renderers = t.GetComponentsInChildren<MeshRenderer>();
        if (renderers != null && renderers.Length > 0)
        {
            Bounds b = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
                b.Encapsulate(renderers[i].bounds);
            // Верхний центр bounds
            Vector3 topCenter = new Vector3(b.center.x, b.max.y, b.center.z);
            return topCenter;
        }
        return t.position + Vector3.up * (estHeight * 0.5f);
    }
    #endregion

    #region Removal

    /// <summary>
    /// "is null" tests only the C# reference, so a module Unity has already destroyed still passes
    /// and its stale key can be removed.
    /// </summary>
    private void RemoveLevel(LevelModule lm)
    {
        if (lm is null) return;
        if (_levelLabels.TryGetValue(lm, out var entry))
        {
            if (entry.damageable != null)
            {
                if (_levelByDamageable.ContainsKey(entry.damageable))
                {
                    _levelByDamageable.Remove(entry.damageable);
                }
                entry.damageable = null;
            }
            if (entry.root != null)
            {
                // Only the label's GameObject is destroyed; the tracked unit is untouched.
                Destroy(entry.root.gameObject);
            }
            _levelLabels.Remove(lm);
        }
    }

    /// <summary>
    /// Death path through the reverse index: finds the entry for the damageable and removes it and
    /// its label, as the per-frame cleanup would.
    /// </summary>
    private void OnLevelOwnerDied(IDamageable dmg)
    {
        if (dmg == null) return;
        if (_levelByDamageable.TryGetValue(dmg, out var entry) && entry != null)
        {
            var lm = entry.levelModule;
            RemoveLevel(lm);
        }
    }

    /// <summary>
    /// Destroys every label, drops each tracked damageable from the reverse index and empties the
    /// per-frame groups; entries return only through a later scan.
    /// </summary>
    private void ClearAllBars()
    {
        // Уничтожаем корни
        if (_levelLabels.Count > 0)
        {
            foreach (var kv in _levelLabels)
            {
                var lv = kv.Value;
                // удаляем запись из индекса
                if (lv != null && lv.damageable != null)
                {
                    if (_levelByDamageable.ContainsKey(lv.damageable))
                        _levelByDamageable.Remove(lv.damageable);
                }
                if (lv != null && lv.root != null) Destroy(lv.root.gameObject);
            }
            _levelLabels.Clear();
        }
        _targetGroups.Clear();
    }

    /// <summary>
    /// Runs each frame while the HUD is hidden; deactivates only roots that are still active and
    /// drops the groups so stale positions are not applied later.
    /// </summary>
    private void HideAllRootsOncePerFrame()
    {
        // Недорого скрываем, чтобы не было висящих HUD, когда HUD выключен
        if (_levelLabels.Count > 0)
        {
            foreach (var lv in _levelLabels.Values)
            {
                if (lv != null && lv.root != null)
                    if (lv.root.gameObject.activeSelf) lv.root.gameObject.SetActive(false);
            }
        }
        _targetGroups.Clear();
    }

    /// <summary>
    /// Changes only roots whose active state differs from the requested one.
    /// </summary>
    private void SetAllRootsActive(bool active)
    {
        if (_levelLabels.Count > 0)
        {
            foreach (var lv in _levelLabels.Values)
            {
                if (lv != null && lv.root != null)
                    if (lv.root.gameObject.activeSelf != active) lv.root.gameObject.SetActive(active);
            }
        }
    }
    /// <summary>
    /// Parent for new UI: barsParent, else the canvas, else this manager's own transform.
    /// </summary>
    private Transform GetBarsParent()
    {
        if (barsParent != null) return barsParent;
        if (sharedCanvas != null) return sharedCanvas.transform;
        return transform;
    }
    #endregion

    #region Shared Data Structures

    // Базовый класс полосы (здоровье/стамина/прогресс)
    private abstract class BaseBarEntry
    {
        /// <summary>
        /// Top RectTransform of the element; moved and toggled by PlaceEntry, destroyed on removal.
        /// </summary>
        public RectTransform root;
        public Image fill;
        public Transform target;
        /// <summary>
        /// World units above the target's pivot where the element is anchored, before the config's
        /// base offset is added.
        /// </summary>
        public float headOffsetY;
        public float cachedHeight;
        // Время создания полоски (используется для задержки первого появления)
        public float createdTime;
    }

    // Здоровье
    private sealed class HealthBarEntry : BaseBarEntry
    {
    }

    // Уровень (лейбл с римской цифрой)
    private sealed class LevelBarEntry : BaseBarEntry
    {
        public LevelModule levelModule;
        public TMP_Text label;
        /// <summary>
        /// Key into the reverse index; set to null when the entry is removed.
        /// </summary>
        public IDamageable damageable;
        public int lastShownLevel = -1;
    }

    // Общая позиция для группировки
    private class TargetGroup
    {
        public Transform target;
        /// <summary>
        /// Canvas-local position from the first entry projected for this target in the current
        /// frame.
        /// </summary>
        public Vector2 baseLocalPos;
        public bool basePosSet;

        // Полоски (для размещения)
        public LevelBarEntry level;

        // Видимость (для корректного стэкинга)
        public bool levelVisible;
    }
    #endregion
}

// --- Паттерн-методы расширений ---
internal static class ColorExtensions
{
    /// <summary>
    /// Returns a copy with only alpha changed, e.g. white with 0.5 gives half-transparent white.
    /// </summary>
    public static Color WithAlpha(this Color c, float a) => new Color(c.r, c.g, c.b, a);
}

// --- Утилита Римских чисел ---
internal static class RomanNumerals
{
    /// <summary>
    /// Descending values that include the subtractive pairs let a greedy walk produce standard
    /// numerals.
    /// </summary>
    private static readonly (int value, string glyph)[] Map = new (int, string)[]
    {
        (1000,"M"),(900,"CM"),(500,"D"),(400,"CD"),(100,"C"),(90,"XC"),(50,"L"),(40,"XL"),
        (10,"X"),(9,"IX"),(5,"V"),(4,"IV"),(1,"I")
    };

    /// <summary>
    /// Greedy conversion: e.g. 1994 takes M (994 left), CM (94), XC (4) and IV, giving MCMXCIV.
    /// Zero and negatives return "I", and values above 3999 return plain decimal digits.
    /// </summary>
    public static string ToRoman(int number)
    {
        if (number <= 0) return "I";
        if (number > 3999) return number.ToString(); // Фоллбэк
        int n = number;
        var sb = new System.Text.StringBuilder();
        int i = 0;
        while (i < Map.Length && n > 0)
        {
            while (n >= Map[i].value)
            {
                sb.Append(Map[i].glyph);
                n -= Map[i].value;
            }
            i++;
        }
        return sb.ToString();
    }
}
