/*
 * Networked shrine that grants at most two free chests. Each server-side use has even odds of
 * spawning a free chest through GoldChestsManager or counting a failure, and then raises the
 * interactable's cost by a third, rounded up. The remaining grants and the failure count are
 * replicated. Their change callbacks, subscribed at match start, play the success or fail sound on
 * each peer, and the last grant also disables the interactable, plays the feedback and removes the
 * minimap icon.
 */
using MoreMountains.Feedbacks;
using TorreTo;
using Unity.Netcode;
using UnityEngine;

public partial class GreedShrine : MatchNetworkObject, IMiniMapEntry
{
    /// <summary>
    /// Free chests still to give; starts at 2 and also chooses the spawn point.
    /// </summary>
    private readonly NetworkVariable<int> _remainingChestGrants = new(
        2,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server
    );

    /// <summary>
    /// Serves only to tell peers about a failed use through its change callback.
    /// </summary>
    private readonly NetworkVariable<int> _failCount = new(
        0,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server
    );

    // Icon appearance configuration — каждый префаб настраивается в инспекторе
    [SerializeField] private Color iconColor = Color.white;
    [SerializeField] private float iconSize = 8f;

    [SerializeField] private MMF_Player activateFeedback;
    [SerializeField] private PlayerInteractable interactable;
    [SerializeField] private Transform chestSpawnPosition1;
    [SerializeField] private Transform chestSpawnPosition2;
    [SerializeField] private TorreTo.Audio.FmodSoundEventPlayer soundPlayer;

    protected override void OnMatchStarted()
    {
        base.OnMatchStarted();

        activateFeedback.Initialization(false);
        soundPlayer = GetComponent<TorreTo.Audio.FmodSoundEventPlayer>();
        _remainingChestGrants.OnValueChanged += OnRemainingGrantsChanged;
        _failCount.OnValueChanged += OnFailCountChanged;
        SessionTimerService.OnMinuteElapsed += OnMinuteElapsed;
        PushToMinimap(transform.position, iconColor, iconSize);
    }

    public override void OnNetworkDespawn()
    {
        _remainingChestGrants.OnValueChanged -= OnRemainingGrantsChanged;
        _failCount.OnValueChanged -= OnFailCountChanged;
        SessionTimerService.OnMinuteElapsed -= OnMinuteElapsed;
        base.OnNetworkDespawn();
    }

    private void OnMinuteElapsed(int obj)
    {
    }

    private void IncreaseCost()
    {
        if (!IsServer)
        {
            return;
        }

        int cost = interactable.cost;
        // Only the server changes the price. For example, 30 becomes ceil(40.0) = 40, then 40
        // becomes ceil(53.33) = 54.
        cost = Mathf.CeilToInt(cost * 4f / 3f);
        interactable.SetCost(cost);
    }

    private void OnRemainingGrantsChanged(int previous, int current)
    {
        soundPlayer.PlayManualWithEvent(TorreTo.Audio.SoundEvent.GreedShrineSuccess);
        // Runs for every granted chest, so the success sound and quest event fire on each peer per
        // grant.
        QuestEventBus.RaiseFoxUsed();

        // True only once the last grant is used; without an interactable reference the whole
        // closing block is skipped.
        if (current <= 0 && interactable != null)
        {
            activateFeedback.PlayFeedbacks();
            interactable.SetEnabled(false);
            RemoveIcon();
        }
    }

    private void OnFailCountChanged(int previous, int current)
    {
        soundPlayer.PlayManualWithEvent(TorreTo.Audio.SoundEvent.GreedShrineFail);
    }

    // Server: each paid use either grants a free chest (at the first, then the second chest point)
    // or fails (even odds); either way the next use costs a third more.
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void RequestActivateRpc(PlayerTeam team)
    {
        // An exhausted shrine neither rolls nor raises its cost.
        if (_remainingChestGrants.Value <= 0)
        {
            return;
        }

        if (Random.value < 0.5f)
        {
            // With 2 grants left the chest goes to the first point, with 1 left to the second.
            Transform chestPoint = _remainingChestGrants.Value > 1 ? chestSpawnPosition1 : chestSpawnPosition2;
            GoldChestsManager.I.SpawnChestAt(chestPoint.position, chestPoint.rotation, BuffChest.ChestType.Free);
            _remainingChestGrants.Value--;
        }
        else
        {
            _failCount.Value++;
        }

        IncreaseCost();
    }

    /// <summary>
    /// Only the server starts a use; on clients the call does nothing.
    /// </summary>
    public void ActivateShrine(PlayerTeam team)
    {
        if (!IsServer)
        {
            return;
        }

        RequestActivateRpc(team);
    }
    
    public void PushToMinimap(Vector3 worldPosition, Color iconColor, float size)
    {
        MinimapController.I.AddStaticIcon(this, worldPosition, iconColor, size);
    }

    /// <summary>
    /// Removes this shrine's static minimap icon if one is registered.
    /// </summary>
    public void RemoveIcon()
    {
        MinimapController.I.RemoveStaticIcon(this);
    }
}
