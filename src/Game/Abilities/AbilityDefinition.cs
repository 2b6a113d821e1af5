using UnityEngine;

public abstract class AbilityDefinition : ScriptableObject
{
    [Header("Meta")]
    public string abilityId = System.Guid.NewGuid().ToString();
    public string displayName;
    public Sprite icon;
    [SerializeField] private Sprite _secondaryIcon;
    [TextArea]
    public string description;

    // Если задана, используется как вторичная иконка (например, для переключаемых способностей).
    public Sprite secondaryIcon => _secondaryIcon ? _secondaryIcon : icon;

    public AbilityType abilityType;
    public bool autocastOnStart;

    [Header("Timing")]
    [Tooltip("Кулдаун в секундах")]
    public float cooldownSeconds = 5f;
    // Нужен ли базовый кулдаун способности при его регистрации.
    public virtual bool StartCooldownImmediately => true; 
    
    [Header("Cost")]
    public float ManaCost = 0;

    public abstract bool ServerExecute(Unit owner);
}
