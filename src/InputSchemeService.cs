/*
 * Tracks whether input hints should show gamepad or keyboard prompts. Awake seeds CurrentScheme.
 * While the component is enabled, each device change re-detects the scheme. Apply raises
 * OnSchemeChanged only when the scheme actually differs.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Which input hints to show: Gamepad while a gamepad is connected, otherwise Keyboard.
/// </summary>
public class InputSchemeService : MonoBehaviour, IService
{
    public static InputSchemeService I => ServiceLocator.I.GetService<InputSchemeService>();

    public InputScheme CurrentScheme { get; private set; }

    public event Action<InputScheme> OnSchemeChanged;

    private void Awake()
    {
        // Set without raising the event, so the Apply in OnEnable right after finds no change on
        // start.
        CurrentScheme = Detect();
    }

    private void OnEnable()
    {
        InputSystem.onDeviceChange += HandleDeviceChange;
        // Re-detects on enable because device changes made while the component was disabled were
        // not heard.
        Apply(Detect());
    }

    private void OnDisable()
    {
        InputSystem.onDeviceChange -= HandleDeviceChange;
    }

    private void HandleDeviceChange(InputDevice device, InputDeviceChange change)
    {
        Apply(Detect());
    }

    private static InputScheme Detect()
    {
        return Gamepad.current != null ? InputScheme.Gamepad : InputScheme.Keyboard;
    }

    private void Apply(InputScheme scheme)
    {
        if (scheme == CurrentScheme) return;
        CurrentScheme = scheme;
        OnSchemeChanged?.Invoke(scheme);
    }
}
