using UnityEngine;

/// <summary>
/// Player input read by the hero controllers (movement, slide, interact, jump, UI navigation).
/// </summary>
public interface IPlayerInput
{
    /// <summary>
    /// Properties only, no events, so consumers have to poll for changes.
    /// </summary>
    Vector2 Move { get; }
    bool SlideHeld { get; }
    bool InteractHeld { get; }
    bool InteractPressedThisFrame { get; }
    bool InteractReleasedThisFrame { get; }
    bool JumpHeld { get; }
    bool JumpPressedThisFrame { get; }
    bool JumpReleasedThisFrame { get; }
    Vector2 UINavigate { get; }
}
