/*
 * Toggles two groups of hint objects by input scheme: gamepad hints are active under the Gamepad
 * scheme and keyboard hints under any other. If InputSchemeService is present, the component
 * follows its scheme changes. Otherwise it chooses once, based on whether a gamepad is connected,
 * and does not update afterwards.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Показывает/скрывает массивы подсказок в зависимости от текущей схемы ввода (клавиатура или геймпад).
/// </summary>
public class InputHintUI : MonoBehaviour
{
    [SerializeField] private GameObject[] gamepadHints = Array.Empty<GameObject>();
    [Tooltip("Опционально. Если не назначено — при схеме Keyboard геймпадные подсказки просто скрываются.")]
    [SerializeField] private GameObject[] keyboardHints = Array.Empty<GameObject>();

    private void OnEnable()
    {
        var svc = InputSchemeService.I;
        if (svc != null)
        {
            svc.OnSchemeChanged += Refresh;
            Refresh(svc.CurrentScheme);
        }
        else
        {
            Refresh(Gamepad.current == null ? InputScheme.Keyboard : InputScheme.Gamepad);
        }
    }

    private void OnDisable()
    {
        if (InputSchemeService.I != null)
            InputSchemeService.I.OnSchemeChanged -= Refresh;
    }

    private void Refresh(InputScheme scheme)
    {
        // Any scheme other than Gamepad counts as keyboard; null array entries are skipped.
        bool gamepad = scheme == InputScheme.Gamepad;
        foreach (var h in gamepadHints)
            if (h != null) h.SetActive(gamepad);
        foreach (var h in keyboardHints)
            if (h != null) h.SetActive(!gamepad);
    }
}
