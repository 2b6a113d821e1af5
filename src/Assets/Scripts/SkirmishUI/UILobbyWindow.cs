using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

/// <summary>
/// Базовый класс для окон-меню (лобби, магазин, профиль и т.д.).
///
/// Что делает в OnEnable:
///  * включает курсор мыши и запирает PlayerInputModule,
///  * прячет objectToShowOnExit / objectToShowOnExit2,
///  * запоминает Cancel-действие InputSystemUIInputModule,
///  * скрывает leaderboard.
///
/// При закрытии последнего окна:
///  * обратно скрываем курсор и возвращаем управление,
///  * снова показываем leaderboard.
///
/// Замечание по курсору: если на сцене одновременно открыто несколько
/// таких окон (например Profile + авто-открытый магазин), курсор не
/// должен схлопываться при закрытии одного из них. Поэтому курсор и
/// управление возвращаются только когда закрыто последнее окно.
///
/// Cancel-action берётся из текущего <see cref="InputSystemUIInputModule"/>
/// EventSystem.
/// </summary>
public class UILobbyWindow : MonoBehaviour
{
    /// <summary>
    /// Counts only windows with affectCursor. Cursor, input and selection are restored only when it
    /// reaches zero.
    /// </summary>
    private static int _openWindowCount = 0;

    /// <summary>
    /// Открыто ли хоть одно окно, разрешающее вращение камеры.
    /// </summary>
    public static bool IsCameraRotationAllowed => _cameraAllowedWindowCount > 0;

    /// <summary>
    /// Общий счётчик скрытий для объектов, которые прячут сразу несколько окон
    /// (например, Profile переходит в Shop в одном кадре). Показ откладывается
    /// до конца кадра.
    /// </summary>
    private static readonly Dictionary<GameObject, int> _hiddenObjectRefCounts = new Dictionary<GameObject, int>();
    private static readonly HashSet<GameObject> _pendingShowObjects = new HashSet<GameObject>();

    // Один процессор на всё приложение, создаётся лениво.
    private static PendingShowProcessor _pendingProcessor;

