/*
 * Posts the local player's kill count, with a packed integer detail array, to the leaderboards,
 * but only after the statistics manager's local validator accepts it. The mode picks the solo
 * board or the other board, and the friends board is then posted to as well. The helper lookups
 * fall back to 0 on any failure.
 */
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using TorreTo;
using static SteamTools.Game;

public static class LeaderboardStatsUploader
{
    public static void Upload(PlayerStatisticsManager stats, bool isSinglePlayer)
    {
        if (stats == null) return;

        if (!stats.IsLocalLeaderboardSubmissionValid(out string validationError))
        {
            Debug.LogWarning($"[LeaderboardStatsUploader] Upload blocked by local validator: {validationError}");
            return;
        }

        int score = stats.GetLocalPlayerKills();
        int[] details = BuildDetails(stats);

        if (isSinglePlayer)
            Leaderboards.Solo.KeepBestUploadScore(score, details);
        else
            Leaderboards.Feet_Traveled.KeepBestUploadScore(score, details);

        Leaderboards.Friends.KeepBestUploadScore(score, details);
    }

    public static int[] BuildDetails(PlayerStatisticsManager stats)
    {
        var gameData = PlayerGameDataManager.I;
        int team = ResolveHeroIndex(gameData != null ? gameData.localPlayerTeam : PlayerTeam.Player1);
        int kills = stats.GetLocalPlayerKills();
        int upgrades = 0;
        foreach (var itemStat in stats.GetLocalPlayerItemLevelStats())
            upgrades += itemStat.Level;

        int sessionTime = ResolveSessionTime();
        var weapons = stats.GetLocalPlayerWeaponLevelStats();
        // Layout: [0] hero index, [1] kills, [2] summed item levels, [3] floored session time,
        // then one (name hash, level) pair per weapon.
        var details = new List<int>(4 + weapons.Count * 2)
        {
            team,
            kills,
            upgrades,
            sessionTime
        };

        for (int i = 0; i < weapons.Count; i++)
        {
            // Caps the array at 64 entries: the 4 header values leave room for 30 weapon pairs,
            // and a 31st pair is dropped because 64 + 2 > 64.
            if (details.Count + 2 > 64)
                break;

            details.Add(StableStringHash(weapons[i].Key.ToString()));
            details.Add(weapons[i].Level);
        }

        return details.ToArray();
    }

    private static int ResolveHeroIndex(PlayerTeam team)
    {
        try
        {
            var fm = FactionManager.I;
            if (fm == null) return 0;
            var faction = fm.GetTeamFaction(team);
            if (faction == null) return 0;
            var list = fm.AvailableFactions;
            for (int i = 0; i < list.Count; i++)
                if (list[i] == faction) return i;
        }
        catch {}
        // 0 also covers a missing manager or faction, a faction not in the list and any exception,
        // so it matches the first faction's index.
        return 0;
    }

    private static int ResolveSessionTime()
    {
        try
        {
            var timer = TorreTo.SessionTimerService.I;
            if (timer != null) return Mathf.FloorToInt(timer.ElapsedTime);
        }
        catch {}
        return 0;
    }

    public static int StableStringHash(string str)
    {
        if (string.IsNullOrEmpty(str)) return 0;
        // This is a rolling 31x hash seeded with 17 that wraps on overflow: "A" gives 17 * 31 + 65
        // = 592, and null or empty gives 0.
        int hash = 17;
        for (int i = 0; i < str.Length; i++)
        {
            char c = str[i];
            hash = hash * 31 + c;
        }
        return hash;
    }
}
