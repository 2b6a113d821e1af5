using UnityEngine;

/// <summary>
/// Inputs handed each frame by KinematicPlayer to the character controller.
/// </summary>
public struct PlayerCharacterInputs
{
    public float MoveAxisForward;
    public float MoveAxisRight;
    public Vector2 LookDelta;
    public bool JumpDown;
    public bool JumpHeld;
    public bool SprintHeld;
    public bool SlideHeld;
}