    /// <summary>
    /// Сброс статики при повторном запуске в том же рантайме (например, в редакторе).
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        _openWindowCount = 0;
        _cameraAllowedWindowCount = 0;
        _hiddenObjectRefCounts.Clear();
        _pendingShowObjects.Clear();
        _pendingProcessor = null;
    }

    private static void HideSharedObject(GameObject obj)
    {
        if (obj == null) return;
        // A show queued in this frame is cancelled, so closing one window and opening another in
        // the same frame does not flicker.
        _pendingShowObjects.Remove(obj);
        // When the key is missing, TryGetValue leaves count at 0, so the first hide stores 1.
        _hiddenObjectRefCounts.TryGetValue(obj, out int count);
        _hiddenObjectRefCounts[obj] = count + 1;
        obj.SetActive(false);
    }

    private static void ShowSharedObject(GameObject obj)
    {
        if (obj == null) return;
        // An object that no window has hidden is shown at once. When the last hider releases it,
        // the show waits until LateUpdate.
        if (_hiddenObjectRefCounts.TryGetValue(obj, out int count))
        {
            count--;
            if (count <= 0)
            {
                _hiddenObjectRefCounts.Remove(obj);
                _pendingShowObjects.Add(obj);
                EnsurePendingProcessor();
            }
            else
            {
                _hiddenObjectRefCounts[obj] = count;
            }
            return;
        }

        obj.SetActive(true);
    }

    private static void EnsurePendingProcessor()
    {
        if (_pendingProcessor != null) return;
        // DontDestroyOnLoad keeps the processor alive, so queued shows still run after a scene
        // load.
        var procGo = new GameObject("[UILobbyPendingShow]");
        Object.DontDestroyOnLoad(procGo);
        _pendingProcessor = procGo.AddComponent<PendingShowProcessor>();
    }

    /// <summary>
    /// В конце кадра показывает отложенные объекты, если их никто снова не спрятал.
    /// </summary>
    protected internal class PendingShowProcessor : MonoBehaviour
    {
        private void LateUpdate()
        {
            if (_pendingShowObjects.Count == 0) return;
            foreach (var obj in _pendingShowObjects)
            {
                // Destroyed objects compare equal to null and are skipped. Objects hidden again
                // since being queued stay hidden.
                if (obj != null && !_hiddenObjectRefCounts.ContainsKey(obj))
                {
                    obj.SetActive(true);
                }
            }
            _pendingShowObjects.Clear();
        }
    }

    [SerializeField] private GameObject objectToShowOnExit;

    // Optional second object, managed with the same refcount as the primary one above.
    [SerializeField] private GameObject objectToShowOnExit2;
    [SerializeField] private bool cancelActionClose = true;
    [SerializeField] private GameObject anchorNavigationButton;
    [SerializeField, Range(0f, 1f)] private float rightStickCameraDeadzone = 0.2f;

    // If true, this window allows camera rotation while the rotate input is held.
    [SerializeField] private bool allowCameraRotationWhileActive = false;

    [SerializeField] private GameObject objectToHideOnEnable;

    [SerializeField] private bool affectCursor = true;

    private InputAction _cancelAction;

    private void OnEnable()
    {
        if (affectCursor)
        {
            _openWindowCount++;
            // Every cursor window sets the block, but only the last one to close clears it.
            PlayerInputModule.IsFullyBlocked = true;
        }

        if (allowCameraRotationWhileActive)
        {
            _cameraAllowedWindowCount++;
        }

        if (anchorNavigationButton != null)
        {
            EventSystem.current.SetSelectedGameObject(anchorNavigationButton);
        }

        HideSharedObject(objectToShowOnExit);
        HideSharedObject(objectToShowOnExit2);

        var ui = EventSystem.current?.GetComponent<InputSystemUIInputModule>();
        // This is null when the EventSystem has no InputSystemUIInputModule or it has no cancel
        // action.
        _cancelAction = ui?.cancel?.action;

        if (affectCursor)
        {
            UIManager.I.SetCursorLock(false);
        }
        UIManager.I.ShowLeaderboard(false);
    }

    private void Update()
    {
        // While the camera-rotate input is held, lock the cursor so the camera
        // can rotate; otherwise keep it free for the window.
        if (!affectCursor) return;
        // Windows that do not allow rotation unlock the cursor every frame.
        bool rotateHeld = allowCameraRotationWhileActive && IsCameraRotateInputHeld();
        UIManager.I.SetCursorLock(rotateHeld);
    }

    private void OnDisable()
    {
        bool hiddenModalVisible = false;
        if (affectCursor)
        {
            _openWindowCount--;
            // This is checked before clamping, so a close that pushes the count below zero still
            // counts as the last window. Example: 1 becomes 0, so the last window has closed.
            hiddenModalVisible = _openWindowCount <= 0;
            _openWindowCount = Mathf.Max(0, _openWindowCount);
        }

        if (allowCameraRotationWhileActive)
        {
            _cameraAllowedWindowCount = Mathf.Max(0, _cameraAllowedWindowCount - 1);
        }

        if (affectCursor && hiddenModalVisible)
        {
            PlayerInputModule.IsFullyBlocked = false;
        }

        ShowSharedObject(objectToShowOnExit);
        ShowSharedObject(objectToShowOnExit2);

        if (hiddenModalVisible)
        {
            if (affectCursor)
            {
                UIManager.I.SetCursorLock(true);
            }
            UIManager.I.SetDefaultSelectedUI();
            UIManager.I.ShowLeaderboard(true);
        }
        else if (!affectCursor && _openWindowCount <= 0)
        {
            UIManager.I.ShowLeaderboard(true);
        }
    }

    // Count of open windows that allow camera rotation while a rotate-button is held.
    // Read through IsCameraRotationAllowed.
    private static int _cameraAllowedWindowCount = 0;

    /// <summary>True when the player is holding the right mouse button
    /// or deflecting the gamepad right stick beyond the deadzone.</summary>
    private bool IsCameraRotateInputHeld()
    {
        if (Mouse.current != null && Mouse.current.rightButton.isPressed) return true;
        if (Gamepad.current == null) return false;
        Vector2 stick = Gamepad.current.rightStick.ReadValue();
        float deadzone = Mathf.Max(0f, rightStickCameraDeadzone);
        // The comparison uses squares to avoid a square root. Example: deadzone 0.2 gives 0.04,
        // and a stick at (0.15, 0.15) has 0.045, so it counts as held.
        return stick.sqrMagnitude >= deadzone * deadzone;
    }
}
