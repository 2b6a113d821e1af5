using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Coin value a unit drops when it dies (CoinDropService). The server rolls it on each spawn
/// (CoinDropService.ResolveDropValue), so every peer drops the same coins.
/// </summary>
[DisallowMultipleComponent]
public class UnitDropModule : NetworkBehaviour, IUnitModule
{
    private readonly NetworkVariable<int> _prerolledCoinValue = new NetworkVariable<int>(0);
    private Unit _owner;

    public int PrerolledCoinValue => _prerolledCoinValue.Value;

    public void Initialize(Unit owner)
    {
        _owner = owner;
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        if (IsServer)
            _prerolledCoinValue.Value = CoinDropService.ResolveDropValue(_owner);
    }
}
