/*
 * Drives the lobby ready screen every frame from the Steam lobby data. It reads each member's
 * "Ready" metadata, fills up to four slots with the owner first, and toggles the ready checks,
 * invite, unready and navigation objects. When all members are ready it runs a local countdown,
 * and only the owner starts the game when it runs out. A one-seat lobby with the timer turned off
 * starts at once instead. A missing lobby, a missing member list or an empty list wipes every slot
 * and stops the countdown. Private flags carry state between frames, so ready status is refreshed
 * before the countdown step.
 */
using System;
using System.Linq;
using Heathen.SteamworksIntegration;
using TMPro;
using UnityEngine;

public class UILobbyReadyStateController : MonoBehaviour {
    // =====================================================
    // CONFIG
    // =====================================================

    public float GameStartCountdownTime = 5f;
    /// <summary>
    /// When false and the lobby has one seat, the game starts in the same frame that everyone is
    /// ready, with no timer shown.
    /// </summary>
    public bool ShowTimerInSoloLobby = false;

    public SteamLobbyData steamLobbyData;

    /// <summary>
    /// True only when MaxMembers is 1. Missing lobby data counts as not solo.
    /// </summary>
    private bool soloLobby =>
        steamLobbyData != null &&
        steamLobbyData.Data != null &&
        steamLobbyData.Data.MaxMembers == 1;


    [SerializeField] private GameObject player1readyCheck;
    [SerializeField] private GameObject player2readyCheck;
    [SerializeField] private GameObject player3readyCheck;
    [SerializeField] private GameObject player4readyCheck;
    [SerializeField] private GameObject UnreadyButton;
    [SerializeField] private GameObject startTimerParent;
    [SerializeField] private TextMeshProUGUI gameStartTimer;
    [SerializeField] private UILobbySteamController lobbySteamController;
    [SerializeField] private SteamUserData ownerUserData;
    [SerializeField] private SteamUserData guestUserData;
    [SerializeField] private SteamUserData player3UserData;
    [SerializeField] private SteamUserData player4UserData;
    [SerializeField] private GameObject inviteButton;
    [SerializeField] private GameObject readyStateGrid;
    [SerializeField] private GameObject backbuttonMainMenu;
    [SerializeField] private GameObject downButtonPanel;
    [SerializeField] private GameObject readyButton;

    private bool allPlayersReady;          // true when all lobby members are ready
    private bool countdownRunning;         // local countdown state
    /// <summary>
    /// Cleared only by StopCountdownAndResetTimer, so no second start can fire until someone
    /// becomes unready or the lobby data goes away.
    /// </summary>
    private bool gameStartTriggered;       // prevents triggering multiple times
    private float countdownRemaining;      // seconds left

