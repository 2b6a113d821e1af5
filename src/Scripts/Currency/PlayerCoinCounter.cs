/*
 * Tracks a coin balance for each of four player teams in replicated network variables and mirrors
 * changes into the local player's coin UI and a static event. Every change to a balance runs on
 * the server: callers on a client go through server RPCs, and calls made before the object is
 * spawned are queued in pendingOps and replayed in OnNetworkSpawn. The server also charges a
 * level-based coin penalty whenever a player character dies. Per-team value-change handlers are
 * attached on spawn and removed on despawn.
 */
using Unity.Netcode;
using UnityEngine;

public partial class PlayerCoinCounter : MatchNetworkObject, IService
{
    public static PlayerCoinCounter I => ServiceLocator.I.GetService<PlayerCoinCounter>();

    public const float DefaultCoins = 10f;
    private PlayerGameDataManager gameManager;
    private UIManager uiManager;

    /// <summary>
    /// One replicated balance per team, each starting at DefaultCoins; in this class only the
    /// server-side logic methods assign their Value.
    /// </summary>
    private NetworkVariable<float> player1Coins = new NetworkVariable<float>(DefaultCoins);

    private NetworkVariable<float> player2Coins = new NetworkVariable<float>(DefaultCoins);

    private NetworkVariable<float> player3Coins = new NetworkVariable<float>(DefaultCoins);

    private NetworkVariable<float> player4Coins = new NetworkVariable<float>(DefaultCoins);

    // подія будь-яка зміна монет
    public static event System.Action<PlayerTeam, float, float> CoinsChanged;

    /// <summary>
    /// The handlers are kept in fields so that OnNetworkDespawn removes the same delegate instances
    /// it added; a new lambda would not match and would stay subscribed.
    /// </summary>
    private NetworkVariable<float>.OnValueChangedDelegate onPlayer1CoinsChanged;
    private NetworkVariable<float>.OnValueChangedDelegate onPlayer2CoinsChanged;
    private NetworkVariable<float>.OnValueChangedDelegate onPlayer3CoinsChanged;
    private NetworkVariable<float>.OnValueChangedDelegate onPlayer4CoinsChanged;

    /// <summary>
    /// A coin request made before spawn, held until OnNetworkSpawn replays it; IsSpend chooses
    /// SpendCoins over AddCoins.
    /// </summary>
    private struct CoinOp
    {
        public PlayerTeam Team;
        public float Amount;
        public bool IsSpend;
    }

    private readonly System.Collections.Generic.List<CoinOp> pendingOps = new System.Collections.Generic.List<CoinOp>();

    private void OnEnable()
    {
        // Subscribes to a static event, so every enabled instance hears each character death, on
        // server and clients alike.
        Unit.playerCharacterDied += OnPlayerUnitDied;
    }

    private void OnDisable()
    {
        Unit.playerCharacterDied -= OnPlayerUnitDied;
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        gameManager = PlayerGameDataManager.I;
        uiManager = UIManager.I;
        // The library passes (previous, current), but OnCoinsChanged takes the new value first, so
        // the lambdas swap them.
        onPlayer1CoinsChanged = (oldV, newV) => OnCoinsChanged(PlayerTeam.Player1, newV, oldV);
        onPlayer2CoinsChanged = (oldV, newV) => OnCoinsChanged(PlayerTeam.Player2, newV, oldV);
        onPlayer3CoinsChanged = (oldV, newV) => OnCoinsChanged(PlayerTeam.Player3, newV, oldV);
        onPlayer4CoinsChanged = (oldV, newV) => OnCoinsChanged(PlayerTeam.Player4, newV, oldV);
        player1Coins.OnValueChanged += onPlayer1CoinsChanged;
        player2Coins.OnValueChanged += onPlayer2CoinsChanged;
        player3Coins.OnValueChanged += onPlayer3CoinsChanged;
        player4Coins.OnValueChanged += onPlayer4CoinsChanged;
        // By now IsSpawned is true, so the replayed calls take the server or RPC path instead of
        // queuing again; spend amounts came in as ints, so the cast back loses nothing.
        if (pendingOps.Count > 0)
        {
            foreach (var op in pendingOps)
            {
                if (op.IsSpend)
                {
                    SpendCoins(op.Team, (int)op.Amount);
                }
                else
                {
                    AddCoins(op.Team, op.Amount);
                }
            }
            pendingOps.Clear();
        }
        // Pushes the current balance to the UI once, so the display is right even if no
        // value-change callback fires after spawn.
        RefreshLocalTeamUI();
    }
    public override void OnNetworkDespawn()
    {
        player1Coins.OnValueChanged -= onPlayer1CoinsChanged;
        player2Coins.OnValueChanged -= onPlayer2CoinsChanged;
        player3Coins.OnValueChanged -= onPlayer3CoinsChanged;
        player4Coins.OnValueChanged -= onPlayer4CoinsChanged;
        base.OnNetworkDespawn();
    }

