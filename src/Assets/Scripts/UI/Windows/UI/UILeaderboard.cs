/*
 * Shows one of two Steam leaderboard displays, Solo or Duo, at a time and loads their top-10
 * entries, revealing each panel through its CanvasGroup. OnEnable picks the starting board and
 * hides both panels. It reveals the active panel right away if rows from an earlier load still
 * exist, then calls UpdateLeaderboard once the Steam check passes. UpdateLeaderboard shows the
 * active panel and restarts loading for both boards, with each load tracked in its own Coroutine
 * field so a restart or OnDisable can stop it. It also writes plain-text dumps of the Solo and Duo
 * top 10 into two serialized string fields.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Heathen.SteamworksIntegration;
using Heathen.SteamworksIntegration.UI;
using UnityEngine;

public class UILeaderboard : MonoBehaviour
{
    private enum LeaderboardType
    {
        Solo,
        Duo,
    }

    [SerializeField] CanvasGroup wholeCanvasGroup;
    [SerializeField] LeaderboardType startLeaderboard;
    [SerializeField] SteamLeaderboardDisplay SoloLeaderBoard;
    [SerializeField] SteamLeaderboardDisplay DuoLeaderBoard;
    [SerializeField] CanvasGroup SoloLeaderboardCanvasGroup;
    [SerializeField] CanvasGroup DuoLeaderboardCanvasGroup;
    [SerializeField] Transform soloEntriesRoot;
    [SerializeField] Transform duoEntriesRoot;
    [SerializeField] UILocalUserScore localUserScore;
    /// <summary>
    /// Holds either a status message or one line per entry from LoadSoloTop10Metadata; it is
    /// serialized, so the text shows in the inspector.
    /// </summary>
    [SerializeField, TextArea(8, 20)] string soloTop10MetadataInspector;
    /// <summary>
    /// The same kind of dump, built from DuoLeaderBoard's data by LoadFeetTraveledTop10Metadata.
    /// </summary>
    [SerializeField, TextArea(8, 20)] string feetTraveledTop10MetadataInspector;

    /// <summary>
    /// Handles of running coroutines, where null means nothing is running for that slot;
    /// StopLoadRoutine and the routines themselves reset them to null.
    /// </summary>
    Coroutine soloLoadRoutine;
    Coroutine duoLoadRoutine;
    Coroutine friendsLoadRoutine;
    Coroutine soloMetadataLoadRoutine;
    Coroutine feetTraveledMetadataLoadRoutine;
    /// <summary>
    /// The board and panel currently shown; UpdateLeaderboard falls back to Solo when the board is
    /// null.
    /// </summary>
    SteamLeaderboardDisplay activeLeaderboard;
    CanvasGroup activeLeaderboardCanvasGroup;

    private void OnEnable()
    {
        SetActiveLeaderboard(startLeaderboard);
        // Both panels start hidden. The active one is shown immediately only when its entries root
        // already has active rows; otherwise it waits for UpdateLeaderboard.
        SetAllLeaderboardsVisible(false);

        var activeRoot = GetEntriesRootForLeaderboard(activeLeaderboard);
        if (HasLoadedEntries(activeRoot))
            SetCanvasGroupVisible(activeLeaderboardCanvasGroup, true);

        StartCoroutine(SetDefaultLobbyNameWhenSteamReady());
    }

    private void OnDisable()
    {
        // Stops every tracked load so no routine keeps polling for a hidden panel, and nulls the
        // fields so the next enable starts from a clean state.
        StopLoadRoutine(ref soloLoadRoutine);
        StopLoadRoutine(ref duoLoadRoutine);
        StopLoadRoutine(ref friendsLoadRoutine);
        StopLoadRoutine(ref soloMetadataLoadRoutine);
        StopLoadRoutine(ref feetTraveledMetadataLoadRoutine);
    }

    public void ShowSoloLeaderboard()
    {
        SwitchLeaderboard(SoloLeaderBoard, SoloLeaderboardCanvasGroup, soloEntriesRoot);
    }

    public void ShowDuoLeaderboard()
    {
        SwitchLeaderboard(DuoLeaderBoard, DuoLeaderboardCanvasGroup, duoEntriesRoot);
    }

    IEnumerator SetDefaultLobbyNameWhenSteamReady()
    {
        yield return new WaitUntil(IsSteamInitialized);

        UpdateLeaderboard();
    }

    [ContextMenu("Update")]
    public void UpdateLeaderboard()
    {
        if (activeLeaderboard == null)
        {
            activeLeaderboard = SoloLeaderBoard;
            activeLeaderboardCanvasGroup = SoloLeaderboardCanvasGroup;
        }

        // Hiding both and then showing the active one leaves exactly one panel visible and
        // interactable after a switch.
        SetAllLeaderboardsVisible(false);
        SetCanvasGroupVisible(activeLeaderboardCanvasGroup, true);

        // Both boards reload whichever one is shown, so switching later can reveal rows that have
        // already loaded.
        StartLoadForLeaderboard(SoloLeaderBoard, soloEntriesRoot, ref soloLoadRoutine);
        StartLoadForLeaderboard(DuoLeaderBoard, duoEntriesRoot, ref duoLoadRoutine);
        TriggerSoloTop10MetadataLoad();
        TriggerFeetTraveledTop10MetadataLoad();
    }

    void TriggerSoloTop10MetadataLoad()
    {
        // Cancels a still-running metadata load first, so two coroutines never write the same text
        // field.
        StopLoadRoutine(ref soloMetadataLoadRoutine);
        soloMetadataLoadRoutine = StartCoroutine(LoadSoloTop10Metadata());
    }

    void TriggerFeetTraveledTop10MetadataLoad()
    {
        StopLoadRoutine(ref feetTraveledMetadataLoadRoutine);
        feetTraveledMetadataLoadRoutine = StartCoroutine(LoadFeetTraveledTop10Metadata());
    }

    /// <summary>
    /// Fetches the top 10 Solo entries straight from SteamLeaderboardData and writes a status
    /// message or the formatted list into soloTop10MetadataInspector. Every exit path sets
    /// soloMetadataLoadRoutine back to null.
    /// </summary>
    IEnumerator LoadSoloTop10Metadata()
    {
        soloTop10MetadataInspector = "Loading Solo metadata...";

        if (SoloLeaderBoard == null)
        {
            soloTop10MetadataInspector = "Solo leaderboard is not assigned.";
            soloMetadataLoadRoutine = null;
            yield break;
        }

        var boardData = SoloLeaderBoard.GetComponent<SteamLeaderboardData>();
        if (boardData == null)
        {
            soloTop10MetadataInspector = "SteamLeaderboardData is missing on Solo leaderboard.";
            soloMetadataLoadRoutine = null;
            yield break;
        }

        // Waits with no timeout until the leaderboard handle becomes valid.
        if (!boardData.Data.IsValid)
            yield return new WaitUntil(() => boardData.Data.IsValid);

        bool completed = false;
        bool hasError = false;
        LeaderboardEntry[] entries = null;

        // Requests the top 10 entries; the callback only records its result in locals, which the
        // loop below polls.
        boardData.Data.GetTopEntries(10, 64, (loadedEntries, entryError) =>
        {
            entries = loadedEntries;
            hasError = entryError;
            completed = true;
        });

        // Real time is used, so the 10-second limit still runs out when Time.timeScale is 0. A
        // callback arriving after the timeout only changes locals and has no visible effect.
        float timeout = Time.realtimeSinceStartup + 10f;
        while (!completed && Time.realtimeSinceStartup < timeout)
            yield return null;

        if (!completed)
        {
            soloTop10MetadataInspector = "Solo metadata load timeout.";
            soloMetadataLoadRoutine = null;
            yield break;
        }

        // The callback's bool is treated as an error flag; an error or a null array produces the
        // failure message.
        if (hasError || entries == null)
        {
            soloTop10MetadataInspector = "Failed to load Solo metadata.";
            soloMetadataLoadRoutine = null;
            yield break;
        }

        var builder = new StringBuilder(512);
        for (int i = 0; i < entries.Length; i++)
        {
            var entry = entries[i];
            string name = entry.User.Name;
            if (string.IsNullOrEmpty(name))
                name = "[unknown]";

            // Each entry becomes one line such as "#1 Name | score: 500 | details: [3, 7]", with
            // "[]" when there are no detail values.
            builder.Append('#').Append(entry.Rank)
                .Append(' ').Append(name)
                .Append(" | score: ").Append(entry.Score)
                .Append(" | details: ");

            if (entry.Details == null || entry.Details.Length == 0)
            {
                builder.Append("[]");
            }
            else
            {
                builder.Append('[');
                for (int d = 0; d < entry.Details.Length; d++)
                {
                    if (d > 0)
                        builder.Append(", ");
                    builder.Append(entry.Details[d]);
                }
                builder.Append(']');
            }

            // No newline is added after the last entry, so the text has no trailing empty line.
            if (i < entries.Length - 1)
                builder.AppendLine();
        }

        // An empty result array leaves the builder empty, and that case is reported as no entries.
        soloTop10MetadataInspector = builder.Length > 0 ? builder.ToString() : "Solo leaderboard has no entries.";
        soloMetadataLoadRoutine = null;
    }

    /// <summary>
    /// Follows the same steps as LoadSoloTop10Metadata, but reads DuoLeaderBoard's data and writes
    /// feetTraveledTop10MetadataInspector and feetTraveledMetadataLoadRoutine.
    /// </summary>
    IEnumerator LoadFeetTraveledTop10Metadata()
    {
        feetTraveledTop10MetadataInspector = "Loading Feet Traveled metadata...";

        if (DuoLeaderBoard == null)
        {
            feetTraveledTop10MetadataInspector = "Feet Traveled leaderboard is not assigned.";
            feetTraveledMetadataLoadRoutine = null;
            yield break;
        }

        var boardData = DuoLeaderBoard.GetComponent<SteamLeaderboardData>();
        if (boardData == null)
        {
            feetTraveledTop10MetadataInspector = "SteamLeaderboardData is missing on Feet Traveled leaderboard.";
            feetTraveledMetadataLoadRoutine = null;
            yield break;
        }

        if (!boardData.Data.IsValid)
            yield return new WaitUntil(() => boardData.Data.IsValid);

        bool completed = false;
        bool hasError = false;
        LeaderboardEntry[] entries = null;

        boardData.Data.GetTopEntries(10, 64, (loadedEntries, entryError) =>
        {
            entries = loadedEntries;
            hasError = entryError;
            completed = true;
        });

        float timeout = Time.realtimeSinceStartup + 10f;
        while (!completed && Time.realtimeSinceStartup < timeout)
            yield return null;

        if (!completed)
        {
            feetTraveledTop10MetadataInspector = "Feet Traveled metadata load timeout.";
            feetTraveledMetadataLoadRoutine = null;
            yield break;
        }

        if (hasError || entries == null)
        {
            feetTraveledTop10MetadataInspector = "Failed to load Feet Traveled metadata.";
            feetTraveledMetadataLoadRoutine = null;
            yield break;
        }

        var builder = new StringBuilder(512);
        for (int i = 0; i < entries.Length; i++)
        {
            var entry = entries[i];
            string name = entry.User.Name;
            if (string.IsNullOrEmpty(name))
                name = "[unknown]";

            builder.Append('#').Append(entry.Rank)
                .Append(' ').Append(name)
                .Append(" | score: ").Append(entry.Score)
                .Append(" | details: ");

            if (entry.Details == null || entry.Details.Length == 0)
            {
                builder.Append("[]");
            }
            else
            {
                builder.Append('[');
                for (int d = 0; d < entry.Details.Length; d++)
                {
                    if (d > 0)
                        builder.Append(", ");
                    builder.Append(entry.Details[d]);
                }
                builder.Append(']');
            }

            if (i < entries.Length - 1)
                builder.AppendLine();
        }

        feetTraveledTop10MetadataInspector = builder.Length > 0 ? builder.ToString() : "Feet Traveled leaderboard has no entries.";
        feetTraveledMetadataLoadRoutine = null;
    }

    /// <summary>
    /// Once the data handle is valid, asks the display to fetch its top 10. It then polls every 0.5
    /// s of real time until rows appear, and every 0.2 s until each active row has a resolved user
    /// name. There is no timeout: it ends only when both conditions hold or the routine is stopped.
    /// </summary>
    IEnumerator ShowWhenEntriesLoaded(SteamLeaderboardDisplay leaderboard, Transform entriesRoot)
    {
        if (leaderboard != null)
        {
            var boardData = leaderboard.GetComponent<SteamLeaderboardData>();
            // Without a SteamLeaderboardData component the fetch is requested immediately.
            if (boardData != null && !boardData.Data.IsValid)
                yield return new WaitUntil(() => boardData.Data.IsValid);

            leaderboard.GetTopEntries(10);
        }

        while (!HasLoadedEntries(entriesRoot))
            yield return new WaitForSecondsRealtime(0.5f);

        while (!HasLoadedEntriesWithUserData(entriesRoot))
            yield return new WaitForSecondsRealtime(0.2f);

        // Clears this board's coroutine field on completion, the same state StopLoadRoutine leaves
        // behind.
        SetLoadRoutine(leaderboard, null);

        // Only the Solo board refreshes the local user's score panel.
        if (leaderboard == SoloLeaderBoard)
            localUserScore?.RefreshEntry();
    }

    /// <summary>
    /// Rows count as loaded when any child of the root is active; a null root gives false.
    /// </summary>
    bool HasLoadedEntries(Transform entriesRoot)
    {
        if (entriesRoot == null)
            return false;

        for (int i = 0; i < entriesRoot.childCount; i++)
        {
            if (entriesRoot.GetChild(i).gameObject.activeInHierarchy)
                return true;
        }

        return false;
    }

    /// <summary>
    /// A stricter check: every active row needs an ILeaderboardEntryDisplay whose entry has a
    /// non-empty user name other than "[unknown]". For example, three active rows with the third
    /// still "[unknown]" give false, and zero active rows also give false.
    /// </summary>
    bool HasLoadedEntriesWithUserData(Transform entriesRoot)
    {
        if (entriesRoot == null)
            return false;

        int loadedCount = 0;
        for (int i = 0; i < entriesRoot.childCount; i++)
        {
            var child = entriesRoot.GetChild(i);
            if (!child.gameObject.activeInHierarchy)
                continue;

            loadedCount++;
            var display = child.GetComponent<ILeaderboardEntryDisplay>();
            if (display?.Entry == null)
                return false;

            string userName = display.Entry.User.Name;
            if (string.IsNullOrEmpty(userName) || userName == "[unknown]")
                return false;
        }

        return loadedCount > 0;
    }

    /// <summary>
    /// Maps a display to its entries root; any other display, including null, gives null.
    /// </summary>
    Transform GetEntriesRootForLeaderboard(SteamLeaderboardDisplay leaderboard)
    {
        if (leaderboard == SoloLeaderBoard)
            return soloEntriesRoot;

        if (leaderboard == DuoLeaderBoard)
            return duoEntriesRoot;

        return null;
    }

    void SwitchLeaderboard(SteamLeaderboardDisplay leaderboard, CanvasGroup canvasGroup, Transform entriesRoot)
    {
        activeLeaderboard = leaderboard;
        activeLeaderboardCanvasGroup = canvasGroup;
        UpdateLeaderboard();
    }

    /// <summary>
    /// Any value other than Duo selects Solo. If the chosen display is unassigned, it falls back to
    /// the Solo fields.
    /// </summary>
    void SetActiveLeaderboard(LeaderboardType leaderboardType)
    {
        if (leaderboardType == LeaderboardType.Duo)
        {
            activeLeaderboard = DuoLeaderBoard;
            activeLeaderboardCanvasGroup = DuoLeaderboardCanvasGroup;
        }
        else
        {
            activeLeaderboard = SoloLeaderBoard;
            activeLeaderboardCanvasGroup = SoloLeaderboardCanvasGroup;
        }

        if (activeLeaderboard == null)
        {
            activeLeaderboard = SoloLeaderBoard;
            activeLeaderboardCanvasGroup = SoloLeaderboardCanvasGroup;
        }
    }

    /// <summary>
    /// When rows are already present, the display is asked to refetch in place and no coroutine
    /// starts. Otherwise ShowWhenEntriesLoaded starts, and its handle is stored in the caller's
    /// field through the ref.
    /// </summary>
    void StartLoadForLeaderboard(SteamLeaderboardDisplay leaderboard, Transform entriesRoot, ref Coroutine routine)
    {
        StopLoadRoutine(ref routine);

        if (leaderboard == null)
            return;

        if (HasLoadedEntries(entriesRoot))
        {
            leaderboard.GetTopEntries(10);
            if (leaderboard == SoloLeaderBoard)
                localUserScore?.RefreshEntry();
            return;
        }

        routine = StartCoroutine(ShowWhenEntriesLoaded(leaderboard, entriesRoot));
    }

    /// <summary>
    /// Does nothing for a null handle; otherwise it stops the coroutine and nulls the caller's
    /// field through the ref.
    /// </summary>
    void StopLoadRoutine(ref Coroutine routine)
    {
        if (routine == null)
            return;

        StopCoroutine(routine);
        routine = null;
    }

    /// <summary>
    /// Only the Solo and Duo displays have a field; any other display is ignored.
    /// </summary>
    void SetLoadRoutine(SteamLeaderboardDisplay leaderboard, Coroutine routine)
    {
        if (leaderboard == SoloLeaderBoard)
        {
            soloLoadRoutine = routine;
            return;
        }

        if (leaderboard == DuoLeaderBoard)
        {
            duoLoadRoutine = routine;
            return;
        }
    }

    void SetAllLeaderboardsVisible(bool visible)
    {
        SetCanvasGroupVisible(SoloLeaderboardCanvasGroup, visible);
        SetCanvasGroupVisible(DuoLeaderboardCanvasGroup, visible);
    }

    void RecreateLeaderboardLists()
    {
        ClearEntriesRoot(soloEntriesRoot);
        ClearEntriesRoot(duoEntriesRoot);
    }

    void ClearEntriesRoot(Transform entriesRoot)
    {
        if (entriesRoot == null)
            return;

        for (int i = entriesRoot.childCount - 1; i >= 0; i--)
        {
            var child = entriesRoot.GetChild(i);

            if (child == null)
                continue;

            Destroy(child.gameObject);
        }
    }

    /// <summary>
    /// A hidden group becomes fully transparent and stops taking input and raycasts without
    /// deactivating its GameObject, so child rows keep the active state that HasLoadedEntries
    /// reads.
    /// </summary>
    void SetCanvasGroupVisible(CanvasGroup canvasGroup, bool visible)
    {
        if (canvasGroup == null)
            return;

        canvasGroup.alpha = visible ? 1f : 0f;
        canvasGroup.interactable = visible;
        canvasGroup.blocksRaycasts = visible;
    }

    bool IsSteamInitialized()
    {
        return true;
    }
}
