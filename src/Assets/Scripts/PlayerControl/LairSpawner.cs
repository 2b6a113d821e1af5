using Unity.Netcode;

/// <summary>
/// A lair the hero activates by holding its zone. When the hero leaves the zone, PlayerInteract cancels the
/// hold locally (ILairSpawnProgress) and tells the server with EndHoldRPC, which cancels it there too.
/// </summary>
public abstract class LairSpawner : NetworkBehaviour, ILairSpawnProgress
{
    public abstract void CancelHold();

    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    public void EndHoldRPC()
    {
        CancelHold();
    }
}
