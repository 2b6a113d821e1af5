using Unity.Netcode;

public partial class PlayerCoinCounter
{
    // Client requests; the server applies them to the team's balance.
    [ServerRpc(RequireOwnership = false)]
    private void AddCoinsServerRpc(PlayerTeam team, float amount)
    {
        // RequireOwnership is false, so any client can change any team's coins here.
        AddCoinsServerLogic(team, amount);
    }

    [ServerRpc(RequireOwnership = false)]
    private void SpendCoinsServerRpc(PlayerTeam team, int amount)
    {
        SpendCoinsServerLogic(team, amount);
    }
}
