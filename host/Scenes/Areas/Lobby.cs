/*
 * Builds the lobby scene. GameAssets.CreateLobby makes the lobby-player and name-plate prefabs,
 * the UI font, and CJK font assets registered under Addressables addresses. LobbyScene.BuildLobby
 * then places the Database, the transports, the quick-start host, the menus, the title gate, the
 * Steam lobby objects and the ready check. It links them with SetField and event listeners. The
 * Steam lobby's data, events, create, join and controller components share one object, so the
 * controller's events and the create and join buttons all act on that lobby. LobbyChoices later
 * finds this file's UILobbyWindow, panels and SteamUserData, so this builder must run first.
 */
using System.Collections.Generic;
using Heathen.SteamworksIntegration;
using Netcode.Transports;
using TMPro;
using TorreTo.Audio;
using Unity.Cinemachine;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace GameHost
{
    // Lobby area: Steam start-up, the title gate, fonts and language, player name, menus and windows,
    // the local host with its lobby players, the Steam lobby (create, list, join, invite), ready check and start.
    public sealed partial class GameAssets
    {
        /// <summary>QuickStartLobby.lobbyPlayerPrefab: a light hero stand-in that shows the chosen faction's visual.</summary>
        public GameObject LobbyPlayer { get; private set; }
        /// <summary>LobbyPlayerNamePanelManager._panelPrefab: a world-space name plate.</summary>
        public GameObject NamePanel { get; private set; }
        /// <summary>The UI's TMP font (CJKFontLoader.targetFonts).</summary>
        public TMP_FontAsset UiFont { get; private set; }

        /// <summary>CJKFontLoader's default Addressables addresses (static and dynamic per language).</summary>
        public static readonly string[] CjkFontAddresses =
        {
            "FontsNotoSansCJK-Static", "FontsNotoSansCJK-Dynamic", "FontsNotoSansCJK-TC-Static", "FontsNotoSansCJK-TC-Dynamic",
            "FontsNotoSansCJK-JP-Static", "FontsNotoSansCJK-JP-Dynamic", "FontsNotoSansCJK-KR-Static", "FontsNotoSansCJK-KR-Dynamic",
        };

        /// <summary>
        /// Loads the "lobby" strings, then builds the two prefabs and the fonts.
        /// </summary>
        partial void CreateLobby()
        {
            LoadStrings("lobby");

            // A networked character with a kinematic motor and free-look control. It also has the
            // VFX and visual handler that show the chosen faction.
            LobbyPlayer = Prefab("LobbyPlayer");
            LobbyPlayer.AddComponent<NetworkObject>();
            LobbyPlayer.AddComponent<KinematicCharacterController.KinematicCharacterMotor>();
            LobbyPlayer.AddComponent<FreeLookKinematicController>();
            LobbyPlayer.AddComponent<UnitVFXModule>();
            LobbyPlayer.AddComponent<HeroVisualHandler>();

            NamePanel = Prefab("PlayerNamePanel");
            // The name text sits on the plate's root object, not on a child.
            NamePanel.AddComponent<PlayerNamePanel>().SetField("nameText", NamePanel.AddComponent<TextMeshProUGUI>());

            // The only entry in CJKFontLoader's targetFonts.
            UiFont = Engine.CreateAsset<TMP_FontAsset>("LiberationSans SDF");
            // Each address becomes an asset named without its "Fonts" prefix. For example,
            // "FontsNotoSansCJK-JP-Dynamic" yields "NotoSansCJK-JP-Dynamic" in Dynamic atlas mode.
            // Each asset gets a new Font as its source file.
            foreach (string address in CjkFontAddresses)
                Addressables.Register(address, Engine.CreateAsset<TMP_FontAsset>(address.Substring("Fonts".Length), f =>
                    { f.atlasPopulationMode = address.EndsWith("Dynamic") ? AtlasPopulationMode.Dynamic : AtlasPopulationMode.Static; f.sourceFontFile = new Font(); }));
        }
    }

    public static partial class LobbyScene
    {
        /// <summary>
        /// Later steps depend on earlier ones: the Steam objects come before the ready check that
        /// references them, and the lobby window comes before the sub-panels placed under it.
        /// </summary>
        static partial void BuildLobby(SceneContext ctx)
        {
            // The Steam package initialises Steamworks at start-up (SteamTools.Game, generated for the app).
            if (!Heathen.SteamworksIntegration.API.App.Initialized) SteamTools.Game.Initialise();

            // Placed here so that other areas can Find this Database and add their own databases
            // to it.
            ctx.Services.AddComponent<Database>().SetField("factionsAsset", ctx.Assets.Factions);

            // Network: both transports on the NetworkManager, chosen by the selector (Steam in a player build).
            NetworkManager network = ctx.Find<NetworkManager>();
            // The selector holds both transports. The existing UnityTransport is reused, and the
            // Steam transport is added beside it.
            NetworkTransportSelector selector = network.gameObject.AddComponent<NetworkTransportSelector>();
            selector.SetField("unityTransport", network.GetComponent<UnityTransport>())
                .SetField("steamTransport", network.gameObject.AddComponent<SteamNetworkingSocketsTransport>());

            QuickStartLobby quickStart = ctx.Place<QuickStartLobby>();
            // Four spawn points along x at -3, -1, 1 and 3 (i·2 − 3), 2 units apart.
            var spawnPoints = new Transform[4];
            for (int i = 0; i < spawnPoints.Length; i++)
            {
                spawnPoints[i] = ctx.Place("LobbySpawnPoint" + (i + 1), quickStart.transform).transform;
                spawnPoints[i].position = new Vector3(i * 2f - 3f, 0f, 0f);
            }
            quickStart.SetField("lobbyPlayerPrefab", ctx.Assets.LobbyPlayer).SetField("spawnPoints", spawnPoints)
                .SetField("transportSelector", selector);

            // Faction choices are read from and written to the shared SessionData asset.
            ctx.Place<NetworkObject>("LobbyFactionManager").gameObject.AddComponent<LobbyFactionManager>()
                .SetField("_sessionData", ctx.Assets.SessionData);
            ctx.Place<NetworkObject>("ProjectSceneManager").gameObject.AddComponent<ProjectSceneManager>();

            // Main GUI, leaderboard and loading screen.
            GameObject mainGui = ctx.Place("MainGUI");
            // The CanvasGroup lets UIManager fade or hide the whole main GUI at once.
            mainGui.AddComponent<CanvasGroup>();
            CanvasGroup leaderboard = ctx.Place<CanvasGroup>("Leaderboard");
            GameObject loading = ctx.Place("LoadingScreen");
            // Kept hidden until UIManager shows it.
            loading.SetActive(false);
            ctx.Place<UIManager>().SetField("mainGUIRoot", mainGui).SetField("leaderboardCanvas", leaderboard).SetField("loadingScreen", loading);

            // Title gate: "press any key" once Steam and the fonts are ready.
            CinemachineCamera virtualCamera = ctx.Place<CinemachineCamera>("TitleCamera");
            CinemachineCamera playerCamera = ctx.Place<CinemachineCamera>("PlayerCamera");
            FmodMusicPlayer introMusic = ctx.Place<FmodMusicPlayer>("IntroMusic");
            FmodMusicPlayer mainMusic = ctx.Place<FmodMusicPlayer>("MainMusic");
            // Only the main music has its auto-play switched off; the intro plays when enabled.
            mainMusic.SetField("playOnEnable", false);
            // Both players get no ambience and empty playlists, so neither reads a null list.
            foreach (FmodMusicPlayer music in new[] { introMusic, mainMusic })
            {
                music.Ambience = SoundEvent.None;
                music.CharacterPlaylists = new List<FmodMusicPlayer.CharacterPlaylist>();
                music.DefaultPlaylist = new List<SoundEvent>();
            }
            GameObject anyKey = ctx.Place("AnyKeyPanel");
            // Kept hidden until the any-key panel opens it.
            GameObject tutorial = ctx.Place("TutorialWindow");
            tutorial.SetActive(false);
            // The panel switches between the title and player cameras, and from intro to main
            // music, once a key is pressed.
            anyKey.AddComponent<UIAnyKeyPanel>().SetField("virtualCamera", virtualCamera).SetField("playerCamera", playerCamera)
                .SetField("panel", ctx.Place("PressAnyKey", anyKey.transform)).SetField("loadingIndicator", ctx.Place("Loading", anyKey.transform))
                .SetField("logo", ctx.Place("Logo", anyKey.transform)).SetField("_introMusicPlayer", introMusic)
                .SetField("_mainMusicPlayer", mainMusic).SetField("leaderboardCanvasGroup", leaderboard).SetField("tutorialWindow", tutorial);

            // Fonts and language.
            ctx.Place<CJKFontLoader>().SetField("targetFonts", new List<TMP_FontAsset> { ctx.Assets.UiFont });
            TMP_Dropdown locales = ctx.Place<TMP_Dropdown>("LanguageDropdown");
            // Offers English and Japanese, in that order.
            locales.options = new List<TMP_Dropdown.OptionData> { new TMP_Dropdown.OptionData("English"), new TMP_Dropdown.OptionData("Japanese") };
            ctx.Place<LobbyLocalizationManager>().SetField("localeDropdown", locales);

            // Menus: main menu and lobby window, the lobby's sub-panels, store link.
            GameObject mainMenu = ctx.Place("MainMenu");
            GameObject lobbyUi = ctx.Place("LobbyWindow");
            // The lobby window starts hidden; the menu's Play and Back buttons switch it with the
            // main menu.
            lobbyUi.SetActive(false);
            lobbyUi.AddComponent<UILobbyWindow>();
            MainMenuManager menu = ctx.Place<MainMenuManager>();
            Button back = MakeButton("Back", lobbyUi.transform);
            // Added as a persistent listener, so it is stored with the button rather than added at
            // runtime.
            UnityEditor.Events.UnityEventTools.AddVoidPersistentListener(back.onClick, menu.ShowMainMenu);
            menu.SetField("lobbyUi", lobbyUi).SetField("mainMenuUi", mainMenu)
                .SetField("playButton", MakeButton("Play", mainMenu.transform)).SetField("settingsButton", MakeButton("Settings", mainMenu.transform))
                .SetField("quitButton", MakeButton("Quit", mainMenu.transform)).SetField("backButton", back);
            // Each switcher enables its own "Content" child, which LobbyChoices later fills.
            LobbyStateSwitcher heroes = Switcher(ctx, "HeroesPanel", lobbyUi.transform);
            LobbyStateSwitcher mods = Switcher(ctx, "ModsPanel", lobbyUi.transform);
            // The two tabs are opposites: each turns its own panel on and the other panel off.
            MakeButton("HeroesTab", lobbyUi.transform).gameObject.AddComponent<LobbyWindowClick>()
                .SetField("panelToActivate", heroes).SetField("panelToDeactivate", mods);
            MakeButton("ModsTab", lobbyUi.transform).gameObject.AddComponent<LobbyWindowClick>()
                .SetField("panelToActivate", mods).SetField("panelToDeactivate", heroes);
            // A main-menu button that opens a fixed store page.
            MakeButton("StoreLink", mainMenu.transform).gameObject.AddComponent<Hyperlink>()
                .SetField("url", "https://store.steampowered.com/app/480/");

            // Player name: an inline input window.
            GameObject nameWindow = ctx.Place("PlayerName", mainMenu.transform);
            // The name field lives inside the main menu, so it is visible without opening the
            // lobby.
            UI_InputWindow input = nameWindow.AddComponent<UI_InputWindow>()
                .SetField("inputField", ctx.Place("NameInput", nameWindow.transform).AddComponent<TMP_InputField>());
            nameWindow.AddComponent<EditPlayerName>().SetField("PlayerNameInputWindow", input);

            // Steam lobby: data, events, create and join on one object with the controller; its events wired as in the scene.
            GameObject steam = ctx.Place("SteamLobby");
            // All five Steam components are on one GameObject, so the controller's lobby data is
            // the object the events report on.
            SteamLobbyData lobbyData = steam.AddComponent<SteamLobbyData>();
            SteamLobbyDataEvents events = steam.AddComponent<SteamLobbyDataEvents>();
            SteamLobbyCreate create = steam.AddComponent<SteamLobbyCreate>();
            SteamLobbyJoin join = steam.AddComponent<SteamLobbyJoin>();
            UILobbySteamController controller = steam.AddComponent<UILobbySteamController>();
            // The ready check and character models later read steamLobbyData from this controller.
            controller.steamLobbyData = lobbyData;
            controller.SetField("_sessionData", ctx.Assets.SessionData);
            // Five lobby events are routed to the controller: create, enter, self leave, other
            // user left, and invite.
            events.onCreate.AddListener(controller.OnLobbyCreated);
            events.onEnter.AddListener(controller.OnLobbyEntered);
            events.onLeave.AddListener(controller.OnUserLeft);
            events.onUserLeft.AddListener(controller.OnOtherUserLeft);
            events.onInvite.AddListener(controller.OnLobbyInvite);

            GameObject createWindow = ctx.Place("CreateLobby", lobbyUi.transform);
            // Create reads the lobby name from its input field and creates the lobby through the
            // shared SteamLobbyCreate.
            LobbyCreateButtonUI createButton = createWindow.AddComponent<LobbyCreateButtonUI>()
                .SetField("lobbyNameInputWindow", ctx.Place("LobbyNameInput", createWindow.transform).AddComponent<TMP_InputField>())
                .SetField("steamLobbyCreate", create).SetField("steamLobbyData", lobbyData);
            MakeButton("Create", createWindow.transform).onClick.AddListener(createButton.Create);

            // Lobby list: search on open, rows that join their lobby through the controller's SteamLobbyJoin.
            GameObject list = ctx.Place("LobbiesList", lobbyUi.transform);
            // The list runs its own SteamLobbySearch when it opens.
            list.AddComponent<UILobbiesListWindow>().SetField("lobbySearch", list.AddComponent<SteamLobbySearch>());
            var rows = new List<LobbySelectionEntry>();
            var entries = new List<UISelectableEntry>();
            // Exactly two rows. Each has its own data, join component, hidden highlight and
            // selectable wrapper.
            for (int i = 0; i < 2; i++)
            {
                GameObject row = ctx.Place("LobbyRow" + (i + 1), list.transform);
                row.AddComponent<SteamLobbyData>();
                row.AddComponent<SteamLobbyJoin>();
                GameObject highlight = ctx.Place("Selected", row.transform);
                highlight.SetActive(false);
                LobbySelectionEntry entry = row.AddComponent<LobbySelectionEntry>().SetField("selectedHighlight", highlight);
                rows.Add(entry);
                entries.Add(row.AddComponent<LobbySelectableEntry>().SetField("lobbySelectionEntry", entry));
            }
            // The list display: the search's lobbies go into the rows' SteamLobbyData, in order (as the list's records are filled).
            list.GetComponent<SteamLobbySearch>().onResults.AddListener(found =>
            {
                // Rows beyond the results are cleared. For example, with one result, row 1 gets
                // found[0] and row 2 gets default.
                for (int i = 0; i < rows.Count; i++) rows[i].GetComponent<SteamLobbyData>().Data = i < found.Length ? found[i] : default;
            });
            // Joining goes through the shared SteamLobbyJoin on the SteamLobby object, not through
            // the rows' own components.
            UILobbySelector selector2 = ctx.Place<UILobbySelector>("LobbySelector").SetField("lobbySelectionEntries", rows).SetField("steamLobbyJoin", join);
            list.AddComponent<UILobbySubWindow>().SetField("entries", entries);
            // Wired with a runtime listener, unlike the persistent Back button.
            MakeButton("Join", list.transform).onClick.AddListener(selector2.RequestJoinCurrentLobby);

            // Ready check: one slot per member (ready mark, Steam user, profile card), the buttons and the countdown.
            GameObject ready = ctx.Place("ReadyState", lobbyUi.transform);
            UILobbyReadyStateController readyState = ready.AddComponent<UILobbyReadyStateController>();
            readyState.steamLobbyData = lobbyData;
            // The two name arrays are indexed together: slot i uses marks[i] and users[i]. The
            // first user slot is the owner.
            string[] marks = { "player1readyCheck", "player2readyCheck", "player3readyCheck", "player4readyCheck" };
            string[] users = { "ownerUserData", "guestUserData", "player3UserData", "player4UserData" };
            for (int i = 0; i < 4; i++)
            {
                GameObject slot = ctx.Place("Slot" + (i + 1), ready.transform);
                readyState.SetField(marks[i], ctx.Place("ReadyCheck", slot.transform));
                GameObject user = ctx.Place("User", slot.transform);
                readyState.SetField(users[i], user.AddComponent<SteamUserData>());
                UILobbyProfileReset profile = user.AddComponent<UILobbyProfileReset>()
                    .SetField("profileImage", user.AddComponent<RawImage>()).SetField("playerNameText", ctx.Place("Name", user.transform).AddComponent<TextMeshProUGUI>())
                    .SetField("defaultProfileSprite", new Sprite { name = "DefaultProfile", texture = new Texture2D(1, 1, TextureFormat.RGBA32, false) });
                // Slot 1, the owner, is skipped. Only the other three profiles reset when a user
                // leaves.
                if (i > 0) events.onUserLeft.AddListener(profile.OnLobbyLeave);
            }
            GameObject timer = ctx.Place("StartTimer", ready.transform);
            // The ready and unready buttons call into the controller. The timer text is a child of
            // startTimerParent, so hiding the parent hides the countdown.
            readyState.SetField("UnreadyButton", MakeButton("Unready", ready.transform, readyState.ResetMyReadyStatus).gameObject)
                .SetField("readyButton", MakeButton("Ready", ready.transform, readyState.SetReady).gameObject)
                .SetField("startTimerParent", timer).SetField("gameStartTimer", ctx.Place("Timer", timer.transform).AddComponent<TextMeshProUGUI>())
                .SetField("lobbySteamController", controller).SetField("inviteButton", ctx.Place("Invite", ready.transform))
                .SetField("readyStateGrid", ctx.Place("Grid", ready.transform)).SetField("backbuttonMainMenu", ctx.Place("BackToMenu", ready.transform))
                .SetField("downButtonPanel", ctx.Place("DownButtons", ready.transform));
            // This button is not stored in any field; only its click reaches the controller.
            MakeButton("InstantStart", ready.transform, readyState.InstantStart);

            // Name plates over the other lobby players.
            ctx.Place<LobbyPlayerNamePanelManager>().SetField("_panelPrefab", ctx.Assets.NamePanel.GetComponent<PlayerNamePanel>());

            // Dev start (off in player builds unless enabled): start "Mornfall" once enough clients are connected.
            ctx.Place<DevNetHostStartOnClientConnect>();
        }

        /// <summary>
        /// SetParent with worldPositionStays false keeps the local layout. onClick is added only
        /// when given.
        /// </summary>
        private static Button MakeButton(string name, Transform parent, UnityEngine.Events.UnityAction onClick = null)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            Button button = go.AddComponent<Button>();
            if (onClick != null) button.onClick.AddListener(onClick);
            return button;
        }

        /// <summary>
        /// Returns a switcher on a new named object, with one "Content" child as its only
        /// active-state object.
        /// </summary>
        private static LobbyStateSwitcher Switcher(SceneContext ctx, string name, Transform parent)
        {
            LobbyStateSwitcher switcher = ctx.Place(name, parent).AddComponent<LobbyStateSwitcher>();
            switcher.activeStateGameObjects = new List<GameObject> { ctx.Place("Content", switcher.transform) };
            return switcher;
        }
    }
}
