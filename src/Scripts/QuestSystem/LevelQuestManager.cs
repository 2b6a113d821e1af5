using System;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Serial quest chain. Tracks the current stage and listens
/// to gameplay milestones reported by other systems:
///
///  1. FindBossLair      — BossLairFounder.OnBossLairFound fires
///  2. SummonBoss        — BossModule.OnBossSpawned fires for a boss with
///                          IsFinalBoss = true
///  3. DefeatBoss        — BossModule.OnFinalBossDefeated fires
///  4. ActivateSvetoch   — Svetoch.OnSvetochActivated fires
///  5. Completed
///
/// Server-authoritative stepwise NetworkVariable. Every
/// transition is announced through OnQuestStepChanged so UI (or other logic)
/// can react without polling.
/// </summary>
public class LevelQuestManager : MatchNetworkObject, IService
{
    public static LevelQuestManager I => ServiceLocator.I.GetService<LevelQuestManager>();

    public enum QuestStep : byte
    {
        FindBossLair    = 0,
        SummonBoss      = 1,
        DefeatBoss      = 2,
        ActivateSvetoch = 3,
        Completed       = 4,
    }

    [SerializeField]
    private NetworkVariable<byte> currentStep = new NetworkVariable<byte>((byte)QuestStep.FindBossLair);

    [SerializeField]
    private NetworkVariable<byte> previousStep = new NetworkVariable<byte>(0xFF);

    /// <summary>Fires when the current step value changes.</summary>
    public static event Action<QuestStep, QuestStep> OnQuestStepChanged;

    public QuestStep  CurrentStep         => (QuestStep)currentStep.Value;

    /// <summary>
    /// Last completed quest step. Until something completes, equals
    /// <see cref="CurrentStep"/> — safe default for UI that just renders
    /// quest text from this value.
    /// </summary>
    public QuestStep  PreviousStep
    {
        get
        {
            byte raw = previousStep.Value;
            return raw == 0xFF ? CurrentStep : (QuestStep)raw;
        }
    }

    public NetworkVariable<byte> CurrentStepNV  => currentStep;
    public NetworkVariable<byte> PreviousStepNV => previousStep;

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        // Subscribed on every peer, so clients raise OnQuestStepChanged from replicated values.
        // Gameplay milestones are only handled on the server.
        currentStep.OnValueChanged += HandleStepChanged;
        if (IsServer)
        {
            BossLairFounder.OnBossLairFound += HandleBossLairFound;
            BossModule.OnBossSpawned        += HandleBossSpawned;
            BossModule.OnFinalBossDefeated  += HandleFinalBossDefeated;
            Svetoch.OnSvetochActivated      += HandleSvetochActivated;
            // Reset the chain whenever the game stage changes.
            if (GameStageManager.I != null)
                GameStageManager.I.OnStageChanged += HandleStageChanged;
        }
    }

    public override void OnNetworkDespawn()
    {
        currentStep.OnValueChanged -= HandleStepChanged;
        if (IsServer)
        {
            BossLairFounder.OnBossLairFound -= HandleBossLairFound;
            BossModule.OnBossSpawned        -= HandleBossSpawned;
            BossModule.OnFinalBossDefeated  -= HandleFinalBossDefeated;
            Svetoch.OnSvetochActivated      -= HandleSvetochActivated;
            if (GameStageManager.I != null)
                GameStageManager.I.OnStageChanged -= HandleStageChanged;
        }
        base.OnNetworkDespawn();
    }

    /// <summary>
    /// Fires only when currentStep changes. Resetting while already at FindBossLair raises no
    /// event, even though previousStep changes.
    /// </summary>
    private void HandleStepChanged(byte oldVal, byte newVal)
    {
        var oldStep = (QuestStep)oldVal;
        var newStep = (QuestStep)newVal;
        OnQuestStepChanged?.Invoke(oldStep, newStep);
    }

    private void HandleBossLairFound()
    {
        if (!IsServer) return;
        // Each handler only acts in its matching step, so milestones arriving early, late or twice
        // are ignored and steps never skip.
        if (CurrentStep != QuestStep.FindBossLair) return;
        AdvanceTo(QuestStep.SummonBoss);
    }

    private void HandleBossSpawned(Unit boss)
    {
        if (!IsServer) return;
        if (CurrentStep != QuestStep.SummonBoss) return;
        var bm = boss.GetComponent<BossModule>();
        // Bosses without a BossModule, or that are not final bosses, leave the chain waiting in
        // SummonBoss.
        if (bm == null || !bm.IsFinalBoss) return;
        AdvanceTo(QuestStep.DefeatBoss);
    }

    private void HandleFinalBossDefeated(Unit boss)
    {
        if (!IsServer) return;
        if (CurrentStep != QuestStep.DefeatBoss) return;
        AdvanceTo(QuestStep.ActivateSvetoch);
    }

    private void HandleSvetochActivated()
    {
        if (!IsServer) return;
        if (CurrentStep != QuestStep.ActivateSvetoch) return;
        AdvanceTo(QuestStep.Completed);
    }

    private void HandleStageChanged(int oldStage, int newStage)
    {
        if (!IsServer) return;
        ResetChain();
    }

    private void AdvanceTo(QuestStep step)
    {
        // Capture the just-finished step before overwriting currentStep, so
        // UI can still render the previous quest text under the new one.
        previousStep.Value = currentStep.Value;
        currentStep.Value = (byte)step;
    }

    private void ResetChain()
    {
        // The sentinel makes PreviousStep report CurrentStep again until the next advance.
        previousStep.Value = 0xFF;
        currentStep.Value = (byte)QuestStep.FindBossLair;
    }
}
