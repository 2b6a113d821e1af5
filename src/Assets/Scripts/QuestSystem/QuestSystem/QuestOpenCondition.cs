/*
 * Open condition that reports its quest as open no matter what progress the reader holds.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Torreto/Quests/Open Conditions/Always Open", fileName = "OpenCond_AlwaysOpen")]
public class AlwaysOpenCondition : QuestOpenConditionBase
{
    public override bool IsOpen(IQuestProgressReader reader) => true;
}
