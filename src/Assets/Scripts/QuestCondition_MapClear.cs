/*
 * Quest-condition asset counting how many times the map named by mapId is cleared, toward
 * clearCount. mapId is the localization key, and its own fallback, for the map name in both the
 * progress line and the map variable.
 */
using UnityEngine;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

[CreateAssetMenuAttribute( menuName = "Torreto/Quests/Conditions/Map Clear Total", fileName = "Cond_MapClearTotal" )]
public class MapClearQuestCondition : QuestConditionBase {
    [Tooltip( "ID карты. Заглушка — единственная карта: Mornfall" )]
    public string mapId = "Mornfall";

    [Tooltip( "Сколько раз нужно пройти карту" )]
    [Min( 1 )]
    public int clearCount = 1;

    public override int RequiredProgress => clearCount;

    protected override string LocalizedDescriptionKey => "map_clear";

    /// <summary>
    /// Progress is printed as is, so 2 clears against clearCount 1 reads 2 / 1.
    /// </summary>
    public override string GetProgressDescription( int currentProgress )
        => $"{GetLocalizedLoreOrFallback(mapId, mapId)} пройдена: {currentProgress} / {clearCount}";

        public override void PopulateDescriptionVariables() {
            if( localizedDescription == null ) {
                return;
            }
            localizedDescription["map"] = new StringVariable { Value = GetLocalizedLoreOrFallback( mapId, mapId ) };
            localizedDescription["count"] = new IntVariable { Value = clearCount };
        }
}
