/*
 * Keeps a set of unlocked ids and drives the bound GameObjects and Buttons from it. Awake
 * validates the bindings and builds an id lookup; Start and RefreshFromSave rebuild the set from
 * LocalUnlockRepository, and ApplyUnlock adds one id. After any change RefreshAppliedState
 * recomputes every bound target from all bindings at once, so a target shared by several bindings
 * counts as unlocked if any of them is. Misconfiguration throws InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Idempotent визуальная синхронизация лобби из LocalUnlockRepository при старте сцены.
/// Единственное место, которое включает/выключает сохранённые лобби-объекты и UI-Button.
/// </summary>
[DisallowMultipleComponent]
public class LobbyUnlockRegistry : MonoBehaviour, IService
{
    /// <summary>
    /// Bind объекта к ключу анлока. Несколько unlock IDs дают один и тот же визуал.
    /// </summary>
    [Serializable]
    public class UnlockBinding
    {
        [Tooltip("Ключ анлока. Должен совпадать с unlockId у LobbyBuildingUnlockSpot.")]
        public string unlockId;

        /// <summary>
        /// showWhenUnlocked and uiShowWhenUnlocked are merged into one state per object, and so are
        /// the two hide arrays.
        /// </summary>
        [Header("Visual")]
        public GameObject[] showWhenUnlocked;
        public GameObject[] hideWhenUnlocked;

        [Header("UI")]
        public Button[] buttonsToEnable;
        public GameObject[] uiShowWhenUnlocked;
        public GameObject[] uiHideWhenUnlocked;

        [Header("Events")]
        public UnityEvent onUnlocked;
    }

    /// <summary>
    /// Must be non-null, with no null entries or null arrays; ValidateConfiguration checks this in
    /// Awake.
    /// </summary>
    [SerializeField] private UnlockBinding[] bindings;

    /// <summary>
    /// Only ids that have a binding enter this set: RefreshFromSave adds bound ids only, and
    /// ApplyUnlock throws for unbound ones.
    /// </summary>
    private readonly HashSet<string> _unlockedIds = new HashSet<string>();
    /// <summary>
    /// With duplicate unlockIds the last binding wins here, so ApplyUnlock fires only its
    /// onUnlocked, while RefreshAppliedState still uses every duplicate.
    /// </summary>
    private readonly Dictionary<string, UnlockBinding> _lookup = new Dictionary<string, UnlockBinding>();

    public static LobbyUnlockRegistry I => ServiceLocator.I.GetService<LobbyUnlockRegistry>();

    private void Awake()
    {
        ValidateConfiguration();
        RebuildLookup();
    }

    private void Start()
    {
        RefreshFromSave();
    }

    public bool IsUnlocked(string unlockId) => _unlockedIds.Contains(unlockId);

    /// <summary>
    /// Clears before rereading, so an id added by ApplyUnlock but not saved to
    /// LocalUnlockRepository is dropped. No onUnlocked events fire here.
    /// </summary>
    public void RefreshFromSave()
    {
        _unlockedIds.Clear();

        for (int i = 0; i < bindings.Length; i++)
        {
            UnlockBinding binding = bindings[i];
            if (LocalUnlockRepository.I.IsUnlocked(binding.unlockId))
            {
                _unlockedIds.Add(binding.unlockId);
            }
        }

        RefreshAppliedState();
    }

    public void ApplyUnlock(string unlockId)
    {
        if (!_lookup.TryGetValue(unlockId, out UnlockBinding binding))
        {
            throw new InvalidOperationException(
                $"{nameof(LobbyUnlockRegistry)} has no binding for unlockId '{unlockId}'.");
        }

        // HashSet.Add returns false for an id already present, so repeated calls fire onUnlocked
        // only once.
        bool isNew = _unlockedIds.Add(unlockId);
        // Visuals are updated before the event, so listeners see the new state.
        RefreshAppliedState();
        if (isNew)
        {
            // повторный вызов не должен дублировать эффекты
            binding.onUnlocked.Invoke();
        }
    }

    private void RebuildLookup()
    {
        _lookup.Clear();
        for (int i = 0; i < bindings.Length; i++)
        {
            UnlockBinding binding = bindings[i];
            _lookup[binding.unlockId] = binding;
        }
    }

    private void RefreshAppliedState()
    {
        // Show and hide targets use separate dictionaries. An object listed in both is set twice,
        // and the hide pass, applied last, decides its final state.
        Dictionary<GameObject, bool> objectShowStates = new Dictionary<GameObject, bool>();
        Dictionary<GameObject, bool> objectHideStates = new Dictionary<GameObject, bool>();
        Dictionary<Button, bool> buttonStates = new Dictionary<Button, bool>();

        for (int i = 0; i < bindings.Length; i++)
        {
            UnlockBinding binding = bindings[i];
            bool isUnlocked = _unlockedIds.Contains(binding.unlockId);

            AccumulateState(objectShowStates, binding.showWhenUnlocked, isUnlocked);
            AccumulateState(objectShowStates, binding.uiShowWhenUnlocked, isUnlocked);
            AccumulateState(objectHideStates, binding.hideWhenUnlocked, isUnlocked);
            AccumulateState(objectHideStates, binding.uiHideWhenUnlocked, isUnlocked);
            AccumulateState(buttonStates, binding.buttonsToEnable, isUnlocked);
        }

        ApplyGameObjectStates(objectShowStates, activeWhenTrue: true);
        ApplyGameObjectStates(objectHideStates, activeWhenTrue: false);
        ApplyButtonStates(buttonStates);
    }

    private static void AccumulateState(Dictionary<GameObject, bool> states, GameObject[] targets, bool state)
    {
        for (int i = 0; i < targets.Length; i++)
        {
            GameObject target = targets[i];
            if (target == null)
            {
                // пустые слоты пропускаем
                continue;
            }

            if (states.TryGetValue(target, out bool current))
            {
                // OR merge: an object in one locked and one unlocked binding ends up true, so
                // unlocked wins.
                states[target] = current || state;
            }
            else
            {
                states.Add(target, state);
            }
        }
    }

    private static void AccumulateState(Dictionary<Button, bool> states, Button[] targets, bool state)
    {
        for (int i = 0; i < targets.Length; i++)
        {
            Button target = targets[i];
            if (target == null)
            {
                // пустые слоты пропускаем
                continue;
            }

            if (states.TryGetValue(target, out bool current))
            {
                states[target] = current || state;
            }
            else
            {
                states.Add(target, state);
            }
        }
    }

    private static void ApplyGameObjectStates(Dictionary<GameObject, bool> states, bool activeWhenTrue)
    {
        foreach (KeyValuePair<GameObject, bool> pair in states)
        {
            // For hide targets true means inactive, so an unlocked binding switches its
            // hideWhenUnlocked objects off.
            pair.Key.SetActive(activeWhenTrue ? pair.Value : !pair.Value);
        }
    }

    private static void ApplyButtonStates(Dictionary<Button, bool> states)
    {
        foreach (KeyValuePair<Button, bool> pair in states)
        {
            // Buttons of locked bindings become non-interactable; buttons in no binding are left
            // alone.
            pair.Key.interactable = pair.Value;
        }
    }

    /// <summary>
    /// Runs before RebuildLookup in Awake, so the lookup and the later loops can assume non-null
    /// bindings and arrays.
    /// </summary>
    private void ValidateConfiguration()
    {
        if (LocalUnlockRepository.I == null)
        {
            throw new InvalidOperationException(
                $"{nameof(LobbyUnlockRegistry)} requires LocalUnlockRepository service.");
        }

        if (bindings == null)
        {
            throw new InvalidOperationException($"{nameof(LobbyUnlockRegistry)} has null bindings array.");
        }

        for (int i = 0; i < bindings.Length; i++)
        {
            UnlockBinding binding = bindings[i];
            if (binding == null)
            {
                throw new InvalidOperationException(
                    $"{nameof(LobbyUnlockRegistry)} contains null binding at index {i}.");
            }

            if (string.IsNullOrEmpty(binding.unlockId))
            {
                throw new InvalidOperationException(
                    $"{nameof(LobbyUnlockRegistry)} binding at index {i} has empty unlockId.");
            }

            if (binding.showWhenUnlocked == null)
            {
                throw new InvalidOperationException(
                    $"{nameof(LobbyUnlockRegistry)} binding '{binding.unlockId}' has null showWhenUnlocked.");
            }

            if (binding.hideWhenUnlocked == null)
            {
                throw new InvalidOperationException(
                    $"{nameof(LobbyUnlockRegistry)} binding '{binding.unlockId}' has null hideWhenUnlocked.");
            }

            if (binding.uiShowWhenUnlocked == null)
            {
                throw new InvalidOperationException(
                    $"{nameof(LobbyUnlockRegistry)} binding '{binding.unlockId}' has null uiShowWhenUnlocked.");
            }

            if (binding.uiHideWhenUnlocked == null)
            {
                throw new InvalidOperationException(
                    $"{nameof(LobbyUnlockRegistry)} binding '{binding.unlockId}' has null uiHideWhenUnlocked.");
            }

            if (binding.buttonsToEnable == null)
            {
                throw new InvalidOperationException(
                    $"{nameof(LobbyUnlockRegistry)} binding '{binding.unlockId}' has null buttonsToEnable.");
            }

            if (binding.onUnlocked == null)
            {
                throw new InvalidOperationException(
                    $"{nameof(LobbyUnlockRegistry)} binding '{binding.unlockId}' has null onUnlocked event.");
            }
        }
    }
}
