/*
 * Drives saved settings and the settings screen through the lobby scene, and checks their effects
 * on FMOD buses, screen mode, frame rate, locale, input bindings, hints and the camera axes. Some
 * tests seed PlayerPrefs before a load to cover startup; others change rows on the open screen to
 * cover apply, cancel and defaults. Find prefers objects inside the settings screen when names
 * clash, Click sends a pointer click, and Row finds an entry by its setting id. The applied-event
 * handler and one test's gamepad are removed in finally blocks.
 */
using System.Linq;
using FMODUnity;
using GameHost;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Localization.Settings;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class SettingsTests : SceneTest
    {
        /// <summary>
        /// Reads a bus's current volume from FMOD as a linear level, so a saved 30 reads as 0.3.
        /// </summary>
        static float Bus(string path) { RuntimeManager.GetBus(path).getVolume(out float v); return v; }
        /// <summary>
        /// OrderBy puts false first, so an object inside a UISettingsScreen wins over a same-named
        /// one outside it.
        /// </summary>
        static T Find<T>(string name) where T : Component =>
            Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None).Where(c => c.name == name)
                .OrderBy(c => c.GetComponentInParent<UISettingsScreen>(true) == null).First();
        static void Click(string name) => Find<Button>(name).OnPointerClick(new PointerEventData(EventSystem.current));
        /// <summary>
        /// Single throws if an id is missing or present twice.
        /// </summary>
        static UISettingEntry Row(string id) => Object.FindObjectsByType<UISettingEntry>(FindObjectsSortMode.None).Single(e => e.Id == id);

        static UISettingsScreen OpenLobbySettings()
        {
            // The extra steps let the lobby finish starting and the screen finish opening before
            // it is looked up.
            Load(Scenes.Lobby);
            Engine.Step();
            Click("Settings");
            Engine.Step();
            return Find<UISettingsScreen>("SettingsWindow");
        }

        [Fact]
        public void SavedSettingsAreAppliedWhenTheSceneStarts()
        {
            // Seeded before the load so that startup applies them.
            PlayerPrefs.SetInt("settings_music_volume", 30);
            PlayerPrefs.SetInt("settings_fps_lock", 60);
            PlayerPrefs.SetInt("settings_resolution_index", 0);
            PlayerPrefs.SetInt("settings_window_mode", 2);
            PlayerPrefs.SetString("Lobby.LocalePrefix", "ru");
            PlayerPrefs.SetString("settings_control_binding_control_jump", "<Keyboard>/k");

            Load(Scenes.Lobby);
            Engine.RunFrames(2);

            Assert.Empty(Engine.Exceptions);
            Assert.Equal(0.3f, Bus("bus:/Music"), 3);
            // The master bus wasn't saved, so its 0.8 is the default.
            Assert.Equal(0.8f, Bus("bus:/"), 3);
            Assert.Equal(60, Application.targetFrameRate);
            // Resolution index 0 gives a screen 1280 wide, and window mode 2 gives Windowed.
            Assert.Equal((1280, FullScreenMode.Windowed), (Screen.width, Screen.fullScreenMode));
            Assert.Equal("ru", LocalizationSettings.SelectedLocale.Identifier.Code);
            InputAction jump = Object.FindAnyObjectByType<PlayerInputModule>().jump.action;
            Assert.Equal("<Keyboard>/k", jump.bindings[0].effectivePath);

            // With vsync saved, the next load sets vSyncCount to 1 and sets the frame rate target
            // to −1, despite the saved 60.
            PlayerPrefs.SetInt("settings_vsync", 1);
            Load(Scenes.Lobby);
            Assert.Equal((1, -1), (QualitySettings.vSyncCount, Application.targetFrameRate));
        }

        [Fact]
        public void ARowChangeIsKeptOnApplyRolledBackOnCancelAndResetByDefaults()
        {
            int applied = 0;
            System.Action count = () => applied++;
            GameSettingsManager.OnSettingsApplied += count;
            try
            {
                UISettingsScreen screen = OpenLobbySettings();
                Click("Tab_audio");
                Transform music = Row("music_volume").transform;
                // Plus raises music from the default 45 to 46, and the bus follows at once, before
                // Apply.
                music.Find("Plus").GetComponent<Button>().onClick.Invoke();
                Assert.Equal(0.46f, Bus("bus:/Music"), 3);

                Click("Apply");
                // Apply stores 46 and raises OnSettingsApplied exactly once.
                Assert.Equal((46, 1), (PlayerPrefs.GetInt("settings_music_volume"), applied));

                Row("music_volume").transform.Find("Plus").GetComponent<Button>().onClick.Invoke();
                // Cancel drops the unapplied 47, keeps the applied 46 and closes the screen.
                Click("Cancel");
                Assert.Equal(46, GameSettingsManager.I.MusicVolumePercent);
                Assert.False(screen.gameObject.activeSelf);

                GameSettingsManager.I.SetMuffleMusic(true);
                Engine.RunFrames(60);
                Assert.Equal(0.09f, Bus("bus:/Music"), 2);

                Click("Settings");
                // Defaults returns music to 45, the same value the first Plus started from.
                Click("Defaults");
                Assert.Equal(45, GameSettingsManager.I.MusicVolumePercent);
                Assert.Empty(Engine.Exceptions);
            }
            finally { GameSettingsManager.OnSettingsApplied -= count; }
        }

        [Fact]
        public void TheScreenShowsTheActiveTabsRowsSwitchesTabsAndRebuildsOnLocaleChange()
        {
            UISettingsScreen screen = OpenLobbySettings();
            Assert.Equal("game", screen.GetActiveTabId());
            // Rows are read in Content's child order, so this checks their order as well as which
            // rows appear.
            Assert.Equal(new[] { "language", "pause_on_buff_selection", "mouse_sensitivity", "invert_x", "invert_y" },
                screen.transform.Find("Content").Cast<Transform>().Select(t => t.GetComponent<UISettingEntry>().Id));
            Assert.True(Find<UISettingsTabButton>("Tab_game").transform.Find("Selected").gameObject.activeSelf);

            Click("Tab_controls");
            Engine.Step();
            Assert.Equal("controls", screen.GetActiveTabId());
            // 13 rows on the controls tab, counting the section header, which Row finds by id like
            // any other entry.
            Assert.Equal(13, Object.FindObjectsByType<UISettingEntry>(FindObjectsSortMode.None).Length);
            Assert.IsType<UISettingSectionHeaderEntry>(Row("controls_keyboard_section"));
            // Only the active tab's button shows its Selected marker.
            Assert.False(Find<UISettingsTabButton>("Tab_game").transform.Find("Selected").gameObject.activeSelf);

            Click("Tab_audio");
            Engine.Step();
            // Changing the locale while the audio tab is open must translate its rows, and the
            // video tab then opens with translated values too.
            LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales.First(l => l.Identifier.Code == "ru");
            Engine.Step();
            Assert.Equal("Громкость музыки", Row("music_volume").transform.Find("Title").GetComponent<TMPro.TMP_Text>().text);
            Click("Tab_video");
            Engine.Step();
            Assert.Equal("Без рамки", Row("window_mode").transform.Find("Value").GetComponent<TMPro.TMP_Text>().text);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void AKeyBindingRowWaitsForTheNextKeyAndStoresItsPath()
        {
            OpenLobbySettings();
            Click("Tab_controls");
            Transform jump = Row("control_jump").transform;
            // Rebind puts the row into a waiting state tracked by a static flag; the step lets it
            // start listening before the key is pressed.
            jump.Find("Rebind").GetComponent<Button>().onClick.Invoke();
            Assert.True(UISettingKeyBindingEntry.IsAnyEntryWaitingForInput);
            Engine.Step();

            // The next key is saved as its control path and overrides binding 0 of the jump
            // action, its keyboard binding.
            Keyboard.current.Press(Key.K);
            Engine.Step();

            Assert.False(UISettingKeyBindingEntry.IsAnyEntryWaitingForInput);
            Assert.Equal("K", jump.Find("Value").GetComponent<TMPro.TMP_Text>().text);
            Assert.Equal("<Keyboard>/k", PlayerPrefs.GetString("settings_control_binding_control_jump"));
            Assert.Equal("<Keyboard>/k", Object.FindAnyObjectByType<PlayerInputModule>().jump.action.bindings[0].effectivePath);

            // A press on a row's child graphic selects that row.
            UISettingEntry slide = Row("control_slide");
            // OnPointerDown on the forwarder selects its row and deselects the jump row.
            slide.transform.Find("Title").GetComponent<UIChildClickForwarder>().OnPointerDown(new PointerEventData(EventSystem.current));
            Assert.True(slide.IsSelected);
            Assert.False(jump.GetComponent<UISettingEntry>().IsSelected);
        }

        [Fact]
        public void SliderAndFlagRowsSetTheirValuesAndAGamepadFocusesTheFirstRowAndRebindsWithAButton()
        {
            OpenLobbySettings();
            // Slider and toggle values reach GameSettingsManager at once, without Apply.
            Row("mouse_sensitivity").transform.Find("Slider").GetComponent<Slider>().value = 80f;
            Row("invert_x").transform.Find("Toggle").GetComponent<Toggle>().isOn = true;
            Assert.Equal((80, true), (GameSettingsManager.I.MouseSensitivity, GameSettingsManager.I.InvertX));

            Gamepad pad = InputSystem.AddDevice<Gamepad>();
            try
            {
                Click("Tab_controls");
                // Clearing the selection lets the controls tab focus its first row now that a
                // gamepad is present.
                EventSystem.current.SetSelectedGameObject(null);
                Engine.Step();
                Assert.Equal("control_move_up", EventSystem.current.currentSelectedGameObject.GetComponent<UISettingEntry>().Id);
                Assert.IsType<UISettingInfoEntry>(Row("controls_gamepad_move_info"));
                ScrollRect scroll = Find<ScrollRect>("Scroll");
                pad.rightStick.Set(new Vector2(0f, -1f));
                Engine.Step();
                pad.rightStick.Set(Vector2.zero);
                // One step of full stick down scrolls 600 × 0.02 = 12 px, which is 12/700 of the
                // range, so the position becomes about 0.9829.
                Assert.Equal(1f - 600f * 0.02f / 700f, scroll.verticalNormalizedPosition, 4); // 600 px/s over 700 px of overflow

                Transform jump = Row("control_gamepad_jump").transform;
                // The gamepad jump binding is binding 1 of the jump action, and the north button
                // becomes its path.
                jump.Find("Rebind").GetComponent<Button>().onClick.Invoke();
                Engine.Step();
                pad.buttonNorth.Press();
                Engine.Step();
                Assert.False(UISettingKeyBindingEntry.IsAnyEntryWaitingForInput);
                Assert.Equal("<Gamepad>/buttonNorth", PlayerPrefs.GetString("settings_control_binding_control_gamepad_jump"));
                Assert.Equal("<Gamepad>/buttonNorth", Object.FindAnyObjectByType<PlayerInputModule>().jump.action.bindings[1].effectivePath);
                Assert.Empty(Engine.Exceptions);

                // With only the gamepad connected the row still takes the next button.
                InputSystem.RemoveDevice(Keyboard.current);
                jump.Find("Rebind").GetComponent<Button>().onClick.Invoke();
                Engine.Step();
                pad.buttonWest.Press();
                Engine.Step();
                Assert.False(UISettingKeyBindingEntry.IsAnyEntryWaitingForInput);
                Assert.Equal("<Gamepad>/buttonWest", PlayerPrefs.GetString("settings_control_binding_control_gamepad_jump"));
            }
            finally { InputSystem.RemoveDevice(pad); }
        }

        [Fact]
        public void HintsFollowTheInputSchemeAndTheRightMousePanelTheCapturedCursor()
        {
            Load(Scenes.Lobby);
            CanvasGroup rmb = Find<CanvasGroup>("RMBHints");
            // With the cursor locked and keyboard input, the keyboard hint shows and the
            // right-mouse hints are fully visible.
            Cursor.lockState = CursorLockMode.Locked;
            Engine.Step();
            Assert.True(Find<Transform>("KeyboardHint").gameObject.activeSelf);
            Assert.Equal(1f, rmb.alpha);

            // A gamepad switches the hints to the gamepad set and hides the right-mouse panel; the
            // device and the cursor lock are put back at the end.
            Gamepad pad = InputSystem.AddDevice<Gamepad>();
            Engine.Step();
            Assert.True(Find<Transform>("GamepadHint").gameObject.activeSelf);
            Assert.False(Find<Transform>("KeyboardHint").gameObject.activeSelf);
            Assert.Equal(0f, rmb.alpha);
            InputSystem.RemoveDevice(pad);
            Cursor.lockState = CursorLockMode.None;
        }

        [Fact]
        public void AppliedSettingsScaleAndInvertTheCameraAxes()
        {
            Load(Scenes.Lobby);
            Engine.Step();
            // Sensitivity 100 with only X inverted gives gains of −2 and 2: both axes have the
            // same size of gain, and only X is negated.
            GameSettingsManager.I.SetMouseSensitivity(100);
            GameSettingsManager.I.SetInvertX(true);
            GameSettingsManager.I.SetInvertY(false);
            GameSettingsManager.I.ApplySettings();

            var axes = Object.FindAnyObjectByType<CinemachineInputAxisController>().Controllers;
            Assert.Equal((-2f, 2f), (axes[0].Input.Gain, axes[1].Input.Gain));
        }
    }
}
