/*
 * Puts a lobby profile card back to its configured default picture and name; both public handlers
 * route to the same private reset.
 */
using Heathen.SteamworksIntegration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Resets a lobby profile card to its default image and name.
/// </summary>
public class UILobbyProfileReset : MonoBehaviour {
    [SerializeField]
    private RawImage profileImage;
    [SerializeField]
    private TextMeshProUGUI playerNameText;
    [SerializeField]
    private Sprite defaultProfileSprite;
    [SerializeField]
    private string defaultPlayerName = "???";

    public void OnLobbyLeave(UserLobbyLeaveData leaveData) {
        ResetProfile();
    }

    public void OnSecondPlayerLeave() {
        ResetProfile();
    }

    private void ResetProfile() {
        // Only the sprite's texture is assigned, because the card shows a RawImage rather than an
        // Image.
        profileImage.texture = defaultProfileSprite.texture;
        playerNameText.text = defaultPlayerName;
    }
}
