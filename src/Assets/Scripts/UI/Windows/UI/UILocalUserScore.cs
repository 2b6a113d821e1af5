/*
 * Shows the local user's rank and score from the Solo SteamLeaderboardData, keeping the panel
 * transparent until the first lookup result arrives.
 */
using Heathen.SteamworksIntegration;
using TMPro;
using UnityEngine;

public class UILocalUserScore : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI leaderboardPosition;
    [SerializeField] private TextMeshProUGUI scoreText;
    [SerializeField] private CanvasGroup canvasGroup;
    [SerializeField] private SteamLeaderboardData soloLeaderboard;
    
    private void Awake()
    {
        canvasGroup.alpha = 0;
    }
    
    public void RefreshEntry()
    {
        // Without an assigned board or a valid handle nothing is requested, and the panel keeps
        // its current state.
        if (soloLeaderboard == null || !soloLeaderboard.Data.IsValid)
            return;

        soloLeaderboard.Data.GetUserEntry(0, (entry, ioError) =>
        {
            // On an I/O error or a missing entry, both texts show 0 and the panel is still
            // revealed.
            if (ioError || entry == null)
            {
                if (leaderboardPosition != null) leaderboardPosition.text = "0";
                if (scoreText != null) scoreText.text = "0";

                if (canvasGroup != null) canvasGroup.alpha = 1;
                return;
            }

            if (leaderboardPosition != null)
                leaderboardPosition.text = entry.Rank > 0 ? entry.Rank.ToString() : "-";

            if (scoreText != null)
                scoreText.text = entry.Score.ToString();

            if (canvasGroup != null) canvasGroup.alpha = 1;
        });
    }
}
