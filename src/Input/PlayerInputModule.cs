/*
 * Turns Input System actions into polled player input for IPlayerInput. Awake resolves each action
 * from its reference or builds a default, and OnEnable enables the actions and hooks callbacks.
 * The callbacks write held and per-frame flags into three parallel sets: a combined set, a
 * non-gamepad set and a gamepad set. Each getter picks one set: everything reads as idle while
 * IsFullyBlocked is set, the non-gamepad set is used while IsUIFocused holds, the gamepad set
 * while a text field is selected, and the combined set otherwise. LateUpdate clears the per-frame
 * flags and resets held sets when blocking ends or focus begins.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

public class PlayerInputModule : MonoBehaviour, IPlayerInput
{
    /// <summary>
    /// Each reference is optional; when it or its action is missing, EnsureActions builds a local
    /// action instead, except for jump, which gets no default and leaves _jumpA null.
    /// </summary>
    [Header("Actions (Input System)")]
    [Tooltip("Действие движения (Vector2). Если не задано, будет создано с дефолтными WASD/Arrow).")]
    public InputActionReference move;

    [Tooltip("Действие подката (Button). Если не задано, будет создано по умолчанию (LeftCtrl/C/Gamepad B).")]
    public InputActionReference slide;

    [Tooltip("Действие взаимодействия (Button, обычно Space). Если не задано, будет создано по умолчанию (Space/Gamepad South).")]
    public InputActionReference interact;

    [Tooltip("Действие прыжка (Button, обычно Space). Если не задано, будет создано по умолчанию (Space/Gamepad South).")]
    public InputActionReference jump;

    [Tooltip("Навигация по UI (Vector2). Если не задано, будет создано по умолчанию (D-Pad).")]
    public InputActionReference uiNavigate;

    /// <summary>
    /// The actions actually read and hooked, taken from the references above or built in
    /// EnsureActions.
    /// </summary>
    private InputAction _moveA;
    private InputAction _slideA;
    private InputAction _interactA;
    private InputAction _jumpA;
    private InputAction _uiNavigateA;

    // Внутренние состояния, обновляемые колбэками
    private Vector2 _moveRaw;
    /// <summary>
    /// Combined state, written by callbacks from any device and returned by the getters when no
    /// focus rule applies.
    /// </summary>
    private bool _slideHeld;
    private bool _interactHeld;
    private bool _interactPressedThisFrame;
    private bool _interactReleasedThisFrame;
    private bool _jumpHeld;
    private bool _jumpPressedThisFrame;
    private bool _jumpReleasedThisFrame;

    // ---------------- СОСТОЯНИЕ ДЛЯ UI (Клавиатура) ----------------
    private Vector2 _moveKeyboardRaw;
    /// <summary>
    /// The same state recorded only from non-gamepad devices. Getters return it while IsUIFocused
    /// is true, so gamepad presses are ignored for gameplay while a keyboard can still drive the
    /// player.
    /// </summary>
    private bool _slideHeldKeyboard;
    private bool _interactHeldKeyboard;
    private bool _interactPressedThisFrameKeyboard;
    private bool _interactReleasedThisFrameKeyboard;
    private bool _jumpHeldKeyboard;
    private bool _jumpPressedThisFrameKeyboard;
    private bool _jumpReleasedThisFrameKeyboard;

    // ---------------- СОСТОЯНИЕ ДЛЯ ПОЛЯ ВВОДА (Геймпад) ----------------
    private Vector2 _moveGamepadRaw;
    /// <summary>
    /// The same state recorded only from gamepad devices. Getters return it while a text field is
    /// selected and IsUIFocused is false, so typing on a keyboard does not move or trigger the
    /// player.
    /// </summary>
    private bool _slideHeldGamepad;
    private bool _interactHeldGamepad;
    private bool _interactPressedThisFrameGamepad;
    private bool _interactReleasedThisFrameGamepad;
    private bool _jumpHeldGamepad;
    private bool _jumpPressedThisFrameGamepad;
    private bool _jumpReleasedThisFrameGamepad;

    /// <summary>
    /// Values from the previous LateUpdate, used to detect the frame on which blocking ends or
    /// focus begins.
    /// </summary>
    private bool _wasFullyBlocked;
    private bool _wasUIFocused;
    private bool _wasInputFieldFocused;

    // ---------------- ГЛОБАЛЬНЫЕ УСЛОВИЯ БЛОКИРОВКИ ----------------
    public static bool IsFullyBlocked { get; set; }

    /// <summary>
    /// True only when a gamepad exists, the EventSystem has a selected object, and neither the buff
    /// panel nor the building panel reports itself active. With either panel active this is false
    /// and the getters fall through to the text-field rule.
    /// </summary>
    private static bool IsUIFocused
    {
        get
        {
            return Gamepad.current != null &&
                   EventSystem.current != null &&
                   EventSystem.current.currentSelectedGameObject != null &&
                   !UIRandBuffSelectionPanel.IsBuffPanelActive &&
                   !UIBuildingPanel.IsBuildingPanelActive;
        }
    }

    /// <summary>
    /// True when the selected object carries a legacy InputField or a TextMeshPro input field,
    /// whether or not a gamepad is connected. It is checked after IsUIFocused, so with a gamepad
    /// present that rule wins.
    /// </summary>
    private static bool IsInputFieldFocused
    {
        get
        {
            if (EventSystem.current == null) return false;
            var selected = EventSystem.current.currentSelectedGameObject;
            if (selected == null) return false;
            return selected.GetComponent<InputField>() != null ||
                   selected.GetComponent<TMP_InputField>() != null;
        }
    }

    // ---------------- ПУБЛИЧНЫЕ СВОЙСТВА IPlayerInput ----------------
    public Vector2 Move
    {
        // Under UI focus only a non-gamepad move counts. If the action's active control is missing
        // or belongs to a gamepad, the stored keyboard vector is cleared as well, so an earlier
        // keyboard value cannot resurface later.
        get {
            if (IsFullyBlocked) return Vector2.zero;
            if (IsUIFocused) {
                var c = _moveA?.activeControl;
                if (c == null || c.device is Gamepad) {
                    _moveKeyboardRaw = Vector2.zero;
                    return Vector2.zero;
                }
                return _moveKeyboardRaw;
            }
            if (IsInputFieldFocused) {
                var c = _moveA?.activeControl;
                // This test is also true when c is null, so with no active control the result is
                // zero and the stored gamepad vector is cleared.
                if (c?.device is not Gamepad) {
                    _moveGamepadRaw = Vector2.zero;
                    return Vector2.zero;
                }
                return _moveGamepadRaw;
            }
            // Outside the focus rules the action is read directly, merging all bound devices; a
            // null _moveA gives zero.
            return _moveA?.ReadValue<Vector2>() ?? Vector2.zero;
        }
    }
    /// <summary>
    /// The button getters use the same precedence as Move, but they return the stored flag for the
    /// chosen set without checking the action's active control.
    /// </summary>
    public bool SlideHeld
    {
        get {
            if (IsFullyBlocked) return false;
            if (IsUIFocused) return _slideHeldKeyboard;
            if (IsInputFieldFocused) return _slideHeldGamepad;
            return _slideHeld;
        }
    }
    public bool InteractHeld
    {
        get {
            if (IsFullyBlocked) return false;
            if (IsUIFocused) return _interactHeldKeyboard;
            if (IsInputFieldFocused) return _interactHeldGamepad;
            return _interactHeld;
        }
    }
    /// <summary>
    /// A pressed flag is raised by the started callback and stays true until the next LateUpdate,
    /// so every reader in between sees the same edge.
    /// </summary>
    public bool InteractPressedThisFrame
    {
        get {
            if (IsFullyBlocked) return false;
            if (IsUIFocused) return _interactPressedThisFrameKeyboard;
            if (IsInputFieldFocused) return _interactPressedThisFrameGamepad;
            return _interactPressedThisFrame;
        }
    }
    public bool InteractReleasedThisFrame
    {
        get {
            if (IsFullyBlocked) return false;
            if (IsUIFocused) return _interactReleasedThisFrameKeyboard;
            if (IsInputFieldFocused) return _interactReleasedThisFrameGamepad;
            return _interactReleasedThisFrame;
        }
    }
    public bool JumpHeld
    {
        get {
            if (IsFullyBlocked) return false;
            if (IsUIFocused) return _jumpHeldKeyboard;
            if (IsInputFieldFocused) return _jumpHeldGamepad;
            return _jumpHeld;
        }
    }
    public bool JumpPressedThisFrame
    {
        get {
            if (IsFullyBlocked) return false;
            if (IsUIFocused) return _jumpPressedThisFrameKeyboard;
            if (IsInputFieldFocused) return _jumpPressedThisFrameGamepad;
            return _jumpPressedThisFrame;
        }
    }
    public bool JumpReleasedThisFrame
    {
        get {
            if (IsFullyBlocked) return false;
            if (IsUIFocused) return _jumpReleasedThisFrameKeyboard;
            if (IsInputFieldFocused) return _jumpReleasedThisFrameGamepad;
            return _jumpReleasedThisFrame;
        }
    }
    /// <summary>
    /// Written only by the UI navigate callbacks; it ignores the blocking and focus rules.
    /// </summary>
    public Vector2 UINavigate { get; private set; }

    private void Awake()
    {
        // IsFullyBlocked is static and shared by all instances, so creating a module drops any
        // block that was set earlier.
        IsFullyBlocked = false;
        // Actions must exist before OnEnable, because HookCallbacks subscribes to move, slide,
        // interact and UI navigate without null checks.
        EnsureActions();
    }

    private void OnEnable()
    {
        EnableActions(true);
        HookCallbacks(true);
        // Saved rebindings are reapplied through GameSettingsManager after the actions are
        // enabled. The true argument also finds an inactive manager, and when none exists nothing
        // changes.
        ReapplySavedControlBindings();
    }

    private void OnDisable()
    {
        HookCallbacks(false);
        EnableActions(false);
    }
    
    private void LateUpdate()
    {
        bool currentUIFocus = IsUIFocused;

        // Сбрасываем удерживаемый ввод при снятии полной блокировки (чтобы игрок не продолжал идти после выхода из меню)
        if (_wasFullyBlocked && !IsFullyBlocked)
        {
            // On unblocking, only the combined and non-gamepad held states are cleared; the
            // gamepad held flags and _moveGamepadRaw keep their values.
            _moveKeyboardRaw = Vector2.zero;
            _slideHeld = false;
            _slideHeldKeyboard = false;
            _interactHeld = false;
            _interactHeldKeyboard = false;
            _jumpHeld = false;
            _jumpHeldKeyboard = false;
        }
        _wasFullyBlocked = IsFullyBlocked;
        
        // On the frame UI focus begins, non-gamepad held state is dropped. A key held from before
        // the focus then reads as released until it is pressed again.
        if (!_wasUIFocused && currentUIFocus)
        {
            _moveKeyboardRaw = Vector2.zero;
            _slideHeldKeyboard = false;
            _interactHeldKeyboard = false;
            _jumpHeldKeyboard = false;
        }
        _wasUIFocused = currentUIFocus;

        bool currentInputFieldFocus = IsInputFieldFocused;
        // In the same way, gamepad held state is dropped on the frame a text field becomes
        // selected.
        if (!_wasInputFieldFocused && currentInputFieldFocus)
        {
            _moveGamepadRaw = Vector2.zero;
            _slideHeldGamepad = false;
            _interactHeldGamepad = false;
            _jumpHeldGamepad = false;
        }
        _wasInputFieldFocused = currentInputFieldFocus;

        // Pressed/Released флаги сбрасываем в конце фрейма
        _interactPressedThisFrame = false;
        _interactReleasedThisFrame = false;
        _jumpPressedThisFrame = false;
        _jumpReleasedThisFrame = false;

        // All three sets are cleared, because each callback writes to both the combined set and
        // one device set.
        _interactPressedThisFrameKeyboard = false;
        _interactReleasedThisFrameKeyboard = false;
        _jumpPressedThisFrameKeyboard = false;
        _jumpReleasedThisFrameKeyboard = false;

        _interactPressedThisFrameGamepad = false;
        _interactReleasedThisFrameGamepad = false;
        _jumpPressedThisFrameGamepad = false;
        _jumpReleasedThisFrameGamepad = false;
    }

    // ---------------- NEW INPUT SYSTEM ВСПОМОГАТЕЛЬНЫЕ ----------------
    private void EnsureActions()
    {
        // MOVE
        if (move != null && move.action != null)
        {
            _moveA = move.action;
        }
        else
        {
            // The default move action has two 2D-vector composites, WASD and arrows, plus the left
            // stick, all feeding one Value action.
            _moveA = new InputAction(
                name: "Move",
                type: InputActionType.Value,
                expectedControlType: "Vector2");
            _moveA.AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/w")
                .With("Down", "<Keyboard>/s")
                .With("Left", "<Keyboard>/a")
                .With("Right", "<Keyboard>/d");
            _moveA.AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/upArrow")
                .With("Down", "<Keyboard>/downArrow")
                .With("Left", "<Keyboard>/leftArrow")
                .With("Right", "<Keyboard>/rightArrow");
            _moveA.AddBinding("<Gamepad>/leftStick");
        }

        // SLIDE
        if (slide != null && slide.action != null)
        {
            _slideA = slide.action;
        }
        else
        {
            _slideA = new InputAction(name: "Slide", type: InputActionType.Button);
            _slideA.AddBinding("<Keyboard>/leftCtrl");
            _slideA.AddBinding("<Keyboard>/c");
            _slideA.AddBinding("<Gamepad>/rightShoulder");
        }

        // INTERACT
        if (interact != null && interact.action != null)
        {
            _interactA = interact.action;
        }
        else
        {
            _interactA = new InputAction(name: "Interact", type: InputActionType.Button);
            _interactA.AddBinding("<Keyboard>/e");
            _interactA.AddBinding("<Gamepad>/buttonSouth");
        }

        // JUMP
        if (jump != null && jump.action != null)
        {
            _jumpA = jump.action;
        }
        else
        {
            // Without a jump reference, _jumpA stays null. The jump callbacks are then never
            // hooked and every jump getter stays false.
            Debug.LogError("[PlayerInputModule] Ссылка на Jump Action не задана! Прыжок не будет работать.", this);
        }

        // UI NAVIGATE
        if (uiNavigate != null && uiNavigate.action != null)
        {
            _uiNavigateA = uiNavigate.action;
        }
        else
        {
            _uiNavigateA = new InputAction(name: "UINavigate", type: InputActionType.Value, expectedControlType: "Vector2");
            _uiNavigateA.AddBinding("<Gamepad>/dpad");
        }
    }

    private void EnableActions(bool enable)
    {
        if (enable)
        {
            _moveA?.Enable();
            _slideA?.Enable();
            _interactA?.Enable();
            _jumpA?.Enable();
            _uiNavigateA?.Enable();
        }
        else
        {
            // Only actions built in EnsureActions are disabled; an action supplied through a
            // reference stays enabled after this component is disabled.
            if (move == null || move.action == null) _moveA?.Disable();
            if (slide == null || slide.action == null) _slideA?.Disable();
            if (interact == null || interact.action == null) _interactA?.Disable();
            if (jump == null || jump.action == null) _jumpA?.Disable();
            if (uiNavigate == null || uiNavigate.action == null) _uiNavigateA?.Disable();
        }
    }

    private void HookCallbacks(bool hook)
    {
        if (hook)
        {
            // Move uses performed, which fires on each change of the vector, so the stored value
            // follows the input; canceled returns it to zero.
            _moveA.performed += OnMovePerformed;
            _moveA.canceled  += OnMoveCanceled;

            _slideA.started  += OnSlideStarted;
            _slideA.canceled += OnSlideCanceled;

            _interactA.started  += OnInteractStarted;
            _interactA.canceled += OnInteractCanceled;

            // Guarded because EnsureActions leaves _jumpA null when no reference is set.
            if (_jumpA != null)
            {
                _jumpA.started  += OnJumpStarted;
                _jumpA.canceled += OnJumpCanceled;
            }

            _uiNavigateA.performed += OnUINavigatePerformed;
            _uiNavigateA.canceled  += OnUINavigateCanceled;
        }
        else
        {
            _moveA.performed -= OnMovePerformed;
            _moveA.canceled  -= OnMoveCanceled;

            _slideA.started  -= OnSlideStarted;
            _slideA.canceled -= OnSlideCanceled;

            _interactA.started  -= OnInteractStarted;
            _interactA.canceled -= OnInteractCanceled;

            if (_jumpA != null)
            {
                _jumpA.started  -= OnJumpStarted;
                _jumpA.canceled -= OnJumpCanceled;
            }

            _uiNavigateA.performed -= OnUINavigatePerformed;
            _uiNavigateA.canceled  -= OnUINavigateCanceled;
        }
    }

    private void OnMovePerformed(InputAction.CallbackContext ctx)
    {
        _moveRaw = ctx.ReadValue<Vector2>();
        // The device of the triggering control decides which device set is updated, while the
        // combined vector always takes the value.
        if (ctx.control.device is Gamepad) _moveGamepadRaw = _moveRaw;
        else _moveKeyboardRaw = _moveRaw;
    }

    private void OnMoveCanceled(InputAction.CallbackContext ctx)
    {
        // Cancel zeroes only the canceling device's vector, so a gamepad release leaves the
        // keyboard vector untouched.
        _moveRaw = Vector2.zero;
        if (ctx.control.device is Gamepad) _moveGamepadRaw = Vector2.zero;
        else _moveKeyboardRaw = Vector2.zero;
    }

    private void ReapplySavedControlBindings()
    {
        var gsm = FindObjectOfType<GameSettingsManager>(true);
        if (gsm == null)
            return;

        gsm.ReapplyControlBindingsFromPrefs();
    }

    private void OnSlideStarted(InputAction.CallbackContext ctx)
    {
        _slideHeld = true;
        if (ctx.control.device is Gamepad) _slideHeldGamepad = true;
        else _slideHeldKeyboard = true;
    }

    private void OnSlideCanceled(InputAction.CallbackContext ctx)
    {
        _slideHeld = false;
        if (ctx.control.device is Gamepad) _slideHeldGamepad = false;
        else _slideHeldKeyboard = false;
    }

    /// <summary>
    /// A press raises both the held and pressed flags in the combined set and in the device's own
    /// set. The canceled handler mirrors this with released flags.
    /// </summary>
    private void OnInteractStarted(InputAction.CallbackContext ctx)
    {
        _interactHeld = true;
        _interactPressedThisFrame = true;
        if (ctx.control.device is Gamepad) {
            _interactHeldGamepad = true;
            _interactPressedThisFrameGamepad = true;
        } else {
            _interactHeldKeyboard = true;
            _interactPressedThisFrameKeyboard = true;
        }
    }

    private void OnInteractCanceled(InputAction.CallbackContext ctx)
    {
        _interactHeld = false;
        _interactReleasedThisFrame = true;
        if (ctx.control.device is Gamepad) {
            _interactHeldGamepad = false;
            _interactReleasedThisFrameGamepad = true;
        } else {
            _interactHeldKeyboard = false;
            _interactReleasedThisFrameKeyboard = true;
        }
    }

    private void OnJumpStarted(InputAction.CallbackContext ctx)
    {
        Debug.Log("[PlayerInputModule] Jump started — device: " + ctx.control.device.displayName + ", control: " + ctx.control.name);
        _jumpHeld = true;
        _jumpPressedThisFrame = true;
        if (ctx.control.device is Gamepad) {
            _jumpHeldGamepad = true;
            _jumpPressedThisFrameGamepad = true;
        } else {
            _jumpHeldKeyboard = true;
            _jumpPressedThisFrameKeyboard = true;
        }
    }

    private void OnJumpCanceled(InputAction.CallbackContext ctx)
    {
        _jumpHeld = false;
        _jumpReleasedThisFrame = true;
        if (ctx.control.device is Gamepad) {
            _jumpHeldGamepad = false;
            _jumpReleasedThisFrameGamepad = true;
        } else {
            _jumpHeldKeyboard = false;
            _jumpReleasedThisFrameKeyboard = true;
        }
    }

    private void OnUINavigatePerformed(InputAction.CallbackContext ctx)
    {
        UINavigate = ctx.ReadValue<Vector2>();
    }

    private void OnUINavigateCanceled(InputAction.CallbackContext ctx)
    {
        // UINavigate holds the latest navigate vector and returns to zero on cancel.
        UINavigate = Vector2.zero;
    }
}
