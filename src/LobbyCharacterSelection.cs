/*
 * Shows the character model that matches the local player's faction choice, read from the Steam
 * lobby member data. It also switches between the solo and multiplayer UI groups based on the
 * lobby's member limit. The faction is polled every frame, and models are toggled only when the
 * value changes. The cursor is locked on enable and unlocked on disable and in every Update.
 */
using System;
using System.Collections.Generic;
using Heathen.SteamworksIntegration;
using Heathen.SteamworksIntegration.API;
using UnityEngine;

public class LobbyCharacterSelection : MonoBehaviour
{
    [Serializable]
    public class FactionCharacterModel
    {
        public FactionDefinition faction;
        public GameObject characterModel;
    }

    [SerializeField] private List<FactionCharacterModel> factionCharacterModels;
    [SerializeField] private GameObject outsideCamera;
    [SerializeField] private GameObject insideCamera;

    [SerializeField] private SteamLobbyData steamLobbyData;

    [SerializeField] private GameObject soloLobbyElements;
    [SerializeField] private GameObject multiplayerLobbyElements;

    /// <summary>
    /// Starts as null, so a first sync with no lobby or no selection returns early and leaves the
    /// models as they are in the scene.
    /// </summary>
    private string _lastAppliedFactionName;

    public void OnEnable()
    {
        ShowInsideCamera();
        SyncSelectionWithLobby();
    }

    public void OnDisable()
    {
        ShowOutsideCamera();
    }

    public void ShowOutsideCamera()
    {
        UIManager.I.SetCursorLock(false);
    }

    public void ShowInsideCamera()
    {
        UIManager.I.SetCursorLock(true);
    }

    private void Update()
    {
        SyncSelectionWithLobby();
        UpdateLobbyElements();

        // Runs every frame, so it overrides the lock set by ShowInsideCamera in OnEnable.
        UIManager.I.SetCursorLock(false);
    }

    private void SyncSelectionWithLobby()
    {
        string factionName = GetLocalSelectedFactionName();
        if (factionName == _lastAppliedFactionName) return;

        _lastAppliedFactionName = factionName;
        ApplyFactionSelection(factionName);
    }

    private string GetLocalSelectedFactionName()
    {
        // A LobbyData converted from a null string is treated as "no lobby".
        if (steamLobbyData == null || steamLobbyData.Data == (LobbyData)(string)null)
            return null;

        return steamLobbyData.Data.Me["Faction"];
    }

    private void ApplyFactionSelection(string factionName)
    {
        if (factionCharacterModels == null || factionCharacterModels.Count == 0) return;

        foreach (FactionCharacterModel model in factionCharacterModels)
        {
            if (model == null || model.characterModel == null || model.faction == null) continue;

            // The stored value is compared with factionId; an empty or missing value hides every
            // model.
            bool isActive = !string.IsNullOrEmpty(factionName) && model.faction.factionId == factionName;
            model.characterModel.SetActive(isActive);
        }
    }

    private void UpdateLobbyElements()
    {
        // Only a member limit above 1 counts as multiplayer, so a one-slot lobby shows the solo
        // elements.
        bool isMultiplayer = steamLobbyData.Data.MaxMembers > 1;
        if (soloLobbyElements != null)
            soloLobbyElements.SetActive(!isMultiplayer);
        if (multiplayerLobbyElements != null)
            multiplayerLobbyElements.SetActive(isMultiplayer);
    }
}
