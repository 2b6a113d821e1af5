/*
 * Turns the owning client's input into per-frame character inputs for a
 * FreeLookKinematicController, and relays ability cast requests to the server. Awake fills in
 * missing references. On the owner, each Update either stops the character while control is
 * locked, or builds a PlayerCharacterInputs from the PlayerInputModule and the mouse delta and
 * passes it to Character.SetInputs.
 */
using Unity.Cinemachine;
using RayFire;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Unity.Netcode;


public class KinematicPlayer : NetworkBehaviour
{
    [Header("References")]
    public FreeLookKinematicController Character;

    /// <summary>
    /// Shared input fetch point for owner-side gameplay scripts.
    /// Keep the existing Character/KinematicPlayer pipeline working while
    /// making the PlayerInputModule source explicit in inspector.
    /// </summary>
    public PlayerInputModule InputModule;

    [Header("Behavior")]
    [SerializeField] private bool invertControls = false;

    [SerializeField] private bool lockCursorOnStart = true;
    /// <summary>
    /// While true, Update stops the character every frame and forwards no input. SetLockState
    /// toggles it.
    /// </summary>
    [SerializeField] private bool controlLocked = false;

    private void Awake()
    {
        // References assigned in the inspector take precedence. The lookups only fill gaps,
        // checking this object first and then its parents for the input module.
        if (Character == null)
            Character = GetComponent<FreeLookKinematicController>();

        if (InputModule == null)
        {
            InputModule = GetComponent<PlayerInputModule>();
            if (InputModule == null)
                InputModule = GetComponentInParent<PlayerInputModule>();
        }
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
    }

    public void SetLockState(bool locked)
    {
        controlLocked = locked;
    }
    private void Update()
    {
        if (IsOwner && Mouse.current != null && Mouse.current.rightButton.wasPressedThisFrame)
        {
            if (UIAnyKeyPanel.I != null && !UIAnyKeyPanel.I.IsWaitingForKey)
            {
                bool justDismissed = UIAnyKeyPanel.I.WasJustDismissed;
            }
        }

        // Only the owning client drives the character, so on every other peer Update stops here.
        if (!IsOwner) return;

        if (controlLocked)
        {
            // Stop runs on every locked frame and no inputs are set, so the character keeps
            // getting stopped until SetLockState(false) is called.
            Character.Stop();
            return;
        }

        HandleCharacterInput();
        ReadAbilitiesInput();
    }
    private void ReadAbilitiesInput()
    {
    }

    /// <summary>
    /// Sent to every peer but invokable only by the owner. The IsServer check below makes only the
    /// server act on it, ordering the cast on the character's owning unit.
    /// </summary>
    [Rpc(SendTo.Everyone, InvokePermission = RpcInvokePermission.Owner)]
    private void RequestCastServerRpc(int index)
    {
        if (!IsServer) return;

        Character.owner.OrderCastAbility(index);
    }

    private void HandleAbilityInput(int index, bool pressed)
    {
        if (!pressed) return;

        RequestCastServerRpc(index);
    }

    private void HandleCharacterInput()
    {
        // Repeats the Awake lookup in case the module was absent then. If it is still missing,
        // movement falls back to zero and jump and slide to false.
        if (InputModule == null)
        {
            InputModule = GetComponent<PlayerInputModule>();
            if (InputModule == null)
                InputModule = GetComponentInParent<PlayerInputModule>();
        }

        Vector2 move = InputModule != null ? InputModule.Move : Vector2.zero;
        // Limits diagonal input to unit length: (1, 1) has squared magnitude 2 and becomes about
        // (0.707, 0.707). Shorter analog values pass through unchanged.
        if (move.sqrMagnitude > 1f) move = move.normalized;

        Vector2 lookDelta = Vector2.zero;
        // Mouse delta is read only while the UI reports a locked cursor; otherwise look input
        // stays zero.
        if (UIManager.I.IsCursorLocked && Mouse.current != null)
            lookDelta = Mouse.current.delta.ReadValue();

        // Axes are negated by default: with invertControls off, pushing forward (move.y = 1) gives
        // MoveAxisForward = -1. Sprint is always sent as false.
        PlayerCharacterInputs playerInputs = new PlayerCharacterInputs
        {
            MoveAxisForward = invertControls ? move.y : -move.y,
            MoveAxisRight = invertControls ? move.x : -move.x,
            JumpDown = InputModule != null && InputModule.JumpPressedThisFrame,
            JumpHeld = InputModule != null && InputModule.JumpHeld,
            SprintHeld = false,
            SlideHeld = InputModule != null && InputModule.SlideHeld,

            LookDelta = lookDelta
        };
        Character.SetInputs(ref playerInputs);
    }
}
