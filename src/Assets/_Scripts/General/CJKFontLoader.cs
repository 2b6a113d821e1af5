/*
 * Loads up to eight CJK font assets (a static and a dynamic one per language) through Addressables
 * into static caches that outlive scene changes, then puts them into the fallback tables of target
 * TMP fonts in an order given by a comma-separated priority string. Start normalizes the addresses
 * and registers this loader's targets. If every configured address already has a cached asset, it
 * injects at once; otherwise, if no load is running, it starts a coroutine that loads the missing
 * ones. Priority calls made before FontsReady are held in a pending field, which
 * InjectIntoFallbacks uses first before setting FontsReady and raising OnFontsReady.
 * ApplyFontPriority strips every known CJK font from each target's fallback list, re-adds the
 * chosen ones in order, and then updates the meshes of active texts.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

/// <summary>
/// Runtime-загрузчик CJK шрифтов и динамический fallback в TMP.
/// 
/// Автоматически добавляет TMP_FontAsset в fallbackFontAssetTable
/// всех targetFonts, чтобы TMP подхватывал глифы CJK.
/// 
/// ==== НАСТРОЙКА UNITY INSPECTOR ====
/// 
/// 1. Создай GameObject "CJKFontLoader" в КАЖДОЙ сцене,
///    где есть UI с английским текстом + могут быть иероглифы.
/// 2. Добавь компонент CJKFontLoader.
/// 3. В поле Target Fonts перетащи свои TMP_FontAsset
///    (тот, который используется в сцене для текста).
/// 4. Укажите адреса Addressables для каждого языка/типа шрифта.
///    Полный путь вида Assets/.../Name.asset превращается в адрес Fonts/Name.
/// 5. Больше НИЧЕГО настраивать не нужно — скрипт сам
///    загружает шрифты, добавляет их в fallback таблицу и в Play Mode,
///    и в Build.
/// 
/// ==== ПРИОРИТЕТ ЯЗЫКОВ ====
/// 
/// Можно изменить через код:
/// CJKFontLoader.RefreshFontsByLocale(); // автоматически подстроить под locale
/// CJKFontLoader.RefreshFontsByLocaleCode("ja"); // или вручную указать код
/// CJKFontLoader.SetFontPriority("SC,TC,JP,KR"); // вручную
/// 
/// ВАЖНО: Статичный шрифт с атласом не даёт новых иероглифов.
/// Динамические шрифты (Dynamic Font Asset Mode) сами генерируют
/// глифы из .ttf-файла, если не найдены в статическом атласе.
/// Именно Dynamic-шрифты — ключ к поддержке CJK без ручной
/// предгенерации атласа.
/// </summary>
public class CJKFontLoader : MonoBehaviour
{
    [Header("Упрощённый китайский (Simplified)")]
    [Tooltip("Addressables-адрес статического Simplified CJK шрифта. Оставьте пустым, чтобы пропустить.")]
    [SerializeField] private string simplifiedStaticAddress = "FontsNotoSansCJK-Static";

    [Tooltip("Addressables-адрес динамического Simplified CJK шрифта. Оставьте пустым, чтобы пропустить.")]
    [SerializeField] private string simplifiedDynamicAddress = "FontsNotoSansCJK-Dynamic";

    [Header("Традиционный китайский (Traditional)")]
    [Tooltip("Addressables-адрес статического Traditional CJK шрифта. Оставьте пустым, чтобы пропустить.")]
    [SerializeField] private string traditionalStaticAddress = "FontsNotoSansCJK-TC-Static";

    [Tooltip("Addressables-адрес динамического Traditional CJK шрифта. Оставьте пустым, чтобы пропустить.")]
    [SerializeField] private string traditionalDynamicAddress = "FontsNotoSansCJK-TC-Dynamic";

    [Header("Японский (Japanese)")]
    [Tooltip("Addressables-адрес статического Japanese CJK шрифта. Оставьте пустым, чтобы пропустить.")]
    [SerializeField] private string japaneseStaticAddress = "FontsNotoSansCJK-JP-Static";

    [Tooltip("Addressables-адрес динамического Japanese CJK шрифта. Оставьте пустым, чтобы пропустить.")]
    [SerializeField] private string japaneseDynamicAddress = "FontsNotoSansCJK-JP-Dynamic";

    [Header("Корейский (Korean)")]
    [Tooltip("Addressables-адрес статического Korean CJK шрифта. Оставьте пустым, чтобы пропустить.")]
    [SerializeField] private string koreanStaticAddress = "FontsNotoSansCJK-KR-Static";

    [Tooltip("Addressables-адрес динамического Korean CJK шрифта. Оставьте пустым, чтобы пропустить.")]
    [SerializeField] private string koreanDynamicAddress = "FontsNotoSansCJK-KR-Dynamic";

    [Header("Приоритет языков")]
    [Tooltip("Порядок приоритета шрифтов в fallback: SC=Simplified Chinese, TC=Traditional Chinese, JP=Japanese, KR=Korean")]
    [SerializeField] private string fontPriorityOrder = "JP,KR,SC,TC";

    [Tooltip("Если true, динамические шрифты добавляются после статических с тем же приоритетом")]
    [SerializeField] private bool dynamicsAfterStatics = true;

    [Tooltip("Если true, автоматически выбирать приоритет языков по текущей локали системы")]
    [SerializeField] private bool autoSelectByLocale = true;

    /// <summary>
    /// If any active loader has this set when ApplyFontPriority runs, every TMP_FontAsset in memory
    /// becomes a target for all loaders.
    /// </summary>
    [Tooltip("Если true, fallback CJK применяется ко всем загруженным TMP_FontAsset, а не только к targetFonts.")]
    [SerializeField] private bool applyToAllLoadedFonts = true;

    [Header("Целевые шрифты")]
    [Tooltip("Шрифты, в Fallback список которых будут добавлены CJK ассеты.")]
    [SerializeField] private List<TMP_FontAsset> targetFonts = new List<TMP_FontAsset>(4);

    [Header("Задержка")]
    [Tooltip("Сколько кадров подождать после старта сцены перед загрузкой. Даёт UI возможность отрисоваться до тяжёлой операции.")]
    [SerializeField] private int delayFrames = 2;

    /// <summary>
    /// Marks the instance whose coroutine set the static _isLoading flag, so only that instance
    /// clears the flag when it is destroyed mid-load. A loader in a later scene can then start a
    /// fresh load.
    /// </summary>
    private bool _ownsLoading;

    // -----------------------------------------------------------------------
    // Статика — переживёт смену сцен. Первая сцена загружает шрифты,
    // остальные сцены получают их автоматически без повторной загрузки.
    // -----------------------------------------------------------------------
    private static TMP_FontAsset _cachedSimplifiedStatic;
    private static TMP_FontAsset _cachedSimplifiedDynamic;
    private static TMP_FontAsset _cachedTraditionalStatic;
    private static TMP_FontAsset _cachedTraditionalDynamic;
    private static TMP_FontAsset _cachedJapaneseStatic;
    private static TMP_FontAsset _cachedJapaneseDynamic;
    private static TMP_FontAsset _cachedKoreanStatic;
    private static TMP_FontAsset _cachedKoreanDynamic;

    /// <summary>
    /// Shared guard that keeps a second loader from starting its own coroutine while one load is in
    /// progress.
    /// </summary>
    private static bool _isLoading;

    /// <summary>
    /// Holds the handle of each successful load next to its cached asset; default means the slot
    /// was never loaded.
    /// </summary>
    private static AsyncOperationHandle<TMP_FontAsset> _simplifiedStaticHandle;
    private static AsyncOperationHandle<TMP_FontAsset> _simplifiedDynamicHandle;
    private static AsyncOperationHandle<TMP_FontAsset> _traditionalStaticHandle;
    private static AsyncOperationHandle<TMP_FontAsset> _traditionalDynamicHandle;
    private static AsyncOperationHandle<TMP_FontAsset> _japaneseStaticHandle;
    private static AsyncOperationHandle<TMP_FontAsset> _japaneseDynamicHandle;
    private static AsyncOperationHandle<TMP_FontAsset> _koreanStaticHandle;
    private static AsyncOperationHandle<TMP_FontAsset> _koreanDynamicHandle;

    /// <summary>
    /// Priority requested before FontsReady. InjectIntoFallbacks prefers it over the locale or
    /// inspector choice, then clears it. A null or whitespace value falls through to those choices.
    /// </summary>
    private static string _pendingPriorityOrder;
    /// <summary>
    /// Rebuilt from the caches on every ApplyFontPriority call. It is used to strip old CJK entries
    /// from targets and to keep CJK fonts themselves from becoming targets.
    /// </summary>
    private static readonly List<TMP_FontAsset> _allCjkFonts = new List<TMP_FontAsset>(8);
    /// <summary>
    /// Accumulates targets from every loader that ran Start or was active during an apply. It is
    /// cleared only by ResetStaticState, so fonts registered in earlier scenes keep receiving
    /// priority changes.
    /// </summary>
    private static readonly HashSet<TMP_FontAsset> _registeredTargets = new HashSet<TMP_FontAsset>();
    public static bool FontsReady { get; private set; }
    /// <summary>
    /// Handlers run once in InjectIntoFallbacks and are then dropped. A handler added after
    /// FontsReady runs only on a later injection, such as a loader's Start in a new scene with a
    /// full cache, so callers should check FontsReady first.
    /// </summary>
    public static event System.Action OnFontsReady;

    /// <summary>
    /// Обновляет fallback-приоритет по текущей локали UI.
    /// Можно вызывать при смене языка во время игры.
    /// </summary>
    public static void RefreshFontsByLocale()
    {
        string nextPriority = GetPriorityOrderByLocale();
        if (!FontsReady)
        {
            // Before loading finishes there are no cached fonts to order, so the locale-derived
            // order is only stored for the coming injection.
            _pendingPriorityOrder = nextPriority;
            return;
        }

        // Dynamic fonts are always included, matching InjectIntoFallbacks.
        ApplyFontPriority(nextPriority, true);
        Debug.Log($"[CJKFontLoader] Приоритет шрифтов обновлён по локали: {nextPriority}");
    }

    /// <summary>
    /// Обновляет fallback-приоритет по конкретному коду языка (например: ja, ko, zh-CN).
    /// </summary>
    public static void RefreshFontsByLocaleCode(string localeCode)
    {
        string nextPriority = GetPriorityOrderByLocaleCode(localeCode);
        if (!FontsReady)
        {
            _pendingPriorityOrder = nextPriority;
            return;
        }

        ApplyFontPriority(nextPriority, true);
        Debug.Log($"[CJKFontLoader] Приоритет шрифтов обновлён по localeCode '{localeCode}': {nextPriority}");
    }

    /// <summary>
    /// Ручная установка приоритета шрифтов
    /// </summary>
    public static void SetFontPriority(string priority)
    {
        if (!FontsReady)
        {
            // Stored as given without validation; unknown codes are simply skipped when it is
            // applied.
            _pendingPriorityOrder = priority;
            return;
        }

        ApplyFontPriority(priority, true);
        Debug.Log($"[CJKFontLoader] Приоритет шрифтов установлен: {priority}");
    }

    /// <summary>
    /// Сбрасывает статические поля при входе в Play Mode, чтобы не хранить
    /// устаревшие handle/ссылки на ассеты из предыдущего цикла Editor.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStaticState()
    {
        _cachedSimplifiedStatic = null;
        _cachedSimplifiedDynamic = null;
        _cachedTraditionalStatic = null;
        _cachedTraditionalDynamic = null;
        _cachedJapaneseStatic = null;
        _cachedJapaneseDynamic = null;
        _cachedKoreanStatic = null;
        _cachedKoreanDynamic = null;
        _isLoading = false;
        _simplifiedStaticHandle = default;
        _simplifiedDynamicHandle = default;
        _traditionalStaticHandle = default;
        _traditionalDynamicHandle = default;
        _japaneseStaticHandle = default;
        _japaneseDynamicHandle = default;
        _koreanStaticHandle = default;
        _koreanDynamicHandle = default;
        _pendingPriorityOrder = null;
        _allCjkFonts.Clear();
        // Clearing the registered targets and OnFontsReady also drops fonts and subscribers from
        // the previous Play session.
        _registeredTargets.Clear();
        FontsReady = false;
        OnFontsReady = null;
    }

    private void Start()
    {
        // Turns full asset paths into Addressables addresses before they are used for the
        // readiness check and for loading. For example, "Assets/Art/Name.asset" becomes
        // "Fonts/Name".
        simplifiedStaticAddress = NormalizeAddress(simplifiedStaticAddress);
        simplifiedDynamicAddress = NormalizeAddress(simplifiedDynamicAddress);
        traditionalStaticAddress = NormalizeAddress(traditionalStaticAddress);
        traditionalDynamicAddress = NormalizeAddress(traditionalDynamicAddress);
        japaneseStaticAddress = NormalizeAddress(japaneseStaticAddress);
        japaneseDynamicAddress = NormalizeAddress(japaneseDynamicAddress);
        koreanStaticAddress = NormalizeAddress(koreanStaticAddress);
        koreanDynamicAddress = NormalizeAddress(koreanDynamicAddress);

        // Registered before any early return, so this scene's targets join the shared set even
        // when fonts come from the cache.
        RegisterTargetFonts(targetFonts);

        // Если шрифты уже загружены предыдущей сценой — сразу подключаемся
        if ((string.IsNullOrEmpty(simplifiedStaticAddress) || _cachedSimplifiedStatic != null)
            && (string.IsNullOrEmpty(simplifiedDynamicAddress) || _cachedSimplifiedDynamic != null)
            && (string.IsNullOrEmpty(traditionalStaticAddress) || _cachedTraditionalStatic != null)
            && (string.IsNullOrEmpty(traditionalDynamicAddress) || _cachedTraditionalDynamic != null)
            && (string.IsNullOrEmpty(japaneseStaticAddress) || _cachedJapaneseStatic != null)
            && (string.IsNullOrEmpty(japaneseDynamicAddress) || _cachedJapaneseDynamic != null)
            && (string.IsNullOrEmpty(koreanStaticAddress) || _cachedKoreanStatic != null)
            && (string.IsNullOrEmpty(koreanDynamicAddress) || _cachedKoreanDynamic != null))
        {
            // Reached when every non-empty address has a cached asset. A slot whose earlier load
            // failed stays null, so a later scene retries loading it.
            InjectIntoFallbacks();
            return;
        }

        // When another loader's coroutine is running, this one does nothing more. Its targets are
        // already registered, and that load's ApplyFontPriority also collects targets from all
        // active loaders.
        if (!_isLoading)
            StartCoroutine(LoadFontsAsync());
    }

    private void OnDestroy()
    {
        // Only the owning instance resets the flag. Destroying the object also stops its
        // coroutine, so without this reset _isLoading would stay true and no later loader could
        // load.
        if (_ownsLoading)
            _isLoading = false;
    }

    // -----------------------------------------------------------------------
    // Async загрузка
    // -----------------------------------------------------------------------

    private IEnumerator LoadFontsAsync()
    {
        // Both flags are set before the frame delay, so loaders that start during those frames see
        // a load in progress.
        _isLoading = true;
        _ownsLoading = true;

        // Ждём delayFrames кадров перед началом загрузки.
        for (int i = 0; i < delayFrames; i++)
            yield return null;

        // The array order fixes indices 0 to 7, which the ResolveHandle calls below read by
        // position. Item2 is true when that slot still needs loading.
        var adresses = new System.ValueTuple<string, bool>[]
        {
            (simplifiedStaticAddress, _cachedSimplifiedStatic == null),
            (simplifiedDynamicAddress, _cachedSimplifiedDynamic == null),
            (traditionalStaticAddress, _cachedTraditionalStatic == null),
            (traditionalDynamicAddress, _cachedTraditionalDynamic == null),
            (japaneseStaticAddress, _cachedJapaneseStatic == null),
            (japaneseDynamicAddress, _cachedJapaneseDynamic == null),
            (koreanStaticAddress, _cachedKoreanStatic == null),
            (koreanDynamicAddress, _cachedKoreanDynamic == null),
        };

        // Записываем в лог какие шрифты собираемся загружать
        for (int i = 0; i < adresses.Length; i++)
        {
            if (adresses[i].Item2 && !string.IsNullOrEmpty(adresses[i].Item1))
                Debug.Log($"[CJKFontLoader] Загружаем адрес {i}: '{adresses[i].Item1}'");
        }

        // Slots that are never assigned keep a default handle, whose IsValid is false. The wait
        // loop and ResolveHandle skip those slots.
        var handles = new AsyncOperationHandle<TMP_FontAsset>[8];

        for (int i = 0; i < adresses.Length; i++)
        {
            if (adresses[i].Item2 && !string.IsNullOrEmpty(adresses[i].Item1))
            {
                string adress = adresses[i].Item1;
                // All loads start before any is awaited, so they run at the same time.
                handles[i] = Addressables.LoadAssetAsync<TMP_FontAsset>(adress);
            }
        }

        for (int i = 0; i < handles.Length; i++)
        {
            // Yielding a handle waits until it completes. Waiting on them one after another still
            // finishes only after every load is done.
            if (handles[i].IsValid())
                yield return handles[i];
        }

        // Кэшируем результаты и сохраняем handle
        ResolveHandle(handles[0], simplifiedStaticAddress, ref _cachedSimplifiedStatic, ref _simplifiedStaticHandle);
        ResolveHandle(handles[1], simplifiedDynamicAddress, ref _cachedSimplifiedDynamic, ref _simplifiedDynamicHandle);
        ResolveHandle(handles[2], traditionalStaticAddress, ref _cachedTraditionalStatic, ref _traditionalStaticHandle);
        ResolveHandle(handles[3], traditionalDynamicAddress, ref _cachedTraditionalDynamic, ref _traditionalDynamicHandle);
        ResolveHandle(handles[4], japaneseStaticAddress, ref _cachedJapaneseStatic, ref _japaneseStaticHandle);
        ResolveHandle(handles[5], japaneseDynamicAddress, ref _cachedJapaneseDynamic, ref _japaneseDynamicHandle);
        ResolveHandle(handles[6], koreanStaticAddress, ref _cachedKoreanStatic, ref _koreanStaticHandle);
        ResolveHandle(handles[7], koreanDynamicAddress, ref _cachedKoreanDynamic, ref _koreanDynamicHandle);

        // Flags are cleared before injection so the loader is idle again even if a FontsReady
        // handler throws.
        _isLoading = false;
        _ownsLoading = false;
        InjectIntoFallbacks();
    }

    /// <summary>
    /// On success it stores the asset and its handle in the referenced statics. On failure it
    /// releases the operation and leaves the cache null, so a later Start sees the slot as missing
    /// and loads it again.
    /// </summary>
    private static void ResolveHandle(AsyncOperationHandle<TMP_FontAsset> op,
                                      string address,
                                      ref TMP_FontAsset cache,
                                      ref AsyncOperationHandle<TMP_FontAsset> handleStore)
    {
        if (!op.IsValid())
            return; // шрифт не задан — пропускаем

        if (op.Status == AsyncOperationStatus.Succeeded)
        {
            cache = op.Result;
            handleStore = op;
            Debug.Log($"[CJKFontLoader] Загружен: {cache.name}");

            // Предупреждение: динамический шрифт должен быть в Dynamic режиме
            if (address != null && address.IndexOf("dynamic", System.StringComparison.OrdinalIgnoreCase) >= 0
                && cache.atlasPopulationMode != AtlasPopulationMode.Dynamic)
            {
                // Only a warning; the font is still cached and used as a fallback. The check is a
                // case-insensitive search for "dynamic" in the address.
                Debug.LogWarning($"[CJKFontLoader] Ожидался dynamic-шрифт, но atlasPopulationMode={cache.atlasPopulationMode}: {cache.name}");
            }

            // Критично для динамической генерации: без sourceFontFile TMP не сможет создавать новые глифы.
            if (cache.sourceFontFile == null)
                Debug.LogWarning($"[CJKFontLoader] У шрифта отсутствует sourceFontFile (динамическая генерация глифов не сработает): {cache.name}");
        }
        else
        {
            Debug.LogWarning($"[CJKFontLoader] Не удалось загрузить шрифт по адресу: {address}");
            // The handle is released here because a failed handle is not stored anywhere.
            Addressables.Release(op);
        }
    }

    // -----------------------------------------------------------------------
    // Инжект в fallback
    // -----------------------------------------------------------------------

    private void InjectIntoFallbacks()
    {
        // Precedence is pending order, then the locale when this loader's autoSelectByLocale is
        // set, then this loader's inspector string. For example, with no pending order,
        // autoSelectByLocale on and UI culture "ko-KR", the order is "KR,JP,SC,TC".
        string effectivePriority = !string.IsNullOrWhiteSpace(_pendingPriorityOrder)
            ? _pendingPriorityOrder
            : autoSelectByLocale
                ? GetPriorityOrderByLocale()
                : fontPriorityOrder;

        ApplyFontPriority(effectivePriority, true);
        _pendingPriorityOrder = null;
        FontsReady = true;
        // Handlers are raised once and then removed, so one injection never notifies the same
        // subscription twice.
        OnFontsReady?.Invoke();
        OnFontsReady = null;
    }

    /// <summary>
    /// Builds the ordered list from the caches and rewrites the fallback tables. For "JP,KR" with
    /// all fonts loaded, the list is JP static, JP dynamic, KR static, KR dynamic. The SC and TC
    /// fonts are removed from the targets and not added back. Both shown callers pass true for
    /// includeDynamicFonts.
    /// </summary>
    private static void ApplyFontPriority(string priority, bool includeDynamicFonts)
    {
        // Маппинг языков к загруженным шрифтам (статический и динамический)
        var languageMap = new Dictionary<string, (TMP_FontAsset staticFont, TMP_FontAsset dynamicFont)>
        {
            { "SC", (_cachedSimplifiedStatic, _cachedSimplifiedDynamic) },
            { "TC", (_cachedTraditionalStatic, _cachedTraditionalDynamic) },
            { "JP", (_cachedJapaneseStatic, _cachedJapaneseDynamic) },
            { "KR", (_cachedKoreanStatic, _cachedKoreanDynamic) },
        };

        // Собираем список шрифтов в правильном порядке
        var ordered = languageMap;
        // A repeated code such as "JP,JP" adds the same fonts twice to orderedFonts, but the
        // Contains check below keeps fallback tables free of duplicates.
        string[] languages = priority.Split(',');
        var orderedFonts = new List<TMP_FontAsset>();

        foreach (string lang in languages)
        {
            string normalized = lang.Trim().ToUpperInvariant();
            if (ordered.TryGetValue(normalized, out var fontPair))
            {
                if (fontPair.staticFont != null)
                    orderedFonts.Add(fontPair.staticFont);
                if (includeDynamicFonts && fontPair.dynamicFont != null)
                    orderedFonts.Add(fontPair.dynamicFont);
            }
        }

        // Собираем полный список CJK шрифтов для очистки старого fallback
        BuildAllCjkFontsCache();

        // Ищем все целевые шрифты у активных загрузчиков в сцене
        var loaders = FindObjectsByType<CJKFontLoader>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        // Inactive loaders are not found, so neither their targets nor their applyToAllLoadedFonts
        // flag affect this pass.
        bool applyToAll = false;
        foreach (var l in loaders)
        {
            RegisterTargetFonts(l.targetFonts);
            if (l.applyToAllLoadedFonts) applyToAll = true;
        }

        // Works on a copy so that adding global fonts and removing CJK fonts does not change the
        // registered set.
        var tFonts = new HashSet<TMP_FontAsset>(_registeredTargets);
        // Глобальное применение: все TMP_FontAsset, включая runtime-клоны.
        if (applyToAll)
        {
            // FindObjectsOfTypeAll also returns font assets loaded in memory that no scene object
            // uses, including runtime clones.
            TMP_FontAsset[] allFonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            for (int i = 0; i < allFonts.Length; i++)
            {
                if (allFonts[i] != null)
                    tFonts.Add(allFonts[i]);
            }
        }
        // Исключаем сами CJK шрифты, чтобы избежать циклических зависимостей
        foreach (var cjk in _allCjkFonts)
        {
            // Without this step, CJK fonts would get each other as fallbacks.
            tFonts.Remove(cjk);
        }

        foreach (var font in tFonts)
        {
            if (font == null) continue;

            // Some font assets can have no table; one is created so the Remove and Add calls below
            // have a list to work on.
            if (font.fallbackFontAssetTable == null)
                font.fallbackFontAssetTable = new List<TMP_FontAsset>();

            // Убираем ВСЕ CJK шрифты, чтобы выставить их заново в нужном порядке
            foreach (var cjk in _allCjkFonts)
                font.fallbackFontAssetTable.Remove(cjk);

            // Добавляем в правильном порядке: шрифты выше в списке = выше приоритет
            foreach (var cjk in orderedFonts)
            {
                // Keeps a CJK font from being added twice when the priority string repeats a code.
                if (!font.fallbackFontAssetTable.Contains(cjk))
                    font.fallbackFontAssetTable.Add(cjk);
            }
        }

        // Принудительное обновление мешей всех активных текстов
        ForceRebuildAllTMPTexts();
    }

    /// <summary>
    /// Order here does not matter; the list serves only for removal and exclusion, not for fallback
    /// order.
    /// </summary>
    private static void BuildAllCjkFontsCache()
    {
        _allCjkFonts.Clear();
        AddIfNotNull(_cachedSimplifiedStatic);
        AddIfNotNull(_cachedTraditionalStatic);
        AddIfNotNull(_cachedJapaneseStatic);
        AddIfNotNull(_cachedKoreanStatic);
        AddIfNotNull(_cachedSimplifiedDynamic);
        AddIfNotNull(_cachedTraditionalDynamic);
        AddIfNotNull(_cachedJapaneseDynamic);
        AddIfNotNull(_cachedKoreanDynamic);
    }

    private static void AddIfNotNull(TMP_FontAsset font)
    {
        if (font != null) _allCjkFonts.Add(font);
    }

    /// <summary>
    /// The HashSet drops repeated fonts, so calling this for the same loader more than once adds
    /// nothing new.
    /// </summary>
    private static void RegisterTargetFonts(List<TMP_FontAsset> fonts)
    {
        if (fonts == null)
            return;

        for (int i = 0; i < fonts.Count; i++)
        {
            if (fonts[i] != null)
                _registeredTargets.Add(fonts[i]);
        }
    }

    private static void ForceRebuildAllTMPTexts()
    {
        var texts = FindObjectsByType<TMP_Text>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        foreach (var t in texts)
        {
            // Rebuilds each text with the new fallback tables so glyphs that were missing can
            // appear. Inactive texts are not found and will update when they next rebuild.
            t.ForceMeshUpdate();
        }
    }

    private static string NormalizeAddress(string input)
    {
        // Если передан полный asset-путь (Assets/...), превращаем его в адрес Fonts/<assetName>.
        if (string.IsNullOrWhiteSpace(input))
            return input;

        if (!input.StartsWith("Assets/", System.StringComparison.OrdinalIgnoreCase))
            return input;

        // Only the file name is kept; folders are dropped. For example,
        // "assets/Fonts/CJK/Name.asset" also matches, because the prefix test ignores case, and
        // yields "Fonts/Name".
        string fileName = Path.GetFileNameWithoutExtension(input);
        return $"Fonts/{fileName}";
    }

    private static string GetPriorityOrderByLocale()
    {
        // The invariant culture has an empty name, which falls through to the default order.
        return GetPriorityOrderByLocaleCode(CultureInfo.CurrentUICulture?.Name);
    }

    private static string GetPriorityOrderByLocaleCode(string localeCode)
    {
        if (string.IsNullOrWhiteSpace(localeCode))
            return "JP,KR,SC,TC";

        string code = localeCode.Trim().ToLowerInvariant();
        // The base is the part before the first hyphen. For the zh case, the whole code is
        // searched. For example, "zh-CN" contains "cn" and gives "SC,TC,JP,KR", while "zh-Hant-TW"
        // becomes "zh-hant-tw" with no "hans", "cn" or "sg" and gives "TC,SC,JP,KR".
        string baseCode = code.Split('-')[0];

        switch (baseCode)
        {
            case "ja":
                return "JP,KR,SC,TC";
            case "ko":
                return "KR,JP,SC,TC";
            case "zh":
                return code.Contains("hans") || code.Contains("cn") || code.Contains("sg")
                    ? "SC,TC,JP,KR"
                    : "TC,SC,JP,KR";
            // Any other language, such as "en-US", gets the same Japanese-first order as ja.
            default:
                return "JP,KR,SC,TC";
        }
    }
}
