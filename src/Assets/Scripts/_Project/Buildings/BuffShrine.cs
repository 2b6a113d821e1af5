/*
 * Makes a networked shrine that one team activates once. The server writes the activation flag and
 * team into network variables that everyone can read. When the flag turns true, each peer plays
 * the activation feedback, starts the loop sound and removes the minimap icon. Hold start and
 * cancel events from a linked interactable reach the server, which tells every peer to start or
 * stop the hold sound. On match start the shrine adds its icon, applies the current state and
 * subscribes to the interactable; despawn undoes this.
 */
using System.Linq;
using MoreMountains.Feedbacks;
using TorreTo.Audio;
using Unity.Netcode;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(NetworkObject))]
public partial class BuffShrine : MatchNetworkObject, IMiniMapEntry

{
    /// <summary>
    /// Only the server writes this flag, and the shown code never sets it back to false.
    /// </summary>
    private readonly NetworkVariable<bool> _isActivated =
        new(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    /// <summary>
    /// Set before the flag so that change handlers read the team that won.
    /// </summary>
    private readonly NetworkVariable<PlayerTeam> _activatedTeam =
        new(PlayerTeam.Neutral, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    [SerializeField] private MMF_Player activateFeedback;
    [SerializeField] private PlayerTeam defaultTeam;
    
    [SerializeField] private FmodSoundEventPlayer soundPlayer;
    [SerializeField] private FmodSoundEventPlayer soundPlayerLoop;
    
    [Header("Auto Link")]
    [SerializeField] private PlayerInteractable linkedInteractable;
    [SerializeField] private Color iconColor = Color.white;
    [SerializeField] private float iconSize = 8;
    /// <summary>
    /// Keeps the hold listeners from being added twice if SubscribeToInteractable runs again.
    /// </summary>
    private bool _subscribed;

    private void Awake()
    {
        if (activateFeedback == null)
        {
            // Fallback: the first child feedback player with this name, including inactive
            // children.
            activateFeedback = GetComponentsInChildren<MMF_Player>(true)
                .FirstOrDefault(p => p.name == "Feel_Activate_VFX");
        }
    }

    protected override void OnMatchStarted()
    {
        base.OnMatchStarted();

        if (activateFeedback != null) activateFeedback.Initialization();
        // Replaces any serialized sound player with the one on this object, or null if there is
        // none; other methods fetch it again when it is null.
        soundPlayer = GetComponent<FmodSoundEventPlayer>();

        _isActivated.OnValueChanged += OnActivatedChanged;
        PushToMinimap(transform.position, iconColor, iconSize);
        // The change callback only fires on later changes, so a peer that joins after activation
        // applies the state here.
        ApplyActivationState(_isActivated.Value, _activatedTeam.Value);
        SubscribeToInteractable();
    }

    public override void OnNetworkDespawn()
    {
        base.OnNetworkDespawn();
        _isActivated.OnValueChanged -= OnActivatedChanged;
        UnsubscribeFromInteractable();
        
        if (soundPlayer == null)
        {
            soundPlayer = GetComponent<FmodSoundEventPlayer>();
        }
        
        soundPlayer?.StopManual();
        soundPlayerLoop?.StopManual();
        RemoveIcon();
    }

    private void SubscribeToInteractable()
    {
        if (linkedInteractable == null)
        {
            // Searches this object first, then its children (including inactive ones), then its
            // parents.
            linkedInteractable = GetComponent<PlayerInteractable>()
                                 ?? GetComponentInChildren<PlayerInteractable>(true)
                                 ?? GetComponentInParent<PlayerInteractable>();
        }

        if (linkedInteractable != null && !_subscribed)
        {
            linkedInteractable.onHoldStartTeam.AddListener(OnHoldStartTeam);
            linkedInteractable.onHoldEndTeam.AddListener(OnHoldEndTeam);
            linkedInteractable.onHoldCanceledTeam.AddListener(OnHoldCanceledTeam);
            _subscribed = true;
        }
    }

    private void UnsubscribeFromInteractable()
    {
        if (linkedInteractable != null && _subscribed)
        {
            linkedInteractable.onHoldStartTeam.RemoveListener(OnHoldStartTeam);
            linkedInteractable.onHoldEndTeam.RemoveListener(OnHoldEndTeam);
            linkedInteractable.onHoldCanceledTeam.RemoveListener(OnHoldCanceledTeam);
            _subscribed = false;
        }
    }

    /// <summary>
    /// A server broadcasts directly; any other peer asks the server, which then sends the RPC to
    /// every peer, itself included.
    /// </summary>
    public void OnHoldStartTeam(PlayerTeam team)
    {
        if (IsServer)
        {
            PlayHoldSoundClientRpc();
        }
        else
        {
            RequestStartHoldSoundRpc(team);
        }
    }

    public void OnHoldEndTeam(PlayerTeam team)
    {
    }

    public void OnHoldCanceledTeam(PlayerTeam team)
    {
        if (IsServer)
        {
            StopHoldSoundClientRpc();
        }
        else
        {
            RequestStopHoldSoundRpc(team);
        }
    }

    /// <summary>
    /// Only the new value matters, since ApplyActivationState ignores false.
    /// </summary>
    private void OnActivatedChanged(bool previous, bool current)
    {
        ApplyActivationState(current, _activatedTeam.Value);
    }

    private void ApplyActivationState(bool activated, PlayerTeam team)
    {
        if (!activated)
        {
            return;
        }
        // The quest event is raised only on peers whose local player is on the team that activated
        // the shrine.
        if (team == PlayerGameDataManager.I.localPlayerTeam) QuestEventBus.RaiseShrineActivated();

        // Gold popups are held back for half a second around the activation effects.
        PopUpsManager.I?.SuppressGoldPopup(0.5f);

        if (activateFeedback != null)
        {
            activateFeedback.PlayFeedbacks();
        }

        if (soundPlayerLoop != null) soundPlayerLoop.PlayManagedManual();
        
        // Once active, the shrine drops off the minimap on every peer.
        RemoveIcon();
    }

    [Rpc(SendTo.Everyone)]
    private void PlayHoldSoundClientRpc(RpcParams rpcParams = default)
    {
        if (soundPlayer == null)
        {
            soundPlayer = GetComponent<FmodSoundEventPlayer>();
        }

        soundPlayer?.PlayManagedManual();
    }

    [Rpc(SendTo.Everyone)]
    private void StopHoldSoundClientRpc(RpcParams rpcParams = default)
    {
        if (soundPlayer == null)
        {
            soundPlayer = GetComponent<FmodSoundEventPlayer>();
        }
        
        soundPlayer?.StopManual();
        soundPlayerLoop?.StopManual();
    }

    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void RequestStartHoldSoundRpc(PlayerTeam team)
    {
        PlayHoldSoundClientRpc();
    }

    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void RequestStopHoldSoundRpc(PlayerTeam team)
    {
        StopHoldSoundClientRpc();
    }

    // Server: the shrine is activated once, by team.
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void RequestActivateRpc(PlayerTeam team, RpcParams rpcParams = default)
    {
        // Later requests are ignored, so the first accepted team wins.
        if (_isActivated.Value)
        {
            return;
        }

        ulong sender = rpcParams.Receive.SenderClientId;
        // A request from the server's own id skips the check. A client on team A asking for team B
        // is dropped.
        if (sender != NetworkManager.ServerClientId && PlayerTeamResolver.ResolveTeam(NetworkManager, sender) != team)
        {
            return;
        }

        _activatedTeam.Value = team;
        _isActivated.Value = true;
    }

    public void PushToMinimap(Vector3 worldPosition, Color iconColor, float size)
    {
        MinimapController.I.AddStaticIcon(this, worldPosition, iconColor, size);
    }

    public void RemoveIcon()
    {
        MinimapController.I.RemoveStaticIcon(this);
    }

    /// <summary>
    /// Casts the integer straight to PlayerTeam and sends the request from any peer.
    /// </summary>
    public void ActivateShrineInt(int team)
    {
        RequestActivateRpc((PlayerTeam)team);
    }

    public void ActivateShrine(PlayerTeam team)
    {
        // Off the server this call does nothing; clients must go through ActivateShrineInt.
        if (!IsServer)
        {
            return;
        }

        RequestActivateRpc(team);
    }
}