    private void OnPlayerUnitDied(Unit deadUnit)
    {
        // Only the server charges the penalty, so clients that receive the same death event do not
        // send extra spend requests.
        if (!IsServer)
        {
            return;
        }

        if (!deadUnit.isPlayerCharacter)
        {
            return;
        }

        PlayerTeam team = deadUnit.Team;
        int levelValue = PlayerGameDataManager.I.GetPlayerLevel(team);
        // Penalty is round(sqrt(level / 2) * DefaultCoins): level 8 gives sqrt(4) * 10 = 20, level
        // 1 gives round(7.07) = 7, level 0 gives 0 and is skipped.
        int amount = Mathf.RoundToInt(Mathf.Sqrt(levelValue / 2f) * DefaultCoins);
        if (amount <= 0)
        {
            return;
        }
        SpendCoins(team, amount);
    }
    private void OnCoinsChanged(PlayerTeam team, float newValue, float oldValue)
    {
        // UI and gold popup are for the local team only, and the popup appears only on a gain,
        // showing the difference (e.g. 10 to 15 shows 5).
        if (team == gameManager.localPlayerTeam)
        {
            uiManager.UpdateCoinCount(newValue);
            if (newValue > oldValue)
            {
                PopUpsManager.I.SpawnGoldNumber(gameManager.GetTeamHeroUnit(team).transform, newValue - oldValue);
            }
        }

        // Raised for every team on every peer where the variable changes.
        CoinsChanged?.Invoke(team, newValue, oldValue);
    }

    public float GetLocalPlayerCoins()
    {
        // Falls back to the service lookup so this works before OnNetworkSpawn has cached the
        // manager.
        if (gameManager == null)
        {
            gameManager = PlayerGameDataManager.I;
        }
        PlayerTeam team = gameManager.localPlayerTeam;
        return GetCoins(team);
    }

    public float GetPlayersCoins(PlayerTeam team) => GetCoins(team);

    private void RefreshLocalTeamUI()
    {
        // Before spawn both references are null, so the call does nothing.
        if (gameManager == null || uiManager == null)
        {
            return;
        }

        PlayerTeam localTeam = gameManager.localPlayerTeam;
        uiManager.UpdateCoinCount(GetCoins(localTeam));
    }

    public float GetCoins(PlayerTeam team)
    {
        if (TryGetTeamCoinsVar(team, out var coinsVar))
        {
            return coinsVar.Value;
        }

        // An unknown team therefore passes the balance check in TrySpendCoins, and the server
        // logic then finds no variable and changes nothing.
        return int.MaxValue; // Return a default high value for invalid teams
    }

    public void AddCoins(PlayerTeam team, float amount)
    {
        if (amount <= 0)
        {
            return;
        }

        // Not yet spawned: the add is queued and applied by OnNetworkSpawn.
        if (!IsSpawned)
        {
            pendingOps.Add(new CoinOp { Team = team, Amount = amount, IsSpend = false });
            return;
        }

        // The server writes the variable directly; a client asks the server to do it.
        if (IsServer)
        {
            AddCoinsServerLogic(team, amount);
        }
        else
        {
            AddCoinsServerRpc(team, amount);
        }
    }

    public void SpendCoins(PlayerTeam team, int amount)
    {
        if (amount <= 0)
        {
            return;
        }

        if (!IsSpawned)
        {
            pendingOps.Add(new CoinOp { Team = team, Amount = amount, IsSpend = true });
            return;
        }

        if (IsServer)
        {
            SpendCoinsServerLogic(team, amount);
        }
        else
        {
            SpendCoinsServerRpc(team, amount);
        }
    }

    /// <summary>
    /// Checks the balance as this peer currently sees it, then spends; a non-positive amount counts
    /// as success and spends nothing.
    /// </summary>
    public bool TrySpendCoins(PlayerTeam team, int amount)
    {
        if (amount <= 0)
        {
            return true;
        }

        float current = GetCoins(team);
        if (current < amount)
        {
            return false;
        }

        // Відкладений запис: щойно зняли монети, але реальна дія
        // чекає на OnNetworkSpawn
        if (!IsSpawned)
        {
            pendingOps.Add(new CoinOp { Team = team, Amount = amount, IsSpend = true });
            return true;
        }

        // SpendCoins handles the server or RPC routing.
        SpendCoins(team, amount);
        return true;
    }



    /// <summary>
    /// Server only
    /// </summary>
    private void AddCoinsServerLogic(PlayerTeam team, float amount)
    {
        if (!TryGetTeamCoinsVar(team, out var coinsVar))
        {
            return;
        }

        coinsVar.Value = coinsVar.Value + amount;
    }

    /// <summary>
    /// Server only
    /// </summary>
    private void SpendCoinsServerLogic(PlayerTeam team, float amount)
    {
        if (amount <= 0f)
        {
            return;
        }

        if (!TryGetTeamCoinsVar(team, out var coinsVar))
        {
            return;
        }

        float current = coinsVar.Value;
        // An already empty balance is left as is.
        if (current <= 0f)
        {
            return;
        }

        float spend = amount;
        float newValue = current - spend;

        // The balance never goes below zero: 5 coins minus a 7-coin spend stores 0.
        if (newValue < 0f)
        {
            newValue = 0f;
        }

        coinsVar.Value = newValue;
    }

    private bool TryGetTeamCoinsVar(PlayerTeam team, out NetworkVariable<float> coinsVar)
    {
        // Only the four player teams have a balance; any other value returns false with a null
        // variable.
        switch (team)
        {
            case PlayerTeam.Player1:
                coinsVar = player1Coins;
                return true;
            case PlayerTeam.Player2:
                coinsVar = player2Coins;
                return true;
            case PlayerTeam.Player3:
                coinsVar = player3Coins;
                return true;
            case PlayerTeam.Player4:
                coinsVar = player4Coins;
                return true;
            default:
                coinsVar = null;
                return false;
        }
    }
}
