using System;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Разовая точка лобби: покупка/добавление здания сохраняется локально по stable unlockId.
/// Использует существующий PlayerInteractable; MetaCurrency списывается только при валидации.
/// </summary>
[DisallowMultipleComponent]
public class LobbyBuildingUnlockSpot : MonoBehaviour
{
    [Header("Identity")]
    [SerializeField] private string unlockId = "lobby.building.sample";

    [Header("Interact")]
    [SerializeField] private PlayerInteractable interactable;

    [Header("Events")]
    [SerializeField] private UnityEvent onUnlocked;

    private Collider interactableCollider;
    private bool _isUnlocked;

    private LobbyUnlockRegistry unlockRegistry => LobbyUnlockRegistry.I;

    private void Awake()
    {
        // коллайдер ищем на том же объекте, где висит интеракт
        interactableCollider = interactable.GetComponent<Collider>();
        // A missing id, interactable, collider or service fails on scene load rather than at the
        // first interaction.
        ValidateConfiguration();
        SubscribeInteractEvents();
    }

    /// <summary>
    /// Restoring waits for Start, so the registry's Awake has already built its lookup.
    /// </summary>
    private void Start()
    {
        // восстановление состояния из локального хранилища на старте сцены
        RefreshFromSave();
    }

    private void OnDestroy()
    {
        UnsubscribeInteractEvents();
    }

    public void RefreshFromSave()
    {
        // читаем флаг из локального хранилища, не трогая Database и не создавая зависимость от ассетов
        bool savedUnlocked = LocalUnlockRepository.I.IsUnlocked(unlockId);
        // invokeEvent is false, so restoring from the save never fires this spot's onUnlocked. A
        // saved id without a registry binding makes ApplyUnlock throw.
        ApplyState(savedUnlocked, invokeEvent: false, applyToRegistry: true);
    }

    private void SubscribeInteractEvents()
    {
        // выбираем оба режима интеракта, чтобы не зависеть от провайдера владения
        interactable.onInteractLocalTeam.AddListener(OnInteractTriggered);
        // Both events call the same handler. If both fire for one interaction, the _isUnlocked
        // guard turns the second call into a no-op.
        interactable.onInteractTeam.AddListener(OnInteractTriggered);
    }

    private void UnsubscribeInteractEvents()
    {
        interactable.onInteractLocalTeam.RemoveListener(OnInteractTriggered);
        interactable.onInteractTeam.RemoveListener(OnInteractTriggered);
    }

    private void OnInteractTriggered(PlayerTeam team)
    {
        // сценарий одноразовый — повторных покупок нет
        if (_isUnlocked)
        {
            return;
        }

        // для meta валидируем и списываем до сохранения юнлока
        if (!TrySpendMetaCost())
        {
            // возвращаем интеракт в активный режим
            interactable.SetEnabled(true);
            // Interactable and collider are re-enabled together so the purchase can be tried
            // again.
            interactableCollider.enabled = true;
            return;
        }

        // Spending comes first, so a failed payment never persists the unlock.
        LocalUnlockRepository.I.Unlock(unlockId);
        ApplyState(unlocked: true, invokeEvent: true, applyToRegistry: true);
    }

    private bool TrySpendMetaCost()
    {
        // валидация только для meta-валюты
        if (interactable.CurrencyType != PlayerInteractable.CurrencyTypes.MetaCurrency)
        {
            // Other currency types are not charged here.
            return true;
        }

        // A negative cost counts as free.
        int cost = Mathf.Max(0, interactable.cost);
        if (cost <= 0)
        {
            return true;
        }

        return MetaCurrencyService.I.TrySpend(cost);
    }

    private void ApplyState(bool unlocked, bool invokeEvent, bool applyToRegistry)
    {
        _isUnlocked = unlocked;
        if (applyToRegistry)
        {
            if (unlocked)
            {
                // Throws if the registry has no binding for this unlockId.
                unlockRegistry.ApplyUnlock(unlockId);
            }
            else
            {
                // спот не трогает чужие бинды; только перечитывает истину из сейва
                unlockRegistry.RefreshFromSave();
            }
        }

        // мгновенно отключаем интеракт при анлоке
        interactable.SetEnabled(!unlocked);
        // An unlocked spot cannot be interacted with, and a locked one is enabled again.
        interactableCollider.enabled = !unlocked;

        if (unlocked && invokeEvent)
        {
            onUnlocked.Invoke();
        }
    }

    private void ValidateConfiguration()
    {
        if (string.IsNullOrEmpty(unlockId))
        {
            throw new InvalidOperationException(
                $"{nameof(LobbyBuildingUnlockSpot)} on '{name}' has empty unlockId.");
        }

        if (interactable == null)
        {
            throw new InvalidOperationException(
                $"{nameof(LobbyBuildingUnlockSpot)} on '{name}' requires {nameof(PlayerInteractable)}.");
        }

        if (interactableCollider == null)
        {
            throw new InvalidOperationException(
                $"{nameof(LobbyBuildingUnlockSpot)} on '{name}' requires collider reference.");
        }

        if (unlockRegistry == null)
        {
            throw new InvalidOperationException(
                $"{nameof(LobbyBuildingUnlockSpot)} on '{name}' requires {nameof(LobbyUnlockRegistry)}.");
        }

        if (LocalUnlockRepository.I == null)
        {
            throw new InvalidOperationException(
                $"{nameof(LobbyBuildingUnlockSpot)} on '{name}' requires LocalUnlockRepository service.");
        }
    }
}
