using Unity.Netcode;

public partial class BuffChest
{
    // The server opens the chest once, for the team that activated it; clients follow the network state.
    [Rpc(SendTo.Server)]
    private void RequestActivateRpc(PlayerTeam team)
    {
        if (_isActivated.Value) return;
        _activatedTeam.Value = team;
        _isActivated.Value = true;
    }

    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void RequestSetTypeRpc(ChestType type)
    {
        _chestType.Value = type;
    }
}
