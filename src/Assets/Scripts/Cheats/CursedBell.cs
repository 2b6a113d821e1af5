/*
 * Networked bell that rings once. Any peer asks the server to ring it; the server sets a
 * replicated flag and disables the interactable. Each peer reacts to the flag turning true by
 * playing the feedback and sound and raising the bell-rung quest event. At match start it prepares
 * the feedback, fetches its sound player and adds a static minimap icon, which is removed on
 * despawn.
 */
using MoreMountains.Feedbacks;
using Unity.Netcode;
using UnityEngine;

public partial class CursedBell : MatchNetworkObject, IMiniMapEntry
{
    // Icon appearance configuration — каждый префаб настраивается в инспекторе
    [SerializeField] private Color iconColor = Color.white;
    [SerializeField] private float iconSize = 8f;

    private readonly NetworkVariable<bool> activated = new(
        false,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server
    );
    [SerializeField] private MMF_Player activateFeedback;
    [SerializeField] private PlayerInteractable interactable;
    [SerializeField] private TorreTo.Audio.FmodSoundEventPlayer soundPlayer;

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();

        activated.OnValueChanged += OnActivatedChanged;

        // A bell rung before this peer spawned replays its ring effects here, since the change
        // callback only fires for later changes.
        if (activated.Value)
        {
            OnActivatedChanged(false, true);
        }
    }

    protected override void OnMatchStarted()
    {
        base.OnMatchStarted();

        activateFeedback.Initialization(false);
        soundPlayer = GetComponent<TorreTo.Audio.FmodSoundEventPlayer>();
        PushToMinimap(transform.position, iconColor, iconSize);
    }

    /// <summary>
    /// The request goes to the server, while the voice line plays only on this peer and only when
    /// the local player's unit is on the ringing team.
    /// </summary>
    public void Activate(PlayerTeam team)
    {
        RequestActivateRpc(team);

        Unit unit = PlayerGameDataManager.I.GetLocalPlayerUnit();
        if (unit.Team == team && unit.voiceModule)
        {
            unit.voiceModule.OnBellUsage();
        }
    }

    /// <summary>
    /// Same request as Activate with the team given as an int, and with no voice line.
    /// </summary>
    public void ActivateInt(int team)
    {
        RequestActivateRpc((PlayerTeam)team);
    }

    // Server: the bell rings once, for every peer.
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void RequestActivateRpc(PlayerTeam team)
    {
        // Requests after the first are ignored, so the ring happens once.
        if (activated.Value)
        {
            return;
        }

        activated.Value = true;

        if (interactable != null)
        {
            interactable.SetEnabled(false);
        }
    }

    private void OnActivatedChanged(bool previous, bool current)
    {
        // Reacts only to the false-to-true change.
        if (current && !previous)
        {
            activateFeedback.PlayFeedbacks();
            soundPlayer.PlayManual();
            QuestEventBus.RaiseBellRung();
        }
    }

    public override void OnNetworkDespawn()
    {
        activated.OnValueChanged -= OnActivatedChanged;
        RemoveIcon();
        base.OnNetworkDespawn();
    }
    
    public void PushToMinimap(Vector3 worldPosition, Color iconColor, float size)
    {
        MinimapController.I.AddStaticIcon(this, worldPosition, iconColor, size);
    }

    /// <summary>
    /// Removes this bell's static minimap icon if one is registered.
    /// </summary>
    public void RemoveIcon()
    {
        MinimapController.I.RemoveStaticIcon(this);
    }
}
