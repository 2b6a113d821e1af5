/// <summary>
/// Team of a unit, building or player. None: no team; Neutral: the world's mobs; Player1..Player4: the players,
/// who are allies of each other (GameManager.isAlly).
/// </summary>
public enum PlayerTeam
{
    None,
    Neutral,
    Player1,
    Player2,
    Player3,
    Player4
}
