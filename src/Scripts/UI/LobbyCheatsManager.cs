/*
 * Component holding inspector settings for lobby cheats: an enable flag, a meta-currency amount
 * and an achievement name.
 */
using Esper.SputnikCheats;
using UnityEngine;
using SteamTools.Lobby;

public class LobbyCheatsManager : MonoBehaviour
{
    public bool IsEnabled;
    [SerializeField] private int metaCurrencyCheatAmount = 10000;
    [SerializeField] private string testAchievementApiName = "TEST_ACHIEVEMENT";

    void Update()
    {
    }

    bool _f3NextActionIsReset = false;
}
