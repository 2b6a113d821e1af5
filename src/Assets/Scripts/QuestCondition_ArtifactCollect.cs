/*
 * Defines a quest-condition asset that counts how many times one artifact preset is obtained, with
 * requiredCount as the target, and overrides IsComplete to finish once progress reaches it. Both
 * the progress line and the localized description take the name from
 * artifactPreset.GetLocalizedName(). When no preset is assigned, the progress line uses a fixed
 * word and the description uses a question mark. PopulateDescriptionVariables writes the artifact
 * and count variables that the localized text reads for its placeholders.
 */
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

[CreateAssetMenu(menuName = "Torreto/Quests/Conditions/Artifact Collect", fileName = "Cond_ArtifactCollect")]
public class ArtifactCollectQuestCondition : QuestConditionBase
{
    protected override string LocalizedDescriptionKey => "artifact_collect";
    
    [Tooltip("Артефакт (ItemBuffPreset), который нужно собрать")]
    public ItemBuffPreset artifactPreset;
    
    // Требуемый прогресс — сколько раз собрать артефакт
    public override int RequiredProgress => requiredCount;
    
    [Tooltip("Сколько раз нужно получить артефакт за один забег")]
    [Min(1)]
    public int requiredCount = 1;
    
    // Описание прогресса
    public override string GetProgressDescription(int currentProgress)
    {
        string name = artifactPreset != null ? artifactPreset.GetLocalizedName() : "Артефакт";
        // Clamping keeps the shown figure within 0..requiredCount, so a progress of 5 with
        // requiredCount 3 reads 3 / 3, and -1 reads 0 / 3.
        int progress = Mathf.Clamp(currentProgress, 0, requiredCount);
        return $"Собрать «{name}»: {progress} / {requiredCount}";
    }
    
    // Проверка выполнения
    public override bool IsComplete(int progress)
    {
        return progress >= requiredCount;
    }
    
    public override void PopulateDescriptionVariables() {
        if( localizedDescription == null ) {
            return;
        }
        string artifactName = artifactPreset != null ? artifactPreset.GetLocalizedName() : "?";
        localizedDescription["artifact"] = new StringVariable { Value = artifactName };
        localizedDescription["count"] = new IntVariable { Value = requiredCount };
    }
}
