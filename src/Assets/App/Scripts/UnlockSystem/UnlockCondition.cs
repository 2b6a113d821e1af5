using UnityEngine;

/// <summary>
/// Абстрактное условие разблокировки любого контента (скины фракций, юниты, карточки и т.д.).
/// Наследники описывают конкретную механику: достижения, метавалюту, осколки.
/// </summary>
public abstract class UnlockCondition : ScriptableObject
{
    [Tooltip("Если true — контент заблокирован до явного вызова ShardService.GrantAccess (например, через квест). Пока доступ не предоставлен, тратить осколки нельзя.")]
    [SerializeField] bool _requiresPrerequisite;

    public bool RequiresPrerequisite => _requiresPrerequisite;

    /// <summary>
    /// IsMet decides availability from the repository. The prerequisite flag is exposed separately
    /// and is not read by IsMet here.
    /// </summary>
    public abstract bool IsMet(IUnlockRepository repository);
    public abstract string GetDescription();
}
