/*
 * Drives a world-space interaction panel attached to a building target. It shows the price and
 * currency icon, colours the price by whether the local player can afford it, and shows which
 * hotkey triggers the interaction. It also shows a localized label and an optional tooltip.
 * SetTarget parents the panel and finds the related PlayerBuilding and BuildingSpot. Each
 * LateUpdate then picks which sub-panel is visible and turns the panel to face the camera. On
 * enable it subscribes to coin, meta-balance and input-scheme changes. The hotkey label comes from
 * the interaction action's binding path, chosen by the current scheme and turned into a readable
 * name.
 */
using System;
using System.Text;
using Unity.Netcode;
using Unity.Collections;
using UnityEngine;
using TMPro;
using UnityEngine.InputSystem;
using UnityEngine.Localization;
using UnityEngine.UI;
using UnityEngine.Serialization;

public class UICostPanel : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI hotkeyText;
    [SerializeField] private InputActionReference interactionAction;
    [SerializeField] private TextMeshProUGUI costText;
    [SerializeField] private Transform _camera;
    [SerializeField] private Transform _transform;
    [SerializeField] private GameObject costObject;
    [SerializeField] private GameObject buildObject;
    [SerializeField] private GameObject builderUpgradeObject;
    [SerializeField] private GameObject maxLevelObject;
    [SerializeField, FormerlySerializedAs("localizedText")] private TextMeshProUGUI buildLocalizedText;
    [SerializeField] private TextMeshProUGUI builderUpgradeLocalizedText;
    [SerializeField] private TextMeshProUGUI maxLevelLocalizedText;
    [SerializeField] private Color canAffordColor = Color.white;
    [SerializeField] private Color cannotAffordColor = Color.red;
    [SerializeField] private GameObject _goldIcon;
    [SerializeField] private GameObject _towerIcon;
    [SerializeField] private GameObject _metaCurrencyIcon;
    [SerializeField] private UITooltip tooltip;

    private PlayerBuilding _playerBuilding;
    private BuildingSpot _buildingSpot;
    private PlayerInteractable.CurrencyTypes _currencyType;
    /// <summary>
    /// The price used by UpdateAffordableColor; 0 or below always counts as affordable.
    /// </summary>
    private int currentCost;
    private LocalizedString currentLocalizedString;
    private LocalizedString tooltipHeaderLocalizedString;
    private LocalizedString tooltipDescriptionLocalizedString;
    private string resolvedTooltipHeader = string.Empty;
    private string resolvedTooltipDescription = string.Empty;
    /// <summary>
    /// True only when the last tooltip request had a non-blank header key; without it the tooltip
    /// is never shown.
    /// </summary>
    private bool hasTooltipHeader;

    /// <summary>
    /// Reparents the panel under the target and zeroes its local position. GetComponentInParent
    /// searches the target and its ancestors. Camera.main requires a camera tagged MainCamera.
    /// Activating the object runs OnEnable first, including the binding checks, before the colour,
    /// hotkey and sub-panel state are refreshed.
    /// </summary>
    public void SetTarget(Transform target)
    {
        transform.parent = target;
        GetComponent<RectTransform>().localPosition = Vector3.zero;

        _camera = Camera.main.transform;
        _playerBuilding = target.GetComponentInParent<PlayerBuilding>();
        _buildingSpot = target.GetComponentInParent<BuildingSpot>();
        gameObject.SetActive(true);
        
        UpdateAffordableColor();
        RefreshHotkeyText();
        UpdatePlayerBuilding();
    }

    /// <summary>
    /// Checks conditions in priority order. A locked spot hides the whole panel. A building waiting
    /// for a unique-level upgrade shows the upgrade view. One at max level shows the max-level
    /// view. Otherwise the build and cost view is shown. With no PlayerBuilding found, the
    /// sub-objects are left as they are.
    /// </summary>
    private void UpdatePlayerBuilding()
    {
        // Lock spot: отключаем меню полностью до отключения IsLocked.
        if (_buildingSpot && _buildingSpot.IsLocked.Value)
        {
            // Hide deactivates the GameObject, so LateUpdate stops calling this method. Showing
            // the panel again needs another SetTarget or activation.
            Hide();
            return;
        }
        
        // This runs every LateUpdate, so these choices override the cost-row visibility that
        // SetCost set.
        if (_playerBuilding)
        {
            if (_playerBuilding.LevelModule.IsUniqueLevelNeedUpgrade())
            {
                buildObject.SetActive(false);
                costObject.SetActive(false);
                builderUpgradeObject.SetActive(true);
                maxLevelObject.SetActive(false);
            }
            else if (_playerBuilding.LevelModule.IsMaxLevel)
            {
                buildObject.SetActive(false);
                costObject.SetActive(false);
                builderUpgradeObject.SetActive(false);
                maxLevelObject.SetActive(true);
            }
            else
            {
                buildObject.SetActive(true);
                costObject.SetActive(true);
                builderUpgradeObject.SetActive(false);
                maxLevelObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Stores the cost and currency for the affordability check. It hides the cost row for a cost
    /// of 0 or less. A currency type not listed in the switch leaves the icons as they were.
    /// </summary>
    public void SetCost(int cost, PlayerInteractable.CurrencyTypes currencyType)
    {
        _currencyType = currencyType;
        currentCost = cost;
        costText.text = cost.ToString();
        costObject.SetActive(cost > 0);

        // Обновляем цвет на основе возможности покупки
        UpdateAffordableColor();

        switch (currencyType)
        {
            case PlayerInteractable.CurrencyTypes.Gold:
                _goldIcon.SetActive(true);
                _towerIcon.SetActive(false);
                _metaCurrencyIcon.SetActive(false);
                break;

            case PlayerInteractable.CurrencyTypes.Tower:
                _towerIcon.SetActive(true);
                _goldIcon.SetActive(false);
                _metaCurrencyIcon.SetActive(false);
                break;

            case PlayerInteractable.CurrencyTypes.MetaCurrency:
                _goldIcon.SetActive(false);
                _towerIcon.SetActive(false);
                _metaCurrencyIcon.SetActive(true);
                break;
        }
        
        // The layout is rebuilt immediately so containers resize to the new number's width in this
        // frame rather than the next.
        LayoutRebuilder.ForceRebuildLayoutImmediate(GetComponent<RectTransform>());
    }

    public void SetLocalizedText(string key)
    {
        // The old string is detached before being replaced, so its late updates cannot overwrite
        // the new label.
        UnsubscribeFromLocalizedString();

        currentLocalizedString = new LocalizedString("Valdavex_ui", key);
        SubscribeToLocalizedString();
        currentLocalizedString.RefreshString();
    }

    /// <summary>
    /// The header comes from the "Valdavex_lore" table and the description from "Valdavex_ui". A
    /// blank header key hides the tooltip and skips both lookups. A blank description key leaves
    /// the description empty. Previously resolved text is cleared so an old description never
    /// appears under a new header.
    /// </summary>
    public void SetTooltipLocalizationKeys(string headerKey, string descriptionKey)
    {
        UnsubscribeFromTooltipLocalizedStrings();

        hasTooltipHeader = !string.IsNullOrWhiteSpace(headerKey);
        resolvedTooltipHeader = string.Empty;
        resolvedTooltipDescription = string.Empty;

        tooltipHeaderLocalizedString = null;
        tooltipDescriptionLocalizedString = null;

        if (!hasTooltipHeader)
        {
            HideTooltip();
            return;
        }

        tooltipHeaderLocalizedString = new LocalizedString("Valdavex_lore", headerKey);

        if (!string.IsNullOrWhiteSpace(descriptionKey))
            tooltipDescriptionLocalizedString = new LocalizedString("Valdavex_ui", descriptionKey);

        SubscribeToTooltipLocalizedStrings();
        tooltipHeaderLocalizedString.RefreshString();
        tooltipDescriptionLocalizedString?.RefreshString();
    }

    /// <summary>
    /// This overrides the zero position set in SetTarget, so it must be called after SetTarget.
    /// </summary>
    public void SetOffset(Vector3 offset)
    {
        GetComponent<RectTransform>().localPosition = offset;
    }

    public void Hide()
    {
        HideTooltip();
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Validation runs first and throws before any subscription if a reference is missing.
    /// InputSchemeService.I is used without a null check here and in OnDisable, so that service
    /// must exist.
    /// </summary>
    void OnEnable()
    {
        ValidateHotkeyBindings();
        _transform = transform;

        // Подписываемся на обновление монет
        PlayerCoinCounter.CoinsChanged += OnCoinsChanged;
        if (MetaCurrencyService.I != null)
            MetaCurrencyService.I.OnBalanceChanged += OnMetaBalanceChanged;
        InputSchemeService.I.OnSchemeChanged += OnInputSchemeChanged;

        // Re-subscribing and refreshing picks up any string changes that happened while the panel
        // was disabled.
        SubscribeToLocalizedString();
        SubscribeToTooltipLocalizedStrings();
        currentLocalizedString?.RefreshString();
        tooltipHeaderLocalizedString?.RefreshString();
        tooltipDescriptionLocalizedString?.RefreshString();
        
        UpdateAffordableColor();
        RefreshHotkeyText();
        
        
    }

    void OnDisable()
    {
        // Отписываемся от событий
        PlayerCoinCounter.CoinsChanged -= OnCoinsChanged;
        if (MetaCurrencyService.I != null)
            MetaCurrencyService.I.OnBalanceChanged -= OnMetaBalanceChanged;
        InputSchemeService.I.OnSchemeChanged -= OnInputSchemeChanged;
        UnsubscribeFromLocalizedString();
        UnsubscribeFromTooltipLocalizedStrings();
        HideTooltip();
    }

    /// <summary>
    /// Проверяет назначенный input action панели.
    /// </summary>
    private void ValidateHotkeyBindings()
    {
        if (hotkeyText == null)
        {
            throw new InvalidOperationException(
                $"{nameof(UICostPanel)} on '{name}' requires {nameof(hotkeyText)}.");
        }

        if (interactionAction == null)
        {
            throw new InvalidOperationException(
                $"{nameof(UICostPanel)} on '{name}' requires {nameof(interactionAction)}.");
        }

        if (interactionAction.action == null)
        {
            throw new InvalidOperationException(
                $"{nameof(UICostPanel)} on '{name}' has {nameof(interactionAction)} without action.");
        }
        
        InputSchemeService input = InputSchemeService.I;
    }

    private void OnInputSchemeChanged(InputScheme _)
    {
        RefreshHotkeyText();
    }

    private void OnMetaBalanceChanged()
    {
        UpdateAffordableColor();
    }

    /// <summary>
    /// Both OnEnable and SetLocalizedText call this. Removing the handler before adding it keeps
    /// exactly one subscription, so the label is not written twice per change.
    /// </summary>
    private void SubscribeToLocalizedString()
    {
        if (currentLocalizedString != null)
        {
            currentLocalizedString.StringChanged -= OnLocalizedStringChanged;
            currentLocalizedString.StringChanged += OnLocalizedStringChanged;
        }
    }

    private void UnsubscribeFromLocalizedString()
    {
        if (currentLocalizedString != null)
        {
            currentLocalizedString.StringChanged -= OnLocalizedStringChanged;
        }
    }

    /// <summary>
    /// Uses the same remove-then-add pattern as SubscribeToLocalizedString, so repeated enables
    /// never stack handlers.
    /// </summary>
    private void SubscribeToTooltipLocalizedStrings()
    {
        if (tooltipHeaderLocalizedString != null)
        {
            tooltipHeaderLocalizedString.StringChanged -= OnTooltipHeaderLocalizedStringChanged;
            tooltipHeaderLocalizedString.StringChanged += OnTooltipHeaderLocalizedStringChanged;
        }

        if (tooltipDescriptionLocalizedString != null)
        {
            tooltipDescriptionLocalizedString.StringChanged -= OnTooltipDescriptionLocalizedStringChanged;
            tooltipDescriptionLocalizedString.StringChanged += OnTooltipDescriptionLocalizedStringChanged;
        }
    }

    private void UnsubscribeFromTooltipLocalizedStrings()
    {
        if (tooltipHeaderLocalizedString != null)
        {
            tooltipHeaderLocalizedString.StringChanged -= OnTooltipHeaderLocalizedStringChanged;
        }

        if (tooltipDescriptionLocalizedString != null)
        {
            tooltipDescriptionLocalizedString.StringChanged -= OnTooltipDescriptionLocalizedStringChanged;
        }
    }

    private void OnLocalizedStringChanged(string value)
    {
        if (buildLocalizedText != null)
            buildLocalizedText.text = value;
    }

    private void OnTooltipHeaderLocalizedStringChanged(string value)
    {
        // Null becomes empty so that UpdateTooltipVisibility's blank checks behave the same either
        // way.
        resolvedTooltipHeader = value ?? string.Empty;
        UpdateTooltipVisibility();
    }

    private void OnTooltipDescriptionLocalizedStringChanged(string value)
    {
        resolvedTooltipDescription = value ?? string.Empty;
        UpdateTooltipVisibility();
    }

    /// <summary>
    /// The tooltip is shown only when a header key was given and its text has resolved to something
    /// non-blank. If the header arrives before the description, the tooltip is shown with an empty
    /// description and then shown again when the description arrives.
    /// </summary>
    private void UpdateTooltipVisibility()
    {
        if (tooltip == null)
            return;

        if (!hasTooltipHeader || string.IsNullOrWhiteSpace(resolvedTooltipHeader))
        {
            tooltip.HideTooltip();
            return;
        }

        tooltip.ShowTooltip(resolvedTooltipHeader, resolvedTooltipDescription);
    }

    private void HideTooltip()
    {
        if (tooltip != null)
            tooltip.HideTooltip();
    }

    private void OnCoinsChanged(PlayerTeam team, float newValue, float oldValue)
    {
        UpdateAffordableColor();
    }

    /// <summary>
    /// The player's amount starts at float.MaxValue, so if the source for the currency is
    /// unavailable, the price shows as affordable. For example, with cost 50 in Gold, 30 coins
    /// gives cannotAffordColor and exactly 50 coins gives canAffordColor, because the comparison is
    /// &gt;=. PlayerGameDataManager.I is used without a null check for the Tower currency.
    /// </summary>
    private void UpdateAffordableColor()
    {
        if (costText == null)
            return;

        if (currentCost <= 0)
        {
            costText.color = canAffordColor;
            return;
        }

        float playerCurrency = float.MaxValue;

        if (_currencyType == PlayerInteractable.CurrencyTypes.Gold)
        {
            PlayerCoinCounter counter = PlayerCoinCounter.I;
            if (counter != null)
                playerCurrency = counter.GetLocalPlayerCoins();
        }
        else if (_currencyType == PlayerInteractable.CurrencyTypes.Tower)
        {
            Unit localUnit = PlayerGameDataManager.I.GetLocalPlayerUnit();
            if (localUnit != null && localUnit.TowerBuilderModule != null)
                playerCurrency = localUnit.TowerBuilderModule.CurrentTowerReserve;
        }
        else if (_currencyType == PlayerInteractable.CurrencyTypes.MetaCurrency)
        {
            if (MetaCurrencyService.I != null)
                playerCurrency = MetaCurrencyService.I.GetBalance();
        }

        bool canAfford = playerCurrency >= currentCost;
        costText.color = canAfford ? canAffordColor : cannotAffordColor;
    }

    /// <summary>
    /// Reads the current scheme and rewrites the label. OnInputSchemeChanged calls this, so
    /// switching between keyboard and gamepad updates the prompt.
    /// </summary>
    private void RefreshHotkeyText()
    {
        InputScheme scheme = InputSchemeService.I.CurrentScheme;
        string displayText = GetInteractDisplayForScheme(scheme);
        hotkeyText.text = displayText;
    }

    private string GetInteractDisplayForScheme(InputScheme scheme)
    {
        return FormatBindingDisplay(FindBindingEffectivePath(ResolveInteractionAction(), scheme));
    }

    private InputAction ResolveInteractionAction()
    {
        return interactionAction.action;
    }

    /// <summary>
    /// Pass one takes the first non-composite binding that matches the scheme. It prefers
    /// effectivePath, which includes any override, over the plain path. Pass two repeats this while
    /// ignoring the scheme. After that, the action's active control is tried, and failing all of
    /// these it throws. For example, with bindings "&lt;Keyboard&gt;/e" and
    /// "&lt;Gamepad&gt;/buttonSouth" under the Gamepad scheme, pass one returns the second. If only
    /// the keyboard binding existed, pass two would return "&lt;Keyboard&gt;/e".
    /// </summary>
    private static string FindBindingEffectivePath(InputAction action, InputScheme scheme)
    {
        bool wantGamepad = scheme == InputScheme.Gamepad;

        for (int i = 0; i < action.bindings.Count; i++)
        {
            InputBinding b = action.bindings[i];
            if (b.isComposite || b.isPartOfComposite)
                continue;

            if (!BindingMatchesScheme(b, wantGamepad))
                continue;

            string path = b.effectivePath;
            if (!string.IsNullOrWhiteSpace(path))
                return path;

            if (!string.IsNullOrWhiteSpace(b.path))
                return b.path;
        }

        for (int i = 0; i < action.bindings.Count; i++)
        {
            InputBinding b = action.bindings[i];
            if (b.isComposite || b.isPartOfComposite)
                continue;

            string path = b.effectivePath;
            if (!string.IsNullOrWhiteSpace(path))
                return path;

            if (!string.IsNullOrWhiteSpace(b.path))
                return b.path;
        }

        if (action.activeControl != null && !string.IsNullOrWhiteSpace(action.activeControl.path))
            return action.activeControl.path;

        throw new InvalidOperationException(
            $"No binding path found for action '{action.name}' and scheme '{scheme}'.");
    }

    /// <summary>
    /// Checks first whether any ';'-separated control-scheme group contains "Gamepad" or
    /// "Keyboard", ignoring case. A group such as "Keyboard&amp;Mouse" therefore counts as
    /// keyboard. If no group matches, it falls back to the binding path's device prefix. A binding
    /// with no usable path never matches.
    /// </summary>
    private static bool BindingMatchesScheme(InputBinding binding, bool wantGamepad)
    {
        string groups = binding.groups;
        if (!string.IsNullOrWhiteSpace(groups))
        {
            string[] parts = groups.Split(';', StringSplitOptions.None);
            for (int i = 0; i < parts.Length; i++)
            {
                string g = parts[i].Trim();
                if (g.Length == 0)
                    continue;

                if (wantGamepad && g.IndexOf("Gamepad", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

                if (!wantGamepad && g.IndexOf("Keyboard", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
        }

        string path = binding.effectivePath;
        if (string.IsNullOrWhiteSpace(path))
            path = binding.path;

        if (string.IsNullOrWhiteSpace(path))
            return false;

        bool isGamepadPath = path.StartsWith("<Gamepad>", StringComparison.OrdinalIgnoreCase);
        bool isKeyboardPath = path.StartsWith("<Keyboard>", StringComparison.OrdinalIgnoreCase);

        if (wantGamepad) return isGamepadPath;
        return isKeyboardPath;
    }

    /// <summary>
    /// Handles keyboard and gamepad paths through their own tables. Any other device is shown by
    /// title-casing its control path; for example "&lt;Mouse&gt;/leftButton" gives "Left Button".
    /// </summary>
    private static string FormatBindingDisplay(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;

        if (path.StartsWith("<Keyboard>", StringComparison.OrdinalIgnoreCase))
        {
            return FormatKeyboardBindingDisplay(path);
        }

        if (path.StartsWith("<Gamepad>", StringComparison.OrdinalIgnoreCase))
        {
            return FormatGamepadBindingDisplay(path);
        }

        string deviceControlPath = ExtractDeviceControlPath(path);
        if (string.IsNullOrWhiteSpace(deviceControlPath))
            return string.Empty;

        return ToTitleFromIdentifier(deviceControlPath);
    }

    /// <summary>
    /// The control is lowercased before the table lookup. It then applies several rules in turn: a
    /// single character is uppercased, so "e" gives "E". A numpad key keeps its suffix uppercased,
    /// so "numpad5" gives "Num 5". Function keys such as "f5" give "F5". Anything else falls
    /// through to title-casing.
    /// </summary>
    private static string FormatKeyboardBindingDisplay(string path)
    {
        string deviceControlPath = ExtractDeviceControlPath(path);
        if (string.IsNullOrWhiteSpace(deviceControlPath))
            return string.Empty;

        string control = deviceControlPath.Trim().ToLowerInvariant();

        switch (control)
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

        if (control.Length == 1)
            return control.ToUpperInvariant();

        if (control.StartsWith("numpad", StringComparison.Ordinal))
            return "Num " + control.Substring("numpad".Length).ToUpperInvariant();

        int functionNumber;
        // A lone "f" never reaches this test, because single characters returned above. The
        // remaining text must parse as an integer, so "f12" qualifies but a name like "forward"
        // does not.
        if (control[0] == 'f' && control.Length > 1 && int.TryParse(control.Substring(1), out functionNumber))
            return control.ToUpperInvariant();

        // This uses the original-case path rather than the lowercased one, so camel-case word
        // breaks survive; for example "pageDown" gives "Page Down".
        return ToTitleFromIdentifier(deviceControlPath);
    }

    /// <summary>
    /// Gamepad controls are lowercased and mapped to face-button letters, shoulder and trigger
    /// abbreviations, and direction names. Sub-paths such as "dpad/up" match because only the part
    /// after the device tag is compared. Unmapped controls are title-cased.
    /// </summary>
    private static string FormatGamepadBindingDisplay(string path)
    {
        string deviceControlPath = ExtractDeviceControlPath(path);
        if (string.IsNullOrWhiteSpace(deviceControlPath))
            return string.Empty;

        string control = deviceControlPath.Trim().ToLowerInvariant();

        switch (control)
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

        return ToTitleFromIdentifier(deviceControlPath);
    }

    /// <summary>
    /// Returns the text after the first '&gt;' with any leading slashes removed. For example,
    /// "&lt;Gamepad&gt;/dpad/up" gives "dpad/up". It returns null when there is no '&gt;' or
    /// nothing follows it, as with "&lt;Keyboard&gt;".
    /// </summary>
    private static string ExtractDeviceControlPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        int closeBracket = path.IndexOf('>');
        if (closeBracket < 0 || closeBracket + 1 >= path.Length)
            return null;

        string controlPath = path.Substring(closeBracket + 1);
        while (controlPath.Length > 0 && controlPath[0] == '/')
            controlPath = controlPath.Substring(1);

        if (!string.IsNullOrWhiteSpace(controlPath))
            return controlPath;

        return null;
    }

    /// <summary>
    /// Turns slashes into spaces and inserts a space before each uppercase letter that follows a
    /// letter or digit. It then capitalizes the first character. For example, "leftStick/press"
    /// becomes "left Stick press" and finally "Left Stick press". A run of capitals such as "ABC"
    /// is split into "A B C".
    /// </summary>
    private static string ToTitleFromIdentifier(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        string normalized = value.Replace('/', ' ');
        StringBuilder builder = new StringBuilder(normalized.Length + 8);

        for (int i = 0; i < normalized.Length; i++)
        {
            char ch = normalized[i];

            if (i > 0 &&
                char.IsUpper(ch) &&
                char.IsLetterOrDigit(normalized[i - 1]) &&
                !char.IsWhiteSpace(normalized[i - 1]))
            {
                builder.Append(' ');
            }

            builder.Append(ch);
        }

        string result = builder.ToString().Trim();
        if (result.Length == 0)
            return string.Empty;

        return char.ToUpperInvariant(result[0]) + result.Substring(1);
    }

    /// <summary>
    /// Re-checks the building state every frame, so level and lock changes appear without any
    /// event. Copying the camera's forward and up vectors makes the panel face the same way as the
    /// camera, so the text reads correctly from the camera's side. LateUpdate is used so this runs
    /// after cameras are moved in Update.
    /// </summary>
    void LateUpdate()
    {
        UpdatePlayerBuilding();

        _transform.rotation = Quaternion.LookRotation(_camera.forward, _camera.up);
    }
}