    /// <summary>
    /// Ready is stored as a string. The comparison ignores case, so "true" counts, while any other
    /// value or an absent key means not ready.
    /// </summary>
    private bool IsReady(LobbyMemberData member)
        => string.Equals(member["Ready"], "True", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A MaxMembers of 0 or less is treated as 1. For example, with MaxMembers 4 this is false for
    /// three members and true from four on.
    /// </summary>
    private bool IsLobbyFilled(int memberCount)
    {
        if (steamLobbyData == null || steamLobbyData.Data == null) return false;

        var expected = Mathf.Max(1, steamLobbyData.Data.MaxMembers);
        return memberCount >= expected;
    }

    // =====================================================
    // API
    // =====================================================

    public void ResetMyReadyStatus()
    {
        if (steamLobbyData == null) return;

        // Writes the local member's metadata, which UpdateReadyStatus reads back on later frames
        // to show ready checks and the unready button.
        var myData = steamLobbyData.Data.Me;
        myData["Ready"] = "False";
    }
    public void InstantStart()
    {
        // Goes through the singleton and skips every ready check and owner check.
        UILobbySteamController.I.OnStartGame();
    }
    public void SetReady()
    {
        if (steamLobbyData == null) return;

        var myData = steamLobbyData.Data.Me;
        // Once every member's value reads True, the next Update sets allPlayersReady and starts
        // the countdown in that same frame.
        myData["Ready"] = "True";
    }

    /// <summary>
    /// Immediately hides all ready states and stops any countdown /
    /// all-ready logic. Does not talk to Steam.
    /// </summary>
    public void ResetLobbyStateFully()
    {
        allPlayersReady = false;

        // Clear ready checks
        SetReadyCheckForSlot(0, false);
        SetReadyCheckForSlot(1, false);
        SetReadyCheckForSlot(2, false);
        SetReadyCheckForSlot(3, false);

        // Hide the "Unready" button when no one is ready
        if (UnreadyButton != null)
            UnreadyButton.SetActive(false);

        if (inviteButton != null)
        {
            // With no lobby data soloLobby is false, so the invite button is shown here.
            inviteButton.SetActive(!soloLobby);
        }
        // Clear user data on all slots and hide them
        SetUserDataForSlot(0, null);
        SetUserDataForSlot(1, null);
        SetUserDataForSlot(2, null);
        SetUserDataForSlot(3, null);

        // Stop countdown and reset timer
        StopCountdownAndResetTimer();
    }

    // =====================================================
    // UNITY
    // =====================================================

    private void Update()
    {
        // Order matters, because the countdown step reads the allPlayersReady value that
        // UpdateReadyStatus sets in this same frame.
        UpdateReadyStatus();
        UpdateGameStartCountdown();
        var inLobby = steamLobbyData != null && steamLobbyData.Data != null;

        if (readyStateGrid != null)
            readyStateGrid.SetActive(inLobby);

        // Outside a lobby, the lower button panel takes the place of the back and ready buttons.
        backbuttonMainMenu.SetActive(inLobby);
        downButtonPanel.SetActive(!inLobby);
        readyButton.SetActive(inLobby);
    }

    // =====================================================
    // LOGIC
    // =====================================================

    private void UpdateReadyStatus()
    {
        if (steamLobbyData == null || steamLobbyData.Data == null)
        {
            ResetLobbyStateFully();
            return;
        }

        var members = steamLobbyData.Data.Members;
        if (members == null)
        {
            ResetLobbyStateFully();
            return;
        }

        // Members are enumerated once, so the count, ordering and lookups all use the same
        // snapshot.
        var list = members.ToList();
        int memberCount = list.Count;

        if (memberCount == 0)
        {
            ResetLobbyStateFully();
            return;
        }

        // Determine owner and "me"
        var ownerUser = steamLobbyData.Data.Owner.user;

        // Order so owner is first, rest follow
        var orderedList = list
            .OrderByDescending(m => m.user == ownerUser)
            .ToList();

        // If the local user is missing from the list, myMember stays default and iAmReady is
        // false, which hides the unready button.
        bool iAmInLobby = list.Any(m => m.user == steamLobbyData.Data.Me.user);
        var myMember = iAmInLobby
            ? list.First(m => m.user == steamLobbyData.Data.Me.user)
            : default;

        bool iAmReady = iAmInLobby && IsReady(myMember);

        // Per-slot updates
        for (int i = 0; i < 4; i++)
        {
            bool hasMemberForSlot = i < orderedList.Count;

            // Ready state
            SetReadyCheckForSlot(i, hasMemberForSlot && IsReady(orderedList[i]));

            // User data
            SetUserDataForSlot(i, hasMemberForSlot ? orderedList[i].user : (UserData?)null);
        }

        // Invite button only if space left
        if (inviteButton != null)
        {
            // Free space is measured against the card objects assigned in the inspector, not
            // against MaxMembers. For example, four cards and three members show the button, and
            // four members hide it.
            inviteButton.SetActive(!soloLobby && HasFreeUserDataSlots(memberCount));
        }

        // All players ready?
        bool newAllReady = list.All(IsReady);
        allPlayersReady = newAllReady;

        if (UnreadyButton != null)
        {
            UnreadyButton.SetActive(iAmReady);
        }

        // If not all ready, stop and reset the countdown
        if (!allPlayersReady)
        {
            // Runs every frame while anyone is unready, so the timer starts from its full length
            // the next time everyone is ready.
            StopCountdownAndResetTimer();
        }
    }

    private void UpdateGameStartCountdown()
    {
        if (steamLobbyData == null || steamLobbyData.Data == null || gameStartTimer == null)
            return;

        // If this is a 1-player lobby and we don't want to show the timer,
        // just hide it and start immediately when all are ready.
        if (soloLobby && !ShowTimerInSoloLobby)
        {
            // gameStartTriggered keeps OnStartGame from being called again on each later frame
            // while everyone stays ready.
            if (!allPlayersReady || gameStartTriggered)
                return;

            // Start immediately
            gameStartTriggered = true;
            countdownRunning = false;

            startTimerParent.SetActive(false);
            gameStartTimer.gameObject.SetActive(false);

            lobbySteamController.OnStartGame();
            return;
        }

        // Multi-player OR solo with countdown enabled:
        if (!allPlayersReady || gameStartTriggered)
            return;

        // Start local countdown if not running
        if (!countdownRunning)
        {
            // A negative setting is clamped to 0, so the countdown runs out on its first frame.
            countdownRemaining = Mathf.Max(0f, GameStartCountdownTime);
            countdownRunning = true;

            startTimerParent.SetActive(true);
            gameStartTimer.gameObject.SetActive(true);

            UpdateTimerText();
        }

        // Decrease local timer
        countdownRemaining -= Time.deltaTime;

        // Update visible time
        UpdateTimerText();

        // When it hits 0 → trigger start (owner only)
        if (countdownRemaining <= 0f)
        {
            gameStartTriggered = true;
            countdownRunning = false;

            // Every client counts down locally, but only the owner starts the game. It prefers the
            // serialized controller and falls back to the singleton.
            if (steamLobbyData.Data.Me.IsOwner)
            {
                if (lobbySteamController != null)
                {
                    lobbySteamController.OnStartGame();
                }
                else if (UILobbySteamController.I != null)
                {
                    UILobbySteamController.I.OnStartGame();
                }
            }
        }
    }

    private void UpdateTimerText()
    {
        // Rounding up means 4.2 seconds shows "00:05" and 0.3 shows "00:01". Negative values show
        // "00:00", and 65 seconds shows "01:05".
        int totalSeconds = Mathf.Max(0, Mathf.CeilToInt(countdownRemaining));
        int minutes = totalSeconds / 60;
        int seconds = totalSeconds % 60;

        // Example output: "00:04"
        gameStartTimer.text = $"{minutes:00}:{seconds:00}";
    }

    private void StopCountdownAndResetTimer()
    {
        countdownRunning = false;
        // Clearing this flag is what lets a new start happen after an unready and re-ready.
        gameStartTriggered = false;
        countdownRemaining = Mathf.Max(0f, GameStartCountdownTime);

        if (gameStartTimer != null)
        {
            gameStartTimer.gameObject.SetActive(false);
            // The label is refreshed while hidden, so it already holds the full time before it is
            // shown again.
            UpdateTimerText();
        }
        if (startTimerParent != null)
        {
            startTimerParent.SetActive(false);
        }
    }

    private void SetReadyCheckForSlot(int slotIndex, bool isReady)
    {
        // Any index outside 0 to 3 maps to null and is ignored, as is a slot whose object was not
        // assigned.
        var go = slotIndex switch
        {
            0 => player1readyCheck,
            1 => player2readyCheck,
            2 => player3readyCheck,
            3 => player4readyCheck,
            _ => null
        };

        if (go != null)
            go.SetActive(isReady);
    }

    private void SetUserDataForSlot(int slotIndex, UserData? userData)
    {
        var go = slotIndex switch
        {
            0 => ownerUserData,
            1 => guestUserData,
            2 => player3UserData,
            3 => player4UserData,
            _ => null
        };

        if (go == null) return;

        bool hasData = userData.HasValue;
        // A null argument clears the card to default data and hides it.
        go.Data = hasData ? userData.Value : default;
        go.gameObject.SetActive(hasData);
    }

    /// <summary>
    /// A slot counts only if its card object is assigned, so the total can be lower than four.
    /// </summary>
    private bool HasFreeUserDataSlots(int occupiedSlots)
    {
        // Count how many slot objects are configured
        int totalSlots = 0;
        if (ownerUserData != null) totalSlots++;
        if (guestUserData != null) totalSlots++;
        if (player3UserData != null) totalSlots++;
        if (player4UserData != null) totalSlots++;

        // If there are still unused slots, we can invite more users
        return occupiedSlots < totalSlots;
    }
}
