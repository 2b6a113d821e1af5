using UnityEngine;

/// <summary>
/// Контент доступен всегда. Используется для базовых скинов, которые не нужно разблокировать.
/// </summary>
[CreateAssetMenu(fileName = "Unlock_Free", menuName = "Torreto/Unlock Conditions/Free")]
public class FreeUnlockCondition : UnlockCondition
{
    /// <summary>
    /// The repository is ignored, so this content is never locked.
    /// </summary>
    public override bool IsMet(IUnlockRepository repository) => true;
    /// <summary>
    /// Nothing to describe, since there is no requirement.
    /// </summary>
    public override string GetDescription() => string.Empty;
}
