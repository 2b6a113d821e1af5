/*
 * End-to-end scene tests for the Lobby. They cover the title gate, language choice, player name
 * and menu navigation; hosting and joining over Steam or Unity Transport, including connection
 * approval with its Steam id mapping; the ready countdown that loads Mornfall with session data;
 * and the dev start paths. Each test loads the scene and steps the engine frame by frame. It then
 * checks objects, network state, player prefs and session data, and most require that no exception
 * was raised along the way. Obj, Click, Payload and PassTitle are also used by LobbyChoicesTests.
 */
using System;
using System.Linq;
using GameHost;
using Heathen.SteamworksIntegration;
using Heathen.SteamworksIntegration.StandIn;
using Netcode.Transports;
using TMPro;
using Unity.Cinemachine;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class LobbyTests : SceneTest
    {
        // The program's start: the game's static resets ([RuntimeInitializeOnLoadMethod]) run, as in Program.Main.
        public LobbyTests() => Engine.Boot(typeof(ServiceLocator).Assembly);

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects, so hidden panels are found too. With
        /// duplicate names the first match wins, and an unknown name throws.
        /// </summary>
        internal static GameObject Obj(string name) => Resources.FindObjectsOfTypeAll<Transform>().First(t => t.name == name).gameObject;
        /// <summary>
        /// onClick.Invoke runs the listeners even when the button is not interactable.
        /// </summary>
        internal static void Click(string button) => Obj(button).GetComponent<Button>().onClick.Invoke();
        /// <summary>
        /// Builds the 16-byte connection data: eight bytes of Steam id, then four of faction and
        /// four of skin, in BitConverter's machine byte order.
        /// </summary>
        internal static byte[] Payload(ulong steamId, int faction, int skin) =>
            BitConverter.GetBytes(steamId).Concat(BitConverter.GetBytes(faction)).Concat(BitConverter.GetBytes(skin)).ToArray();

        /// <summary>Loads the Lobby, waits for the title gate and dismisses it with a key, as a player does.</summary>
        internal static void PassTitle()
        {
            Load(Scenes.Lobby);
            // Steps at most ten frames until the gate is waiting, so the key press arrives while
            // it listens.
            for (int i = 0; i < 10 && !UIAnyKeyPanel.I.IsWaitingForKey; i++) Engine.Step();
            Keyboard.current.Press(Key.Space);
            Engine.Step();
            // Press and release each get their own Step, so the input system sees them in separate
            // frames.
            Keyboard.current.Release(Key.Space);
            Engine.Step();
        }

        [Fact]
        public void TitleGateWaitsForSteamAndFontsThenAKeyOpensTheGame()
        {
            Load(Scenes.Lobby);
            // The gate stays hidden right after load; five frames later it is waiting and visible.
            Assert.False(Obj("PressAnyKey").activeSelf);
            Engine.RunFrames(5);
            Assert.True(UIAnyKeyPanel.I.IsWaitingForKey && Obj("PressAnyKey").activeSelf);

            Keyboard.current.Press(Key.Space);
            Engine.Step();
            // The key hides the gate, switches from the title camera to the player camera, shows
            // the main GUI at full alpha and locks the cursor.
            Assert.False(Obj("PressAnyKey").activeSelf);
            Assert.True(Obj("PlayerCamera").activeSelf);
            Assert.False(Obj("TitleCamera").activeSelf);
            Assert.Equal(1f, Obj("MainGUI").GetComponent<CanvasGroup>().alpha);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            // After 110 more frames the first-launch tutorial is open, the logo is gone, and
            // FirstLaunch has been saved as 0.
            Engine.RunFrames(110);
            Assert.True(Obj("TutorialWindow").activeSelf);
            Assert.False(Obj("Logo").activeSelf);
            // GetInt falls back to 1, so a flag that was never written would fail this check.
            Assert.Equal(0, PlayerPrefs.GetInt("FirstLaunch", 1));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void LanguageDropdownSelectsTheLocaleSavesItAndPutsItsCjkFontsFirst()
        {
            Load(Scenes.Lobby);
            Engine.RunFrames(5);
            TMP_Dropdown dropdown = Obj("LanguageDropdown").GetComponent<TMP_Dropdown>();
            Assert.Equal("en", LocalizationSettings.SelectedLocale.Identifier.Code);

            // Setting value raises onValueChanged, which applies the locale at index 1, Japanese.
            dropdown.value = 1;
            Engine.Step();
            Assert.Equal("ja", LocalizationSettings.SelectedLocale.Identifier.Code);
            Assert.Equal("ja", PlayerPrefs.GetString("Lobby.LocalePrefix"));
            // The Japanese CJK font is moved to the head of the UI font's fallback table.
            Assert.Equal("NotoSansCJK-JP-Static", GameAssets.Current.UiFont.fallbackFontAssetTable[0].name);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void ALanguagePickedWhileTheStartWaitsForSteamStaysSaved()
        {
            Load(Scenes.Lobby);
            Engine.RunFrames(5);
            Obj("LanguageDropdown").GetComponent<TMP_Dropdown>().value = 1;
            // The 260 frames cover the start's wait, which must not overwrite a locale picked
            // before it ended.
            Engine.RunFrames(260);
            Assert.Equal("ja", PlayerPrefs.GetString("Lobby.LocalePrefix"));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void SavedLocaleIsSelectedAtStart()
        {
            // The locale is saved before the scene loads, so startup reads it and sets the
            // dropdown to index 1.
            PlayerPrefs.SetString("Lobby.LocalePrefix", "ja");
            Load(Scenes.Lobby);
            Engine.Step();
            Assert.Equal("ja", LocalizationSettings.SelectedLocale.Identifier.Code);
            Assert.Equal(1, Obj("LanguageDropdown").GetComponent<TMP_Dropdown>().value);
        }

        [Fact]
        public void PlayerNameKeepsTwentyAllowedCharactersSavesAndSendsItToTheLobby()
        {
            Load(Scenes.Lobby);
            LobbyManager.Instance.Authenticate("Player");
            LobbyManager.Instance.CreateLobby("Room", 2, false, LobbyManager.GameMode.Coop);
            TMP_InputField input = Obj("NameInput").GetComponent<TMP_InputField>();

            input.text = "Sir Lancelot!_of_the_Lake";
            // Setting text does not raise onEndEdit, so the test raises it by hand. The space and
            // "!" are dropped, and the remaining 23 characters are cut to the first 20.
            input.onEndEdit.Invoke(input.text);
            Assert.Equal("SirLancelot_of_the_L", input.text);
            Assert.Equal("SirLancelot_of_the_L", PlayerPrefs.GetString("PlayerName_Runtime"));
            // The cleaned name goes to three places: the field, the PlayerName_Runtime pref and
            // the host's lobby player data.
            Assert.Equal("SirLancelot_of_the_L", LobbyManager.Instance.GetJoinedLobby().Players[0].Data["PlayerName"].Value);
        }

        [Fact]
        public void MenuOpensTheLobbyWindowFreesTheCursorSwitchesPanelsAndOpensTheStore()
        {
            PassTitle();
            Click("Play");
            Engine.Step();
            Assert.True(Obj("LobbyWindow").activeSelf);
            Assert.False(Obj("MainMenu").activeSelf);
            // While the lobby window is open, player input is fully blocked and the cursor is
            // free.
            Assert.True(PlayerInputModule.IsFullyBlocked);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);

            // Tabs react to pointer down rather than to a Button click, so the handler is called
            // directly.
            Obj("ModsTab").GetComponent<LobbyWindowClick>().OnPointerDown(new PointerEventData(EventSystem.current));
            Assert.True(Obj("ModsPanel").transform.Find("Content").gameObject.activeSelf);
            Assert.False(Obj("HeroesPanel").transform.Find("Content").gameObject.activeSelf);

            Click("StoreLink");
            Assert.Equal("https://store.steampowered.com/app/480/", Application.lastOpenedURL);
            // Back returns to the main menu and lifts the input block; Quit only sets
            // Engine.QuitRequested.
            Click("Back");
            Assert.True(Obj("MainMenu").activeSelf && !Obj("LobbyWindow").activeSelf);
            Assert.False(PlayerInputModule.IsFullyBlocked);
            Click("Quit");
            Assert.True(Engine.QuitRequested);
        }

        [Fact]
        public void SceneStartHostsOverSteamAndEveryConnectingClientGetsALobbyPlayerTeamAndNamePlate()
        {
            Load(Scenes.Lobby);
            NetworkManager nm = NetworkManager.Singleton;
            Assert.True(nm.IsHost);
            // The scene starts as host over Steam networking sockets with no menu action at all.
            Assert.IsType<SteamNetworkingSocketsTransport>(nm.NetworkConfig.NetworkTransport);

            // The guest's Steam user must exist before it connects for its name to resolve to
            // "Guest".
            SteamStandIn.User(76561198000000002UL, "Guest");
            ulong guest = nm.ConnectClient(Payload(76561198000000002UL, 1, 1));
            Engine.Step();
            LobbyPlayerFactionData data = LobbyFactionManager.I.PlayerFactions.First(p => p.ClientId == guest);
            Assert.Equal((1, 1, "Guest"), (data.FactionIndex, data.SkinIndex, data.SteamName.ToString()));
            // The second connected client resolves to Player2, and its lobby player spawns at
            // LobbySpawnPoint2.
            Assert.Equal(PlayerTeam.Player2, PlayerTeamResolver.ResolveTeam(nm, guest));
            Assert.Equal(Obj("LobbySpawnPoint2").transform.position, nm.SpawnManager.SpawnedObjects[data.NetworkObjectId].transform.position);
            // Single throws on zero or on more than one plate, so the scene holds exactly one name
            // panel.
            PlayerNamePanel plate = UnityEngine.Object.FindObjectsByType<PlayerNamePanel>(FindObjectsSortMode.None).Single();
            Assert.Equal("Guest", plate.GetComponent<TextMeshProUGUI>().text);

            // Disconnecting removes both the guest's faction entry and its plate, leaving only the
            // host's entry.
            nm.DisconnectClient(guest);
            Engine.Step();
            Assert.Single(LobbyFactionManager.I.PlayerFactions);
            Assert.Empty(UnityEngine.Object.FindObjectsByType<PlayerNamePanel>(FindObjectsSortMode.None));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void AConnectionRejectedAfterTheStartLeavesTheSteamIdMappingOfTheConnectedPlayers()
        {
            Load(Scenes.Lobby);
            NetworkManager nm = NetworkManager.Singleton;
            ulong guest = nm.ConnectClient(Payload(76561198000000002UL, 0, 0));
            // SetGameStarting is called after the guest connects, so every connection after it is
            // refused.
            SteamClientIdMapper.SetGameStarting();

            // The first refused connection reuses the guest's Steam id, the second brings a new
            // one; neither may touch the existing mapping.
            ulong again = nm.ConnectClient(Payload(76561198000000002UL, 0, 0)), late = nm.ConnectClient(Payload(76561198000000003UL, 0, 0));
            Assert.True(SteamClientIdMapper.TryGetClientId(76561198000000002UL, out ulong mapped) && mapped == guest);
            Assert.True(SteamClientIdMapper.TryGetSteamId(guest, out _));
            Assert.False(SteamClientIdMapper.TryGetSteamId(again, out _) || SteamClientIdMapper.TryGetSteamId(late, out _));
            // The count is the host plus the single accepted guest.
            Assert.Equal(2, nm.ConnectedClientsList.Count);
        }

        [Fact]
        public void OutsideSteamModeTheSceneStartHostsOverUnityTransportAndEveryClientGetsALobbyPlayer()
        {
            Engine.LoadNow(Scenes.Lobby);
            // LoadNow is followed by setting the selector's mode by reflection before the first
            // Step, so the start already sees UnityTransport.
            Obj("NetworkManager").GetComponent<NetworkTransportSelector>().SetField("mode", NetworkTransportSelector.TransportMode.UnityTransport);
            Engine.Step(); // a local-test build: the selector's serialized mode is UnityTransport
            NetworkManager nm = NetworkManager.Singleton;
            UnityTransport utp = Assert.IsType<UnityTransport>(nm.NetworkConfig.NetworkTransport);
            // Unity Transport hosting runs without connection approval, which is why ConnectClient
            // below needs no payload.
            Assert.True(nm.IsHost && !nm.NetworkConfig.ConnectionApproval);
            Assert.Equal(("0.0.0.0", (ushort)7777), (utp.ConnectionData.Address, utp.ConnectionData.Port));

            ulong guest = nm.ConnectClient();
            Engine.Step();
            LobbyPlayerFactionData data = LobbyFactionManager.I.PlayerFactions.First(p => p.ClientId == guest);
            Assert.Equal(PlayerTeam.Player2, PlayerTeamResolver.ResolveTeam(nm, guest));
            Assert.Equal(Obj("LobbySpawnPoint2").transform.position, nm.SpawnManager.SpawnedObjects[data.NetworkObjectId].transform.position);
            Assert.Equal(2, LobbyFactionManager.I.PlayerFactions.Count);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void CreatingASteamLobbyNamesItAndRestartsTheNetworkAsItsHost()
        {
            PassTitle();
            Click("Play");
            Obj("LobbyNameInput").GetComponent<TMP_InputField>().text = "Friday raid";
            Click("Create");
            // Three frames let the Steam lobby be created and the network restart as host with
            // approval on.
            Engine.RunFrames(3);

            LobbyData lobby = UILobbySteamController.I.steamLobbyData.Data;
            Assert.True(lobby.IsOwner);
            Assert.Equal("Friday raid", lobby.Name);
            NetworkManager nm = NetworkManager.Singleton;
            Assert.True(nm.IsHost && nm.NetworkConfig.ConnectionApproval);
            Assert.Single(LobbyFactionManager.I.PlayerFactions);
            // The host's default faction, knight, is written to its Steam member data and also
            // drives the slot 1 icon and the visible model.
            Assert.Equal("knight", lobby.Me["Faction"]);
            Assert.Equal("Icon_knight", Obj("Slot1").GetComponentInChildren<Image>().sprite.name);
            Assert.True(Obj("CharacterModels").transform.Find("knight").gameObject.activeSelf);
            Assert.Empty(Engine.Exceptions);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void JoiningAListedLobbyOrAnInviteRestartsTheNetworkAsClientOfItsOwner(bool byInvite)
        {
            Load(Scenes.Lobby);
            UserData owner = SteamStandIn.User(76561198000000009UL, "Owner");
            LobbyData lobby = SteamStandIn.CreateLobby(owner, 4);
            // One run joins through an invite, the other through the lobby list.
            if (byInvite)
                SteamStandIn.Invite(owner, lobby);
            else
            {
                Obj("LobbyWindow").SetActive(true); // the list searches and shows the lobby in its first row
                // The tuple compares both rows at once: row 1 holds the lobby and row 2 is empty.
                Assert.Equal((lobby, default(LobbyData)), (Obj("LobbyRow1").GetComponent<SteamLobbyData>().Data, Obj("LobbyRow2").GetComponent<SteamLobbyData>().Data));
                // Activating the list selects its first row, which Join then uses.
                Obj("LobbiesList").GetComponent<UILobbySubWindow>().Activate();
                Assert.True(Obj("LobbyRow1").transform.Find("Selected").gameObject.activeSelf);
                Click("Join");
            }
            Engine.RunFrames(3);

            NetworkManager nm = NetworkManager.Singleton;
            Assert.Equal(lobby, UILobbySteamController.I.steamLobbyData.Data);
            Assert.True(nm.IsClient && !nm.IsServer);
            // The transport targets the owner's Steam id, and the first eight bytes of
            // ConnectionData carry the local Steam id, the same layout as Payload.
            Assert.Equal(owner.SteamId, nm.GetComponent<SteamNetworkingSocketsTransport>().ConnectToSteamID);
            Assert.Equal(SteamStandIn.LocalUser.SteamId, BitConverter.ToUInt64(nm.NetworkConfig.ConnectionData, 0));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void AllReadyStartsTheCountdownThenTheChosenMapLoadsWithTheSessionData()
        {
            PassTitle();
            Click("Play");
            Click("Create");
            Engine.RunFrames(3);
            LobbyData lobby = UILobbySteamController.I.steamLobbyData.Data;
            Obj("FactionGrid").GetComponentsInChildren<LobbyHeroItemUI>()[1].SelectableButton.onClick.Invoke(); // ranger, picked in the lobby
            Click("NextSkin");
            Engine.Step();
            Assert.True(Obj("CharacterModels").transform.Find("ranger").gameObject.activeSelf);
            // A guest joins the Steam lobby and connects; its machine writes its member data and sends its RPCs.
            UserData guestUser = SteamStandIn.User(76561198000000002UL, "Guest");
            SteamStandIn.AddMember(lobby, guestUser);
            // The guest's faction reaches the host through Steam member data; its connection
            // payload then adds the network entry.
            SteamStandIn.SetMemberData(lobby, guestUser, "Faction", "knight");
            NetworkManager nm = NetworkManager.Singleton;
            ulong guest = nm.ConnectClient(Payload(guestUser.SteamId, 0, 0));
            Click("Ready");
            Engine.Step();
            Assert.True(Obj("Slot1").transform.Find("ReadyCheck").gameObject.activeSelf);
            Assert.False(Obj("StartTimer").activeSelf); // the guest is not ready yet
            // The guest's readiness is read from its Steam member data "Ready" set to "True".
            SteamStandIn.SetMemberData(lobby, guestUser, "Ready", "True");
            Engine.Step();
            Assert.True(Obj("Slot2").transform.Find("ReadyCheck").gameObject.activeSelf);
            Assert.True(Obj("StartTimer").activeSelf);
            // The countdown runs for 100 frames before the host unreadies.
            Engine.RunFrames(100);
            Click("Unready"); // stops and resets the countdown until everyone is ready again
            Engine.Step();
            Assert.False(Obj("Slot1").transform.Find("ReadyCheck").gameObject.activeSelf || Obj("StartTimer").activeSelf || Obj("Unready").activeSelf);
            Click("Ready");
            Engine.RunFrames(200); // 4 of the countdown's full 5 s
            Assert.Equal(Scenes.Lobby, SceneManager.GetActiveScene().name);

            Engine.RunFrames(60); // the countdown ends: the host left the Steam lobby and waits for the guest to leave it
            Assert.Equal((Scenes.Lobby, false), (SceneManager.GetActiveScene().name, lobby.Members.Any(m => m.user == SteamStandIn.LocalUser)));
            SteamStandIn.RemoveMember(lobby, guestUser);
            // Once the guest has left the Steam lobby and sent NotifyLobbyLeftServerRpc, the host
            // loads Mornfall within two frames.
            nm.ReceiveServerRpc(guest, LobbyFactionManager.I, "NotifyLobbyLeftServerRpc");
            Engine.RunFrames(2);
            Assert.Equal(Scenes.Mornfall, SceneManager.GetActiveScene().name);
            LobbySessionData.PlayerEntry host = GameAssets.Current.SessionData.GetByClientId(0), other = GameAssets.Current.SessionData.GetByClientId(guest);
            // The host is client 0 in team Player1 with ranger and skin ranger_winter, and keeps
            // the local name "Player".
            Assert.Equal((PlayerTeam.Player1, "ranger", "ranger_winter", "Player"), (host.Team, host.FactionId, host.SkinId, host.SteamName));
            Assert.Equal((PlayerTeam.Player2, "knight", "Guest"), (other.Team, other.FactionId, other.SteamName));
            // With both members gone the Steam lobby is no longer valid.
            Assert.False(lobby.IsValid);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void DevStartLoadsMornfallOnceEnoughClientsAreConnected()
        {
            Load(Scenes.Lobby);
            // The dev starter is switched on by hand. One more client makes two connected, enough
            // for it to load Mornfall within three frames.
            UnityEngine.Object.FindAnyObjectByType<DevNetHostStartOnClientConnect>().enabledInPlayer = true;
            NetworkManager.Singleton.ConnectClient();
            Engine.RunFrames(3);

            Assert.Equal(Scenes.Mornfall, SceneManager.GetActiveScene().name);
            Assert.Equal(2, NetworkManager.Singleton.ConnectedClientsList.Count);
        }

        [Fact]
        public void DevAutoHostOpensARelayLobbyAndHostsItAndTheEndOfTheGameReturnsToTheLobby()
        {
            Engine.LoadNow(Scenes.RelayLobby);
            // The auto-host is switched on, and 15 frames let it authenticate, open a relay lobby,
            // lock it and start hosting.
            UnityEngine.Object.FindAnyObjectByType<DevAutoHost>().enabledInPlayer = true;
            Engine.RunFrames(15);
            Unity.Services.Lobbies.Models.Lobby lobby = LobbyManager.Instance.GetJoinedLobby();
            Assert.True(NetworkManager.Singleton.IsHost && lobby.IsLocked);
            // StartGame holds something other than "0" once the game has been started.
            Assert.NotEqual("0", lobby.Data["StartGame"].Value);
            Assert.False(Obj("LobbyUI").activeSelf);

            // Ending the game stops the network, leaves the lobby and shows the lobby UI again
            // within three frames.
            EmberRelay.I.EndGameAndReturnToLobby();
            Engine.RunFrames(3);
            Assert.False(NetworkManager.Singleton.IsListening);
            Assert.Null(LobbyManager.Instance.GetJoinedLobby());
            Assert.True(Obj("LobbyUI").activeSelf);
            Assert.Empty(Engine.Exceptions);
        }
    }
}
