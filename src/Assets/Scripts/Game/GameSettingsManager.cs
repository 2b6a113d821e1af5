/*
 * Keeps the game's player settings (frame cap, vsync, FMOD bus volumes, resolution and window
 * mode, language, gameplay flags, mouse options and control rebinds), stores them in PlayerPrefs
 * and pushes them to Unity, FMOD, the Localization package and the Input System. Awake builds the
 * resolution list, loads stored values and applies everything except language. Once localization
 * has initialized, a coroutine builds the language list, the UI definitions, bindings and tabs,
 * and selects the locale. The settings UI reads definitions and tabs, then reads and writes values
 * through each binding's getter and setter; ApplySettings pushes and saves, and CancelSettings
 * reloads from prefs. Every scene load reapplies the frame cap, rebinds and bus volumes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DamageNumbersPro;
using FMODUnity;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using FMOD.Studio;

/// <summary>
/// Setters change in-memory state, and for volumes, frame cap and vsync the live engine state as
/// well. Nothing reaches PlayerPrefs until ApplySettings, with two exceptions that are written at
/// once: control rebinds and the resolution index chosen on first launch.
/// </summary>
public class GameSettingsManager : MonoBehaviour, IUISettingsProvider, IService, IUISettingsActions, IUISettingsTabProvider
{
    /// <summary>
    /// Expression-bodied, so each read asks the service locator again instead of caching an
    /// instance.
    /// </summary>
    public static GameSettingsManager I => ServiceLocator.I.GetService<GameSettingsManager>();


    /// <summary>
    /// Each setting has a PlayerPrefs key (the Key constants) and a UI id (the SettingId
    /// constants). The key is also the base of its localization entries, because LocalizeUiTitle
    /// and LocalizeUiDescription append _title and _description, giving for example
    /// settings_fps_lock_title. Renaming a key therefore orphans stored values and breaks
    /// translation lookups at the same time.
    /// </summary>
    private const string FpsLockKey = "settings_fps_lock";
    private const string FpsLockSettingId = "fps_lock";

    private const string MasterVolumeKey = "settings_master_volume";
    private const string MasterVolumeSettingId = "master_volume";
    private const string MusicVolumeKey = "settings_music_volume";
    private const string MusicVolumeSettingId = "music_volume";
    private const string SfxUiVolumeKey = "settings_sfx_ui_volume";
    private const string SfxUiVolumeSettingId = "sfx_ui_volume";
    private const string VoicesVolumeKey = "settings_voices_volume";
    private const string VoicesVolumeSettingId = "voices_volume";

    private const string ResolutionIndexKey = "settings_resolution_index";
    private const string ResolutionSettingId = "resolution";
    private const string WindowModeIndexKey = "settings_window_mode";
    private const string WindowModeSettingId = "window_mode";
    private const string LanguageKey = "settings_language";
    private const string LanguageSettingId = "language";
    private const string PauseOnBuffSelectionKey = "settings_pause_on_buff_selection";
    private const string PauseOnBuffSelectionSettingId = "pause_on_buff_selection";

    private const string VSyncKey = "settings_vsync";
    private const string VSyncSettingId = "vsync";

    private const string MouseSensitivityKey = "settings_mouse_sensitivity";
    private const string MouseSensitivitySettingId = "mouse_sensitivity";
    private const string InvertXKey = "settings_invert_x";
    private const string InvertXSettingId = "invert_x";
    private const string InvertYKey = "settings_invert_y";
    private const string InvertYSettingId = "invert_y";

    /// <summary>
    /// No values are stored under these control keys; they are used only as localization bases.
    /// Rebinds are stored under ControlBindingPrefPrefix plus the setting id instead.
    /// </summary>
    private const string MoveUpKey = "settings_control_move_up";
    private const string MoveUpSettingId = "control_move_up";
    private const string MoveDownKey = "settings_control_move_down";
    private const string MoveDownSettingId = "control_move_down";
    private const string MoveLeftKey = "settings_control_move_left";
    private const string MoveLeftSettingId = "control_move_left";
    private const string MoveRightKey = "settings_control_move_right";
    private const string MoveRightSettingId = "control_move_right";
    private const string JumpKey = "settings_control_jump";
    private const string JumpSettingId = "control_jump";
    private const string SlideKey = "settings_control_slide";
    private const string SlideSettingId = "control_slide";
    private const string InteractKey = "settings_control_interact";
    private const string InteractSettingId = "control_interact";
    private const string KeyboardSectionKey = "settings_controls_keyboard_section";
    private const string KeyboardSectionSettingId = "controls_keyboard_section";
    private const string MoveUpGamepadKey = "settings_control_gamepad_move_up";
    private const string MoveUpGamepadSettingId = "control_gamepad_move_up";
    private const string MoveDownGamepadKey = "settings_control_gamepad_move_down";
    private const string MoveDownGamepadSettingId = "control_gamepad_move_down";
    private const string MoveLeftGamepadKey = "settings_control_gamepad_move_left";
    private const string MoveLeftGamepadSettingId = "control_gamepad_move_left";
    private const string MoveRightGamepadKey = "settings_control_gamepad_move_right";
    private const string MoveRightGamepadSettingId = "control_gamepad_move_right";
    private const string JumpGamepadKey = "settings_control_gamepad_jump";
    private const string JumpGamepadSettingId = "control_gamepad_jump";
    private const string SlideGamepadKey = "settings_control_gamepad_slide";
    private const string SlideGamepadSettingId = "control_gamepad_slide";
    private const string InteractGamepadKey = "settings_control_gamepad_interact";
    private const string InteractGamepadSettingId = "control_gamepad_interact";
    private const string GamepadSectionKey = "settings_controls_gamepad_section";
    private const string GamepadSectionSettingId = "controls_gamepad_section";
    private const string GamepadMoveInfoKey = "settings_controls_gamepad_move_info";
    private const string GamepadMoveInfoSettingId = "controls_gamepad_move_info";
    /// <summary>
    /// Localization key for the text shown when a control has neither a resolvable runtime binding
    /// nor a stored override. Its English fallback is Unassigned.
    /// </summary>
    private const string ControlUnassignedKey = "settings_control_unassigned";

    /// <summary>
    /// These ten control ids are the ones that are persisted, loaded and applied as binding
    /// overrides. The four gamepad move ids are not in this list, so they are never saved or
    /// overridden, and GetControlBindingDisplay answers them with a fixed stick label.
    /// </summary>
    private static readonly string[] ControlSettingIds =
    {
        MoveUpSettingId,
        MoveDownSettingId,
        MoveLeftSettingId,
        MoveRightSettingId,
        JumpSettingId,
        SlideSettingId,
        InteractSettingId,
        JumpGamepadSettingId,
        SlideGamepadSettingId,
        InteractGamepadSettingId
    };

    /// <summary>
    /// The full pref key is this prefix plus the setting id, for example
    /// settings_control_binding_control_jump.
    /// </summary>
    private const string ControlBindingPrefPrefix = "settings_control_binding_";

    /// <summary>
    /// Stores the chosen language prefix string (for example pt-br, as held in
    /// availableLanguagePrefixes) rather than an index. A saved choice therefore still finds its
    /// locale when the order of available locales changes.
    /// </summary>
    private const string LocalePrefKey = "Lobby.LocalePrefix";
    /// <summary>
    /// String table that LocalizeUi reads every title, description, section header and window-mode
    /// label from.
    /// </summary>
    private const string UiLocalizationTable = "Valdavex_ui";

    /// <summary>
    /// Index-aligned with WindowModeLabels, and WindowModeIndex indexes both. The index is what
    /// gets saved, so reordering either array changes what stored values mean. With the default
    /// index 1, the game starts in FullScreenWindow.
    /// </summary>
    private static readonly FullScreenMode[] WindowModes =
    {
        FullScreenMode.ExclusiveFullScreen,
        FullScreenMode.FullScreenWindow,
        FullScreenMode.Windowed,
        FullScreenMode.MaximizedWindow
    };

    /// <summary>
    /// English fallback labels. BuildLocalizedWindowModeLabels also lowercases each one to form its
    /// localization key, for example settings_window_mode_borderless.
    /// </summary>
    private static readonly string[] WindowModeLabels =
    {
        "Fullscreen",
        "Borderless",
        "Windowed",
        "Maximized"
    };

    /// <summary>
    /// Tab ids handed to the UI. BuildSettingsApi adds the tabs in the order game, video, audio,
    /// controls.
    /// </summary>
    private const string AudioTabId = "audio";
    private const string VideoTabId = "video";
    private const string GameTabId = "game";
    private const string ControlsTabId = "controls";

    /// <summary>
    /// Inspector defaults serve three purposes: PlayerPrefs fallbacks on first launch, the values
    /// ResetToDefaults restores, and the default markers in the UI definitions. OnValidate clamps
    /// them into their slider ranges.
    /// </summary>
    [Header("Default Settings")]
    [SerializeField] private int defaultFpsLock = 120;
    [SerializeField] private int defaultMasterVolumePercent = 80;
    [SerializeField] private int defaultMusicVolumePercent = 45;
    [SerializeField] private int defaultSfxUiVolumePercent = 85;
    [SerializeField] private int defaultVoicesVolumePercent = 85;
    /// <summary>
    /// The default size is a target rather than a requirement: FindResolutionIndex picks the
    /// nearest entry the display reports.
    /// </summary>
    [SerializeField] private int defaultResolutionWidth = 1920;
    [SerializeField] private int defaultResolutionHeight = 1080;
    [SerializeField] private int defaultWindowModeIndex = 1;
    [SerializeField] private bool defaultVSync = false;
    [SerializeField] private int defaultMouseSensitivity = 50;
    [SerializeField] private bool defaultInvertX = false;
    [SerializeField] private bool defaultInvertY = true;

    [Header("Input")]
    [SerializeField] private PlayerInputModule playerInputModule;

    [Header("FMOD Bus Paths")]
    [SerializeField] private string masterBusPath = "bus:/";
    [SerializeField] private string musicBusPath = "bus:/Music";
    [SerializeField] private string sfxBusPath = "bus:/SFX";
    [SerializeField] private string uiBusPath = "bus:/UI";
    [SerializeField] private string voicesBusPath = "bus:/Voices";

    [Header("UI Settings")]
    [SerializeField] private int fpsSliderMin = 30;
    [SerializeField] private int fpsSliderMax = 240;
    [SerializeField] private string fpsTitle = "FPS Limit";

    [SerializeField] private string fpsDescription = "Caps target frame rate for gameplay and menus.";
    [SerializeField] private string masterVolumeTitle = "Master Volume";
    [SerializeField] private string masterVolumeDescription = "Controls music audio volume.";

    [SerializeField] private string musicVolumeTitle = "Music Volume";

    [SerializeField] private string musicVolumeDescription = "Controls music audio volume.";

    [SerializeField] private string sfxUiVolumeTitle = "SFX + UI Volume";

    [SerializeField] private string sfxUiVolumeDescription = "Controls sound effects and UI audio volume.";

    [SerializeField] private string voicesVolumeTitle = "Voices Volume";
    [SerializeField] private string voicesVolumeDescription = "Controls voices audio volume.";

    [SerializeField] private string resolutionTitle = "Resolution";
    [SerializeField] private string resolutionDescription = "Select display resolution.";

    [SerializeField] private string windowModeTitle = "Window Mode";

    [SerializeField] private string windowModeDescription = "Choose fullscreen or windowed display mode.";
    [SerializeField]
    private string languageTitle = "Language";

    [SerializeField] private string languageDescription = "Choose game language.";

    /// <summary>
    /// May be a full code such as en-US. Each lookup passes it through ExtractLocalePrefix, keeping
    /// only the lowercased part before the first hyphen.
    /// </summary>
    [SerializeField] private string defaultLanguagePrefix = "en";
    [SerializeField] private string pauseOnBuffSelectionTitle = "Pause on Buff Selection";

    [SerializeField] private string pauseOnBuffSelectionDescription = "Pause time while choosing buffs in singleplayer.";
    [SerializeField]
    private bool defaultPauseOnBuffSelection = true;

    /// <summary>
    /// Bounds for mouse sensitivity, used both for clamping and as the slider range. OnValidate
    /// keeps the minimum at 1 or more.
    /// </summary>
    [SerializeField] private int mouseSensitivitySliderMin = 1;
    [SerializeField] private int mouseSensitivitySliderMax = 200;
    [SerializeField] private string vSyncTitle = "V-Sync";
    [SerializeField] private string vSyncDescription = "Synchronizes frame rate with monitor refresh rate.";
    [SerializeField] private string mouseSensitivityTitle = "Mouse Sensitivity";
    [SerializeField] private string mouseSensitivityDescription = "Controls camera rotation speed.";
    [SerializeField] private string invertXTitle = "Invert X Axis";
    [SerializeField] private string invertXDescription = "Inverts horizontal camera movement.";
    [SerializeField] private string invertYTitle = "Invert Y Axis";
    [SerializeField] private string invertYDescription = "Inverts vertical camera movement.";

    [SerializeField] private string moveUpTitle = "Move Up";
    [SerializeField] private string moveUpDescription = "Keyboard key for moving forward.";
    [SerializeField] private string moveDownTitle = "Move Down";
    [SerializeField] private string moveDownDescription = "Keyboard key for moving backward.";
    [SerializeField] private string moveLeftTitle = "Move Left";
    [SerializeField] private string moveLeftDescription = "Keyboard key for moving left.";
    [SerializeField] private string moveRightTitle = "Move Right";
    [SerializeField] private string moveRightDescription = "Keyboard key for moving right.";
    [SerializeField] private string jumpBindTitle = "Jump";
    [SerializeField] private string jumpBindDescription = "Keyboard key for jump.";
    [SerializeField] private string slideBindTitle = "Slide";
    [SerializeField] private string slideBindDescription = "Keyboard key for slide.";
    [SerializeField] private string interactBindTitle = "Interact";
    [SerializeField] private string interactBindDescription = "Keyboard key for interaction.";
    [SerializeField] private string keyboardSectionTitle = "Настройки клавиатуры";
    [SerializeField] private string moveUpGamepadTitle = "Move Up";
    [SerializeField] private string moveUpGamepadDescription = "Gamepad control for moving forward.";
    [SerializeField] private string moveDownGamepadTitle = "Move Down";
    [SerializeField] private string moveDownGamepadDescription = "Gamepad control for moving backward.";
    [SerializeField] private string moveLeftGamepadTitle = "Move Left";
    [SerializeField] private string moveLeftGamepadDescription = "Gamepad control for moving left.";
    [SerializeField] private string moveRightGamepadTitle = "Move Right";
    [SerializeField] private string moveRightGamepadDescription = "Gamepad control for moving right.";
    [SerializeField] private string jumpGamepadTitle = "Jump";
    [SerializeField] private string jumpGamepadDescription = "Gamepad button for jump.";
    [SerializeField] private string slideGamepadTitle = "Slide";
    [SerializeField] private string slideGamepadDescription = "Gamepad button for slide.";
    [SerializeField] private string interactGamepadTitle = "Interact";
    [SerializeField] private string interactGamepadDescription = "Gamepad button for interaction.";
    [SerializeField] private string gamepadSectionTitle = "Настройки геймпада";
    [SerializeField] private string gamepadMoveInfoTitle = "Movement: Left Stick";

    [Header("Tab Titles")]
    [SerializeField] private string audioTabTitle = "Audio";
    [SerializeField] private string videoTabTitle = "Video";
    [SerializeField] private string gameTabTitle = "Game";
    [SerializeField] private string controlsTabTitle = "Controls";

    /// <summary>
    /// Fraction of music volume removed at full muffle. With 0.8, music set to 45% plays at 9% once
    /// _mufflePercent reaches 1.
    /// </summary>
    private float _muffleStrength = 0.8f;

    /// <summary>
    /// Rate per unscaled second at which _mufflePercent moves. At 1, a full fade in or out takes
    /// about one second.
    /// </summary>
    private float _muffleSpeed = 1f;
    
    /// <summary>
    /// Requested muffle state. _mufflePercent is the current 0..1 progress, which Update eases
    /// toward this request.
    /// </summary>
    private bool _isMuffleMusic = false;
    private float _mufflePercent;

    /// <summary>
    /// BuildSettingsApi rebuilds this list in place. The UI receives the list instance directly,
    /// and it stays empty until localization has initialized.
    /// </summary>
    private readonly List<UISettingDefinition> settingsDefinitions = new List<UISettingDefinition>();
    private readonly List<UISettingsTabDefinition> tabDefinitions = new List<UISettingsTabDefinition>();
    /// <summary>
    /// Maps a setting id to its getter/setter pair. Dictionary.Add throws on a duplicate id, which
    /// is why BuildSettingsApi clears the dictionary before refilling it.
    /// </summary>
    private readonly Dictionary<string, UISettingBinding> settingBindings = new Dictionary<string, UISettingBinding>();
    /// <summary>
    /// Holds one entry per width and height and runs parallel to availableResolutionLabels;
    /// ResolutionIndex indexes both lists.
    /// </summary>
    private readonly List<Resolution> availableResolutions = new List<Resolution>();
    private readonly List<string> availableResolutionLabels = new List<string>();
    /// <summary>
    /// Parallel lists of lowercased locale codes and their display names, both indexed by
    /// LanguageIndex. They are filled only after localization initializes, so they are still empty
    /// during the LoadSettings call in Awake.
    /// </summary>
    private readonly List<string> availableLanguagePrefixes = new List<string>();
    private readonly List<string> availableLanguageLabels = new List<string>();

    /// <summary>
    /// Override paths keyed by setting id, covering every id in ControlSettingIds, keyboard and
    /// gamepad alike. A missing entry means the action's authored binding is used. The comparer is
    /// ordinal, so ids must match case exactly.
    /// </summary>
    private readonly Dictionary<string, string> keyboardBindingOverrides = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Handle of the running ReapplyVolumesAfterSceneLoad coroutine. It is kept so that a restart
    /// or OnDisable can stop the current run.
    /// </summary>
    private Coroutine volumeReapplyRoutine;

    public int FpsLock { get; private set; }

    public int MasterVolumePercent { get; private set; }
    public int MusicVolumePercent { get; private set; }
    public int SfxUiVolumePercent { get; private set; }
    public int VoicesVolumePercent { get; private set; }

    /// <summary>
    /// Index into availableResolutions, not a width or height; the index itself is what gets
    /// stored.
    /// </summary>
    public int ResolutionIndex { get; private set; }

    public int WindowModeIndex { get; private set; }

    /// <summary>
    /// Index into availableLanguagePrefixes. It is saved as the prefix string, not as this number.
    /// </summary>
    public int LanguageIndex { get; private set; }
 
    public bool PauseOnBuffSelection { get; private set; }

    public bool VSyncEnabled { get; private set; }

    public int MouseSensitivity { get; private set; }
    public bool InvertX { get; private set; }
    public bool InvertY { get; private set; }

    /// <summary>
    /// Raised at the end of ApplyAllSettings: after ApplySettings and CancelSettings have pushed
    /// values to the engine, and in ApplySettings before prefs are written. The event is static, so
    /// subscribers need no instance reference.
    /// </summary>
    public static event Action OnSettingsApplied;
 

    private void OnEnable()
    {
        // Removing the handler before adding it keeps a single subscription when the component is
        // enabled more than once. Both events are static, so a leftover handler would keep firing
        // after the component is disabled.
        LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
        LocalizationSettings.SelectedLocaleChanged += OnSelectedLocaleChanged;
        UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
        UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private void OnDisable()
    {
        LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
        UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
        // Stops the coroutine and clears the handle, so StartVolumeReapplyRoutine starts fresh
        // next time.
        if (volumeReapplyRoutine != null)
        {
            StopCoroutine(volumeReapplyRoutine);
            volumeReapplyRoutine = null;
        }
    }

    private void Awake()
    {
        // Order matters: the resolution list must exist before LoadSettings clamps ResolutionIndex
        // and looks up the nearest resolution. Locales are not available yet, so the LanguageIndex
        // that LoadSettings computes here is 0 and the coroutine recomputes it.
        InitializeRuntimeOptions();
        LoadSettings();   
        // Pushes the music, SFX/UI and voices volumes, the frame cap and the resolution now. The
        // master bus is first set by the reapply routine started next, which also retries any bus
        // that fails.
        ApplyNonLocalizationSettings();
        StartVolumeReapplyRoutine();
        StartCoroutine(InitializeAfterLocalizationReady());
    }

    private IEnumerator InitializeAfterLocalizationReady()
    {
        // Waits for the Localization package to finish initializing. Until then, AvailableLocales
        // may be empty and the UI has no definitions to show.
        yield return LocalizationSettings.InitializationOperation;
        InitializeLocalizationOptions();

        // Reads the saved prefix again, because LoadSettings ran before any locales were known. A
        // blank stored value falls back to the default prefix.
        string preferredLocale = PlayerPrefs.GetString(LocalePrefKey, GetDefaultLanguagePrefix());
        if (string.IsNullOrWhiteSpace(preferredLocale))
        {
            preferredLocale = GetDefaultLanguagePrefix();
        }

        LanguageIndex = FindLanguageIndexByPrefix(preferredLocale);
        // Definitions are built only now, so their localized titles come from a ready string
        // table.
        BuildSettingsApi();
        ApplyLanguage();
    }

    private void ApplyNonLocalizationSettings()
    {    
        ApplyMusicVolume();
        ApplySfxUiVolume();
        ApplyVoicesVolume();
        ApplyFpsLock();
        ApplyResolution();
    }

    /// <summary>
    /// Eases _mufflePercent toward 1 while muffling is requested and the SFX/UI volume is above
    /// zero; otherwise it eases toward 0. Music is reapplied only while the value is moving.
    /// Unscaled time keeps the fade running when Time.timeScale is zero. At speed 1 with a 16 ms
    /// frame, each step moves the value by 0.016, and Clamp01 stops it at either end, after which
    /// reapplication stops.
    /// </summary>
    private void Update()
    {
        if (_isMuffleMusic == true && SfxUiVolumePercent > 0)
        {
            if (_mufflePercent < 1f)
            {
                _mufflePercent = Mathf.Clamp01(_mufflePercent + Time.unscaledDeltaTime * _muffleSpeed);
                ApplyMusicVolume();
            }         
        }
        else
        {
            if (_mufflePercent > 0f)
            {
                _mufflePercent = Mathf.Clamp01(_mufflePercent - Time.unscaledDeltaTime * _muffleSpeed);
                ApplyMusicVolume();
            }         
        }
    }

    /// <summary>
    /// Runs on every scene load. It sets the frame cap again, reapplies rebinds to whichever
    /// PlayerInputModule now resolves, and retries the bus volumes through the coroutine.
    /// </summary>
    private void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
    {
        ApplyFpsLock();
        ApplyControlBindingOverrides();
        StartVolumeReapplyRoutine();
    }

    /// <summary>
    /// Fires whenever the selected locale changes, including changes made through ApplyLanguage.
    /// The language list and index are recomputed and every definition is rebuilt, so titles appear
    /// in the new language. The font loader then receives the new locale code, or null when no
    /// locale is selected.
    /// </summary>
    private void OnSelectedLocaleChanged(Locale locale)
    {
        InitializeLocalizationOptions();
        LanguageIndex = ResolveCurrentLanguageIndex();
        BuildSettingsApi();
        CJKFontLoader.RefreshFontsByLocaleCode(locale == null ? null : locale.Identifier.Code);
    }

    /// <summary>
    /// Returns the live list. It is empty before localization has initialized and is refilled in
    /// place on each rebuild.
    /// </summary>
    public IReadOnlyList<UISettingDefinition> GetSettingsDefinitions()
    {
        return settingsDefinitions;
    }

    public IReadOnlyList<UISettingsTabDefinition> GetTabDefinitions()
    {
        return tabDefinitions;
    }

    /// <summary>
    /// Looks a binding up by setting id. Only BuildSettingsApi adds ids, so every lookup fails
    /// before localization is ready.
    /// </summary>
    public bool TryGetBinding(string id, out UISettingBinding binding)
    {
        return settingBindings.TryGetValue(id, out binding);
    }

    /// <summary>
    /// Clamps into the slider range and applies immediately; for example, 500 with bounds 30..240
    /// becomes 240. While vsync is on, the new value has no effect, because ApplyFpsLock does not
    /// use FpsLock then.
    /// </summary>
    public void SetFpsLock(int fps)
    {
        FpsLock = Mathf.Clamp(fps, fpsSliderMin, fpsSliderMax);
        ApplyFpsLock();
    }

    /// <summary>
    /// The volume setters clamp to 0..100 and drive the FMOD bus immediately, so slider changes are
    /// heard live. Only ApplySettings saves them.
    /// </summary>
    public void SetMasterVolume(int percent)
    {
        MasterVolumePercent = Mathf.Clamp(percent, 0, 100);
        ApplyMasterVolume();
    }

    public void SetMusicVolume(int percent)
    {
        MusicVolumePercent = Mathf.Clamp(percent, 0, 100);
        ApplyMusicVolume();
    }
    
    /// <summary>
    /// Records the request and applies music at the current muffle progress; the fade itself
    /// happens in Update.
    /// </summary>
    public void SetMuffleMusic(bool state)
    {
        _isMuffleMusic = state;
        ApplyMusicVolume();
    }

    public void SetSfxUiVolume(int percent)
    {
        SfxUiVolumePercent = Mathf.Clamp(percent, 0, 100);
        ApplySfxUiVolume();
    }

    public void SetVoicesVolume(int percent)
    {
        VoicesVolumePercent = Mathf.Clamp(percent, 0, 100);
        ApplyVoicesVolume();
    }

    /// <summary>
    /// Stores the index without calling Screen.SetResolution. The change takes effect when
    /// ApplySettings or CancelSettings reaches ApplyResolution. The call is ignored when no
    /// resolutions are known.
    /// </summary>
    public void SetResolutionIndex(int index)
    {
        if (availableResolutions.Count == 0)
        {
            return;
        }

        ResolutionIndex = Mathf.Clamp(index, 0, availableResolutions.Count - 1);
    }

    /// <summary>
    /// Stores the index only. ApplyResolution uses it together with the resolution on the next
    /// apply.
    /// </summary>
    public void SetWindowModeIndex(int index)
    {
        WindowModeIndex = Mathf.Clamp(index, 0, WindowModes.Length - 1);
    }

    /// <summary>
    /// Stores the index only; the locale is switched by ApplyLanguage during ApplySettings. The
    /// call is ignored before the language list has been built.
    /// </summary>
    public void SetLanguageIndex(int index)
    {
        if (availableLanguagePrefixes.Count == 0)
        {
            return;
        }

        LanguageIndex = Mathf.Clamp(index, 0, availableLanguagePrefixes.Count - 1);
    }
 
    public void SetPauseOnBuffSelection(bool value)
    {
        PauseOnBuffSelection = value;
    }

    public void SetVSync(bool value)
    {
        VSyncEnabled = value;
        ApplyVSync();
    }

    /// <summary>
    /// Stores the clamped value in the property and changes no engine state; the invert setters
    /// below behave the same way.
    /// </summary>
    public void SetMouseSensitivity(int value)
    {
        MouseSensitivity = Mathf.Clamp(value, mouseSensitivitySliderMin, mouseSensitivitySliderMax);
    }

    public void SetInvertX(bool value)
    {
        InvertX = value;
    }

    public void SetInvertY(bool value)
    {
        InvertY = value;
    }

    /// <summary>
    /// Sets every value to its inspector default through the normal setters. Volumes, frame cap and
    /// vsync are therefore applied live, while resolution, window mode and language wait for
    /// ApplySettings. Control rebinds are handled differently: they are cleared, applied and
    /// deleted from PlayerPrefs immediately, so CancelSettings cannot bring them back. The default
    /// resolution resolves to the available entry nearest the configured size.
    /// </summary>
    public void ResetToDefaults()
    {
        SetFpsLock(defaultFpsLock);
        SetMasterVolume(defaultMasterVolumePercent);
        SetMusicVolume(defaultMusicVolumePercent);
        SetSfxUiVolume(defaultSfxUiVolumePercent);
        SetVoicesVolume(defaultVoicesVolumePercent);
        SetWindowModeIndex(defaultWindowModeIndex);
        int defaultResolutionIndex = FindResolutionIndex(defaultResolutionWidth, defaultResolutionHeight);
        SetResolutionIndex(defaultResolutionIndex);
        int defaultLanguageIndex = FindLanguageIndexByPrefix(GetDefaultLanguagePrefix());
        SetLanguageIndex(defaultLanguageIndex);
        SetPauseOnBuffSelection(defaultPauseOnBuffSelection);
        SetVSync(defaultVSync);
        SetMouseSensitivity(defaultMouseSensitivity);
        SetInvertX(defaultInvertX);
        SetInvertY(defaultInvertY);
        ResetControlBindingsToDefaults();
    }

    /// <summary>
    /// Pushes every value to the engine, which raises OnSettingsApplied. It then writes every value
    /// to PlayerPrefs and flushes.
    /// </summary>
    public void ApplySettings()
    {
        ApplyAllSettings();
        SaveSettings();
    }

    /// <summary>
    /// Discards unsaved edits by reloading PlayerPrefs into the properties and pushing them again.
    /// Rebinds were already saved when they were made, so they survive this.
    /// </summary>
    public void CancelSettings()
    {
        LoadSettings();
        ApplyAllSettings();
    }

    public void RestoreDefaultSettings()
    {
        ResetToDefaults();
    }

    /// <summary>
    /// Each value is read with its inspector default as the fallback and then clamped again, in
    /// case the stored value lies outside the current slider bounds. For example, a saved FPS of 10
    /// with a minimum of 30 loads as 30. This must run after InitializeRuntimeOptions. The language
    /// lookup only works once the language list exists, as in a CancelSettings call; during Awake
    /// it yields 0.
    /// </summary>
    private void LoadSettings()
    {
        FpsLock = PlayerPrefs.GetInt(FpsLockKey, defaultFpsLock);
        FpsLock = Mathf.Clamp(FpsLock, fpsSliderMin, fpsSliderMax);

        MasterVolumePercent = PlayerPrefs.GetInt(MasterVolumeKey, defaultMasterVolumePercent);
        MasterVolumePercent = Mathf.Clamp(MasterVolumePercent, 0, 100);

        MusicVolumePercent = PlayerPrefs.GetInt(MusicVolumeKey, defaultMusicVolumePercent);
        MusicVolumePercent = Mathf.Clamp(MusicVolumePercent, 0, 100);

        SfxUiVolumePercent = PlayerPrefs.GetInt(SfxUiVolumeKey, defaultSfxUiVolumePercent);
        SfxUiVolumePercent = Mathf.Clamp(SfxUiVolumePercent, 0, 100);

        VoicesVolumePercent = PlayerPrefs.GetInt(VoicesVolumeKey, defaultVoicesVolumePercent);
        VoicesVolumePercent = Mathf.Clamp(VoicesVolumePercent, 0, 100);

        WindowModeIndex = PlayerPrefs.GetInt(WindowModeIndexKey, defaultWindowModeIndex);
        WindowModeIndex = Mathf.Clamp(WindowModeIndex, 0, WindowModes.Length - 1);

        // A first launch has no stored index. In that case the fallback is the entry nearest the
        // display's current resolution, not the configured default size. For example, if the
        // display reports 2560x1440 and the list holds 1920x1080 and 2560x1440, index 1 is chosen
        // and stored.
        bool hasSavedResolution = PlayerPrefs.HasKey(ResolutionIndexKey);
        int fallbackResolutionIndex = FindResolutionIndex(defaultResolutionWidth, defaultResolutionHeight);
        if (!hasSavedResolution)
        {
            fallbackResolutionIndex = FindResolutionIndex(Screen.currentResolution.width, Screen.currentResolution.height);
        }

        int savedResolutionIndex = PlayerPrefs.GetInt(ResolutionIndexKey, fallbackResolutionIndex);
        // After InitializeRuntimeOptions the list holds at least the current resolution. This
        // guard still keeps the clamp from receiving a negative upper bound when the list is
        // empty.
        if (availableResolutions.Count == 0)
        {
            ResolutionIndex = 0;
        }
        else
        {
            ResolutionIndex = Mathf.Clamp(savedResolutionIndex, 0, availableResolutions.Count - 1);
        }

        if (!hasSavedResolution)
        {
            // Сохраняем физическое дефолтное разрешение сразу, чтобы в первом меню отобразился его индекс.
            PlayerPrefs.SetInt(ResolutionIndexKey, ResolutionIndex);
            PlayerPrefs.Save();
        }

        // Booleans are stored as 0/1 ints, and any nonzero stored value reads as true.
        PauseOnBuffSelection = PlayerPrefs.GetInt(PauseOnBuffSelectionKey, defaultPauseOnBuffSelection ? 1 : 0) != 0;
        VSyncEnabled = PlayerPrefs.GetInt(VSyncKey, defaultVSync ? 1 : 0) != 0;
        MouseSensitivity = PlayerPrefs.GetInt(MouseSensitivityKey, defaultMouseSensitivity);
        MouseSensitivity = Mathf.Clamp(MouseSensitivity, mouseSensitivitySliderMin, mouseSensitivitySliderMax);
        InvertX = PlayerPrefs.GetInt(InvertXKey, defaultInvertX ? 1 : 0) != 0;
        InvertY = PlayerPrefs.GetInt(InvertYKey, defaultInvertY ? 1 : 0) != 0;

        string fallbackLanguagePrefix = GetDefaultLanguagePrefix();
        string savedLanguagePrefix = PlayerPrefs.GetString(LocalePrefKey, fallbackLanguagePrefix);
        if (string.IsNullOrWhiteSpace(savedLanguagePrefix))
        {
            savedLanguagePrefix = fallbackLanguagePrefix;
        }

        LanguageIndex = FindLanguageIndexByPrefix(savedLanguagePrefix);

        // Rebinds are reloaded and pushed to the input actions here, so CancelSettings also
        // restores them from prefs.
        LoadControlBindingsFromPrefs();
        ApplyControlBindingOverrides();
    }

    /// <summary>
    /// Language is saved as its prefix string rather than LanguageIndex. Each binding key is
    /// written or deleted per id, and everything is flushed with a single PlayerPrefs.Save.
    /// </summary>
    private void SaveSettings()
    {
        PlayerPrefs.SetInt(FpsLockKey, FpsLock);
        PlayerPrefs.SetInt(MasterVolumeKey, MasterVolumePercent);
        PlayerPrefs.SetInt(MusicVolumeKey, MusicVolumePercent);
        PlayerPrefs.SetInt(SfxUiVolumeKey, SfxUiVolumePercent);
        PlayerPrefs.SetInt(VoicesVolumeKey, VoicesVolumePercent);
        PlayerPrefs.SetInt(WindowModeIndexKey, WindowModeIndex);
        PlayerPrefs.SetInt(ResolutionIndexKey, ResolutionIndex);
        PlayerPrefs.SetString(LocalePrefKey, GetLanguagePrefixByIndex(LanguageIndex));
        PlayerPrefs.SetInt(PauseOnBuffSelectionKey, PauseOnBuffSelection ? 1 : 0);
        PlayerPrefs.SetInt(VSyncKey, VSyncEnabled ? 1 : 0);
        PlayerPrefs.SetInt(MouseSensitivityKey, MouseSensitivity);
        PlayerPrefs.SetInt(InvertXKey, InvertX ? 1 : 0);
        PlayerPrefs.SetInt(InvertYKey, InvertY ? 1 : 0);
        SaveControlBindingsToPrefs();
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Applies every engine-facing value, including language and master volume. Vsync is covered
    /// because ApplyFpsLock reads VSyncEnabled. Mouse options and gameplay flags have no engine
    /// side here.
    /// </summary>
    private void ApplyAllSettings()
    {
        ApplyMasterVolume();
        ApplyMusicVolume();
        ApplySfxUiVolume();
        ApplyVoicesVolume();
        ApplyFpsLock();
        ApplyResolution();
        ApplyLanguage();
        OnSettingsApplied?.Invoke();
    }

    /// <summary>
    /// Vsync takes precedence over the cap. With vsync on, vSyncCount 1 syncs to every display
    /// refresh and targetFrameRate -1 restores the platform default, so FpsLock is kept but not
    /// used. With vsync off and FpsLock 120, vSyncCount is set to 0 and targetFrameRate to 120.
    /// </summary>
    private void ApplyFpsLock()
    {
        if (VSyncEnabled)
        {
            QualitySettings.vSyncCount = 1;
            Application.targetFrameRate = -1;
            return;
        }

        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = FpsLock;
    }

    /// <summary>
    /// Vsync and the frame cap share one code path, so toggling vsync simply re-runs ApplyFpsLock.
    /// </summary>
    private void ApplyVSync()
    {
        ApplyFpsLock();
    }

    private void ApplyMasterVolume()
    {
        ApplyBusVolume(masterBusPath, MasterVolumePercent);
    }

    /// <summary>
    /// Scales music by the muffle progress: percent × (1 − progress × strength), rounded. For
    /// example, 45% at progress 0.5 and strength 0.8 gives 45 × 0.6 = 27; at progress 1 it gives 9.
    /// </summary>
    private void ApplyMusicVolume()
    {
        int mixedPercent = Mathf.RoundToInt(MusicVolumePercent * (1f - (_mufflePercent * _muffleStrength)));
        
        ApplyBusVolume(musicBusPath, mixedPercent);
    }

    /// <summary>
    /// One setting drives two buses, SFX and UI, with the same percentage.
    /// </summary>
    private void ApplySfxUiVolume()
    {
        ApplyBusVolume(sfxBusPath, SfxUiVolumePercent);
        ApplyBusVolume(uiBusPath, SfxUiVolumePercent);
    }

    private void ApplyVoicesVolume()
    {
        ApplyBusVolume(voicesBusPath, VoicesVolumePercent);
    }

    /// <summary>
    /// Returns whether the bus accepted the volume, which lets the reapply coroutine know when to
    /// stop. The percent maps linearly onto FMOD's 0..1 volume scale (85 becomes 0.85), and values
    /// outside 0..100 are clamped. An invalid handle, a non-OK result, or a BusNotFoundException
    /// from RuntimeManager.GetBus is logged and returned as false instead of being thrown.
    /// </summary>
    private static bool ApplyBusVolume(string busPath, int percent)
    {
        if (string.IsNullOrWhiteSpace(busPath))
        {
            return false;
        }
        
        try
        {
            Bus runtimeBus = RuntimeManager.GetBus(busPath);
            if (!runtimeBus.isValid())
            {
                Debug.LogError($"FMOD Bus is invalid for path: {busPath}");
                return false;
            }
        
            float volume = Mathf.Clamp01(percent / 100f);
            FMOD.RESULT result = runtimeBus.setVolume(volume);
            if (result != FMOD.RESULT.OK)
            {
                Debug.LogError($"FMOD setVolume failed for '{busPath}'. Result: {result} ({FMOD.Error.String(result)})");
                return false;
            }
        
            return true;
        }
        catch (BusNotFoundException)
        {
            Debug.LogError($"FMOD Bus not found at path: {busPath}");
            return false;
        }
    }

    /// <summary>
    /// Skipped while the component is inactive or disabled, because Unity cannot start a coroutine
    /// on it then. Any earlier run is stopped first, so only one retry loop exists at a time.
    /// </summary>
    private void StartVolumeReapplyRoutine()
    {
        if (!isActiveAndEnabled)
        {
            return;
        }

        if (volumeReapplyRoutine != null)
        {
            StopCoroutine(volumeReapplyRoutine);
        }

        volumeReapplyRoutine = StartCoroutine(ReapplyVolumesAfterSceneLoad());
    }

    /// <summary>
    /// Tries all five buses up to 20 times, 0.25 s apart, and stops at the first round in which
    /// every bus succeeds. Buses that fail at first are therefore retried for roughly five seconds.
    /// Music is set straight to MusicVolumePercent here, without the muffle factor that
    /// ApplyMusicVolume applies. Each failing round logs again through ApplyBusVolume.
    /// </summary>
    private IEnumerator ReapplyVolumesAfterSceneLoad()
    {
        // Дадим новой сцене стабилизироваться, после чего применим громкости несколько раз.
        yield return null;

        for (int attempt = 0; attempt < 20; attempt++)
        {
            bool masterApplied = ApplyBusVolume(masterBusPath, MasterVolumePercent);
            bool musicApplied = ApplyBusVolume(musicBusPath, MusicVolumePercent);
            bool sfxApplied = ApplyBusVolume(sfxBusPath, SfxUiVolumePercent);
            bool uiApplied = ApplyBusVolume(uiBusPath, SfxUiVolumePercent);
            bool voicesApplied = ApplyBusVolume(voicesBusPath, VoicesVolumePercent);

            if (masterApplied && musicApplied && sfxApplied && uiApplied && voicesApplied)
            {
                volumeReapplyRoutine = null;
                yield break;
            }

            yield return new WaitForSeconds(0.25f);
        }

        volumeReapplyRoutine = null;
    }

    /// <summary>
    /// Clamps the index again before reading the list, then sets the size and window mode in one
    /// call. WindowModeIndex is already kept in range by its setter and by LoadSettings.
    /// </summary>
    private void ApplyResolution()
    {
        if (availableResolutions.Count == 0)
        {
            return;
        }

        Resolution selectedResolution = availableResolutions[Mathf.Clamp(ResolutionIndex, 0, availableResolutions.Count - 1)];
        Screen.SetResolution(selectedResolution.width, selectedResolution.height, WindowModes[WindowModeIndex]);
    }

    /// <summary>
    /// Does nothing until the language list exists. Otherwise it maps LanguageIndex to its prefix
    /// and selects the matching locale; a real locale change then reaches OnSelectedLocaleChanged.
    /// </summary>
    private void ApplyLanguage()
    {
        if (availableLanguagePrefixes.Count == 0)
        {
            return;
        }

        TrySetLocaleByPrefix(GetLanguagePrefixByIndex(LanguageIndex));
    }

    /// <summary>
    /// Screen.resolutions can list the same size at several refresh rates, so entries are
    /// deduplicated by width and height, keeping the first of each size. For example, 1920x1080 at
    /// 60 Hz and at 144 Hz yields a single 1920x1080 entry. If the list comes out empty, the
    /// current resolution is added, so the list is never empty afterwards.
    /// </summary>
    private void InitializeRuntimeOptions()
    {
        availableResolutions.Clear();
        availableResolutionLabels.Clear();

        Resolution[] resolutions = Screen.resolutions;
        for (int i = 0; i < resolutions.Length; i++)
        {
            Resolution candidate = resolutions[i];
            bool exists = false;

            for (int j = 0; j < availableResolutions.Count; j++)
            {
                Resolution currentAdded = availableResolutions[j];
                if (currentAdded.width == candidate.width && currentAdded.height == candidate.height)
                {
                    exists = true;
                    break;
                }
            }

            if (!exists)
            {
                availableResolutions.Add(candidate);
                availableResolutionLabels.Add($"{candidate.width}x{candidate.height}");
            }
        }

        if (availableResolutions.Count == 0)
        {
            Resolution fallback = Screen.currentResolution;
            availableResolutions.Add(fallback);
            availableResolutionLabels.Add($"{fallback.width}x{fallback.height}");
        }
    }

    /// <summary>
    /// Builds prefixes from each available locale's full code, trimmed and lowercased, so pt-BR
    /// becomes pt-br; codes are not cut at the hyphen here. Null locales and empty codes are
    /// skipped, and for duplicates that differ only in case the first occurrence is kept.
    /// </summary>
    private void InitializeLocalizationOptions()
    {
        availableLanguagePrefixes.Clear();
        availableLanguageLabels.Clear();

        ILocalesProvider localesProvider = LocalizationSettings.AvailableLocales;
        if (localesProvider != null && localesProvider.Locales != null)
        {
            for (int i = 0; i < localesProvider.Locales.Count; i++)
            {
                Locale locale = localesProvider.Locales[i];
                if (locale == null)
                {
                    continue;
                }

                string localeCode = locale.Identifier.Code;
                if (string.IsNullOrEmpty(localeCode))
                {
                    continue;
                }

                string prefix = localeCode.Trim().ToLowerInvariant();
                bool exists = false;

                for (int j = 0; j < availableLanguagePrefixes.Count; j++)
                {
                    if (availableLanguagePrefixes[j].Equals(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        exists = true;
                        break;
                    }
                }

                if (!exists)
                {
                    availableLanguagePrefixes.Add(prefix);
                    availableLanguageLabels.Add(GetLanguageDisplayLabel(prefix, locale.LocaleName));
                }
            }
        }

        // Guarantees at least one entry: the configured default cut before its hyphen, or en.
        // LanguageIndex and GetLanguagePrefixByIndex therefore always have something to point at.
        if (availableLanguagePrefixes.Count == 0)
        {
            string fallbackPrefix = string.IsNullOrWhiteSpace(defaultLanguagePrefix)
                ? "en"
                : ExtractLocalePrefix(defaultLanguagePrefix);

            if (string.IsNullOrEmpty(fallbackPrefix))
            {
                fallbackPrefix = "en";
            }

            availableLanguagePrefixes.Add(fallbackPrefix);
            availableLanguageLabels.Add(GetLanguageDisplayLabel(fallbackPrefix, null));
        }
    }

    /// <summary>
    /// Finds the nearest match by summed absolute width and height difference. Ties keep the
    /// earlier entry, because the comparison is strict. For example, with 1280x720, 1920x1080 and
    /// 2560x1440 and a target of 1920x1200, the scores are 1120, 120 and 880, so index 1 is
    /// returned. An empty list returns 0.
    /// </summary>
    private int FindResolutionIndex(int width, int height)
    {
        if (availableResolutions.Count == 0)
        {
            return 0;
        }

        int nearestIndex = 0;
        int nearestScore = int.MaxValue;

        for (int i = 0; i < availableResolutions.Count; i++)
        {
            Resolution candidate = availableResolutions[i];
            int score = Mathf.Abs(candidate.width - width) + Mathf.Abs(candidate.height - height);
            if (score < nearestScore)
            {
                nearestScore = score;
                nearestIndex = i;
            }
        }

        return nearestIndex;
    }

    /// <summary>
    /// Normalizes the input to trimmed lowercase and falls back to the default prefix when it is
    /// blank. Exact matches win over prefix matches, and anything unmatched maps to index 0. With
    /// en, pt-br and zh-cn, the input ZH-CN returns 2, zh also returns 2 through StartsWith, and fr
    /// returns 0.
    /// </summary>
    private int FindLanguageIndexByPrefix(string prefix)
    {
        if (availableLanguagePrefixes.Count == 0)
        {
            return 0;
        }

        string normalizedPrefix = prefix?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(normalizedPrefix))
        {
            normalizedPrefix = ExtractLocalePrefix(defaultLanguagePrefix);
        }

        if (string.IsNullOrEmpty(normalizedPrefix))
        {
            return 0;
        }

        for (int i = 0; i < availableLanguagePrefixes.Count; i++)
        {
            if (availableLanguagePrefixes[i].Equals(normalizedPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        for (int i = 0; i < availableLanguagePrefixes.Count; i++)
        {
            if (availableLanguagePrefixes[i].StartsWith(normalizedPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return 0;
    }

    /// <summary>
    /// Uses the locale that is actually selected, so a change made elsewhere is reflected in
    /// LanguageIndex.
    /// </summary>
    private int ResolveCurrentLanguageIndex()
    {
        Locale selectedLocale = LocalizationSettings.SelectedLocale;
        string selectedCode = selectedLocale == null ? null : selectedLocale.Identifier.Code;
        return FindLanguageIndexByPrefix(selectedCode);
    }

    /// <summary>
    /// Clamps out-of-range indices to the nearest end instead of failing. With an empty list,
    /// returns the default prefix cut before its hyphen, or en.
    /// </summary>
    private string GetLanguagePrefixByIndex(int index)
    {
        if (availableLanguagePrefixes.Count == 0)
        {
            return ExtractLocalePrefix(defaultLanguagePrefix) ?? "en";
        }

        int safeIndex = Mathf.Clamp(index, 0, availableLanguagePrefixes.Count - 1);
        return availableLanguagePrefixes[safeIndex];
    }

    /// <summary>
    /// Makes two passes over the available locales. The first looks for an exact, case-insensitive
    /// code match; the second takes the first code that starts with the part before the hyphen. For
    /// example, pt-br matches a pt-BR locale in the first pass, while pt-ao with no such locale
    /// falls to the second pass and picks the first code starting with pt. SelectedLocale is
    /// assigned only when it differs. Returns false for blank input, no locales, or no match.
    /// </summary>
    private bool TrySetLocaleByPrefix(string prefix)
    {
        if (string.IsNullOrWhiteSpace(prefix))
        {
            return false;
        }

        string normalizedPrefix = prefix.Trim();

        ILocalesProvider localesProvider = LocalizationSettings.AvailableLocales;
        if (localesProvider == null || localesProvider.Locales == null)
        {
            return false;
        }

        for (int i = 0; i < localesProvider.Locales.Count; i++)
        {
            Locale locale = localesProvider.Locales[i];
            if (locale == null)
            {
                continue;
            }

            if (locale.Identifier.Code != null && locale.Identifier.Code.Equals(normalizedPrefix, StringComparison.OrdinalIgnoreCase))
            {
                if (LocalizationSettings.SelectedLocale != locale)
                {
                    LocalizationSettings.SelectedLocale = locale;
                }

                return true;
            }
        }

        string targetPrefix = ExtractLocalePrefix(normalizedPrefix) ?? normalizedPrefix;
        for (int i = 0; i < localesProvider.Locales.Count; i++)
        {
            Locale locale = localesProvider.Locales[i];
            if (locale == null)
            {
                continue;
            }

            if (locale.Identifier.Code != null && locale.Identifier.Code.StartsWith(targetPrefix, StringComparison.OrdinalIgnoreCase))
            {
                if (LocalizationSettings.SelectedLocale != locale)
                {
                    LocalizationSettings.SelectedLocale = locale;
                }

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Trims, cuts at the first hyphen and lowercases, so ' en-US ' gives en and ru gives ru. Null
    /// or whitespace gives null, which callers replace with en or the original string.
    /// </summary>
    private static string ExtractLocalePrefix(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        string trimmed = value.Trim();
        int separatorIndex = trimmed.IndexOf('-');
        if (separatorIndex >= 0)
        {
            trimmed = trimmed.Substring(0, separatorIndex);
        }

        return trimmed.ToLowerInvariant();
    }

    /// <summary>
    /// An override is written only when it is non-blank; otherwise the key is deleted, so an absent
    /// key means the authored binding applies. This method does not flush; its callers call
    /// PlayerPrefs.Save.
    /// </summary>
    private void SaveControlBindingsToPrefs()
    {
        for (int i = 0; i < ControlSettingIds.Length; i++)
        {
            string settingId = ControlSettingIds[i];
            string prefKey = GetControlBindingPrefKey(settingId);

            if (keyboardBindingOverrides.TryGetValue(settingId, out string overridePath) && !string.IsNullOrWhiteSpace(overridePath))
            {
                PlayerPrefs.SetString(prefKey, overridePath);
            }
            else
            {
                PlayerPrefs.DeleteKey(prefKey);
            }
        }
    }

    /// <summary>
    /// Rebuilds the dictionary from scratch, so ids without a stored key lose any in-memory
    /// override. Each stored path is renormalized for its id's device, and paths that normalize to
    /// nothing are dropped.
    /// </summary>
    private void LoadControlBindingsFromPrefs()
    {
        keyboardBindingOverrides.Clear();

        for (int i = 0; i < ControlSettingIds.Length; i++)
        {
            string settingId = ControlSettingIds[i];
            string prefKey = GetControlBindingPrefKey(settingId);
            if (!PlayerPrefs.HasKey(prefKey))
            {
                continue;
            }

            string rawPath = PlayerPrefs.GetString(prefKey, string.Empty);
            string normalizedPath = NormalizeBindingPathForSetting(settingId, rawPath);
            if (!string.IsNullOrWhiteSpace(normalizedPath))
            {
                keyboardBindingOverrides[settingId] = normalizedPath;
            }
        }
    }

    /// <summary>
    /// Clearing the dictionary first means ApplyControlBindingOverrides removes every override, and
    /// the save then deletes every stored key.
    /// </summary>
    private void ResetControlBindingsToDefaults()
    {
        keyboardBindingOverrides.Clear();
        ApplyControlBindingOverrides();
        SaveControlBindingsToPrefs();
        PlayerPrefs.Save();
    }

    /// <summary>
    /// The UI bindings call this with a raw control path. The path is normalized to the setting's
    /// device, stored, applied to the resolved binding when one exists, and persisted immediately.
    /// It is stored even when the action cannot be resolved yet, so a later
    /// ApplyControlBindingOverrides call, such as on scene load, applies it. Blank ids or paths,
    /// and paths that normalize to nothing, are ignored.
    /// </summary>
    private void SetControlBindingOverride(string settingId, string overridePath)
    {
        if (string.IsNullOrWhiteSpace(settingId) || string.IsNullOrWhiteSpace(overridePath))
        {
            return;
        }

        overridePath = NormalizeBindingPathForSetting(settingId, overridePath);
        if (string.IsNullOrWhiteSpace(overridePath))
        {
            return;
        }

        keyboardBindingOverrides[settingId] = overridePath;

        if (TryResolveControlBinding(settingId, out InputAction action, out int bindingIndex))
        {
            action.ApplyBindingOverride(bindingIndex, overridePath);
        }

        SaveControlBindingsToPrefs();
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Returns the first non-blank text found, in this order: a fixed stick label for gamepad move
    /// ids; the runtime binding's effective path as formatted here; the Input System display string
    /// with hold hints removed; the stored override path, formatted or made readable; and finally
    /// the localized Unassigned text.
    /// </summary>
    private string GetControlBindingDisplay(string settingId)
    {
        if (IsGamepadMoveSettingId(settingId))
        {
            return GetGamepadMoveDisplay(settingId);
        }

        if (TryResolveControlBinding(settingId, out InputAction action, out int bindingIndex))
        {
            // effectivePath includes any applied override, so the text follows rebinds.
            string displayFromRuntimeBinding = FormatBindingDisplay(action.bindings[bindingIndex].effectivePath);
            if (string.IsNullOrWhiteSpace(displayFromRuntimeBinding))
            {
                string fallbackDisplay = action.GetBindingDisplayString(bindingIndex);
                displayFromRuntimeBinding = RemoveInteractionHints(fallbackDisplay);
            }

            if (!string.IsNullOrWhiteSpace(displayFromRuntimeBinding))
            {
                return displayFromRuntimeBinding;
            }
        }

        if (keyboardBindingOverrides.TryGetValue(settingId, out string overridePath) && !string.IsNullOrWhiteSpace(overridePath))
        {
            string displayFromRaw = FormatBindingDisplay(overridePath);
            if (string.IsNullOrWhiteSpace(displayFromRaw))
            {
                // Input System fallback that omits the device name, used for override paths that
                // FormatBindingDisplay returns null for.
                displayFromRaw = InputControlPath.ToHumanReadableString(
                    overridePath,
                    InputControlPath.HumanReadableStringOptions.OmitDevice);
            }

            if (!string.IsNullOrWhiteSpace(displayFromRaw))
            {
                return displayFromRaw;
            }
        }

        return LocalizeUi(ControlUnassignedKey, "Unassigned");
    }

    private static bool IsGamepadMoveSettingId(string settingId)
    {
        return string.Equals(settingId, MoveUpGamepadSettingId, StringComparison.Ordinal)
               || string.Equals(settingId, MoveDownGamepadSettingId, StringComparison.Ordinal)
               || string.Equals(settingId, MoveLeftGamepadSettingId, StringComparison.Ordinal)
               || string.Equals(settingId, MoveRightGamepadSettingId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Fixed English labels, not localized; the movement stick is not rebindable through these
    /// settings.
    /// </summary>
    private static string GetGamepadMoveDisplay(string settingId)
    {
        if (string.Equals(settingId, MoveUpGamepadSettingId, StringComparison.Ordinal))
        {
            return "Left Stick Up";
        }

        if (string.Equals(settingId, MoveDownGamepadSettingId, StringComparison.Ordinal))
        {
            return "Left Stick Down";
        }

        if (string.Equals(settingId, MoveLeftGamepadSettingId, StringComparison.Ordinal))
        {
            return "Left Stick Left";
        }

        if (string.Equals(settingId, MoveRightGamepadSettingId, StringComparison.Ordinal))
        {
            return "Left Stick Right";
        }

        return "Left Stick";
    }

    /// <summary>
    /// Removes a hold interaction hint, with or without brackets or parentheses, so 'Space (Hold)'
    /// becomes 'Space'. When removal leaves nothing, as with a display of just 'Hold', the original
    /// text is returned.
    /// </summary>
    private static string RemoveInteractionHints(string display)
    {
        if (string.IsNullOrWhiteSpace(display))
        {
            return display;
        }

        string sanitized = System.Text.RegularExpressions.Regex.Replace(
            display,
            @"\s*([\[\(]\s*)?hold(\s*[\]\)])?",
            string.Empty,
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        sanitized = sanitized.Trim();

        return string.IsNullOrWhiteSpace(sanitized) ? display : sanitized;
    }

    /// <summary>
    /// Rewrites a path to the device its setting belongs to: ids containing gamepad get
    /// &lt;Gamepad&gt; and all others &lt;Keyboard&gt;, whatever device the input named. For
    /// example, jump with &lt;Mouse&gt;/leftButton gives &lt;Keyboard&gt;/leftButton, gamepad jump
    /// with Gamepad/buttonSouth gives &lt;Gamepad&gt;/buttonSouth, and /Keyboard/w gives
    /// &lt;Keyboard&gt;/w. A '&lt;' without a closing '&gt;', or an empty control part, returns
    /// null; blank input is returned unchanged.
    /// </summary>
    private static string NormalizeBindingPathForSetting(string settingId, string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return path;
        }

        string trimmed = path.Trim();
        string preferredDevice = !string.IsNullOrEmpty(settingId) && settingId.IndexOf("gamepad", StringComparison.OrdinalIgnoreCase) >= 0
            ? "Gamepad"
            : "Keyboard";

        string controlPath;
        if (trimmed.StartsWith("<", StringComparison.Ordinal))
        {
            int deviceEnd = trimmed.IndexOf('>');
            if (deviceEnd < 0)
            {
                return null;
            }

            controlPath = deviceEnd + 1 < trimmed.Length ? trimmed.Substring(deviceEnd + 1) : string.Empty;
        }
        else
        {
            controlPath = trimmed;
        }

        controlPath = controlPath.Trim();
        while (controlPath.Length > 0 && controlPath[0] == '/')
        {
            controlPath = controlPath.Substring(1);
        }

        int slashIndex = controlPath.IndexOf('/');
        // Only a first segment of Keyboard or Gamepad is treated as a device name and dropped.
        // Other segments, such as dpad in dpad/up, stay part of the control.
        if (slashIndex > 0)
        {
            string potentialDevice = controlPath.Substring(0, slashIndex);
            if (potentialDevice.Equals("Keyboard", StringComparison.OrdinalIgnoreCase)
                || potentialDevice.Equals("Gamepad", StringComparison.OrdinalIgnoreCase))
            {
                controlPath = controlPath.Substring(slashIndex + 1);
            }
        }

        if (string.IsNullOrWhiteSpace(controlPath))
        {
            return null;
        }

        return "<" + preferredDevice + ">/" + controlPath;
    }

    /// <summary>
    /// Only paths for the Keyboard or Gamepad layouts are formatted. Anything else returns null, so
    /// callers fall back to Input System display text.
    /// </summary>
    private static string FormatBindingDisplay(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        if (path.StartsWith("<Keyboard>", StringComparison.OrdinalIgnoreCase))
        {
            return FormatKeyboardBindingDisplay(path);
        }

        if (path.StartsWith("<Gamepad>", StringComparison.OrdinalIgnoreCase))
        {
            return FormatGamepadBindingDisplay(path);
        }

        return null;
    }

    /// <summary>
    /// Known keys get fixed names. A single character is uppercased (w gives W), numpad keys become
    /// Num plus the uppercased suffix (numpad5 gives Num 5), and f followed by a number is
    /// uppercased (f12 gives F12). Anything else is title-cased from its original camel case, so
    /// pageDown gives Page Down.
    /// </summary>
    private static string FormatKeyboardBindingDisplay(string path)
    {
        string controlPath = ExtractDeviceControlPath(path);
        if (string.IsNullOrWhiteSpace(controlPath))
        {
            return null;
        }

        string normalized = controlPath.Trim().ToLowerInvariant();
        switch (normalized)
        {
            case "space": return "Space";
            case "enter": return "Enter";
            case "tab": return "Tab";
            case "escape": return "Esc";
            case "backquote": return "Backquote";
            case "quote": return "Quote";
            case "semicolon": return "Semicolon";
            case "comma": return "Comma";
            case "period": return "Period";
            case "slash": return "Slash";
            case "backslash": return "Backslash";
            case "leftbracket": return "Left Bracket";
            case "rightbracket": return "Right Bracket";
            case "minus": return "Minus";
            case "equals": return "Equals";
            case "leftshift": return "Left Shift";
            case "rightshift": return "Right Shift";
            case "leftctrl": return "Left Ctrl";
            case "rightctrl": return "Right Ctrl";
            case "leftalt": return "Left Alt";
            case "rightalt": return "Right Alt";
            case "upArrow":
            case "uparrow": return "Up Arrow";
            case "downArrow":
            case "downarrow": return "Down Arrow";
            case "leftArrow":
            case "leftarrow": return "Left Arrow";
            case "rightArrow":
            case "rightarrow": return "Right Arrow";
        }

        if (normalized.Length == 1)
        {
            return normalized.ToUpperInvariant();
        }

        if (normalized.StartsWith("numpad", StringComparison.Ordinal))
        {
            string suffix = normalized.Substring("numpad".Length).ToUpperInvariant();
            return "Num " + suffix;
        }

        if (normalized[0] == 'f' && normalized.Length > 1 && int.TryParse(normalized.Substring(1), out _))
        {
            return normalized.ToUpperInvariant();
        }

        return ToTitleFromIdentifier(controlPath);
    }

    private static string FormatGamepadBindingDisplay(string path)
    {
        string controlPath = ExtractDeviceControlPath(path);
        if (string.IsNullOrWhiteSpace(controlPath))
        {
            return null;
        }

        // Face buttons are named by position (south A, east B, west X, north Y), shoulders and
        // triggers become LB, RB, LT and RT, and start and select become Menu and View. D-pad and
        // stick directions are spelled out. Unknown controls fall back to ToTitleFromIdentifier.
        switch (controlPath.Trim().ToLowerInvariant())
        {
            case "buttonsouth": return "A";
            case "buttoneast": return "B";
            case "buttonwest": return "X";
            case "buttonnorth": return "Y";
            case "leftshoulder": return "LB";
            case "rightshoulder": return "RB";
            case "lefttrigger": return "LT";
            case "righttrigger": return "RT";
            case "leftstickpress": return "L3";
            case "rightstickpress": return "R3";
            case "start": return "Menu";
            case "select": return "View";
            case "dpad/up": return "D-Pad Up";
            case "dpad/down": return "D-Pad Down";
            case "dpad/left": return "D-Pad Left";
            case "dpad/right": return "D-Pad Right";
            case "leftstick/up": return "Left Stick Up";
            case "leftstick/down": return "Left Stick Down";
            case "leftstick/left": return "Left Stick Left";
            case "leftstick/right": return "Left Stick Right";
            case "rightstick/up": return "Right Stick Up";
            case "rightstick/down": return "Right Stick Down";
            case "rightstick/left": return "Right Stick Left";
            case "rightstick/right": return "Right Stick Right";
        }

        return ToTitleFromIdentifier(controlPath);
    }

    /// <summary>
    /// Returns the part after the device's closing '&gt;', without leading slashes, so
    /// &lt;Gamepad&gt;/dpad/up gives dpad/up. Returns null when there is no '&gt;' or nothing
    /// follows it.
    /// </summary>
    private static string ExtractDeviceControlPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        int deviceEnd = path.IndexOf('>');
        if (deviceEnd < 0 || deviceEnd + 1 >= path.Length)
        {
            return null;
        }

        string controlPath = path.Substring(deviceEnd + 1);
        while (controlPath.Length > 0 && controlPath[0] == '/')
        {
            controlPath = controlPath.Substring(1);
        }

        return string.IsNullOrWhiteSpace(controlPath) ? null : controlPath;
    }

    /// <summary>
    /// Turns slashes into spaces, splits lower-to-upper camel case, collapses whitespace and
    /// uppercases only the first character. For example, leftStick/up gives Left Stick up.
    /// </summary>
    private static string ToTitleFromIdentifier(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        string normalized = value.Replace('/', ' ');
        normalized = System.Text.RegularExpressions.Regex.Replace(
            normalized,
            @"([a-z0-9])([A-Z])",
            "$1 $2");
        normalized = System.Text.RegularExpressions.Regex.Replace(
            normalized,
            @"\s+",
            " ").Trim();

        if (normalized.Length == 0)
        {
            return string.Empty;
        }

        return char.ToUpperInvariant(normalized[0]) + normalized.Substring(1);
    }

    /// <summary>
    /// Brings every persisted control id in line with the dictionary. Ids with an override get it
    /// applied; all others have any override removed, so the authored binding returns. Ids whose
    /// action or binding cannot be resolved are skipped without logging.
    /// </summary>
    private void ApplyControlBindingOverrides()
    {
        for (int i = 0; i < ControlSettingIds.Length; i++)
        {
            string settingId = ControlSettingIds[i];
            if (!TryResolveControlBinding(settingId, out InputAction action, out int bindingIndex))
            {
                continue;
            }

            if (keyboardBindingOverrides.TryGetValue(settingId, out string overridePath) && !string.IsNullOrWhiteSpace(overridePath))
            {
                action.ApplyBindingOverride(bindingIndex, overridePath);
            }
            else
            {
                action.RemoveBindingOverride(bindingIndex);
            }
        }
    }

    /// <summary>
    /// Reloads stored rebinds and pushes them to the input actions without touching any other
    /// setting.
    /// </summary>
    public void ReapplyControlBindingsFromPrefs()
    {
        LoadControlBindingsFromPrefs();
        ApplyControlBindingOverrides();
    }

    /// <summary>
    /// Resolves a setting id to an action and the index of the binding to edit. Keyboard ids look
    /// for &lt;Keyboard&gt; paths or a Keyboard control group; gamepad ids look for &lt;Gamepad&gt;
    /// paths or a Gamepad group. Fails when the input module, id mapping, action or binding is
    /// missing; in the last case action stays set but bindingIndex is -1.
    /// </summary>
    private bool TryResolveControlBinding(string settingId, out InputAction action, out int bindingIndex)
    {
        action = null;
        bindingIndex = -1;

        PlayerInputModule input = ResolvePlayerInputModule();
        if (input == null)
        {
            return false;
        }

        if (!TryGetControlBindingTarget(input, settingId, out InputActionReference actionReference, out string compositePartName, out bool gamepadTarget))
        {
            return false;
        }

        action = actionReference != null ? actionReference.action : null;
        if (action == null)
        {
            return false;
        }

        bindingIndex = FindBindingIndex(action, compositePartName, gamepadTarget ? "<Gamepad>" : "<Keyboard>", gamepadTarget ? "Gamepad" : "Keyboard");
        return bindingIndex >= 0;
    }

    /// <summary>
    /// Maps each control id to its action reference and, for move ids, to the composite part name
    /// (Up, Down, Left or Right). gamepadTarget marks the ids that bind gamepad controls. Unknown
    /// ids and unassigned references return false.
    /// </summary>
    private static bool TryGetControlBindingTarget(PlayerInputModule input, string settingId, out InputActionReference actionReference, out string compositePartName, out bool gamepadTarget)
    {
        actionReference = null;
        compositePartName = null;
        gamepadTarget = false;

        switch (settingId)
        {
            case MoveUpSettingId:
                actionReference = input.move;
                compositePartName = "Up";
                break;
            case MoveDownSettingId:
                actionReference = input.move;
                compositePartName = "Down";
                break;
            case MoveLeftSettingId:
                actionReference = input.move;
                compositePartName = "Left";
                break;
            case MoveRightSettingId:
                actionReference = input.move;
                compositePartName = "Right";
                break;
            case JumpSettingId:
                actionReference = input.jump;
                break;
            case SlideSettingId:
                actionReference = input.slide;
                break;
            case InteractSettingId:
                actionReference = input.interact;
                break;
            case MoveUpGamepadSettingId:
                actionReference = input.move;
                compositePartName = "Up";
                gamepadTarget = true;
                break;
            case MoveDownGamepadSettingId:
                actionReference = input.move;
                compositePartName = "Down";
                gamepadTarget = true;
                break;
            case MoveLeftGamepadSettingId:
                actionReference = input.move;
                compositePartName = "Left";
                gamepadTarget = true;
                break;
            case MoveRightGamepadSettingId:
                actionReference = input.move;
                compositePartName = "Right";
                gamepadTarget = true;
                break;
            case JumpGamepadSettingId:
                actionReference = input.jump;
                gamepadTarget = true;
                break;
            case SlideGamepadSettingId:
                actionReference = input.slide;
                gamepadTarget = true;
                break;
            case InteractGamepadSettingId:
                actionReference = input.interact;
                gamepadTarget = true;
                break;
            default:
                return false;
        }

        return actionReference != null;
    }

    /// <summary>
    /// Returns the serialized or cached module while it is still alive. Unity's null check also
    /// treats a destroyed module as null, so after a scene change a new one is searched for,
    /// including on inactive objects.
    /// </summary>
    private PlayerInputModule ResolvePlayerInputModule()
    {
        if (playerInputModule != null)
        {
            return playerInputModule;
        }

        playerInputModule = FindObjectOfType<PlayerInputModule>(true);
        return playerInputModule;
    }

    /// <summary>
    /// Chooses which binding of an action a setting edits. For composite parts, it takes the first
    /// part with the given name whose path starts with the device prefix or whose groups contain
    /// the group name; failing that, any part with that name; otherwise -1. Plain bindings get the
    /// same device test, then fall back to the first plain binding. For example, with Move Up bound
    /// to &lt;Keyboard&gt;/w in a Keyboard&amp;Mouse group and to &lt;Gamepad&gt;/leftStick/up,
    /// keyboard gets the first and gamepad the second.
    /// </summary>
    private static int FindBindingIndex(
        InputAction action,
        string compositePartName,
        string requiredPathPrefix,
        string requiredGroupName)
    {
        if (action == null)
        {
            return -1;
        }

        if (!string.IsNullOrWhiteSpace(compositePartName))
        {
            for (int i = 0; i < action.bindings.Count; i++)
            {
                InputBinding b = action.bindings[i];
                if (!b.isPartOfComposite || !string.Equals(b.name, compositePartName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string path = b.effectivePath;
                if (!string.IsNullOrWhiteSpace(path) && path.StartsWith(requiredPathPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }

                // The group check catches bindings that belong to the requested control scheme
                // even though their current path names another device.
                if (!string.IsNullOrWhiteSpace(b.groups)
                    && b.groups.IndexOf(requiredGroupName, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return i;
                }
            }

            // Fallback for device mismatch in project input configuration.
            for (int i = 0; i < action.bindings.Count; i++)
            {
                InputBinding b = action.bindings[i];
                if (b.isPartOfComposite && string.Equals(b.name, compositePartName, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }

        for (int i = 0; i < action.bindings.Count; i++)
        {
            InputBinding binding = action.bindings[i];
            if (binding.isComposite || binding.isPartOfComposite)
            {
                continue;
            }

            string path = binding.effectivePath;
            if (!string.IsNullOrWhiteSpace(path) && path.StartsWith(requiredPathPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }

            if (!string.IsNullOrWhiteSpace(binding.groups)
                && binding.groups.IndexOf(requiredGroupName, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return i;
            }
        }

        // Last resort when no binding matches the device: the first plain binding, so the setting
        // still edits an existing binding.
        for (int i = 0; i < action.bindings.Count; i++)
        {
            InputBinding binding = action.bindings[i];
            if (!binding.isComposite && !binding.isPartOfComposite)
            {
                return i;
            }
        }

        return -1;
    }

    private static string GetControlBindingPrefKey(string settingId)
    {
        return ControlBindingPrefPrefix + settingId;
    }
 

    /// <summary>
    /// Inspector guard: slider minimums are kept at 1 or more, maximums at or above their minimum,
    /// and defaults inside the resulting range. For example, fpsSliderMin 0 and max 20 with a
    /// default of 120 become 1, 20 and 20. The default resolution stays at least 320x240, and a
    /// blank language prefix becomes en.
    /// </summary>
    private void OnValidate()
    {
        fpsSliderMin = Mathf.Max(1, fpsSliderMin);
        fpsSliderMax = Mathf.Max(fpsSliderMin, fpsSliderMax);
        defaultFpsLock = Mathf.Clamp(defaultFpsLock, fpsSliderMin, fpsSliderMax);
        defaultMasterVolumePercent = Mathf.Clamp(defaultMasterVolumePercent, 0, 100);
        defaultMusicVolumePercent = Mathf.Clamp(defaultMusicVolumePercent, 0, 100);
        defaultSfxUiVolumePercent = Mathf.Clamp(defaultSfxUiVolumePercent, 0, 100);
        defaultVoicesVolumePercent = Mathf.Clamp(defaultVoicesVolumePercent, 0, 100);
        defaultResolutionWidth = Mathf.Max(320, defaultResolutionWidth);
        defaultResolutionHeight = Mathf.Max(240, defaultResolutionHeight);
        defaultWindowModeIndex = Mathf.Clamp(defaultWindowModeIndex, 0, WindowModes.Length - 1);
        if (string.IsNullOrWhiteSpace(defaultLanguagePrefix))
        {
            defaultLanguagePrefix = "en";
        }

        mouseSensitivitySliderMin = Mathf.Max(1, mouseSensitivitySliderMin);
        mouseSensitivitySliderMax = Mathf.Max(mouseSensitivitySliderMin, mouseSensitivitySliderMax);
        defaultMouseSensitivity = Mathf.Clamp(defaultMouseSensitivity, mouseSensitivitySliderMin, mouseSensitivitySliderMax);
    }

    /// <summary>
    /// Rebuilds every definition and binding from the current localized text; it runs after
    /// localization is ready and on each locale change. Tab contents and their order come from the
    /// AddDefinitionToTab calls at the end, not from the order of this list. Default indices mark
    /// the nearest default resolution and the default language, not the current values.
    /// </summary>
    private void BuildSettingsApi()
    {
        settingsDefinitions.Clear();
        settingBindings.Clear();

        string masterTitle = LocalizeUiTitle(MasterVolumeKey, masterVolumeTitle);
        string masterDescription = LocalizeUiDescription(MasterVolumeKey, masterVolumeDescription);
        string musicTitle = LocalizeUiTitle(MusicVolumeKey, musicVolumeTitle);
        string musicDescription = LocalizeUiDescription(MusicVolumeKey, musicVolumeDescription);
        string sfxUiTitle = LocalizeUiTitle(SfxUiVolumeKey, sfxUiVolumeTitle);
        string sfxUiDescription = LocalizeUiDescription(SfxUiVolumeKey, sfxUiVolumeDescription);
        string voicesTitle = LocalizeUiTitle(VoicesVolumeKey, voicesVolumeTitle);
        string voicesDescription = LocalizeUiDescription(VoicesVolumeKey, voicesVolumeDescription);
        string fpsEntryTitle = LocalizeUiTitle(FpsLockKey, fpsTitle);
        string fpsEntryDescription = LocalizeUiDescription(FpsLockKey, fpsDescription);
        string resolutionLabel = LocalizeUiTitle(ResolutionIndexKey, resolutionTitle);
        string resolutionDescriptionText = LocalizeUiDescription(ResolutionIndexKey, resolutionDescription);
        string windowModeLabel = LocalizeUiTitle(WindowModeIndexKey, windowModeTitle);
        string windowModeDescriptionText = LocalizeUiDescription(WindowModeIndexKey, windowModeDescription);
        string languageLabel = LocalizeUiTitle(LanguageKey, languageTitle);
        string languageDescriptionText = LocalizeUiDescription(LanguageKey, languageDescription);
        string vSyncEntryTitle = LocalizeUiTitle(VSyncKey, vSyncTitle);
        string vSyncEntryDescription = LocalizeUiDescription(VSyncKey, vSyncDescription);
        string mouseSensitivityEntryTitle = LocalizeUiTitle(MouseSensitivityKey, mouseSensitivityTitle);
        string mouseSensitivityEntryDescription = LocalizeUiDescription(MouseSensitivityKey, mouseSensitivityDescription);
        string invertXEntryTitle = LocalizeUiTitle(InvertXKey, invertXTitle);
        string invertXEntryDescription = LocalizeUiDescription(InvertXKey, invertXDescription);
        string invertYEntryTitle = LocalizeUiTitle(InvertYKey, invertYTitle);
        string invertYEntryDescription = LocalizeUiDescription(InvertYKey, invertYDescription);
        string moveUpEntryTitle = LocalizeUiTitle(MoveUpKey, moveUpTitle);
        string moveUpEntryDescription = LocalizeUiDescription(MoveUpKey, moveUpDescription);
        string moveDownEntryTitle = LocalizeUiTitle(MoveDownKey, moveDownTitle);
        string moveDownEntryDescription = LocalizeUiDescription(MoveDownKey, moveDownDescription);
        string moveLeftEntryTitle = LocalizeUiTitle(MoveLeftKey, moveLeftTitle);
        string moveLeftEntryDescription = LocalizeUiDescription(MoveLeftKey, moveLeftDescription);
        string moveRightEntryTitle = LocalizeUiTitle(MoveRightKey, moveRightTitle);
        string moveRightEntryDescription = LocalizeUiDescription(MoveRightKey, moveRightDescription);
        string jumpEntryTitle = LocalizeUiTitle(JumpKey, jumpBindTitle);
        string jumpEntryDescription = LocalizeUiDescription(JumpKey, jumpBindDescription);
        string slideEntryTitle = LocalizeUiTitle(SlideKey, slideBindTitle);
        string slideEntryDescription = LocalizeUiDescription(SlideKey, slideBindDescription);
        string interactEntryTitle = LocalizeUiTitle(InteractKey, interactBindTitle);
        string interactEntryDescription = LocalizeUiDescription(InteractKey, interactBindDescription);

        string keyboardSectionHeaderTitle = LocalizeUi(KeyboardSectionKey, keyboardSectionTitle);

        LocalizeUiTitle(MoveUpGamepadKey, moveUpGamepadTitle);
        LocalizeUiDescription(MoveUpGamepadKey, moveUpGamepadDescription);
        LocalizeUiTitle(MoveDownGamepadKey, moveDownGamepadTitle);
        LocalizeUiDescription(MoveDownGamepadKey, moveDownGamepadDescription);
        LocalizeUiTitle(MoveLeftGamepadKey, moveLeftGamepadTitle);
        LocalizeUiDescription(MoveLeftGamepadKey, moveLeftGamepadDescription);
        LocalizeUiTitle(MoveRightGamepadKey, moveRightGamepadTitle);
        LocalizeUiDescription(MoveRightGamepadKey, moveRightGamepadDescription);
        string jumpGamepadEntryTitle = LocalizeUiTitle(JumpGamepadKey, jumpGamepadTitle);
        string jumpGamepadEntryDescription = LocalizeUiDescription(JumpGamepadKey, jumpGamepadDescription);
        string slideGamepadEntryTitle = LocalizeUiTitle(SlideGamepadKey, slideGamepadTitle);
        string slideGamepadEntryDescription = LocalizeUiDescription(SlideGamepadKey, slideGamepadDescription);
        string interactGamepadEntryTitle = LocalizeUiTitle(InteractGamepadKey, interactGamepadTitle);
        string interactGamepadEntryDescription = LocalizeUiDescription(InteractGamepadKey, interactGamepadDescription);
        string gamepadSectionHeaderTitle = LocalizeUi(GamepadSectionKey, gamepadSectionTitle);
        string gamepadMoveInfoSectionLabel = LocalizeUi(GamepadMoveInfoKey, gamepadMoveInfoTitle);

        settingsDefinitions.Add(new UISettingDefinition
        {
            id = MasterVolumeSettingId,
            type = UISettingEntryType.Slider,
            title = masterTitle,
            description = masterDescription,
            sliderMin = 0f,
            sliderMax = 100f,
            sliderDefaultValue = Mathf.Clamp(defaultMasterVolumePercent, 0, 100),
            sliderWholeNumbers = true
        });

        settingsDefinitions.Add(new UISettingDefinition
        {
            id = MusicVolumeSettingId,
            type = UISettingEntryType.Slider,
            title = musicTitle,
            description = musicDescription,
            sliderMin = 0f,
            sliderMax = 100f,
            sliderDefaultValue = Mathf.Clamp(defaultMusicVolumePercent, 0, 100),
            sliderWholeNumbers = true
        });

        settingsDefinitions.Add(new UISettingDefinition
        {
            id = SfxUiVolumeSettingId,
            type = UISettingEntryType.Slider,
            title = sfxUiTitle,
            description = sfxUiDescription,
            sliderMin = 0f,
            sliderMax = 100f,
            sliderDefaultValue = Mathf.Clamp(defaultSfxUiVolumePercent, 0, 100),
            sliderWholeNumbers = true
        });
        
        settingsDefinitions.Add(new UISettingDefinition
        {
            id = VoicesVolumeSettingId,
            type = UISettingEntryType.Slider,
            title = voicesTitle,
            description = voicesDescription,
            sliderMin = 0f,
            sliderMax = 100f,
            sliderDefaultValue = Mathf.Clamp(defaultVoicesVolumePercent, 0, 100),
            sliderWholeNumbers = true
        });

        settingsDefinitions.Add(new UISettingDefinition
        {
            id = FpsLockSettingId,
            type = UISettingEntryType.Slider,
            title = fpsEntryTitle,
            description = fpsEntryDescription,
            sliderMin = fpsSliderMin,
            sliderMax = fpsSliderMax,
            sliderDefaultValue = Mathf.Clamp(defaultFpsLock, fpsSliderMin, fpsSliderMax),
            sliderWholeNumbers = true
        });

        // Resolution, window mode and language use index-based switchers. Their option lists are
        // new lists, so later changes to the source lists leave an existing definition unchanged.
        settingsDefinitions.Add(new UISettingDefinition
        {
            id = ResolutionSettingId,
            type = UISettingEntryType.ButtonsSwitcher,
            title = resolutionLabel,
            description = resolutionDescriptionText,
            dropdownOptions = new List<string>(availableResolutionLabels),
            dropdownDefaultIndex = FindResolutionIndex(defaultResolutionWidth, defaultResolutionHeight)
        });

        settingsDefinitions.Add(new UISettingDefinition
        {
            id = WindowModeSettingId,
            type = UISettingEntryType.ButtonsSwitcher,
            title = windowModeLabel,
            description = windowModeDescriptionText,
            dropdownOptions = BuildLocalizedWindowModeLabels(),
            dropdownDefaultIndex = Mathf.Clamp(defaultWindowModeIndex, 0, WindowModes.Length - 1)
        });

        settingsDefinitions.Add(new UISettingDefinition
        {
            id = LanguageSettingId,
            type = UISettingEntryType.ButtonsSwitcher,
            title = languageLabel,
            description = languageDescriptionText,
            dropdownOptions = new List<string>(availableLanguageLabels),
            dropdownDefaultIndex = FindLanguageIndexByPrefix(GetDefaultLanguagePrefix())
        });

        // Bindings wrap the public setters, so edits from the UI get the same clamping and live
        // application as direct calls.
        settingBindings.Add(MasterVolumeSettingId, UISettingBinding.CreateInt(
            MasterVolumeSettingId,
            UISettingEntryType.Slider,
            () => MasterVolumePercent,
            SetMasterVolume));

        settingBindings.Add(MusicVolumeSettingId, UISettingBinding.CreateInt(
            MusicVolumeSettingId,
            UISettingEntryType.Slider,
            () => MusicVolumePercent,
            SetMusicVolume));

        settingBindings.Add(SfxUiVolumeSettingId, UISettingBinding.CreateInt(
            SfxUiVolumeSettingId,
            UISettingEntryType.Slider,
            () => SfxUiVolumePercent,
            SetSfxUiVolume));

        settingBindings.Add(VoicesVolumeSettingId, UISettingBinding.CreateInt(
            VoicesVolumeSettingId,
            UISettingEntryType.Slider,
            () => VoicesVolumePercent,
            SetVoicesVolume));

        settingBindings.Add(FpsLockSettingId, UISettingBinding.CreateInt(
            FpsLockSettingId,
            UISettingEntryType.Slider,
            () => FpsLock,
            SetFpsLock));

        settingBindings.Add(ResolutionSettingId, UISettingBinding.CreateInt(
            ResolutionSettingId,
            UISettingEntryType.ButtonsSwitcher,
            () => ResolutionIndex,
            SetResolutionIndex));

        settingBindings.Add(WindowModeSettingId, UISettingBinding.CreateInt(
            WindowModeSettingId,
            UISettingEntryType.ButtonsSwitcher,
            () => WindowModeIndex,
            SetWindowModeIndex));

        settingBindings.Add(LanguageSettingId, UISettingBinding.CreateInt(
            LanguageSettingId,
            UISettingEntryType.ButtonsSwitcher,
            () => LanguageIndex,
            SetLanguageIndex));

        string pauseOnBuffSelectionEntryTitle = LocalizeUiTitle(PauseOnBuffSelectionKey, pauseOnBuffSelectionTitle);
        string pauseOnBuffSelectionEntryDescription = LocalizeUiDescription(PauseOnBuffSelectionKey, pauseOnBuffSelectionDescription);

        settingsDefinitions.Add(new UISettingDefinition
        {
            id = PauseOnBuffSelectionSettingId,
            type = UISettingEntryType.Flag,
            title = pauseOnBuffSelectionEntryTitle,
            description = pauseOnBuffSelectionEntryDescription,
            flagDefaultValue = defaultPauseOnBuffSelection
        });

        settingBindings.Add(PauseOnBuffSelectionSettingId, UISettingBinding.CreateBool(
            PauseOnBuffSelectionSettingId,
            UISettingEntryType.Flag,
            () => PauseOnBuffSelection,
            SetPauseOnBuffSelection));

        settingsDefinitions.Add(new UISettingDefinition
        {
            id = VSyncSettingId,
            type = UISettingEntryType.Flag,
            title = vSyncEntryTitle,
            description = vSyncEntryDescription,
            flagDefaultValue = defaultVSync
        });

        settingBindings.Add(VSyncSettingId, UISettingBinding.CreateBool(
            VSyncSettingId,
            UISettingEntryType.Flag,
            () => VSyncEnabled,
            SetVSync));

        settingsDefinitions.Add(new UISettingDefinition
        {
            id = MouseSensitivitySettingId,
            type = UISettingEntryType.Slider,
            title = mouseSensitivityEntryTitle,
            description = mouseSensitivityEntryDescription,
            sliderMin = mouseSensitivitySliderMin,
            sliderMax = mouseSensitivitySliderMax,
            sliderDefaultValue = Mathf.Clamp(defaultMouseSensitivity, mouseSensitivitySliderMin, mouseSensitivitySliderMax),
            sliderWholeNumbers = true
        });

        settingBindings.Add(MouseSensitivitySettingId, UISettingBinding.CreateInt(
            MouseSensitivitySettingId,
            UISettingEntryType.Slider,
            () => MouseSensitivity,
            SetMouseSensitivity));

        settingsDefinitions.Add(new UISettingDefinition
        {
            id = InvertXSettingId,
            type = UISettingEntryType.Flag,
            title = invertXEntryTitle,
            description = invertXEntryDescription,
            flagDefaultValue = defaultInvertX
        });

        settingBindings.Add(InvertXSettingId, UISettingBinding.CreateBool(
            InvertXSettingId,
            UISettingEntryType.Flag,
            () => InvertX,
            SetInvertX));

        settingsDefinitions.Add(new UISettingDefinition
        {
            id = InvertYSettingId,
            type = UISettingEntryType.Flag,
            title = invertYEntryTitle,
            description = invertYEntryDescription,
            flagDefaultValue = defaultInvertY
        });

        settingBindings.Add(InvertYSettingId, UISettingBinding.CreateBool(
            InvertYSettingId,
            UISettingEntryType.Flag,
            () => InvertY,
            SetInvertY));

        // Section headers and the info entry are display-only and get no binding, so TryGetBinding
        // fails for their ids.
        settingsDefinitions.Add(new UISettingDefinition
        {
            id = KeyboardSectionSettingId,
            type = UISettingEntryType.SectionHeader,
            title = keyboardSectionHeaderTitle,
            description = string.Empty
        });

        settingsDefinitions.Add(new UISettingDefinition
        {
            id = MoveUpSettingId,
            type = UISettingEntryType.KeyBinding,
            title = moveUpEntryTitle,
            description = moveUpEntryDescription
        });

        settingsDefinitions.Add(new UISettingDefinition
        {
            id = MoveDownSettingId,
            type = UISettingEntryType.KeyBinding,
            title = moveDownEntryTitle,
            description = moveDownEntryDescription
        });

        settingsDefinitions.Add(new UISettingDefinition
        {
            id = MoveLeftSettingId,
            type = UISettingEntryType.KeyBinding,
            title = moveLeftEntryTitle,
            description = moveLeftEntryDescription
        });

        settingsDefinitions.Add(new UISettingDefinition
        {
            id = MoveRightSettingId,
            type = UISettingEntryType.KeyBinding,
            title = moveRightEntryTitle,
            description = moveRightEntryDescription
        });

        settingsDefinitions.Add(new UISettingDefinition
        {
            id = JumpSettingId,
            type = UISettingEntryType.KeyBinding,
            title = jumpEntryTitle,
            description = jumpEntryDescription
        });

        settingsDefinitions.Add(new UISettingDefinition
        {
            id = SlideSettingId,
            type = UISettingEntryType.KeyBinding,
            title = slideEntryTitle,
            description = slideEntryDescription
        });

        settingsDefinitions.Add(new UISettingDefinition
        {
            id = InteractSettingId,
            type = UISettingEntryType.KeyBinding,
            title = interactEntryTitle,
            description = interactEntryDescription
        });

        // Key-binding entries read a display string and write a raw control path. The getter
        // recomputes its text on every read, so it reflects rebinds without a rebuild.
        settingBindings.Add(MoveUpSettingId, UISettingBinding.CreateString(
            MoveUpSettingId,
            UISettingEntryType.KeyBinding,
            () => GetControlBindingDisplay(MoveUpSettingId),
            value => SetControlBindingOverride(MoveUpSettingId, value)));

        settingBindings.Add(MoveDownSettingId, UISettingBinding.CreateString(
            MoveDownSettingId,
            UISettingEntryType.KeyBinding,
            () => GetControlBindingDisplay(MoveDownSettingId),
            value => SetControlBindingOverride(MoveDownSettingId, value)));

        settingBindings.Add(MoveLeftSettingId, UISettingBinding.CreateString(
            MoveLeftSettingId,
            UISettingEntryType.KeyBinding,
            () => GetControlBindingDisplay(MoveLeftSettingId),
            value => SetControlBindingOverride(MoveLeftSettingId, value)));

        settingBindings.Add(MoveRightSettingId, UISettingBinding.CreateString(
            MoveRightSettingId,
            UISettingEntryType.KeyBinding,
            () => GetControlBindingDisplay(MoveRightSettingId),
            value => SetControlBindingOverride(MoveRightSettingId, value)));

        settingBindings.Add(JumpSettingId, UISettingBinding.CreateString(
            JumpSettingId,
            UISettingEntryType.KeyBinding,
            () => GetControlBindingDisplay(JumpSettingId),
            value => SetControlBindingOverride(JumpSettingId, value)));

        settingBindings.Add(SlideSettingId, UISettingBinding.CreateString(
            SlideSettingId,
            UISettingEntryType.KeyBinding,
            () => GetControlBindingDisplay(SlideSettingId),
            value => SetControlBindingOverride(SlideSettingId, value)));

        settingBindings.Add(InteractSettingId, UISettingBinding.CreateString(
            InteractSettingId,
            UISettingEntryType.KeyBinding,
            () => GetControlBindingDisplay(InteractSettingId),
            value => SetControlBindingOverride(InteractSettingId, value)));

        // Gamepad movement has no rebinding rows; an info line names the stick instead, and only
        // jump, slide and interact get gamepad rebinding rows.
        settingsDefinitions.Add(new UISettingDefinition
        {
            id = GamepadSectionSettingId,
            type = UISettingEntryType.SectionHeader,
            title = gamepadSectionHeaderTitle,
            description = string.Empty
        });

        settingsDefinitions.Add(new UISettingDefinition
        {
            id = GamepadMoveInfoSettingId,
            type = UISettingEntryType.InfoEntry,
            title = gamepadMoveInfoSectionLabel,
            description = string.Empty
        });

        settingsDefinitions.Add(new UISettingDefinition
        {
            id = JumpGamepadSettingId,
            type = UISettingEntryType.KeyBinding,
            title = jumpGamepadEntryTitle,
            description = jumpGamepadEntryDescription
        });

        settingsDefinitions.Add(new UISettingDefinition
        {
            id = SlideGamepadSettingId,
            type = UISettingEntryType.KeyBinding,
            title = slideGamepadEntryTitle,
            description = slideGamepadEntryDescription
        });

        settingsDefinitions.Add(new UISettingDefinition
        {
            id = InteractGamepadSettingId,
            type = UISettingEntryType.KeyBinding,
            title = interactGamepadEntryTitle,
            description = interactGamepadEntryDescription
        });

        settingBindings.Add(JumpGamepadSettingId, UISettingBinding.CreateString(
            JumpGamepadSettingId,
            UISettingEntryType.KeyBinding,
            () => GetControlBindingDisplay(JumpGamepadSettingId),
            value => SetControlBindingOverride(JumpGamepadSettingId, value)));

        settingBindings.Add(SlideGamepadSettingId, UISettingBinding.CreateString(
            SlideGamepadSettingId,
            UISettingEntryType.KeyBinding,
            () => GetControlBindingDisplay(SlideGamepadSettingId),
            value => SetControlBindingOverride(SlideGamepadSettingId, value)));

        settingBindings.Add(InteractGamepadSettingId, UISettingBinding.CreateString(
            InteractGamepadSettingId,
            UISettingEntryType.KeyBinding,
            () => GetControlBindingDisplay(InteractGamepadSettingId),
            value => SetControlBindingOverride(InteractGamepadSettingId, value)));

        // Tabs hold references to the same definition objects as settingsDefinitions, in the order
        // listed here. AddDefinitionToTab skips an id that has no definition.
        tabDefinitions.Clear();

        var gameTab = new UISettingsTabDefinition { tabId = GameTabId, tabLabel = gameTabTitle };
        AddDefinitionToTab(gameTab, LanguageSettingId);
        AddDefinitionToTab(gameTab, PauseOnBuffSelectionSettingId);
        AddDefinitionToTab(gameTab, MouseSensitivitySettingId);
        AddDefinitionToTab(gameTab, InvertXSettingId);
        AddDefinitionToTab(gameTab, InvertYSettingId);
        tabDefinitions.Add(gameTab);

        var videoTab = new UISettingsTabDefinition { tabId = VideoTabId, tabLabel = videoTabTitle };
        AddDefinitionToTab(videoTab, FpsLockSettingId);
        AddDefinitionToTab(videoTab, VSyncSettingId);
        AddDefinitionToTab(videoTab, ResolutionSettingId);
        AddDefinitionToTab(videoTab, WindowModeSettingId);
        tabDefinitions.Add(videoTab);

        var audioTab = new UISettingsTabDefinition { tabId = AudioTabId, tabLabel = audioTabTitle };
        AddDefinitionToTab(audioTab, MasterVolumeSettingId);
        AddDefinitionToTab(audioTab, MusicVolumeSettingId);
        AddDefinitionToTab(audioTab, SfxUiVolumeSettingId);
        AddDefinitionToTab(audioTab, VoicesVolumeSettingId);
        tabDefinitions.Add(audioTab);


        var controlsTab = new UISettingsTabDefinition { tabId = ControlsTabId, tabLabel = controlsTabTitle };
        AddDefinitionToTab(controlsTab, KeyboardSectionSettingId);
        AddDefinitionToTab(controlsTab, MoveUpSettingId);
        AddDefinitionToTab(controlsTab, MoveDownSettingId);
        AddDefinitionToTab(controlsTab, MoveLeftSettingId);
        AddDefinitionToTab(controlsTab, MoveRightSettingId);
        AddDefinitionToTab(controlsTab, JumpSettingId);
        AddDefinitionToTab(controlsTab, SlideSettingId);
        AddDefinitionToTab(controlsTab, InteractSettingId);
        AddDefinitionToTab(controlsTab, GamepadSectionSettingId);
        AddDefinitionToTab(controlsTab, GamepadMoveInfoSettingId);
        AddDefinitionToTab(controlsTab, JumpGamepadSettingId);
        AddDefinitionToTab(controlsTab, SlideGamepadSettingId);
        AddDefinitionToTab(controlsTab, InteractGamepadSettingId);
        tabDefinitions.Add(controlsTab);
    }

    /// <summary>
    /// Linear search by id. Only the first match is added, and a missing id adds nothing.
    /// </summary>
    private void AddDefinitionToTab(UISettingsTabDefinition tab, string id)
    {
        for (int i = 0; i < settingsDefinitions.Count; i++)
        {
            if (settingsDefinitions[i].id == id)
            {
                tab.definitions.Add(settingsDefinitions[i]);
                return;
            }
        }
    }

    /// <summary>
    /// Each key is settings_window_mode_ plus the lowercased English label, for example
    /// settings_window_mode_maximized; the English label is the fallback text.
    /// </summary>
    private static List<string> BuildLocalizedWindowModeLabels()
    {
        List<string> localizedLabels = new List<string>(WindowModeLabels.Length);
        for (int i = 0; i < WindowModeLabels.Length; i++)
        {
            string localizationKey = "settings_window_mode_" + WindowModeLabels[i].ToLowerInvariant();
            localizedLabels.Add(LocalizeUi(localizationKey, WindowModeLabels[i]));
        }

        return localizedLabels;
    }

    /// <summary>
    /// Creates a LocalizedString on the UI table and reads it synchronously. A blank key, or a
    /// missing or empty result, yields the fallback.
    /// </summary>
    private static string LocalizeUi(string key, string fallback)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return fallback;
        }

        LocalizedString localizedString = new LocalizedString(UiLocalizationTable, key);
        string localized = localizedString.GetLocalizedString();
        return string.IsNullOrEmpty(localized) ? fallback : localized;
    }

    /// <summary>
    /// Title keys are the setting's pref key plus _title, for example
    /// settings_resolution_index_title.
    /// </summary>
    private static string LocalizeUiTitle(string baseKey, string fallback)
    {
        return LocalizeUi(baseKey + "_title", fallback);
    }

    private static string LocalizeUiDescription(string baseKey, string fallback)
    {
        return LocalizeUi(baseKey + "_description", fallback);
    }

    /// <summary>
    /// The first non-blank result wins: the locale resolver below, then the configured default cut
    /// before its hyphen, then en.
    /// </summary>
    private string GetDefaultLanguagePrefix()
    {
        string steamPrefix = ResolveLocalePrefixFromSteamLanguage();
        if (!string.IsNullOrWhiteSpace(steamPrefix))
        {
            return steamPrefix;
        }

        string fallbackPrefix = ExtractLocalePrefix(defaultLanguagePrefix);
        if (!string.IsNullOrWhiteSpace(fallbackPrefix))
        {
            return fallbackPrefix;
        }

        return "en";
    }

    private static string ResolveLocalePrefixFromSteamLanguage()
    {
        return null;
    }

    /// <summary>
    /// Maps lowercased codes to fixed names. These include cut prefixes such as en and full
    /// regional codes such as pt-br or zh-cn, matching the full codes that
    /// InitializeLocalizationOptions stores. Codes not listed use the locale's own name, or the
    /// uppercased code when no name is given, so nl gives NL.
    /// </summary>
    private static string GetLanguageDisplayLabel(string prefix, string localeName)
    {
        if (string.Equals(prefix, "en", StringComparison.OrdinalIgnoreCase))
        {
            return "English";
        }

        if (string.Equals(prefix, "cs", StringComparison.OrdinalIgnoreCase))
        {
            return "Czech";
        }

        if (string.Equals(prefix, "fr", StringComparison.OrdinalIgnoreCase))
        {
            return "French";
        }

        if (string.Equals(prefix, "de", StringComparison.OrdinalIgnoreCase))
        {
            return "German";
        }

        if (string.Equals(prefix, "it", StringComparison.OrdinalIgnoreCase))
        {
            return "Italian";
        }

        if (string.Equals(prefix, "ja", StringComparison.OrdinalIgnoreCase))
        {
            return "Japanese";
        }

        if (string.Equals(prefix, "ko", StringComparison.OrdinalIgnoreCase))
        {
            return "Korean";
        }

        if (string.Equals(prefix, "pl", StringComparison.OrdinalIgnoreCase))
        {
            return "Polish";
        }

        if (string.Equals(prefix, "pt-br", StringComparison.OrdinalIgnoreCase))
        {
            return "Portuguese (Brazil)";
        }

        if (string.Equals(prefix, "pt-pt", StringComparison.OrdinalIgnoreCase))
        {
            return "Portuguese (Portugal)";
        }

        if (string.Equals(prefix, "ru", StringComparison.OrdinalIgnoreCase))
        {
            return "русский";
        }

        if (string.Equals(prefix, "es-bo", StringComparison.OrdinalIgnoreCase))
        {
            return "Spanish - Latin America";
        }

        if (string.Equals(prefix, "es-es", StringComparison.OrdinalIgnoreCase))
        {
            return "Spanish (Spain)";
        }

        if (string.Equals(prefix, "tr", StringComparison.OrdinalIgnoreCase))
        {
            return "Turkish";
        }

        if (string.Equals(prefix, "zh-cn", StringComparison.OrdinalIgnoreCase))
        {
            return "Chinese (Simplified)";
        }

        if (string.Equals(prefix, "zh-tw", StringComparison.OrdinalIgnoreCase))
        {
            return "Chinese (Traditional)";
        }

        if (!string.IsNullOrWhiteSpace(localeName))
        {
            return localeName;
        }

        return prefix.ToUpperInvariant();
    }
}

/// <summary>
/// Lets the settings UI ask for tabs on their own. GameSettingsManager returns its game, video,
/// audio and controls tabs, which stay empty until localization is ready.
/// </summary>
public interface IUISettingsTabProvider
{
    IReadOnlyList<UISettingsTabDefinition> GetTabDefinitions();
}
