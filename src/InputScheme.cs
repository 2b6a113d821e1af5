/// <summary>
/// Input device family the hints are shown for.
/// </summary>
public enum InputScheme
{
    /// <summary>
    /// Keyboard is the zero default and the fallback whenever no gamepad is present.
    /// </summary>
    Keyboard,
    Gamepad
}
