using UnityEngine;
using Random = UnityEngine.Random;
/// <summary>
/// Контроллер стратегий атаки для юнита.
/// Управляет модулями атаки: стандартной, осадной и атаки игрока.
/// Отключает неактивные модули, чтобы не конфликтовали поведения.
/// </summary>
[DisallowMultipleComponent]
public class AICombatStrategyController : MonoBehaviour, IUnitModule
{
    /// <summary>
    /// Values start at 1, so the default 0 falls through to Standard in both switches.
    /// </summary>
    public enum CombatStrategy { Standard = 1, Siege = 2, PlayerFocus = 3 }

    [Header("Ссылки на стратегии")]
    public AICombatModule standardAI;               // компонент обычной атаки
    public AICombatSiegeModule siegeAI;             // компонент осадного режима
    public AICombatPlayerFocusModule playerFocusAI; // компонент режима атаки игрока

    private CombatStrategy _current = CombatStrategy.Standard;
    public bool applyDefaultStrategyOnInitialize = true;
    [Header("Начальная стратегия")]
    public CombatStrategy initialStrategy = CombatStrategy.Standard;

    [Tooltip("Юнит всегда в режиме осады")]
    public bool IsSiegeMode = false;
    private Unit _owner;

    /// <summary>Инициализация контроллера и установка стратегии по умолчанию</summary>
    public void Initialize(Unit owner)
    {
        _owner = owner;
        CollectStrategyModules();

        if (applyDefaultStrategyOnInitialize)
            ServerSetStrategy(initialStrategy);
    }

    /// <summary>
    /// References assigned in the inspector are kept. Lookup checks only the owner's own
    /// GameObject.
    /// </summary>
    private void CollectStrategyModules()
    {
        // Собираем стратегии автоматически, чтобы контроллер не зависел от ручной расстановки в инспекторе.
        if (standardAI == null)
            standardAI = _owner.GetComponent<AICombatModule>();

        if (siegeAI == null)
            siegeAI = _owner.GetComponent<AICombatSiegeModule>();

        if (playerFocusAI == null)
            playerFocusAI = _owner.GetComponent<AICombatPlayerFocusModule>();
    }


    /// <summary>Возвращает текущую стратегию</summary>
    public CombatStrategy Current => _current;

    public BaseAICombatModule GetActiveModule()
    {
        switch (_current)
        {
            case CombatStrategy.Siege: return siegeAI;
            case CombatStrategy.PlayerFocus: return playerFocusAI;
            case CombatStrategy.Standard:
            default:
                return standardAI;
        }
    }


    /// <summary>
    /// Установка стратегии атаки.
    /// </summary>
    public void ServerSetStrategy(CombatStrategy strategy)
    {
        switch (strategy)
        {
            case CombatStrategy.Siege:
                SetModulesEnabled(false, true, false);
                _current = CombatStrategy.Siege;
                break;
            case CombatStrategy.PlayerFocus:
                SetModulesEnabled(false, false, true);
                _current = CombatStrategy.PlayerFocus;
                break;
            case CombatStrategy.Standard:
            default:
                SetModulesEnabled(true, false, false);
                _current = CombatStrategy.Standard;
                break;
        }
    }

    private void SetModulesEnabled(bool standard, bool siege, bool playerFocus)
    {
        if (standardAI != null)
            standardAI.SetStrategyEnabled(standard);

        if (siegeAI != null)
            siegeAI.SetStrategyEnabled(siege);

        if (playerFocusAI != null)
            playerFocusAI.SetStrategyEnabled(playerFocus);
    }
}
