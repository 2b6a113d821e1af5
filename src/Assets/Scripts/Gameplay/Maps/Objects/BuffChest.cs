using System;
using System.Collections;
using MoreMountains.Feedbacks;
using Unity.Netcode;
using UnityEngine;

[RequireComponent(typeof(NetworkObject))]
[DisallowMultipleComponent]
public partial class BuffChest : MatchNetworkObject, IMiniMapEntry
{
    public enum ChestType
    {
        Paid,
        Free
    }

    [SerializeField] private ChestType initialChestType;

    [SerializeField] private Color iconColor = Color.white;
    [SerializeField] private float iconSize = 8f;

    [SerializeField] private MMF_Player activateFeedbackPaid;
    [SerializeField] private MMF_Player activateFeedbackFree;
    [SerializeField] private GameObject PaidChestVisuals;
    [SerializeField] private GameObject FreeChestVisuals;

    [SerializeField] private PlayerInteractable interactable;
    [SerializeField] private TorreTo.Audio.FmodSoundEventPlayer soundPlayer;

    public static Action<PlayerTeam> ChestActivated;

    [SerializeField] private PlayerTeam defaultTeam;

    // Network state
    private readonly NetworkVariable<bool> _isActivated = new(false);
    private readonly NetworkVariable<PlayerTeam> _activatedTeam = new(PlayerTeam.Neutral);
    private readonly NetworkVariable<ChestType> _chestType = new(ChestType.Paid);

    private MMF_Player currentFeedback => _chestType.Value == ChestType.Paid
        ? activateFeedbackPaid
        : activateFeedbackFree;

    private bool _poolInitialized;

    public override void OnNetworkSpawn()
    {
        var wasInitialized = _poolInitialized;
        base.OnNetworkSpawn();
        if (wasInitialized)
            InitializeChest();
    }

    protected override void OnMatchStarted()
    {
        base.OnMatchStarted();
        _poolInitialized = true;
        InitializeChest();
    }

    private void InitializeChest()
    {
        soundPlayer =  GetComponent<TorreTo.Audio.FmodSoundEventPlayer>();
        interactable = GetComponent<PlayerInteractable>();

        _isActivated.OnValueChanged -= OnActivatedChanged;
        _isActivated.OnValueChanged += OnActivatedChanged;

        _chestType.OnValueChanged -= OnChestTypeChanged;
        _chestType.OnValueChanged += OnChestTypeChanged;

        if (IsServer)
        {
            _isActivated.Value = false;
            _activatedTeam.Value = PlayerTeam.Neutral;
            _chestType.Value = initialChestType;
        }

        SetState(_chestType.Value);
        
        GoldChestsManager.I.RegisterChest(this);
        
        PushToMinimap(transform.position, iconColor, iconSize);
    }

    public override void OnNetworkDespawn()
    {
        base.OnNetworkDespawn();
        _isActivated.OnValueChanged -= OnActivatedChanged;
        _chestType.OnValueChanged -= OnChestTypeChanged;
        RemoveIcon();
    }

    private void OnActivatedChanged(bool previous, bool current)
    {
    }

    private void OnChestTypeChanged(ChestType previous, ChestType current)
    {
        SetState(current);
    }

    private void SetState(ChestType type)
    {
        PaidChestVisuals.SetActive(type == ChestType.Paid);
        FreeChestVisuals.SetActive(type == ChestType.Free);
        if (type == ChestType.Free)
        {
            SetCost(0);
        }
    }

    public void SetCost(int cost)
    {
        if (_chestType.Value == ChestType.Free)
        {
            cost = 0;
        }
        interactable.SetCost(cost);
    }


    private void ApplyActivationState(bool activated, PlayerTeam team)
    {
        if (!activated) return;
        if (team == PlayerGameDataManager.I.localPlayerTeam) QuestEventBus.RaiseChestOpened(gameObject.scene.name);

        if (currentFeedback != null)
        {
            currentFeedback.PlayFeedbacks();
            if (team == PlayerGameDataManager.I.GetLocalPlayerUnit().Team)
            {
                soundPlayer.PlayManual();
            }
        }

        RemoveIcon();
        StartCoroutine(InvokeChestActivatedDelayed(team, 1));
    }

    private IEnumerator InvokeChestActivatedDelayed(PlayerTeam team, float delay)
    {
        yield return new WaitForSeconds(delay);
        ChestActivated?.Invoke(team);
    }

    public void Activate(PlayerTeam team)
    {
        if (!IsServer) return;
        RequestActivateRpc(team);
    }

    public void ChangeChestType(ChestType type)
    {
        RequestSetTypeRpc(type);
    }

    public void ChangeChestTypeInt(int type)
    {
        RequestSetTypeRpc((ChestType)type);
    }

    // Minimap API
    public void PushToMinimap(Vector3 worldPosition, Color iconColor, float size)
    {
        MinimapController.I.AddStaticIcon(this, worldPosition, iconColor, size);
    }

    public void RemoveIcon()
    {
        MinimapController.I.RemoveStaticIcon(this);
    }
}
