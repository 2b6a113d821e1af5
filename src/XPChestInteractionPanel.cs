/*
 * Runs a world-space panel for buying chest XP: it mirrors level, XP progress and buy cost from
 * ChestXPService, colors the cost by whether MetaCurrencyService can afford it, and labels the buy
 * hotkey. SetTarget parents the panel to a target, caches the main camera and activates it;
 * OnEnable then subscribes to the services and redraws, and LateUpdate turns the panel to face the
 * camera and polls the buy input. The hotkey label comes from interactionAction's bindings for the
 * current input scheme and is rebuilt on each scheme change.
 */
using System;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class XPChestInteractionPanel : MonoBehaviour
{
    [Header("Input")]
    [SerializeField] private TextMeshProUGUI hotkeyText;
    /// <summary>
    /// Used only to build the hotkey label; the purchase input itself is polled in LateUpdate.
    /// </summary>
    [SerializeField] private InputActionReference interactionAction;

    [SerializeField] private TextMeshProUGUI levelUpCostLabel;
    [SerializeField] private Image levelFillBar;
    [SerializeField] private Image newLevelFill;
    [SerializeField] private TextMeshProUGUI currentLevelLabel;
    [SerializeField] private TextMeshProUGUI currentXpLabel;

    [Header("Colors")]
    [SerializeField] private Color canAffordColor = Color.white;
    [SerializeField] private Color cannotAffordColor = Color.red;

    /// <summary>
    /// Set only by SetTarget; while null, LateUpdate does not rotate the panel.
    /// </summary>
    private Transform _camera;
    private Transform _transform;

    private void Awake()
    {
        _transform = transform;
    }

    private void OnEnable()
    {
        // Validation runs before any subscription, so a missing hotkeyText or action throws out of
        // OnEnable with nothing subscribed.
        ValidateHotkeyBindings();
        ChestXPService xpService = ChestXPService.I;
        if (xpService != null)
        {
            xpService.OnXPChanged += HandleXPChanged;
            xpService.OnLevelUp += HandleLevelUp;
            xpService.OnAvailabilityChanged += HandleAvailabilityChanged;
        }

        MetaCurrencyService currencyService = MetaCurrencyService.I;
        if (currencyService != null)
            currencyService.OnBalanceChanged += RefreshCostLabel;

        // InputSchemeService.I is dereferenced without a null check here and in OnDisable, so it
        // has to exist whenever the panel is enabled or disabled.
        InputSchemeService.I.OnSchemeChanged += HandleInputSchemeChanged;

        Refresh();
        RefreshHotkeyText();
    }

    /// <summary>
    /// Mirrors OnEnable so handlers do not run while hidden and are not added twice on re-enable.
    /// </summary>
    private void OnDisable()
    {
        ChestXPService xpService = ChestXPService.I;
        if (xpService != null)
        {
            xpService.OnXPChanged -= HandleXPChanged;
            xpService.OnLevelUp -= HandleLevelUp;
            xpService.OnAvailabilityChanged -= HandleAvailabilityChanged;
        }

        MetaCurrencyService currencyService = MetaCurrencyService.I;
        if (currencyService != null)
            currencyService.OnBalanceChanged -= RefreshCostLabel;

        InputSchemeService.I.OnSchemeChanged -= HandleInputSchemeChanged;
    }

    public void SetTarget(Transform target)
    {
        // Assigning parent keeps world position, so localPosition is zeroed afterwards to place
        // the panel on the target.
        transform.parent = target;
        GetComponent<RectTransform>().localPosition = Vector3.zero;
        _camera = Camera.main.transform;
        // If the panel was inactive this can trigger OnEnable, which already refreshes; the
        // Refresh below covers the already-active case.
        gameObject.SetActive(true);
        Refresh();
    }

    private void LateUpdate()
    {
        // R or a gamepad left-trigger press buys XP on any frame the panel is active;
        // interactionAction plays no part here.
        if (Input.GetKeyDown(KeyCode.R) || (Gamepad.current != null && Gamepad.current.leftTrigger.wasPressedThisFrame))
            TryBuyXP();

        if (_camera != null)
            _transform.rotation = Quaternion.LookRotation(_camera.forward, _camera.up);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    public void TryBuyXP()
    {
        ChestXPService.I?.TryBuyXP();
    }

    private void HandleXPChanged(int current, int required)
    {
        SetXPDisplay(current, required);
        // Redrawn on XP changes too, not only on balance changes, since the cost shown comes from
        // the XP service.
        RefreshCostLabel();
    }

    private void HandleLevelUp(int newLevel)
    {
        SetLevelDisplay(newLevel);
    }

    private void HandleAvailabilityChanged(bool a)
    {
        // Same rule as Refresh: newLevelFill is shown exactly while the service reports
        // availability.
        if (newLevelFill != null)
            newLevelFill.gameObject.SetActive(a);
    }

    private void HandleInputSchemeChanged(InputScheme a)
    {
        RefreshHotkeyText();
    }

    private void Refresh()
    {
        ChestXPService xpService = ChestXPService.I;
        if (xpService == null) return;

        if (newLevelFill != null)
            newLevelFill.gameObject.SetActive(xpService.IsAvailable);

        SetLevelDisplay(xpService.Level);
        SetXPDisplay(xpService.XpCurrentInLevel, xpService.XpRequiredForNextLevel);
        RefreshCostLabel();
    }

    private void SetLevelDisplay(int level)
    {
        if (currentLevelLabel != null)
            currentLevelLabel.text = level.ToString();
    }

    private void SetXPDisplay(int current, int required)
    {
        if (currentXpLabel != null)
            currentXpLabel.text = $"{current}/{required}";

        if (levelFillBar != null)
            levelFillBar.fillAmount = required > 0 ? (float)current / required : 0f;
    }

    private void RefreshCostLabel()
    {
        if (levelUpCostLabel == null) return;

        ChestXPService xpService = ChestXPService.I;
        MetaCurrencyService currencyService = MetaCurrencyService.I;
        // A missing currency service is handled below rather than returning, so the cost still
        // shows.
        if (xpService == null) return;

        int cost = xpService.BuyXpTotalCost;
        levelUpCostLabel.text = cost.ToString();

        // Cost 0 or less counts as affordable even with no currency service; a positive cost needs
        // the service and CanAfford.
        bool canAfford = cost <= 0 || (currencyService != null && currencyService.CanAfford(cost));
        levelUpCostLabel.color = canAfford ? canAffordColor : cannotAffordColor;
    }

    /// <summary>
    /// Throws so a misconfigured panel fails on enable, before RefreshHotkeyText reads
    /// interactionAction.action; the discarded read at the end only touches the scheme service.
    /// </summary>
    private void ValidateHotkeyBindings()
    {
        if (hotkeyText == null)
            throw new InvalidOperationException($"XPChestInteractionPanel on '{name}' requires hotkeyText.");
        if (interactionAction == null)
            throw new InvalidOperationException($"XPChestInteractionPanel on '{name}' requires interactionAction.");
        if (interactionAction.action == null)
            throw new InvalidOperationException($"XPChestInteractionPanel on '{name}' has interactionAction without action.");

        _ = InputSchemeService.I;
    }

    private void RefreshHotkeyText()
    {
        if (hotkeyText == null)
            return;

        InputScheme currentScheme = InputSchemeService.I.CurrentScheme;
        string interactDisplay = GetInteractDisplayForScheme(currentScheme);
        hotkeyText.text = interactDisplay;
    }

    private string GetInteractDisplayForScheme(InputScheme scheme)
    {
        return FormatBindingDisplay(FindBindingEffectivePath(interactionAction.action, scheme));
    }

    /// <summary>
    /// Tries, in order, the first non-composite binding matching the scheme, then the first
    /// non-composite binding of any scheme, then the control that last drove the action; within a
    /// binding effectivePath, which includes overrides, wins over the authored path. Throws when
    /// none gives a path, and that exception escapes from RefreshHotkeyText and OnEnable.
    /// </summary>
    private static string FindBindingEffectivePath(InputAction action, InputScheme scheme)
    {
        bool wantGamepad = scheme == InputScheme.Gamepad;

        for (int i = 0; i < action.bindings.Count; i++)
        {
            InputBinding b = action.bindings[i];
            // Composite bindings and their parts are skipped in both passes, so an action bound
            // only through composites relies on activeControl.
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

        throw new InvalidOperationException($"No binding path found for action '{action.name}' and scheme '{scheme}'.");
    }

    /// <summary>
    /// Group names are matched by substring, so 'Keyboard&amp;Mouse' counts as keyboard and a
    /// binding in both groups matches both schemes; when no group matches, the path's device prefix
    /// decides, and a path with neither prefix matches neither.
    /// </summary>
    private static bool BindingMatchesScheme(InputBinding binding, bool wantGamepad)
    {
        string groups = binding.groups;
        if (!string.IsNullOrWhiteSpace(groups))
        {
            string[] parts = groups.Split(';');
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
        return wantGamepad ? isGamepadPath : isKeyboardPath;
    }

    /// <summary>
    /// Other devices are titled from their control path, e.g. '&lt;Mouse&gt;/leftButton' becomes
    /// 'Left Button'; an empty or unparsable path shows nothing.
    /// </summary>
    private static string FormatBindingDisplay(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;

        if (path.StartsWith("<Keyboard>", StringComparison.OrdinalIgnoreCase))
            return FormatKeyboardBindingDisplay(path);

        if (path.StartsWith("<Gamepad>", StringComparison.OrdinalIgnoreCase))
            return FormatGamepadBindingDisplay(path);

        string control = ExtractDeviceControlPath(path);
        if (string.IsNullOrWhiteSpace(control))
            return string.Empty;

        return ToTitleFromIdentifier(control);
    }

    private static string FormatKeyboardBindingDisplay(string path)
    {
        string control = ExtractDeviceControlPath(path);
        if (string.IsNullOrWhiteSpace(control))
            return string.Empty;

        // Lowercasing lets '<Keyboard>/leftShift' match 'leftshift' and show 'Left Shift'.
        string key = control.Trim().ToLowerInvariant();
        switch (key)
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
            case "uparrow":
            case "upArrow": return "Up Arrow";
            case "downarrow":
            case "downArrow": return "Down Arrow";
            case "leftarrow":
            case "leftArrow": return "Left Arrow";
            case "rightarrow":
            case "rightArrow": return "Right Arrow";
        }

        // Single characters are uppercased ('e' to 'E'), numpad keys get a 'Num ' prefix
        // ('numpad1' to 'Num 1'), F-keys are uppercased ('f5' to 'F5'), and anything else is
        // titled from the control as written.
        if (key.Length == 1)
            return key.ToUpperInvariant();

        if (key.StartsWith("numpad", StringComparison.Ordinal))
            return "Num " + key.Substring("numpad".Length).ToUpperInvariant();

        if (key[0] == 'f' && key.Length > 1 && int.TryParse(key.Substring(1), out _))
            return key.ToUpperInvariant();

        return ToTitleFromIdentifier(control);
    }

    private static string FormatGamepadBindingDisplay(string path)
    {
        string control = ExtractDeviceControlPath(path);
        if (string.IsNullOrWhiteSpace(control))
            return string.Empty;

        // Face buttons and start/select map to fixed A/B/X/Y and Menu/View labels whatever gamepad
        // is connected.
        string key = control.Trim().ToLowerInvariant();
        switch (key)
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

            // Nested controls keep their slash, so '<Gamepad>/dpad/up' matches 'dpad/up'.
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

        return ToTitleFromIdentifier(control);
    }

    /// <summary>
    /// Returns what follows the first '&gt;' with leading slashes stripped, e.g.
    /// '&lt;Gamepad&gt;/leftStick/up' gives 'leftStick/up'; null when there is no '&gt;' or only
    /// slashes or whitespace follow it.
    /// </summary>
    private static string ExtractDeviceControlPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        int markerIndex = path.IndexOf('>');
        if (markerIndex < 0 || markerIndex + 1 >= path.Length)
            return null;

        string value = path.Substring(markerIndex + 1);
        while (value.Length > 0 && value[0] == '/')
            value = value.Substring(1);

        return string.IsNullOrWhiteSpace(value)
            ? null
            : value;
    }

    /// <summary>
    /// Slashes become spaces, a space goes before each uppercase letter that follows a letter or
    /// digit, and the first character is uppercased: 'leftStick/up' becomes 'Left Stick up'.
    /// </summary>
    private static string ToTitleFromIdentifier(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        string normalized = value.Replace('/', ' ');
        StringBuilder sb = new StringBuilder(normalized.Length + 8);
        for (int i = 0; i < normalized.Length; i++)
        {
            char c = normalized[i];
            // Adjacent capitals are split too, so 'XButton' becomes 'X Button'.
            if (i > 0 && char.IsUpper(c) && char.IsLetterOrDigit(normalized[i - 1]) && !char.IsWhiteSpace(normalized[i - 1]))
                sb.Append(' ');
            sb.Append(c);
        }

        string text = sb.ToString().Trim();
        if (text.Length == 0)
            return string.Empty;

        return char.ToUpperInvariant(text[0]) + text.Substring(1);
    }

}
