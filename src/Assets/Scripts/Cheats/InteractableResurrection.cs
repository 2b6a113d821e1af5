/*
 * Resurrection totem for a dead hero. Every peer learns the owning hero through
 * SetOwnerTeamClientRpc. A server-side interaction cancels that hero's pending respawn, hides the
 * timer and resurrects the unit. Either that interaction or the hero being resurrected another way
 * sets a replicated flag. Each peer reacts to the flag's change by unsubscribing, spawning the
 * resurrection effect and deactivating the totem.
 */
using Unity.Netcode;
using UnityEngine;

public class InteractableResurrection : MatchNetworkObject
{
    private readonly NetworkVariable<bool> _isActivated = new(
        false,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server
    );
    
    private Unit _owner;

    public override void OnNetworkDespawn()
    {
        base.OnNetworkDespawn();
        _isActivated.OnValueChanged -= OnValueChanged;
        Unit.playerCharacterResurrected -= OnResurrected;
    }

    protected override void OnMatchStarted()
    {
        base.OnMatchStarted();
        _isActivated.OnValueChanged += OnValueChanged;
        Unit.playerCharacterResurrected += OnResurrected;
    }

    public void OnInteractTeam()
    {
        if (!IsServer)
        {
            return;
        }

        // With no owner set, the totem is still consumed but nobody is resurrected.
        if (_owner)
        {
            PlayerRespawnManager.I.CancelRespawn(_owner);
            _owner.ServerSendRespawnTimer(0f, visible: false);
            _owner.ResurrectPlayerUnitRPC();
        }

        _isActivated.Value = true;
    }

    // The totem belongs to the dead hero of ownerTeam (set by ResurrectionModule on spawn).
    [Rpc(SendTo.Everyone)]
    public void SetOwnerTeamClientRpc(PlayerTeam ownerTeam)
    {
        _owner = PlayerGameDataManager.I.GetTeamHeroUnit(ownerTeam);
    }

    public void OnValueChanged(bool previousValue, bool newValue)
    {
        // Unsubscribes first, so the deactivation runs once per peer.
        _isActivated.OnValueChanged -= OnValueChanged;
        Unit.playerCharacterResurrected -= OnResurrected;
        VFXSpawner.I.SpawnVFX(VFXType.Resurrection, transform.position);
        gameObject.SetActive(false);
    }

    public void OnResurrected(Unit unit)
    {
        Debug.Log($"OnResurrected::{_owner}::{unit}");
        // Only the resurrection of this totem's owner consumes it.
        if (unit != _owner)
        {
            return;
        }
        
        if (!_isActivated.Value)
        {
            _isActivated.Value = true;
        }
    }
}
