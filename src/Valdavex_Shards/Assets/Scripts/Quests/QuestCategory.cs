/// <summary>
/// Tab of the quest screen a quest is listed under. The order matches the screen's category buttons
/// (UIQuestsScreen.SetCategoryByIndex).
/// </summary>
public enum QuestCategory
{
    Heroes,
    Weapons,
    Boosts,
    Artifacts,
    Locations,
    General
}
