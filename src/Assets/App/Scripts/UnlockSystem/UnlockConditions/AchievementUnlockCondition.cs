using UnityEngine;

/// <summary>
/// Контент выполнен, если пройдено игровое достижение с заданным <see cref="achievementId"/>.
/// Может использоваться для любого контента: скинов фракций, юнитов и т.д.
/// </summary>
[CreateAssetMenu(fileName = "Unlock_Achievement", menuName = "Torreto/Unlock Conditions/Achievement")]
public class AchievementUnlockCondition : UnlockCondition
{
    [Tooltip("Уникальный ID достижения. Должен совпадать с ID, переданным в IUnlockRepository.Unlock().")]
    public string achievementId;

    /// <summary>
    /// Availability rests entirely on the repository's record for achievementId. Nothing here
    /// checks that the ID is set.
    /// </summary>
    public override bool IsMet(IUnlockRepository repository) => repository.IsUnlocked(achievementId);
    public override string GetDescription() => $"Достижение: {achievementId}";
}
