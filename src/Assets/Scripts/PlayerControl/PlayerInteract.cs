/*
 * Tracks which interactables the player's trigger overlaps, chooses one to focus each frame, and
 * drives press or hold interactions for the owning client. OnTriggerStay and OnTriggerExit keep
 * currentInteractables up to date. Update then calls ResolveInteractable, which filters that list,
 * focuses the nearest non-hold target or else a HoldInRange one, and routes every other in-range
 * HoldInRange object into a background list. SetInteractable moves highlight, cost, chest and
 * production panels from the old focus to the new one. UpdateBgHoldObjects and Update advance hold
 * timers and call Interact when they reach HoldSeconds. Locks, playerInteract back-references and
 * holdProgress01 live on the interactables, so the reset paths unlock objects and clear progress
 * unless they stay in the background list.
 */
using System.Collections.Generic;
using Unity.Cinemachine;
using Unity.Netcode;
using KinematicCharacterController;
using MEC;
using UnityEngine;


public class PlayerInteract : NetworkBehaviour, IUnitModule
{
    private UIBuildingPanel buildingPanel;

    [Header("Components")]
    public Unit playerUnit;

    private PlayerInputModule input;
    private Transform _transform;
    private KinematicPlayer playerInput;

    [Header("Hold to Interact")]
    [SerializeField] private LayerMask interactLayerMask = ~0;

    [Header("Sync State")]
    [SerializeField] private List<IInteractable> currentInteractables = new List<IInteractable>();
    /// <summary>
    /// When true, Update does nothing on peers that don't own this object.
    /// </summary>
    [SerializeField] private bool requireOwnership = true;

    /// <summary>
    /// State for the focused HoldInRange target: the object, seconds held, and whether its hold
    /// already fired during this stay in range.
    /// </summary>
    private PlayerInteractable _simpleHoldTarget;
    private float _simpleHoldTimer;
    private bool _hasActivatedInRange;

    /// <summary>
    /// Background hold entries for non-closest SimpleHold objects.
    /// </summary>
    private readonly List<BgHoldEntry> _bgHoldList = new List<BgHoldEntry>();

    /// <summary>
    /// Per-object hold state for a background HoldInRange target. It mirrors the focused-target
    /// fields so that each overlapping object progresses on its own timer.
    /// </summary>
    private sealed class BgHoldEntry
    {
        public PlayerInteractable Obj;
        public float Timer;
        public bool HasActivated;
    }

    public IInteractable CurrentInteractable { get; set; }

    public PlayerTeam team => playerUnit.Team;

    // -------------------------------------------------------------------------
    // Helpers
    // -------------------------------------------------------------------------

    private static void SetInteractableHighlight(IInteractable interactable, bool value)
    {
        // Only PlayerInteractable supports highlighting; other IInteractable implementations are
        // left untouched.
        switch (interactable)
        {
            case PlayerInteractable playerInteractable:
                playerInteractable.Highlight(value);
                break;
        }
    }

    // -------------------------------------------------------------------------
    // Unity lifecycle
    // -------------------------------------------------------------------------

    private void OnEnable()
    {
        // Runs on every enable and overwrites any value set by Initialize or the inspector with
        // the parent lookups. The unit is registered with its collider only if a UnitManager
        // exists.
        playerUnit = GetComponentInParent<Unit>();
        buildingPanel = UIBuildingPanel.I;
        input = GetComponentInParent<PlayerInputModule>();
        playerInput = GetComponentInParent<KinematicPlayer>();

        UnitManager.I?.RegisterUnit(playerUnit, GetComponent<Collider>());
        _transform = transform;
    }

    /// <summary>
    /// OnEnable replaces this value with the parent lookup the next time the component is enabled.
    /// </summary>
    public void Initialize(Unit unit)
    {
        playerUnit = unit;
    }

    // -------------------------------------------------------------------------
    // Trigger detection
    // -------------------------------------------------------------------------

