/*
 * Fills a hero info panel from a FactionDefinition or from explicit values. Either SetHero
 * overload caches the values in the _last fields, then ApplyUI writes the header, description and
 * stat texts, and RebuildAbilities swaps the ability rows. Rows come from an object pool created
 * on first use: every shown row is released, then one is fetched per ability. ShowNear activates
 * the panel and places it beside an anchor rect, clamped inside the root canvas. HeroAbilityItem
 * renders one ability and accepts null data.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Pool;
using TMPro;
using UnityEngine.UI;

/// <summary>
/// One ability row's content; the faction-based SetHero leaves Tag empty for the primary ability
/// and gives the passive a fixed label.
/// </summary>
[System.Serializable]
public class HeroAbilityData
{
    public string Name;
    public string Tag;
    public string Description;
    public Sprite Icon;
}

public class HeroAbilityItem : MonoBehaviour
{
    [SerializeField] private Image iconImage;
    [SerializeField] private TextMeshProUGUI nameText;
    [SerializeField] private TextMeshProUGUI tagText;
    [SerializeField] private TextMeshProUGUI descriptionText;

    public void SetData(HeroAbilityData data)
    {
        // Null data blanks every text, so a pooled row never keeps an earlier ability's text.
        if (nameText != null) nameText.text = data?.Name ?? "";
        if (tagText != null) tagText.text = data?.Tag ?? "";
        if (descriptionText != null) descriptionText.text = data?.Description ?? "";

        if (iconImage != null)
        {
            iconImage.sprite = data?.Icon;
            // The icon is hidden instead of drawn with no sprite when data or its Icon is null.
            iconImage.enabled = data != null && data.Icon != null;
        }
    }
}

/// <summary>
/// Панель информации о герое: Фон, Иконка, Имя, Класс, Абилки.
/// Может отображаться статично или как всплывающее окно.
/// </summary>
public class HeroInfoPanel : MonoBehaviour
{
    [Header("Фон")]
    [SerializeField] private Image backgroundImage;

    [Header("Header")]
    [SerializeField] private TextMeshProUGUI heroNameText;
    [SerializeField] private TextMeshProUGUI classText;
    [SerializeField] private Image heroIconImage;

    [Header("Stats (опционально)")]
    [SerializeField] private TextMeshProUGUI hpText;
    [SerializeField] private TextMeshProUGUI damageText;
    [SerializeField] private TextMeshProUGUI armorText;
    [SerializeField] private TextMeshProUGUI speedText;

    [Header("Описание")]
    [SerializeField] private TextMeshProUGUI descriptionText;

    [Header("Abilities")]
    [SerializeField] private HeroAbilityItem abilityItemPrefab;
    [SerializeField] private Transform abilitiesContainer;
    
    [Tooltip("Смещение всплывающей панели относительно якоря")]
    [SerializeField] private Vector2 popupOffset = new Vector2(16, -16);

    /// <summary>
    /// Values from the last SetHero call, read by ApplyUI and RebuildAbilities.
    /// </summary>
    private string _lastHeroName;
    private string _lastClass;
    private Sprite _lastIcon;
    private string _lastDescription;
    private List<HeroAbilityData> _lastAbilities = new List<HeroAbilityData>();

    /// <summary>
    /// Rows now on screen; RebuildAbilities releases all of them before fetching new ones.
    /// </summary>
    private readonly List<HeroAbilityItem> _activeItems = new List<HeroAbilityItem>();
    private ObjectPool<HeroAbilityItem> _pool;

    private RectTransform _selfRect;
    private Canvas _rootCanvas;
    private RectTransform _rootCanvasRect;

    /// <summary>
    /// Обновляет панель данными героя из FactionDefinition.
    /// </summary>
    public void SetHero(FactionDefinition faction)
    {
        // A null faction leaves everything shown as it was.
        if (faction == null) return;

        _lastHeroName = faction.factionId;
        _lastIcon = faction.icon;
        
        // heroClass and abilityIcon stay null on this path, so the class line is blank and the
        // header icon is faction.icon.
        string heroClass = null;
        string description = null;
        int health = 0;
        int damage = 0;
        int armor = 0;
        int speed = 0;
        List<HeroAbilityData> abilities = null;
        Sprite abilityIcon = null;

        // Инициализируем список абилок
        abilities = new List<HeroAbilityData>(3);

        // Описание
        description = faction.HeroDescription;

        // Stats from prefab
        if (faction.heroPrefab != null)
        {
            var stats = faction.heroPrefab.GetComponent<StatsModule>();
            if (stats != null)
            {
                // Without a hero prefab or a StatsModule on it, every stat stays 0 and is shown as
                // "0".
                health = Mathf.RoundToInt(stats.GetStatBaseValue(StatType.Health));
                damage = Mathf.RoundToInt(stats.GetStatBaseValue(StatType.OwnDamage));
                // A fractional reduction becomes a percent, e.g. 0.25 gives 25.
                armor = Mathf.RoundToInt(stats.GetStatBaseValue(StatType.DamageReduction) * 100);
                speed = Mathf.RoundToInt(stats.GetStatBaseValue(StatType.MovementSpeed));
            }
        }

        // Abilities from AbilityDefinitions
        if (faction.primaryAbility != null)
        {
            abilities.Add(new HeroAbilityData
            {
                Name = faction.primaryAbility.displayName,
                Tag = "", // нет тега
                Description = faction.primaryAbility.description,
                Icon = faction.primaryAbility.icon
            });
        }

        if (faction.passiveAbility != null)
        {
            // Rows keep this order: primary first, then passive.
            abilities.Add(new HeroAbilityData
            {
                Name = faction.passiveAbility.displayName,
                Tag = "Пассивная", // фиксированный тег
                Description = faction.passiveAbility.description,
                Icon = null // пассивка без иконки
            });
        }

        _lastClass = heroClass;
        _lastDescription = description;
        if (abilityIcon != null) _lastIcon = abilityIcon;
        _lastAbilities = abilities ?? new List<HeroAbilityData>();

        ApplyUI(health, damage, armor, speed);
        RebuildAbilities();
    }

    /// <summary>
    /// Обновляет панель данными героя вручную (обратная совместимость).
    /// </summary>
    public void SetHero(string name, Sprite icon, string heroClass, string description, List<HeroAbilityData> abilities, int health = 0, int damage = 0, int armor = 0, int speed = 0)
    {
        // A null ability list becomes empty, which clears all rows.
        _lastHeroName = name;
        _lastIcon = icon;
        _lastClass = heroClass;
        _lastDescription = description;
        _lastAbilities = abilities ?? new List<HeroAbilityData>();

        ApplyUI(health, damage, armor, speed);
        RebuildAbilities();
    }

    private void Awake()
    {
        _selfRect = GetComponent<RectTransform>();
        // With no parent Canvas, _rootCanvasRect stays null and ShowNear only activates the panel.
        _rootCanvas = GetComponentInParent<Canvas>();
        if (_rootCanvas != null)
        {
            _rootCanvasRect = _rootCanvas.GetComponent<RectTransform>();
        }
    }

    /// <summary>
    /// Показывает панель.
    /// </summary>
    public void Show()
    {
        if (!gameObject.activeSelf) gameObject.SetActive(true);
    }

    /// <summary>
    /// Скрывает панель.
    /// </summary>
    public void Hide()
    {
        if (gameObject.activeSelf) gameObject.SetActive(false);
    }

    /// <summary>
    /// Перемещает и показывает панель рядом с заданным RectTransform (например, кнопкой).
    /// </summary>
    public void ShowNear(RectTransform anchor, Vector2? customOffset = null)
    {
        // Activation comes before the checks, so the panel appears even when it can't be
        // positioned.
        Show();

        if (anchor == null || _selfRect == null || _rootCanvasRect == null)
            return;

        // Получаем мировые углы якоря
        Vector3[] worldCorners = new Vector3[4];
        // Unity fills corners bottom-left, top-left, top-right, bottom-right, so index 2 is the
        // top-right.
        anchor.GetWorldCorners(worldCorners);

        // Правая верхняя точка якоря
        Vector3 anchorTopRight = worldCorners[2];

        // Переводим в screen space
        Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(_rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : _rootCanvas.worldCamera, anchorTopRight);

        // Переводим screen в локальные координаты канваса
        Vector2 localPoint;
        // Overlay canvases convert with a null camera; other render modes use the canvas camera.
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_rootCanvasRect, screenPoint, _rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : _rootCanvas.worldCamera, out localPoint))
        {
            Vector2 offset = customOffset ?? popupOffset;
            Vector2 targetPos = localPoint + offset;

            // Clamp в пределах канваса
            Vector2 size = _selfRect.sizeDelta;
            Vector2 canvasSize = _rootCanvasRect.rect.size;

            // The bounds keep position through position plus panel size inside the canvas with a
            // 4-unit margin, measured from the canvas center. For a 1920x1080 canvas and a 400x300
            // panel: x in [-956, 556], y in [-536, 236].
            float minX = -canvasSize.x / 2f + 4f;
            float maxX = canvasSize.x / 2f - size.x - 4f;
            float minY = -canvasSize.y / 2f + 4f;
            float maxY = canvasSize.y / 2f - size.y - 4f;

            targetPos.x = Mathf.Clamp(targetPos.x, minX, maxX);
            targetPos.y = Mathf.Clamp(targetPos.y, minY, maxY);

            // If the screen point misses the canvas plane, the panel stays where it was.
            _selfRect.anchoredPosition = targetPos;
        }
    }

    private void ApplyUI(int hp, int dmg, int arm, int speed)
    {
        if (heroNameText != null) heroNameText.text = _lastHeroName ?? "";
        // The "Class: " prefix is added only for a non-empty class.
        if (classText != null) classText.text = string.IsNullOrEmpty(_lastClass) ? "" : $"Class: {_lastClass}";
        
        if (heroIconImage != null)
        {
            heroIconImage.sprite = _lastIcon;
            heroIconImage.enabled = _lastIcon != null;
        }

        if (descriptionText != null) descriptionText.text = _lastDescription ?? "";

        // Stats
        if (hpText != null) hpText.text = hp > 0 ? hp.ToString() : "0";
        // Zero and negative values both print "0", e.g. -5 shows as "0".
        if (damageText != null) damageText.text = dmg > 0 ? dmg.ToString() : "0";
        if (armorText != null) armorText.text = arm > 0 ? arm.ToString() : "0";
        if (speedText != null) speedText.text = speed > 0 ? speed.ToString() : "0";
    }

    private void RebuildAbilities()
    {
        // Without a prefab or container nothing changes and the old rows stay.
        if (abilityItemPrefab == null || abilitiesContainer == null) return;

        EnsurePool();

        // Возвращаем в пул
        for (int i = 0; i < _activeItems.Count; i++)
        {
            // Rows destroyed elsewhere are skipped, not handed back to the pool.
            if (_activeItems[i] != null)
            {
                _pool.Release(_activeItems[i]);
            }
        }
        // Clearing right after each release pass is what keeps rows from being released twice,
        // since collectionCheck is off.
        _activeItems.Clear();

        // Спавним новые
        for (int i = 0; i < _lastAbilities.Count; i++)
        {
            // Get reuses a released row or instantiates a new one under abilitiesContainer, and
            // activates it.
            var item = _pool.Get();
            item.SetData(_lastAbilities[i]);
            _activeItems.Add(item);
        }
    }

    private void EnsurePool()
    {
        if (_pool != null) return;

        // Built lazily so the prefab and container are read when first needed; at most 64 released
        // rows are kept, and any beyond that are destroyed.
        _pool = new ObjectPool<HeroAbilityItem>(
            createFunc: () => Instantiate(abilityItemPrefab, abilitiesContainer),
            actionOnGet: (item) =>
            {
                if (item != null) item.gameObject.SetActive(true);
            },
            actionOnRelease: (item) =>
            {
                if (item == null) return;
                item.gameObject.SetActive(false);
                // Re-parenting with worldPositionStays false returns the row to the container
                // under local coordinates.
                item.transform.SetParent(abilitiesContainer, false);
            },
            actionOnDestroy: (item) =>
            {
                if (item != null) Destroy(item.gameObject);
            },
            collectionCheck: false,
            defaultCapacity: 8,
            maxSize: 64
        );
    }
}
