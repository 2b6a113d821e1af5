using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Towers a hero can build: a reserve (the "Tower" currency) that refills by one every Stats.TowerCooldown seconds
/// while it is below Stats.MaxTowerReserve. The server owns the values.
/// </summary>
public class TowerBuilderModule : NetworkBehaviour, IUnitModule
{
    private readonly NetworkVariable<int> _reserve = new(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private readonly NetworkVariable<float> _cooldownLeft = new(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    private Unit _owner;

    public int CurrentTowerReserve => _reserve.Value;
    public bool IsCooldownStarted => _cooldownLeft.Value > 0f;
    public float TowerCooldownLeft => _cooldownLeft.Value;

    private int MaxReserve => _owner != null && _owner.Stats != null ? _owner.Stats.MaxTowerReserve : 0;

    public void Initialize(Unit owner)
    {
        _owner = owner;
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        if (IsServer)
        {
            _reserve.Value = MaxReserve;
            _cooldownLeft.Value = 0f;
        }
    }

    private void Update()
    {
        if (!IsServer) return;

        if (_reserve.Value >= MaxReserve)
        {
            _cooldownLeft.Value = 0f;
            return;
        }

        if (!IsCooldownStarted)
        {
            _cooldownLeft.Value = Mathf.Max(0.01f, _owner.Stats.TowerCooldown);
            return;
        }

        float left = _cooldownLeft.Value - Time.deltaTime;
        if (left > 0f)
        {
            _cooldownLeft.Value = left;
            return;
        }

        _reserve.Value++;
        _cooldownLeft.Value = 0f;
    }

    /// <summary>Server: adds towers to the reserve (may exceed the maximum).</summary>
    public void AddTowerReserve(int amount)
    {
        if (!IsServer) return;
        _reserve.Value += amount;
    }

    /// <summary>Server: takes one tower from the reserve; false when it is empty.</summary>
    public bool TrySpendTower()
    {
        if (!IsServer || _reserve.Value <= 0) return false;
        _reserve.Value--;
        return true;
    }
}