    void OnTriggerStay(Collider other)
    {
        if (!enabled || playerUnit == null) return;

        // Converts the layer index to a single bit (layer 8 gives 256) and ignores colliders whose
        // bit is not in the mask.
        int layerMask = 1 << other.gameObject.layer;
        if ((interactLayerMask.value & layerMask) == 0) return;

        // The interface may sit on the collider or on a parent, so child colliders of one object
        // resolve to the same interactable.
        IInteractable interactable = other.GetComponent<IInteractable>();
        if (interactable == null)
            interactable = other.GetComponentInParent<IInteractable>();

        // Disabled interactables are not added. Stay fires on every physics step, so an object
        // that becomes enabled later is picked up then.
        if (interactable != null && interactable.isEnabled)
        {
            // The Contains check keeps the list free of duplicates although Stay repeats. The
            // cost-lock RPC is sent only by the owner, and only when an object first enters the
            // list.
            if (!currentInteractables.Contains(interactable))
            {
                currentInteractables.Add(interactable);
                if (IsOwner)
                {
                    var pi = interactable as PlayerInteractable;
                    if (pi != null && pi.costLoclable) pi.SetCostLockedRPC(true);
                }
            }
        }
    }

    // -------------------------------------------------------------------------
    // Interactable selection
    // -------------------------------------------------------------------------

    private void SetInteractable(IInteractable interactable)
    {
        // Null clears the focus completely: highlight, cost, chest and production panels are
        // hidden and the back-reference is dropped before ResetInteractable runs.
        if (interactable == null)
        {
            if (CurrentInteractable != null)
            {
                SetInteractableHighlight(CurrentInteractable, false);
                if (CurrentInteractable is PlayerInteractable clearCostPlayerInteractable)
                    clearCostPlayerInteractable.ShowCostPanelForLocal(false);
                if (CurrentInteractable is IChestInteractable clearChestInteractable)
                {
                    clearChestInteractable.ShowPanel(false);
                    UIManager.I.ShowXpChestPanel(null);
                }
                UIManager.I.ShowProductionPanel(null);

                CurrentInteractable.playerInteract = null;
                ResetInteractable();
                CurrentInteractable = null;
            }
            return;
        }

        // Re-selecting the current focus is a no-op, so panels are not reopened on every Update.
        if (CurrentInteractable == interactable) return;

        if (CurrentInteractable != null)
        {
            // Only clear playerInteract if this object is NOT in the background list
            // (prevents clearing when moving between background objects)
            bool inBgList = IsInBgList(CurrentInteractable);
            if (!inBgList)
                SetInteractableHighlight(CurrentInteractable, false);

            if (CurrentInteractable is PlayerInteractable clearOldCostPlayerInteractable && !inBgList)
                clearOldCostPlayerInteractable.ShowCostPanelForLocal(false);

            // Chest and production panels are global UI, so they close even when the old focus
            // stays in the background list.
            if (CurrentInteractable is IChestInteractable clearOldChestInteractable)
            {
                clearOldChestInteractable.ShowPanel(false);
                UIManager.I.ShowXpChestPanel(null);
            }
            UIManager.I.ShowProductionPanel(null);

            if (!inBgList)
                CurrentInteractable.playerInteract = null;

            // ResetInteractable unlocks _simpleHoldTarget only if it is not in the background
            // list. A displaced hold target that ResolveInteractable queued there beforehand
            // therefore keeps its lock and progress.
            ResetInteractable();
        }

        CurrentInteractable = interactable;
        // The back-reference is cleared again when focus moves away, unless the object remains a
        // background entry.
        interactable.playerInteract = this;

        SetInteractableHighlight(interactable, true);

        if (interactable is PlayerInteractable playerInteractableCost)
            playerInteractableCost.ShowCostPanelForLocal(true);

        if (interactable is IChestInteractable chestInteractable)
        {
            chestInteractable.ShowPanel(true);
            UIManager.I.ShowXpChestPanel(interactable.Transform);
        }

        // 基地/建筑的生产面板依赖 IProductionProgress 和 showProductionPanel。
        var production = interactable as IProductionProgress;
        var playerInteractable = interactable as PlayerInteractable;
        // There are three outcomes. A PlayerInteractable opens the production panel only if its
        // ShowProductionPanel flag is set, using ProductionPanelOffset. Any other production
        // source always opens it. A target without production closes it.
        if (production != null)
        {
            if (playerInteractable != null)
            {
                if (playerInteractable.ShowProductionPanel)
                {
                    UIProductionPanel panel = UIManager.I.ShowProductionPanel(production);
                    if (panel != null) panel.SetOffset(playerInteractable.ProductionPanelOffset);
                }
                else
                    UIManager.I.ShowProductionPanel(null);
            }
            else
                UIManager.I.ShowProductionPanel(production);
        }
        else
            UIManager.I.ShowProductionPanel(null);
    }

