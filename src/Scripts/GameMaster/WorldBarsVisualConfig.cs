/*
 * Asset holding look and layout settings for the world bars, created from the asset menu. The
 * manager reads the bar size, stack spacing and base world offset from it, and uses 80×10, 2 px
 * and 0.15 when no asset is assigned.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "WorldBarsVisualConfig", menuName = "UI/World Bars Visual Config")]
public class WorldBarsVisualConfig : ScriptableObject
{
    [Header("Prefabs")]
    [Tooltip("Префаб полосы здоровья UIHPBar, используется вместо генерации")]
    public UIHPBar healthBarPrefab;
    [Header("Level Label")]
    [Tooltip("Включить отображение римского уровня над полосками")]
    public bool showLevelLabels = true;
    [Tooltip("Размер прямоугольника лейбла уровня")]
    public Vector2 levelLabelSize = new Vector2(60f, 18f);
    [Tooltip("Цвет текста уровня")]
    public Color levelTextColor = Color.white;
    [Tooltip("Цвет обводки текста уровня")]
    public Color levelOutlineColor = Color.black;
    [Tooltip("Толщина обводки (0..1)")]
    [Range(0f, 1f)] public float levelOutlineWidth = 0.15f;
    [Tooltip("Фиксированный размер шрифта (<=0 = вычислять от высоты полосы)")]
    public float levelFontSize = 0f;
    [Header("Layout")]
    [Tooltip("Единый размер всех полос")]
    public Vector2 unifiedBarSize = new Vector2(80f, 10f);
    [Tooltip("Вертикальный пиксельный отступ между полосками при стэке")]
    public float verticalPixelSpacing = 2f;
    [Tooltip("Мировой вертикальный сдвиг от вершины объекта до НИЖНЕГО (HP) бара")]
    public float baseVerticalWorldOffset = 0.15f;

    [Header("Health Colors")]
    public Color healthPlayerColor = new Color(0.2f, 0.9f, 0.2f, 1f);
    public Color healthOtherColor = new Color(0.9f, 0.2f, 0.2f, 1f);
    [Tooltip("Цвет для союзных юнитов (не локальный игрок) — используется, если GameManager.isAlly(local, target) возвращает true и цель не в локальной команде")]
    public Color healthAllyColor = new Color(0.2f, 0.6f, 1f, 1f);

    [Header("Production Colors")]
    public Color productionFillColor = new Color(0.95f, 0.8f, 0.2f, 1f);
    /// <summary>
    /// An alpha of 0.6 leaves the background partly see-through.
    /// </summary>
    public Color productionBackgroundColor = new Color(0f, 0f, 0f, 0.6f);

    [Header("Stamina Colors")]
    public Color staminaFillColor = new Color(0.30f, 0.75f, 1f, 1f);
    public Color staminaBackgroundColor = new Color(0f, 0f, 0f, 0.55f);
}
