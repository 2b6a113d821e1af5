using Unity.Collections;
using Unity.Netcode;

public partial class PlayerStatisticsManager
{
    // Damage and kills counted on a client are reported here and applied by the server.
    [ServerRpc(RequireOwnership = false)]
    private void AddDamageServerRpc(PlayerTeam team, FixedString128Bytes sourceName, float amount)
    {
        AddDamageServerLogic(team, sourceName, amount);
    }

    [ServerRpc(RequireOwnership = false)]
    private void AddKillServerRpc(PlayerTeam team, int amount)
    {
        AddKillServerLogic(team, amount);
    }
}