    private void OnTriggerExit(Collider other)
    {
        int layerMask = 1 << other.gameObject.layer;
        if ((interactLayerMask.value & layerMask) == 0) return;

        IInteractable interactable = other.GetComponent<IInteractable>();
        if (interactable == null)
            interactable = other.GetComponentInParent<IInteractable>();
        if (interactable == null) return;

        if (currentInteractables.Contains(interactable))
            currentInteractables.Remove(interactable);

        // If this was the focused interactable → full reset
        if (CurrentInteractable == interactable)
        {
            SetInteractableHighlight(interactable, false);
            // Lair spawners also have their hold cancelled locally, and an end-of-hold RPC is
            // sent.
            var spawnerVisual = interactable as ILairSpawnProgress;
            if (spawnerVisual != null)
            {
                spawnerVisual.CancelHold();
                var spawner = interactable as LairSpawner;
                if (spawner != null) spawner.EndHoldRPC();
            }

            var oldInteractable = interactable as PlayerInteractable;
            if (oldInteractable != null)
            {
                // Releases the lock and zeroes progress, and clears the focused hold fields. On
                // re-entry, Update then resumes the timer from progress 0.
                oldInteractable.Unlock(this);
                _simpleHoldTarget = null;
                _simpleHoldTimer = 0f;
                oldInteractable.holdProgress01 = 0f;
                _hasActivatedInRange = false;
            }
            var playerInteractableCost = interactable as PlayerInteractable;
            if (playerInteractableCost != null) playerInteractableCost.ShowCostPanelForLocal(false);
            var chestInteractable = interactable as IChestInteractable;
            if (chestInteractable != null)
            {
                chestInteractable.ShowPanel(false);
                UIManager.I.ShowXpChestPanel(null);
            }
            UIManager.I.ShowProductionPanel(null);

            // CurrentInteractable is nulled before ResetInteractable, so ResetInteractable's own
            // highlight and cost-panel step skips this object. The explicit hides above cover it
            // instead.
            CurrentInteractable = null;
            interactable.playerInteract = null;
            ResetInteractable();
        }
        else
        {
            // Left one of several overlapping zones - remove from background list if present
            var bgEntry = _bgHoldList.FindIndex(e => e.Obj == interactable as PlayerInteractable);
            if (bgEntry >= 0)
            {
                // Leaving a background entry's zone releases it fully: highlight, cost panel,
                // back-reference, lock, progress and held flag are all cleared before removal.
                var entry = _bgHoldList[bgEntry];
                SetInteractableHighlight(entry.Obj, false);
                entry.Obj.ShowCostPanelForLocal(false);
                entry.Obj.playerInteract = null;
                entry.Obj.Unlock(this);
                entry.Obj.holdProgress01 = 0f;
                entry.Obj.IsActivelyHeld = false;
                _bgHoldList.RemoveAt(bgEntry);
            }
        }
    }

