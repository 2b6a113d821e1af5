/*
 * Quest-condition asset whose target is a total number of opened chests, chestCount. It exposes
 * that target as RequiredProgress and writes it as the count variable for the localized
 * description key open_chests_total.
 */
using UnityEngine;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

[CreateAssetMenu( menuName = "Torreto/Quests/Conditions/Open Chests Total", fileName = "Cond_OpenChestsTotal" )]
public class OpenChestsTotalQuestCondition : QuestConditionBase
{
    protected override string LocalizedDescriptionKey => "open_chests_total";
    
    [Tooltip("Идентификатор карты (заглушка, будет использован при нескольких картах)")]
    public string mapId = "Mornfall";
    
    [Tooltip("Суммарное количество открытых сундуков")]
    [Min(1)]
    public int chestCount = 1;
    
    public override int RequiredProgress => chestCount;

    /// <summary>
    /// The progress line is unclamped and not localized, so 6 chests against chestCount 5 reads 6 /
    /// 5.
    /// </summary>
    public override string GetProgressDescription(int currentProgress)
        => $"Открыто сундуков: {currentProgress} / {chestCount}";
    
    public override void PopulateDescriptionVariables() {
        if( localizedDescription == null ) {
            return;
        }
        localizedDescription["count"] = new IntVariable { Value = chestCount };
    }
}
