/*
 * Quest-condition asset counting kills made with one WeaponType in a single run, toward killCount.
 * Both texts use the enum member's name, from weaponType.ToString(), as the lookup key and
 * fallback for GetLocalizedLoreOrFallback. Renaming an enum member therefore changes the key its
 * localized name is found under.
 */
using UnityEngine;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

[CreateAssetMenu( menuName = "Torreto/Quests/Conditions/Kill With Weapon (run)", fileName = "Cond_KillWithWeaponRun" )]
public class KillWithWeaponQuestCondition : QuestConditionBase {
    [Tooltip( "Тип оружия, которым нужно совершить добивания" )]
    public WeaponType weaponType;

    [Tooltip( "Количество мобов, которых нужно убить за один забег" )]
    [Min( 1 )]
    public int killCount = 1;

    public override int RequiredProgress => killCount;

    protected override string LocalizedDescriptionKey => "kill_with_weapon";

    public override string GetProgressDescription( int currentProgress ) {
        string weaponName = GetLocalizedLoreOrFallback( weaponType.ToString(), weaponType.ToString() );
        // Unclamped: 3 kills against killCount 2 prints 3 / 2.
        return $"{weaponName} — убито: {currentProgress} / {killCount}";
    }

    public override void PopulateDescriptionVariables() {
        if( localizedDescription == null ) {
            return;
        }
        string weaponName = GetLocalizedLoreOrFallback( weaponType.ToString(), weaponType.ToString() );
        localizedDescription["weapon"] = new StringVariable { Value = weaponName };
        localizedDescription["count"] = new IntVariable { Value = killCount };
    }
}