    /// <summary>
    /// Rebuilds this frame's focus and background hold set from currentInteractables. Only
    /// _simpleHoldTarget carries a preference over from the previous frame.
    /// </summary>
    private void ResolveInteractable()
    {
        // --- 清理无效引用 ---
        var cleaned = new List<IInteractable>(currentInteractables.Count);
        foreach (var i in currentInteractables)
        {
            if (i == null) continue;
            var comp = i as Component;
            // Casting to Component lets Unity's overloaded equality treat destroyed objects as
            // null, which the interface-typed check above does not.
            if (comp == null || comp.transform == null) continue;

            var building = comp.GetComponent<PlayerBuilding>();
            if (building == null) building = comp.GetComponentInParent<PlayerBuilding>();
            // 如果不是建筑，或者是建筑且归属玩家当前队伍，则保留
            if (building && building.Team != team) continue;
            // Apart from OnTriggerExit and the death clear, this rebuild is the only place entries
            // leave the list. Inactive objects are dropped here along with the other filtered
            // cases.
            if (comp.transform.gameObject.activeInHierarchy) cleaned.Add(i);
        }
        currentInteractables = cleaned;

        // An empty list clears the focus and returns before any selection.
        if (currentInteractables.Count == 0)
        {
            SetInteractable(null);
            return;
        }

        // --- 找最近（非 SimpleHold 优先）---
        IInteractable closest = null;
        float closestDist = float.MaxValue;


        var simpleHoldAll = new List<PlayerInteractable>();
        PlayerInteractable nearestSimpleHold = null;
        float nearestSimpleHoldDist = float.MaxValue;

        foreach (var i in currentInteractables)
        {
            var comp = i as Component;
            if (comp == null || comp.transform == null) continue;

            // 只排除被其它玩家锁定的对象
            var playerInteractable = i as PlayerInteractable;
            if (playerInteractable != null && playerInteractable.IsLocked && playerInteractable.LockOwner != this)
                continue;

            // Distance is measured between transform origins, not collider surfaces. A building
            // whose pivot is 6 m away loses to a crate 2 m away even if the building's wall is
            // nearer.
            float dist = Vector3.Distance(comp.transform.position, _transform.position);

            // HoldInRange objects are collected separately with their own nearest; all other kinds
            // compete for closest.
            if (playerInteractable != null && playerInteractable.Mode == PlayerInteractable.InteractionMode.HoldInRange)
            {
                simpleHoldAll.Add(playerInteractable);
                if (dist < nearestSimpleHoldDist)
                {
                    nearestSimpleHold = playerInteractable;
                    nearestSimpleHoldDist = dist;
                }
            }
            else
            {
                if (dist < closestDist)
                {
                    closest = i;
                    closestDist = dist;
                }
            }
        }

        PlayerInteractable newSimpleHold = null;
        // Any non-hold candidate wins outright, and a hold target is focused only when none
        // exists. For example, a shop at 5 m and hold pads at 1 m and 2 m give focus to the shop,
        // and both pads go to the background list.
        if (closest == null && simpleHoldAll.Count > 0)
        {
            // Prefer the one already focused (so we don't thrash when multiple overlap)
            if (_simpleHoldTarget != null && simpleHoldAll.Contains(_simpleHoldTarget))
                newSimpleHold = _simpleHoldTarget;
            else
                newSimpleHold = nearestSimpleHold;
        }

        // If every candidate was skipped because another player locked it, target is null and the
        // focus is cleared.
        var target = closest ?? (IInteractable)newSimpleHold;

        // Build current "wanted" set of SimpleHold entries (excluding focused)
        var wantedBgSet = new List<PlayerInteractable>();
        foreach (var entry in simpleHoldAll)
        {
            if (entry != newSimpleHold)
                wantedBgSet.Add(entry);
        }

        // Move newly displaced old target into bg list
        if (_simpleHoldTarget != null && wantedBgSet.Contains(_simpleHoldTarget) && !IsInBgList(_simpleHoldTarget))
        {
            // Carrying the timer and fired flag over lets the displaced target continue its hold
            // in the background instead of restarting.
            _bgHoldList.Add(new BgHoldEntry { Obj = _simpleHoldTarget, Timer = _simpleHoldTimer, HasActivated = _hasActivatedInRange });
        }

        // Order matters. The displaced target is queued before SetInteractable, so the reset keeps
        // its lock and progress. SyncBgHoldList runs afterwards, so it can tell which entry has
        // just become the focus.
        SetInteractable(target);
        SyncBgHoldList(wantedBgSet);
    }

    // -------------------------------------------------------------------------
    // Background hold list management
    // -------------------------------------------------------------------------

    private bool IsInBgList(IInteractable obj)
    {
        // Matching is by PlayerInteractable reference, so other interactable kinds cast to null
        // and match no live entry.
        return obj != null && _bgHoldList.Exists(e => e.Obj == obj as PlayerInteractable);
    }

    private void SyncBgHoldList(List<PlayerInteractable> wanted)
    {
        // Remove entries no longer wanted
        for (int i = _bgHoldList.Count - 1; i >= 0; i--)
        {
            // Iterating backwards lets RemoveAt drop entries without skipping the one that
            // follows.
            var entry = _bgHoldList[i];
            if (!wanted.Contains(entry.Obj))
            {
                // Only clear playerInteract if this isn't now the focused interactable
                if (entry.Obj != CurrentInteractable as PlayerInteractable)
                {
                    SetInteractableHighlight(entry.Obj, false);
                    entry.Obj.ShowCostPanelForLocal(false);
                    entry.Obj.playerInteract = null;
                    entry.Obj.Unlock(this);
                    entry.Obj.holdProgress01 = 0f;
                }
                // The held flag is cleared either way. The lock, back-reference and progress
                // survive only for the entry that has become the focus.
                entry.Obj.IsActivelyHeld = false;
                _bgHoldList.RemoveAt(i);
            }
        }

        // Add newly wanted entries
        foreach (var obj in wanted)
        {
            // New entries start with a zero timer but get the back-reference, highlight and cost
            // panel at once. The lock is taken later, in UpdateBgHoldObjects.
            if (!IsInBgList(obj))
            {
                _bgHoldList.Add(new BgHoldEntry { Obj = obj });
                obj.playerInteract = this;
                SetInteractableHighlight(obj, true);
                obj.ShowCostPanelForLocal(true);
            }
        }
    }

