/*
 * Defines the settings UI and player input for both scenes. CreateSettings builds one row template
 * per setting entry kind through Row and Child, creates the player's input actions with keyboard
 * and gamepad bindings, and loads the settings strings. SettingsScene.Services adds the settings
 * manager and an input scheme service. SettingsScene.Screen assembles the settings screen on a
 * given root: scroll content, row templates, four tabs, the Apply, Cancel and Defaults buttons,
 * input hints and the free-look camera's input axes. The lobby places the player input before the
 * services so the manager can link it, then puts the screen in a hidden window; the match scene
 * uses the escape menu's settings panel.
 */
using System.Reflection;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace GameHost
{
    // Settings area: player settings, the settings screen with its row templates and tab buttons, input hints, camera input.
    public sealed partial class GameAssets
    {
        /// <summary>The settings screen's row templates, one per UISettingEntryType.</summary>
        public UISettingSliderEntry SliderRow { get; private set; }
        /// <summary>
        /// Each row template is the component on its template GameObject, made once by
        /// CreateSettings and handed to UISettingsScreen as the prefab for its entry kind.
        /// </summary>
        public UISettingFlagEntry FlagRow { get; private set; }
        public UISettingButtonsSwitcherEntry SwitcherRow { get; private set; }
        public UISettingDropdownEntry DropdownRow { get; private set; }
        public UISettingKeyBindingEntry KeyBindingRow { get; private set; }
        public UISettingSectionHeaderEntry SectionHeaderRow { get; private set; }
        public UISettingInfoEntry InfoRow { get; private set; }
        /// <summary>The player's rebindable actions (map "Player": Move composite, Jump, Slide, Interact).</summary>
        public InputActionAsset PlayerControls { get; private set; }

        partial void CreateSettings()
        {
            // A slider row gets a slider between minus and plus buttons, plus a value label.
            SliderRow = Row<UISettingSliderEntry>("SliderRow", (row, go) => row
                .SetField("slider", Child<Slider>(go, "Slider"))
                .SetField("decrementButton", Child<Button>(go, "Minus"))
                .SetField("incrementButton", Child<Button>(go, "Plus"))
                .SetField("valueText", Child<TextMeshProUGUI>(go, "Value")));
            FlagRow = Row<UISettingFlagEntry>("FlagRow", (row, go) => row.SetField("toggle", Child<Toggle>(go, "Toggle")));
            SwitcherRow = Row<UISettingButtonsSwitcherEntry>("SwitcherRow", (row, go) => row
                .SetField("leftButton", Child<Button>(go, "Left"))
                .SetField("rightButton", Child<Button>(go, "Right"))
                .SetField("valueText", Child<TextMeshProUGUI>(go, "Value")));
            DropdownRow = Row<UISettingDropdownEntry>("DropdownRow", (row, go) => row.SetField("dropdown", Child<TMP_Dropdown>(go, "Dropdown")));
            KeyBindingRow = Row<UISettingKeyBindingEntry>("KeyBindingRow", (row, go) => row
                .SetField("rebindButton", Child<Button>(go, "Rebind"))
                .SetField("valueText", Child<TextMeshProUGUI>(go, "Value"))
                .SetField("systemMessageText", Child<TextMeshProUGUI>(go, "Message")));
            // Header and info rows pass no fill, so they carry only the background and title that
            // every row gets.
            SectionHeaderRow = Row<UISettingSectionHeaderEntry>("SectionHeaderRow", null);
            InfoRow = Row<UISettingInfoEntry>("InfoRow", null);

            // Built in code at runtime: one map named Player with four actions.
            PlayerControls = Engine.CreateAsset<InputActionAsset>("PlayerControls");
            InputActionMap map = PlayerControls.AddActionMap("Player");
            // Move is a Value action. The WASD keys form one 2D vector composite in the Keyboard
            // group, and the gamepad left stick is a second binding on the same action in the
            // Gamepad group.
            InputAction move = map.AddAction("Move", InputActionType.Value);
            move.AddCompositeBinding("2DVector").With("Up", "<Keyboard>/w", "Keyboard").With("Down", "<Keyboard>/s", "Keyboard")
                .With("Left", "<Keyboard>/a", "Keyboard").With("Right", "<Keyboard>/d", "Keyboard");
            move.AddBinding("<Gamepad>/leftStick", groups: "Gamepad");
            // Each button action gets one keyboard and one gamepad binding. FindAction fetches the
            // action again because AddBinding returns binding syntax rather than the action. The
            // Keyboard and Gamepad groups mark which control scheme each binding belongs to.
            map.AddAction("Jump", InputActionType.Button).AddBinding("<Keyboard>/space", groups: "Keyboard");
            map.FindAction("Jump").AddBinding("<Gamepad>/buttonSouth", groups: "Gamepad");
            map.AddAction("Slide", InputActionType.Button).AddBinding("<Keyboard>/leftCtrl", groups: "Keyboard");
            map.FindAction("Slide").AddBinding("<Gamepad>/buttonEast", groups: "Gamepad");
            map.AddAction("Interact", InputActionType.Button).AddBinding("<Keyboard>/e", groups: "Keyboard");
            map.FindAction("Interact").AddBinding("<Gamepad>/buttonWest", groups: "Gamepad");

            LoadStrings("settings");
        }

        // A row template: the entry on a RectTransform with a background and title, its controls made by fill.
        static T Row<T>(string name, System.Action<T, GameObject> fill) where T : UISettingEntry
        {
            GameObject go = Prefab(name);
            // Adding a RectTransform replaces the GameObject's plain Transform, so the row can be
            // laid out by UI layout.
            go.AddComponent<RectTransform>();
            T row = go.AddComponent<T>();
            // Every row gets a background image on itself and a Title child; fill then adds the
            // controls for its kind, and a null fill is skipped.
            row.SetField("backgroundImage", go.AddComponent<Image>()).SetField("titleText", Child<TextMeshProUGUI>(go, "Title"));
            fill?.Invoke(row, go);
            return row;
        }

        /// <summary>
        /// Creates a named child prefab under parent and returns the newly added component; each
        /// call makes a new child, even for a repeated name.
        /// </summary>
        static T Child<T>(GameObject parent, string name) where T : Component =>
            Engine.CreatePrefab(name, parent.transform).AddComponent<T>();
    }

    /// <summary>The settings objects both scenes hold.</summary>
    static class SettingsScene
    {
        public static void Services(SceneContext ctx)
        {
            // A settings manager is added on every call. The player input module is linked only
            // when one already exists, so in the lobby it must be placed before Services runs.
            GameSettingsManager settings = ctx.Services.AddComponent<GameSettingsManager>();
            PlayerInputModule input = ctx.Find<PlayerInputModule>();
            if (input != null) settings.SetField("playerInputModule", input);
            // Added only when absent, so a scheme service placed by another area is reused.
            if (ctx.Find<InputSchemeService>() == null) ctx.Services.AddComponent<InputSchemeService>();
        }

        // The screen, its tabs and buttons on screenRoot; hints under screenParent; the camera's input axes.
        public static void Screen(SceneContext ctx, Transform screenParent, GameObject screenRoot)
        {
            UISettingsScreen screen = screenRoot.AddComponent<UISettingsScreen>();
            Transform content = ctx.Place("Content", screenRoot.transform).AddComponent<RectTransform>();
            ScrollRect scroll = ctx.Place("Scroll", screenRoot.transform).AddComponent<ScrollRect>();
            // The cast holds because content was given a RectTransform just before. With 1300
            // units of content in a 600-unit view, there are 700 units to scroll.
            scroll.content = (RectTransform)content;
            // The sizes the scene file holds: the rows' content (fitted to its rows) is taller than the scroll view.
            ((RectTransform)content).sizeDelta = new Vector2(800f, 1300f);
            ((RectTransform)scroll.transform).sizeDelta = new Vector2(800f, 600f);
            GameAssets a = ctx.Assets;
            // The row templates come from GameAssets, one per UISettingsScreen prefab field.
            screen.SetField("contentRoot", content).SetField("contentScrollRect", scroll)
                .SetField("selectedTitleText", ctx.Place("SelectedTitle", screenRoot.transform).AddComponent<TextMeshProUGUI>())
                .SetField("descriptionText", ctx.Place("SelectedDescription", screenRoot.transform).AddComponent<TextMeshProUGUI>())
                .SetField("tmproDropdownPrefab", a.DropdownRow).SetField("flagPrefab", a.FlagRow).SetField("sliderPrefab", a.SliderRow)
                .SetField("buttonsSwitcherPrefab", a.SwitcherRow).SetField("keyBindingPrefab", a.KeyBindingRow)
                .SetField("sectionHeaderPrefab", a.SectionHeaderRow).SetField("infoEntryPrefab", a.InfoRow);

            Transform tabs = ctx.Place("Tabs", screenRoot.transform).transform;
            // Four tabs in this order. The Button's listener and the UISettingsTabButton get the
            // same tab id, and foreach gives every lambda its own tabId.
            foreach (string tabId in new[] { "game", "video", "audio", "controls" })
            {
                GameObject tab = ctx.Place("Tab_" + tabId, tabs);
                tab.AddComponent<Button>().onClick.AddListener(() => screen.SelectTabById(tabId));
                tab.AddComponent<UISettingsTabButton>().SetField("screen", screen).SetField("tabId", tabId)
                    .SetField("icon", ctx.Place("Icon", tab.transform).AddComponent<Image>())
                    .SetField("text", ctx.Place("Label", tab.transform).AddComponent<TextMeshProUGUI>())
                    .SetField("selectedIndicator", ctx.Place("Selected", tab.transform));
            }
            // Apply, Cancel and Defaults are new buttons under the screen root, wired with runtime
            // listeners.
            ctx.Place("Apply", screenRoot.transform).AddComponent<Button>().onClick.AddListener(screen.ApplyButton);
            ctx.Place("Cancel", screenRoot.transform).AddComponent<Button>().onClick.AddListener(screen.CancelButton);
            ctx.Place("Defaults", screenRoot.transform).AddComponent<Button>().onClick.AddListener(screen.DefaultsButton);

            // Hints for the current input scheme, and the right-mouse hints shown while the cursor is captured.
            GameObject hints = ctx.Place("InputHints", screenParent);
            // The hints are parented to screenParent rather than the screen root, so hiding the
            // settings window does not hide them; each scheme has one hint object.
            hints.AddComponent<InputHintUI>()
                .SetField("keyboardHints", new[] { ctx.Place("KeyboardHint", hints.transform) })
                .SetField("gamepadHints", new[] { ctx.Place("GamepadHint", hints.transform) });
            GameObject rmb = ctx.Place("RMBHints", screenParent);
            rmb.AddComponent<CanvasGroup>();
            rmb.AddComponent<UIRMBPanel>();

            // The free-look camera's mouse axes, scaled by the sensitivity setting.
            GameObject camera = ctx.Find<CinemachineCamera>()?.gameObject ?? ctx.Place("FreeLookCamera");
            // An existing Cinemachine camera is reused, otherwise an empty FreeLookCamera object
            // is placed; the axis controller is added in either case.
            CinemachineInputAxisController axes = camera.AddComponent<CinemachineInputAxisController>();
            axes.Controllers.Add(new CinemachineInputAxisController.Controller { Name = "Look Orbit X" });
            // The Y axis gets a gain of −1 on both the current and the legacy input path, so
            // vertical mouse motion is inverted relative to X.
            axes.Controllers.Add(new CinemachineInputAxisController.Controller { Name = "Look Orbit Y", Input = { Gain = -1f, LegacyGain = -1f } });
            camera.AddComponent<CameraInputSettingsApplier>();
        }

        /// <summary>
        /// Reads a field by name through reflection, public or not, on the target's runtime type; a
        /// private field declared on a base class is not found. A null target, a missing field or a
        /// value that is not a T all give null. For example, with no MainMenuManager the lobby gets
        /// null and places its own Settings button.
        /// </summary>
        public static T Get<T>(object target, string field) where T : class =>
            target?.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(target) as T;
    }

    public static partial class LobbyScene
    {
        static partial void BuildSettings(SceneContext ctx)
        {
            // The lobby's player controls (rebindable through the controls tab).
            if (ctx.Find<PlayerInputModule>() == null)
            {
                // Only when no module exists. Its four actions are referenced from the runtime
                // PlayerControls asset by map/action paths such as Player/Move.
                InputActionAsset controls = ctx.Assets.PlayerControls;
                PlayerInputModule input = ctx.Place<PlayerInputModule>("PlayerInput");
                input.move = InputActionReference.Create(controls.FindAction("Player/Move"));
                input.jump = InputActionReference.Create(controls.FindAction("Player/Jump"));
                input.slide = InputActionReference.Create(controls.FindAction("Player/Slide"));
                input.interact = InputActionReference.Create(controls.FindAction("Player/Interact"));
            }

            // Runs after the input module is placed, so GameSettingsManager finds it and links it.
            SettingsScene.Services(ctx);
            if (ctx.Find<EventSystem>() == null) ctx.Place<EventSystem>("EventSystem");
            Canvas canvas = ctx.Find<Canvas>() ?? ctx.Place<Canvas>("UI");
            GameObject window = ctx.Place("SettingsWindow", canvas.transform);
            // The window starts hidden and receives the screen; the canvas itself is passed as the
            // parent for the hints.
            window.SetActive(false);
            SettingsScene.Screen(ctx, canvas.transform, window);

            // The main menu's Settings button opens the window (its persistent listener in the scene file).
            Button open = SettingsScene.Get<Button>(ctx.Find<MainMenuManager>(), "settingsButton");
            // When MainMenuManager or its settingsButton field is missing, a plain Settings button
            // is placed on the canvas; in both cases a runtime listener shows the window.
            if (open == null) open = ctx.Place("Settings", canvas.transform).AddComponent<Button>();
            open.onClick.AddListener(() => window.SetActive(true));
        }
    }

    public static partial class MornfallScene
    {
        /// <summary>
        /// The match scene's BuildSettings only places the services; the screen itself comes from
        /// BuildSettingsScreen.
        /// </summary>
        static partial void BuildSettings(SceneContext ctx) => SettingsScene.Services(ctx);

        // The escape menu's settings panel holds the screen; run after the match UI is placed (from BuildHud).
        static void BuildSettingsScreen(SceneContext ctx)
        {
            Canvas canvas = ctx.Find<Canvas>() ?? ctx.Place<Canvas>("UI");
            // The escape menu's settingsPanel field is reused when present; otherwise a hidden
            // SettingsPanel is placed on the canvas.
            GameObject panel = SettingsScene.Get<GameObject>(ctx.Find<UIEscapeMenu>(), "settingsPanel");
            if (panel == null)
            {
                panel = ctx.Place("SettingsPanel", canvas.transform);
                panel.SetActive(false);
            }
            SettingsScene.Screen(ctx, canvas.transform, panel);
        }
    }
}
