/*
 * Raises the static OnBossLairFound event the first time a player character enters this trigger.
 * Stage changes and re-enabling allow it to fire again. Its minimap icon is shown only while the
 * quest step is SummonBoss.
 */
using System;
using UnityEngine;

[RequireComponent(typeof(Collider))]
public class BossLairFounder : MonoBehaviour
{
    public static event Action OnBossLairFound;    
    [SerializeField] private MinimapDynamicIcon minimapIcon;
    private bool _found;

    private void OnEnable()
    {
        _found = false;
        // The stage handler is attached only if GameStageManager.I exists at enable time;
        // otherwise stage changes do not reset the flag until a later enable.
        if (GameStageManager.I != null)
            GameStageManager.I.OnStageChanged += HandleStageChanged;
        
        LevelQuestManager.OnQuestStepChanged += HandleQuestStepChanged;
    }

    private void OnDisable()
    {
        if (GameStageManager.I != null)
            GameStageManager.I.OnStageChanged -= HandleStageChanged;
        
        LevelQuestManager.OnQuestStepChanged -= HandleQuestStepChanged;
    }
    

    private void OnTriggerEnter(Collider other)
    {
        if (_found) return;

        // Colliders without a unit and units that are not player characters are ignored; after one
        // firing _found blocks further events until a reset.
        Unit unit = UnitManager.GetUnitByCollider(other);
        if (unit == null) return;
        if (!unit.isPlayerCharacter) return;

        _found = true;
        OnBossLairFound?.Invoke();
    }

    private void HandleStageChanged(int oldStage, int newStage)
    {
        // Сбрасываем флаг, чтобы событие сработало на новом этапе
        _found = false;
    }

    private void HandleQuestStepChanged(LevelQuestManager.QuestStep oldStep, LevelQuestManager.QuestStep newStep)
    {
        // Показываем иконку минимапы только когда требуется призвать босса
        if (newStep == LevelQuestManager.QuestStep.SummonBoss)
        {
            minimapIcon.enabled = true;
        }
        else if (newStep == LevelQuestManager.QuestStep.DefeatBoss)
        {
            minimapIcon.enabled = false;
        }
        else if (newStep == LevelQuestManager.QuestStep.Completed)
        {
            minimapIcon.enabled = false;
        }
    }
}