    private void ClearBgHoldList()
    {
        // Releases every background entry. Called from the death cleanup and from
        // RefreshAfterInteraction.
        for (int i = _bgHoldList.Count - 1; i >= 0; i--)
        {
            var entry = _bgHoldList[i];
            SetInteractableHighlight(entry.Obj, false);
            entry.Obj.ShowCostPanelForLocal(false);
            entry.Obj.playerInteract = null;
            entry.Obj.Unlock(this);
            entry.Obj.holdProgress01 = 0f;
            entry.Obj.IsActivelyHeld = false;
        }
        _bgHoldList.Clear();
    }

    private void UpdateBgHoldObjects()
    {
        for (int i = _bgHoldList.Count - 1; i >= 0; i--)
        {
            var entry = _bgHoldList[i];

            // Disabled objects are fully released and dropped.
            if (!entry.Obj.isEnabled)
            {
                SetInteractableHighlight(entry.Obj, false);
                entry.Obj.ShowCostPanelForLocal(false);
                entry.Obj.playerInteract = null;
                entry.Obj.Unlock(this);
                entry.Obj.holdProgress01 = 0f;
                entry.Obj.IsActivelyHeld = false;
                _bgHoldList.RemoveAt(i);
                continue;
            }

            if (entry.HasActivated)
            {
                // Hold already completed: keep ring full, no timer
                entry.Obj.holdProgress01 = 1f;
                continue;
            }

            // Lock for hold tracking if not already held by this player
            if (!entry.Obj.IsLocked || entry.Obj.LockOwner != this)
            {
                // If another player holds the lock, the entry is dropped without unlocking or
                // clearing progress, leaving that player's hold intact. ResolveInteractable skips
                // the object while that lock lasts.
                if (!entry.Obj.TryLock(this))
                {
                    SetInteractableHighlight(entry.Obj, false);
                    entry.Obj.ShowCostPanelForLocal(false);
                    entry.Obj.playerInteract = null;
                    _bgHoldList.RemoveAt(i);
                    continue;
                }
                entry.Obj.IsActivelyHeld = true;
            }

            entry.Timer += Time.deltaTime;
            // With HoldSeconds 2, a 0.5 s frame adds 0.25 to progress, and Interact fires once the
            // timer reaches 2.
            entry.Obj.holdProgress01 = Mathf.Clamp01(entry.Timer / entry.Obj.HoldSeconds);
            if (entry.Timer >= entry.Obj.HoldSeconds)
            {
                entry.Obj.Interact(this);
                // Keep if still enabled (e.g. CooldownButton or repeatable interaction)
                if (entry.Obj != null && entry.Obj.isEnabled)
                {
                    // Repeatable objects restart their hold from zero on the next frame.
                    entry.Timer = 0f;
                    entry.HasActivated = false;
                    entry.Obj.holdProgress01 = 0f;
                    entry.Obj.IsActivelyHeld = false;
                }
                else
                {
                    // One-time interaction completed: keep ring full, stop tracking
                    entry.HasActivated = true;
                    if (entry.Obj != null) { entry.Timer = entry.Obj.HoldSeconds; entry.Obj.holdProgress01 = 1f; }
                }
            }
        }
    }

    // -------------------------------------------------------------------------
    // Update
    // -------------------------------------------------------------------------

