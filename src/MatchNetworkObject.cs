/*
 * Gives networked match objects two one-shot hooks, OnMatchStarted and OnAllPlayersRegistered,
 * driven by GameFlowManager's two network bool values. On spawn it subscribes to both change
 * events and also checks the current values, so an object spawned after a flag is already true
 * still gets its hook. Each hook runs at most once per instance, guarded by a private flag that is
 * never reset. Subscriptions are removed on both despawn and destroy.
 */
using Unity.Netcode;
using UnityEngine;

public abstract class MatchNetworkObject : NetworkBehaviour
{
    private bool matchStartedInvoked;
    private bool allPlayersRegisteredInvoked;

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        Subscribe();
    }

    /// <summary>
    /// If GameFlowManager.I is null at spawn, nothing is subscribed and neither hook fires for that
    /// spawn.
    /// </summary>
    private void Subscribe()
    {
        GameFlowManager flow = GameFlowManager.I;
        if (flow == null)
            return;

        // Removing before adding leaves a single handler even if OnNetworkSpawn runs again for the
        // same instance.
        flow.GameplayStartedNV.OnValueChanged -= HandleGameplayStartedChanged;
        flow.GameplayStartedNV.OnValueChanged += HandleGameplayStartedChanged;

        flow.AllPlayersRegisteredNV.OnValueChanged -= HandleAllPlayersRegisteredChanged;
        flow.AllPlayersRegisteredNV.OnValueChanged += HandleAllPlayersRegisteredChanged;

        if (flow.GameplayStarted)
            InvokeMatchStartedOnce();
        if (flow.AllPlayersRegistered)
            InvokeAllPlayersRegisteredOnce();
    }

    /// <summary>
    /// Only a false-to-true change counts, and a later return to false does not clear
    /// matchStartedInvoked.
    /// </summary>
    private void HandleGameplayStartedChanged(bool previous, bool current)
    {
        if (!previous && current)
            InvokeMatchStartedOnce();
    }

    private void HandleAllPlayersRegisteredChanged(bool previous, bool current)
    {
        if (!previous && current)
            InvokeAllPlayersRegisteredOnce();
    }

    private void InvokeMatchStartedOnce()
    {
        if (matchStartedInvoked)
            return;

        matchStartedInvoked = true;
        OnMatchStarted();
    }

    private void InvokeAllPlayersRegisteredOnce()
    {
        if (allPlayersRegisteredInvoked)
            return;

        allPlayersRegisteredInvoked = true;
        OnAllPlayersRegistered();
    }

    protected virtual void OnMatchStarted() { }

    protected virtual void OnAllPlayersRegistered() { }

    public override void OnNetworkDespawn()
    {
        base.OnNetworkDespawn();
        Unsubscribe();
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        Unsubscribe();
    }

    private void Unsubscribe()
    {
        GameFlowManager flow = GameFlowManager.I;
        if (flow != null)
        {
            flow.GameplayStartedNV.OnValueChanged -= HandleGameplayStartedChanged;
            flow.AllPlayersRegisteredNV.OnValueChanged -= HandleAllPlayersRegisteredChanged;
        }
    }
}
