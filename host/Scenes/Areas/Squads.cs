using UnityEngine;

namespace GameHost
{
    // Squads area: the hero's squad (PlayerSquadCommander + SquadController), which the team's barracks fill (Base area).
    public sealed partial class GameAssets
    {
        partial void CreateSquads()
        {
            Hero.AddComponent<SquadController>();
            Hero.GetComponent<PlayerSquadCommander>().groundMask = LayerMask.GetMask("Terrain");
        }
    }
}