    void Update()
    {
        // `this != null` uses Unity's destroyed-object check. With requireOwnership on, only the
        // owner runs interactions, and nothing happens without an input module.
        if (requireOwnership && this != null && !IsOwner) return;
        if (input == null) return;

        // On death the state is cleared once, guarded by _clearedForDeath, and later dead frames
        // return immediately. The flag resets on the first living frame.
        if (playerUnit != null && playerUnit.IsDead)
        {
            if (!_clearedForDeath)
            {
                ClearInteractionStateAfterDeath();
                _clearedForDeath = true;
            }
            return;
        }

        _clearedForDeath = false;

        // Order within a frame: choose the focus and background set, advance the background holds,
        // then handle the focus.
        ResolveInteractable();

        // ---- Update all background hold objects simultaneously ----
        UpdateBgHoldObjects();

        // ---- Update focused interactable ----
        var simpleHold = CurrentInteractable as PlayerInteractable;

        // A disabled focused PlayerInteractable falls into the else branch. That branch releases
        // the hold, and because the object is a PlayerInteractable it skips the key-press
        // fallback.
        if (simpleHold != null && simpleHold.isEnabled)
        {
            switch (simpleHold.Mode)
            {
                case PlayerInteractable.InteractionMode.HoldInRange:
                    {
                        // A new hold target must be locked first. If another player owns the lock,
                        // the hold state is cleared and nothing advances this frame.
                        if (_simpleHoldTarget != simpleHold)
                        {
                            if (!simpleHold.TryLock(this))
                            {
                                _simpleHoldTarget = null;
                                _simpleHoldTimer = 0f;
                                simpleHold.holdProgress01 = 0f;
                                _hasActivatedInRange = false;
                                break;
                            }
                            _simpleHoldTarget = simpleHold;
                            // The timer resumes from the object's stored progress: progress 0.5
                            // with HoldSeconds 4 restarts it at 2 s. A target promoted from the
                            // background list therefore keeps its progress.
                            _simpleHoldTimer = simpleHold.holdProgress01 * simpleHold.HoldSeconds;
                            _hasActivatedInRange = false;
                            simpleHold.IsActivelyHeld = true;
                        }

                        if (!_hasActivatedInRange)
                        {
                            _simpleHoldTimer += Time.deltaTime;
                            simpleHold.holdProgress01 = Mathf.Clamp01(_simpleHoldTimer / simpleHold.HoldSeconds);

                            if (_simpleHoldTimer >= simpleHold.HoldSeconds)
                            {
                                simpleHold.Interact(this);
                                // An object still enabled after Interact counts as repeatable.
                                // Clearing _simpleHoldTarget sends the next frame back through the
                                // lock step with progress 0. Otherwise the ring stays full until
                                // focus changes.
                                if (simpleHold.isEnabled)
                                {
                                    _simpleHoldTarget = null;
                                    _simpleHoldTimer = 0f;
                                    _hasActivatedInRange = false;
                                    simpleHold.holdProgress01 = 0f;
                                }
                                else
                                {
                                    _hasActivatedInRange = true;
                                    _simpleHoldTimer = simpleHold.HoldSeconds;
                                    simpleHold.holdProgress01 = 1f;
                                }
                            }
                            // else: Continue holding, timer goes up but doesn't trigger action
                        }
                        else
                        {
                            // Already activated this time in range - keep the ring full
                            simpleHold.holdProgress01 = 1f;
                        }
                        break;
                    }

                case PlayerInteractable.InteractionMode.PressToInteract:
                    // Press mode keeps no hold state and fires once on the frame the interact
                    // input is pressed.
                    _simpleHoldTarget = null;
                    _simpleHoldTimer = 0f;
                    _hasActivatedInRange = false;
                    simpleHold.holdProgress01 = 0f;
                    if (input.InteractPressedThisFrame)
                        simpleHold.Interact(this);
                    break;
            }
        }
        else
        {
            // If we were holding something background previously, ignore it now
            if (_simpleHoldTarget != null)
            {
                _simpleHoldTarget.holdProgress01 = 0f;
                _simpleHoldTarget.Unlock(this);
            }
            _simpleHoldTarget = null;
            _simpleHoldTimer = 0f;
            _hasActivatedInRange = false;

            // Fallback: plain IInteractable with a key press
            if (CurrentInteractable != null && !(CurrentInteractable is PlayerInteractable))
            {
                if (CurrentInteractable.isEnabled && input.InteractPressedThisFrame)
                    CurrentInteractable.Interact(this);
            }
        }
    }

    /// <summary>
    /// Set once the post-death cleanup has run, so it is not repeated every dead frame.
    /// </summary>
    private bool _clearedForDeath;

