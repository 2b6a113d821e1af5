/*
 * Asset holding sprite references for showing quest rewards by type. One fallback sprite is shared
 * by ContentShards and ContentAccess rewards whose contentId has no registry entry.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "QuestRewardIconConfig", menuName = "Torreto/Quest Reward Icon Config")]
public class QuestRewardIconConfig : ScriptableObject
{
    [Tooltip("Иконка универсальных осколков (QuestRewardType.UniversalShards)")]
    public Sprite universalShardsIcon;

    [Tooltip("Иконка метавалюты — монет (QuestRewardType.MetaCurrency)")]
    public Sprite metaCurrencyIcon;

    [Tooltip("Иконка опыта сундука (QuestRewardType.ChestXP)")]
    public Sprite chestXPIcon;

    [Tooltip("Запасная иконка для ContentShards / ContentAccess, если contentId не найден в ContentUnlockRegistry")]
    public Sprite contentShardsDefaultIcon;
}
