/*
 * Builds the match layer in two steps. GameAssets.CreateMatch makes the networked player spawner
 * prefab, an input asset whose one action "Menu" is bound to Escape, and a sound database
 * registered as a resource. It also adds the owner controls to the Hero prefab.
 * MornfallScene.BuildMatch then places each networked manager on its own object, one respawn point
 * per team, the faction manager and the camera rig, and ends with BuildMatchUI. BuildMatch reads
 * assets CreateMatch stores, so CreateMatch must have run first. Panel and ClickTo are the small
 * builders the UI code shares.
 */
using InteractableObjects;
using TMPro;
using TorreTo;
using TorreTo.Audio;
using Unity.Cinemachine;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace GameHost
{
    // Match area: the ready handshake, one spawner per client and its hero, the session clock, game over, escape menu and rematch.
    public sealed partial class GameAssets
    {
        /// <summary>PlayerSpawnerBootstrap.playerSpawnerPrefab: NetworkObject + PlayerSpawner.</summary>
        public GameObject PlayerSpawner { get; private set; }
        /// <summary>The project's input actions (enabled as project-wide actions are): map "Player" with "Menu" (Escape).</summary>
        public InputActionAsset InputActions { get; private set; }
        /// <summary>Resources "Audio/SoundEventDatabase": SoundEvent → FMOD event path.</summary>
        public SoundEventDatabase Sounds { get; private set; }

        partial void CreateMatch()
        {
            // The NetworkObject lets this prefab be network-spawned. BuildMatch hands it to
            // PlayerSpawnerBootstrap.playerSpawnerPrefab.
            PlayerSpawner = Prefab("PlayerSpawner");
            PlayerSpawner.AddComponent<NetworkObject>();
            PlayerSpawner.AddComponent<PlayerSpawner>();

            // Enable() is called on the returned "Menu" action. The same asset is given to the
            // EventSystem's InputSystemUIInputModule in BuildMatchUI.
            InputActions = Engine.CreateAsset<InputActionAsset>("GameInput");
            InputActions.AddActionMap("Player").AddAction("Menu", InputActionType.Button, "<Keyboard>/escape").Enable();

            // Only two sound events are mapped here, victory and defeat, each to its FMOD event
            // path.
            Sounds = Engine.CreateAsset<SoundEventDatabase>("SoundEventDatabase", d => d.SetField("entries", new System.Collections.Generic.List<SoundEventDatabase.Entry>
            {
                new SoundEventDatabase.Entry { eventType = SoundEvent.MatchVictory, fmodEventPath = "event:/UI/MatchVictory" },
                new SoundEventDatabase.Entry { eventType = SoundEvent.MatchDefeat, fmodEventPath = "event:/UI/MatchDefeat" },
            }));
            // Registering under this path lets code that loads "Audio/SoundEventDatabase" from
            // Resources receive this asset.
            Engine.RegisterResource("Audio/SoundEventDatabase", Sounds);

            // The hero's owner-only controls (PlayerNetworkSetup turns them on for the owner).
            Hero.AddComponent<PlayerInputModule>();
            // The KinematicPlayer is kept in a local so PlayerNetworkSetup can be handed this
            // exact instance together with the motor. PlayerNetworkSetup and
            // KinematicCharacterMotor must already be on the Hero for GetComponent to find them.
            KinematicPlayer input = Hero.AddComponent<KinematicPlayer>();
            Hero.AddComponent<PlayerSquadCommander>();
            Hero.GetComponent<PlayerNetworkSetup>()
                .SetField("kinematicPlayer", input)
                .SetField("motor", Hero.GetComponent<KinematicCharacterController.KinematicCharacterMotor>());

            LoadStrings("match");
        }
    }

    public static partial class MornfallScene
    {
        /// <summary>
        /// The order sets each team's respawn position, because the loop in BuildMatch spaces the
        /// points by index.
        /// </summary>
        static readonly PlayerTeam[] Teams = { PlayerTeam.Player1, PlayerTeam.Player2, PlayerTeam.Player3, PlayerTeam.Player4 };

        static partial void BuildMatch(SceneContext ctx)
        {
            // Each manager gets its own object with a NetworkObject placed first, and then the
            // component is added to that same object.
            ctx.Place<NetworkObject>("GameFlowManager").gameObject.AddComponent<GameFlowManager>();
            ctx.Place<NetworkObject>("ProjectSceneManager").gameObject.AddComponent<ProjectSceneManager>();
            ctx.Place<NetworkObject>("SessionTimerService").gameObject.AddComponent<SessionTimerService>();
            ctx.Place<NetworkObject>("PlayerSpawnerBootstrap").gameObject.AddComponent<PlayerSpawnerBootstrap>()
                .playerSpawnerPrefab = ctx.Assets.PlayerSpawner;

            GameObject players = ctx.Place("PlayerGameDataManager");
            players.AddComponent<NetworkObject>();
            PlayerGameDataManager data = players.AddComponent<PlayerGameDataManager>();
            // Example: Player1 spawns at (0,0,0), Player2 at (4,0,0), Player3 at (8,0,0) and
            // Player4 at (12,0,0). Every point is parented under the manager's object, and every
            // PlayerData starts at level 1.
            for (int i = 0; i < Teams.Length; i++)
            {
                Transform point = ctx.Place("RespawnPoint_" + Teams[i], players.transform).transform;
                point.position = new Vector3(i * 4f, 0f, 0f);
                data.playerBases.Add(new PlayerGameDataManager.PlayerData { team = Teams[i], playerRespawnPoint = point, level = 1 });
            }

            // The Factions asset given here is the same list CreateMeta appends EmberFaction to.
            GameObject factions = ctx.Place("FactionManager");
            factions.AddComponent<NetworkObject>();
            factions.AddComponent<FactionManager>()
                .SetField("factionsAsset", ctx.Assets.Factions)
                .SetField("_sessionData", ctx.Assets.SessionData);

            ctx.Place<NetworkObject>("PlayerRespawnManager").gameObject.AddComponent<PlayerRespawnManager>();
            ctx.Place<NetworkObject>("InteractableObjectsGenerator").gameObject.AddComponent<InteractableObjectsGenerator>();
            ctx.Place<NetworkObject>("Svetoch").gameObject.AddComponent<Svetoch>();
            // SoundEventService goes onto the shared Services object, not onto a networked object
            // of its own.
            ctx.Services.AddComponent<SoundEventService>();

            // The Cinemachine camera is a child of the manager's object and is injected into
            // CameraManager's virtualCamera field.
            GameObject camera = ctx.Place("CameraManager");
            CinemachineCamera virtualCamera = ctx.Place("CinemachineCamera", camera.transform).AddComponent<CinemachineCamera>();
            camera.AddComponent<CameraManager>().SetField("virtualCamera", virtualCamera);

            BuildMatchUI(ctx);
        }

        /// <summary>
        /// Panels start inactive unless asked otherwise. In this file only MainGUI is created
        /// active.
        /// </summary>
        static GameObject Panel(SceneContext ctx, string name, Transform parent, bool active = false)
        {
            GameObject go = ctx.Place(name, parent);
            go.SetActive(active);
            return go;
        }

        /// <summary>
        /// The listener is added at runtime with AddListener. It is not a persistent listener like
        /// the UnityEventTools calls used for chests and bags.
        /// </summary>
        static Button ClickTo(SceneContext ctx, string name, Transform parent, UnityEngine.Events.UnityAction action)
        {
            Button button = ctx.Place(name, parent).AddComponent<Button>();
            button.onClick.AddListener(action);
            return button;
        }

        // The match UI: escape menu, game-over screen with the rematch widget, pause/loading panels, respawn window.
        static void BuildMatchUI(SceneContext ctx)
        {
            // The UI input module reads the same input asset as the Escape "Menu" action.
            GameObject events = ctx.Place("EventSystem");
            events.AddComponent<EventSystem>();
            events.AddComponent<InputSystemUIInputModule>().actionsAsset = ctx.Assets.InputActions;

            // This one canvas serves both the screen UI and the world bars, since
            // WorldBarsMasterManager gets it as sharedCanvas.
            Canvas canvas = ctx.Place<Canvas>("UI");
            Transform ui = canvas.transform;
            ctx.Services.AddComponent<WorldBarsMasterManager>().sharedCanvas = canvas;
            GameObject mainGui = Panel(ctx, "MainGUI", ui, true);
            mainGui.AddComponent<CanvasGroup>();

            // The main and settings panels both start hidden, and the three buttons call the
            // menu's own methods.
            UIEscapeMenu escape = ctx.Place("EscapeMenu", ui).AddComponent<UIEscapeMenu>();
            GameObject escapeMain = Panel(ctx, "MainPanel", escape.transform);
            escape.SetField("mainPanel", escapeMain).SetField("settingsPanel", Panel(ctx, "SettingsPanel", escape.transform));
            ClickTo(ctx, "Settings", escapeMain.transform, escape.ShowSettingsPanel);
            ClickTo(ctx, "MainMenu", escapeMain.transform, escape.ToMainMenu);
            ClickTo(ctx, "Quit", escapeMain.transform, escape.ExitGame);

            // The root, its main panel and both the Victory and Defeat children all start
            // inactive.
            GameObject gameOverRoot = Panel(ctx, "GameOverScreen", ui);
            UIGameOverScreen gameOver = gameOverRoot.AddComponent<UIGameOverScreen>();
            GameObject gameOverMain = Panel(ctx, "MainPanel", gameOverRoot.transform);
            gameOver.SetField("victoryObject", Panel(ctx, "Victory", gameOverMain.transform))
                .SetField("defeatObject", Panel(ctx, "Defeat", gameOverMain.transform))
                .SetField("mainPanel", gameOverMain);
            ClickTo(ctx, "Statistics", gameOverMain.transform, gameOver.ShowStatistics);
            ClickTo(ctx, "MainMenu", gameOverMain.transform, gameOver.ToMainMenu);
            ClickTo(ctx, "Quit", gameOverMain.transform, gameOver.ExitGame);
            // The rematch label is a child of the button, while the vote count text is a sibling
            // of the button under the widget root.
            GameObject rematch = ctx.Place("RepeatMatchVote", gameOverMain.transform);
            Button rematchButton = ctx.Place("RepeatMatchButton", rematch.transform).AddComponent<Button>();
            rematch.AddComponent<UIRepeatMatchVoteWidget>()
                .SetField("repeatMatchButton", rematchButton)
                .SetField("repeatMatchButtonText", ctx.Place("Label", rematchButton.transform).AddComponent<TextMeshProUGUI>())
                .SetField("repeatMatchVoteText", ctx.Place("Votes", rematch.transform).AddComponent<TextMeshProUGUI>());

            // The same controller is fetched again with GetComponent below, so UIManager and the
            // window share one instance.
            GameObject respawnRoot = Panel(ctx, "RespawnWindow", ui);
            respawnRoot.AddComponent<PlayerRespawnWindowController>()
                .SetField("countdownText", ctx.Place("Countdown", respawnRoot.transform).AddComponent<TextMeshProUGUI>())
                .SetField("deathVolume", Panel(ctx, "DeathVolume", respawnRoot.transform));

            // gameOverScreen is assigned directly rather than through SetField, because it is
            // reachable as a member of UIManager.
            ctx.Place("UIManager", ui).AddComponent<UIManager>()
                .SetField("mainGUIRoot", mainGui)
                .SetField("singleplayerPausePanel", Panel(ctx, "SingleplayerPause", ui))
                .SetField("mapRestartLoadingScreen", Panel(ctx, "MapRestartLoading", ui))
                .SetField("respawnWindow", respawnRoot.GetComponent<PlayerRespawnWindowController>())
                .gameOverScreen = gameOver;
        }
    }
}
