/*
 * Demo chest that the player can open once, after the boss kill count reaches the tracker's goal.
 * The opened flag lives in PlayerPrefs, so it outlasts the session and is shared by every
 * instance. The chest listens to the kill tracker to update visuals, its panel and availability
 * events. Opening plays feedback, unlocks the demo faction and shows the rewards screen after a
 * delay.
 */
using System;
using System.Collections;
using MoreMountains.Feedbacks;
using UnityEngine;
using UnityEngine.Events;

[DisallowMultipleComponent]
[RequireComponent(typeof(Collider))]
public class DemoXpChest : MonoBehaviour, IChestInteractable
{
    private const string PrefsOpenedKey = "Demo_ChestOpened";

    [Header("Feedbacks")]
    [SerializeField] private MMF_Player feedbackOpen;

    [Header("Visuals")]
    [SerializeField] private MMF_Player visualAvailable;

    [Header("Settings")]
    [SerializeField] private float openUIDelay;

    [Header("UI")]
    [SerializeField] private GameObject rewardsScreenGO;

    [Header("Panel")]
    [SerializeField] private DemoXPInteractionPanel panel;

    [Header("Events")]
    [SerializeField] private UnityEvent onBecameAvailable;
    [SerializeField] private UnityEvent onBecameLocked;
    [SerializeField] private UnityEvent onOpened;

    public static event Action OnOpened;

    /// <summary>
    /// Availability cached at the last check, so HandleCountChanged can detect a change in either
    /// direction.
    /// </summary>
    private bool _wasAvailable;

    #region IChestInteractable

    public PlayerInteract playerInteract { get; set; }
    public PlayerTeam team => PlayerTeam.Neutral;
    public Unit ownerUnit => null;
    public bool isEnabled => true;
    public Transform Transform => transform;
    public int cost => 0;
    public HouseType housePrefabType { get; set; }
    public string interactionResult { get; set; } = "Open";

    #endregion

    public bool IsOpened => PlayerPrefs.GetInt(PrefsOpenedKey, 0) == 1;

    public static bool IsOpenedStatic() => PlayerPrefs.GetInt(PrefsOpenedKey, 0) == 1;

    /// <summary>
    /// Returns false once the chest has been opened, even if the kill goal is still met.
    /// </summary>
    public bool IsAvailable =>
        !IsOpened && IsConditionMet();

    private void Awake()
    {
        var col = GetComponent<Collider>();
        if (col != null)
        {
            // Forced to be a trigger so the player's interaction overlaps the chest instead of
            // colliding with it.
            col.isTrigger = true;
        }
    }

    private void OnEnable()
    {
        DemoBossKillTracker.I.OnCountChanged += HandleCountChanged;
        // The state is cached here because a kill-count change that happened while the chest was
        // disabled fires no transition event.
        _wasAvailable = IsAvailable;
        RefreshVisuals();
    }

    private void OnDisable()
    {
        DemoBossKillTracker.I.OnCountChanged -= HandleCountChanged;
    }

    public void ShowPanel(bool show)
    {
        // An opened chest never shows its panel.
        if (IsOpened) show = false;
        panel.gameObject.SetActive(show);
        if (show) panel.Refresh();
    }

    public void SecondaryInteract()
    {
        
    }

    public void Interact(PlayerInteract interactor)
    {
        TryOpen();
    }

    public void TryOpen()
    {
        if (!IsAvailable) return;

        // The flag is saved before the visuals are refreshed, so IsAvailable is already false. The
        // later RefreshVisuals then plays nothing, and a second TryOpen returns early.
        PlayerPrefs.SetInt(PrefsOpenedKey, 1);
        PlayerPrefs.Save();

        feedbackOpen?.PlayFeedbacks();
        onOpened?.Invoke();
        OnOpened?.Invoke();
        Database.I?.FactionsDatabase?.UnlockDemoFaction();

        RefreshVisuals();
        panel?.Refresh();
        StartCoroutine(ShowRewardsAfterDelay());
    }

    /// <summary>
    /// Waits only when the delay is positive. It then shows the rewards screen and resets both
    /// feedback players to their initial values.
    /// </summary>
    private IEnumerator ShowRewardsAfterDelay()
    {
        if (openUIDelay > 0)
        {
            yield return new WaitForSeconds(openUIDelay);
        }

        rewardsScreenGO.SetActive(true);
        feedbackOpen?.RestoreInitialValues();
        visualAvailable?.RestoreInitialValues();
    }
    
    private bool IsConditionMet()
    {
        var tracker = DemoBossKillTracker.I;
        return tracker.BossKillCount >= tracker.BossKillGoal;
    }

    private void HandleCountChanged(int current, int goal)
    {
        bool wasAvailable = _wasAvailable;
        _wasAvailable = IsAvailable;
        RefreshVisuals();
        panel?.Refresh();
        if (!wasAvailable && _wasAvailable)
        {
            onBecameAvailable?.Invoke();
        }
        else if (wasAvailable && !_wasAvailable)
        {
            onBecameLocked?.Invoke();
        }
    }

    private void RefreshVisuals()
    {
        // Only starts the available feedback. Nothing here stops it when the chest becomes locked.
        if (IsAvailable)
        {
            visualAvailable?.PlayFeedbacks();
        }
    }
}
