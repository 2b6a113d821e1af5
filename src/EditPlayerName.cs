/*
 * Keeps the local player's display name in PlayerPrefs, under separate keys for the editor and for
 * builds, and sends it to LobbyManager whenever it is loaded or edited. Awake loads the saved
 * name, and Start wires an inline input window whose two callbacks both save the new name and
 * forward it.
 */
using System;
using UnityEngine;

public class EditPlayerName : MonoBehaviour
{
    private static string GetPlayerNameKey()
    {
        // Separate keys let the editor and a build keep different saved names.
        return Application.isEditor ? "PlayerName_Editor" : "PlayerName_Runtime";
    }

    [SerializeField] private TMPro.TextMeshProUGUI playerNameText;
    [SerializeField] private UI_InputWindow PlayerNameInputWindow;
    
    public event EventHandler OnNameChanged;
    
    private string playerName = "Player_Name";

    /// <summary>
    /// Whitelist passed to the input window: letters, digits and _ . , - only, so spaces are not in
    /// it.
    /// </summary>
    public static string NameAllowedCharacters = "abcdefghijklmnopqrstuvxywzABCDEFGHIJKLMNOPQRSTUVXYWZ_.,-0123456789";

    private static EditPlayerName instance;
    private bool isInitialized;

    public static EditPlayerName Instance
    {
        get
        {
            // Falls back to a scene search, including inactive objects, when this is read before
            // Awake has run.
            if (instance == null) instance = FindAnyObjectByType<EditPlayerName>(FindObjectsInactive.Include);
            return instance;
        }
    }

    private void Awake()
    {
        instance = this;
        Initialize();
    }

    private void Initialize()
    {
        if (isInitialized) return;
        isInitialized = true;

        playerName = PlayerPrefs.GetString(GetPlayerNameKey(), playerName);

        if (LobbyManager.Instance != null)
        {
            LobbyManager.Instance.UpdatePlayerName(GetPlayerName());
        }
    }

    void Start()
    {
        OnNameChanged += EditPlayerName_OnNameChanged;

        // Raising the event right after subscribing sends the loaded name to the lobby once at
        // startup.
        OnNameChanged?.Invoke(this, EventArgs.Empty);

        if (PlayerNameInputWindow != null)
        {
            // The two callbacks are identical: each saves the name to PlayerPrefs at once and
            // forwards it to the lobby.
            PlayerNameInputWindow.ConfigureInline(string.Empty, GetPlayerName(), NameAllowedCharacters, 20, name =>
            {
                PlayerPrefs.SetString(GetPlayerNameKey(), name);
                PlayerPrefs.Save();
                if (LobbyManager.Instance != null)
                {
                    LobbyManager.Instance.UpdatePlayerName(name);
                }
            }, name =>
            {
                PlayerPrefs.SetString(GetPlayerNameKey(), name);
                PlayerPrefs.Save();
                if (LobbyManager.Instance != null)
                {
                    LobbyManager.Instance.UpdatePlayerName(name);
                }
            }, true);
        }

        if (LobbyManager.Instance != null)
        {
            LobbyManager.Instance.UpdatePlayerName(GetPlayerName());
        }
    }

    private void EditPlayerName_OnNameChanged(object sender, EventArgs e)
    {
        if (LobbyManager.Instance != null)
        {
            LobbyManager.Instance.UpdatePlayerName(GetPlayerName());
        }
    }

    public string GetPlayerName()
    {
        // Re-reads PlayerPrefs on every call and caches the result in the field, so names saved by
        // the input callbacks are returned even though those callbacks never set playerName.
        return playerName = PlayerPrefs.GetString(GetPlayerNameKey(), playerName);
    }
}