    private void ClearInteractionStateAfterDeath()
    {
        // SetInteractable(null) runs while the focus is still known, so its panels close before
        // the candidate list is emptied. OnTriggerStay refills the list once overlaps are reported
        // again.
        SetInteractable(null);
        currentInteractables.Clear();

        if (_simpleHoldTarget != null)
        {
            _simpleHoldTarget.holdProgress01 = 0f;
            _simpleHoldTarget.Unlock(this);
            _simpleHoldTarget = null;
        }

        _simpleHoldTimer = 0f;
        _hasActivatedInRange = false;
        ClearBgHoldList();
    }

    /// <summary>
    /// Re-evaluate interactables after one was removed (e.g. destroyed by unit after purchase).
    /// Removes stale references and picks the closest remaining interactable.
    /// </summary>
    public void RefreshAfterInteraction()
    {
        IInteractable prev = CurrentInteractable;

        // Clear focused interactable state first
        if (prev != null)
        {
            // The previous focus is released by hand rather than through SetInteractable.
            // ResolveInteractable then sees no current focus, so it can re-select the same object
            // with full panel setup if it is still valid.
            SetInteractableHighlight(prev, false);
            prev.playerInteract = null;
            if (prev is PlayerInteractable pi)
            {
                pi.Unlock(this);
                pi.holdProgress01 = 0f;
                _hasActivatedInRange = false;
                // 购买/升级后由 ResolveInteractable 根据当前范围重新判定是否保留。
                pi.ShowCostPanelForLocal(false);
            }
            UIManager.I.ShowProductionPanel(null);
        }

        CurrentInteractable = null;
        // Background entries are released too, and ResolveInteractable rebuilds them with fresh
        // timers from what is still in range.
        ClearBgHoldList();

        // ResolveInteractable will naturally skip destroyed objects (Unity's implicit null check)
        ResolveInteractable();

        // Only reset full state if truly nothing left
        if (CurrentInteractable == null)
            ResetInteractable();
    }

    /// <summary>
    /// Try to focus a specific IInteractable if it's confirmed to be nearby.
    /// Validates: target is in range (currentInteractables contains it), then SetInteractable.
    /// Used for auto-navigation through multi-step unlock chains.
    /// </summary>
    public bool TrySetFocus(IInteractable target)
    {
        if (target == null || !target.isEnabled) return false;

        // Must be in current interactable range
        if (!currentInteractables.Contains(target))
        {
            // Fallback: check physical distance (in case trigger hasn't updated yet)
            var comp = target as Component;
            if (comp == null) return false;
            var col = comp.GetComponent<Collider>();
            if (col == null) return false;
            Vector3 pos = _transform.position;
            // The fallback accepts the target only when the player's position lies on or inside
            // its collider. ClosestPoint returns an inside point unchanged, so the squared gap
            // stays below 0.001, about 0.03 units.
            if ((col.ClosestPoint(pos) - pos).sqrMagnitude >= 0.001f) return false;

            // An accepted target is added the same way OnTriggerStay would add it, including the
            // owner-only cost-lock RPC.
            currentInteractables.Add(target);
            if (IsOwner)
            {
                var pi = target as PlayerInteractable;
                if (pi != null && pi.costLoclable) pi.SetCostLockedRPC(true);
            }
        }

        // The focus is applied directly, but the next Update's ResolveInteractable may replace it
        // with a nearer or non-hold candidate.
        SetInteractable(target);
        return true;
    }

    // -------------------------------------------------------------------------
    // Reset
    // -------------------------------------------------------------------------

    private void ResetInteractable()
    {
        // Clears the focus and focused hold state without touching the background list. Objects in
        // that list keep their highlight, cost panel, lock and progress.
        UIManager.I.ShowProductionPanel(null);
        var playerInteractable = CurrentInteractable as PlayerInteractable;
        if (playerInteractable != null && !IsInBgList(CurrentInteractable))
        {
            playerInteractable.Highlight(false);
            playerInteractable.ShowCostPanelForLocal(false);
        }

        CurrentInteractable = null;

        if (_simpleHoldTarget != null)
        {
            if (!IsInBgList(_simpleHoldTarget))
            {
                _simpleHoldTarget.holdProgress01 = 0f;
                _simpleHoldTarget.Unlock(this);
            }
            _simpleHoldTarget = null;
            _simpleHoldTimer = 0f;
        }

        _hasActivatedInRange = false;

        // When a building panel exists, it is deselected on every focus reset.
        if (buildingPanel != null)
        {
            buildingPanel.DeselectInteractable();
            buildingPanel.ResetInteractable(this);
        }
    }
}
