using UnityEngine;

/// <summary>
/// Контент доступен, когда накоплено <see cref="requiredShards"/> осколков соответствующего типа
/// и он разблокирован в репозитории (или <see cref="requiredShards"/> = 0).
/// </summary>
[CreateAssetMenu(fileName = "Unlock_Shard", menuName = "Torreto/Unlock Conditions/Shard")]
public class ShardUnlockCondition : UnlockCondition
{
    [Tooltip("Уникальный ID контента. Совпадает с ключом в IUnlockRepository и IShardRepository.")]
    public string contentId;

    [Tooltip("Количество осколков для разблокировки. 0 = контент открыт сразу без трат.")]
    [Min(0)]
    public int requiredShards = 10;

    public override bool IsMet(IUnlockRepository repository)
        => requiredShards == 0 || repository.IsUnlocked(contentId);

    public override string GetDescription() => $"{requiredShards} осколков";

    /// <summary>
    /// Хватает ли сейчас осколков на разблокировку: своих или универсальных.
    /// </summary>
    public bool CanAfford(IShardRepository shards)
    {
        if (requiredShards == 0) return true;

        int own = shards.GetContentShardCount(contentId);
        if (own >= requiredShards) return true;

        // Universal shards cover only the shortfall. For example, 10 required with 7 own needs 3
        // universal.
        int deficit = requiredShards - own;
        return shards.GetUniversalShardCount() >= deficit;
    }

    /// <summary>
    /// Сколько осколков универсального типа не хватает до <see cref="requiredShards"/> (0, если своих хватает).
    /// </summary>
    public int UniversalShardDeficit(IShardRepository shards)
    {
        int own = shards.GetContentShardCount(contentId);
        if (own >= requiredShards) return 0;
        return requiredShards - own;
    }
}
