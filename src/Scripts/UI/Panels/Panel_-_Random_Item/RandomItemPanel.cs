/*
 * Runs a slot-machine roll of an item buff for the local team each time a buff chest activates.
 * Chest events push requests onto a stack. StartNextSpin pops one, builds the unlocked preset list
 * and its spin views once, pauses a single-player game and the session timer, then spins the
 * SlotSpinner to the preset's index. OnSpinnerStopped applies the landed preset through a server
 * RPC and highlights its view. A coroutine then waits for the spinner object to be deactivated
 * before starting the next request, or, when none are left, releasing the pause and showing the
 * buff selection panel. Each frame, the gradient images move toward the rarity colour of the
 * centred item and follow the selector's alpha.
 */
using System.Collections;
using System.Collections.Generic;
using SiegeOfSundown.UI;
using TorreTo;
using UnityEngine;
using UnityEngine.UI;

public class RandomItemPanel : MonoBehaviour
{
    /// <summary>
    /// Set by StartNextSpin; cleared once the stack empties after a spin, or when this panel is
    /// disabled.
    /// </summary>
    public static bool IsSpinnerActive { get; private set; }

    private struct SpinRequest
    {
        public PlayerTeam team;
        public ItemBuffPreset preset;
    }

    [SerializeField] private ItemSpinView itemSpinViewPrefab;
    [SerializeField] private Transform itemSpinViewContainer;
    [SerializeField] private GameObject selectorImage;
    [SerializeField] private CanvasGroup selectorCanvasGroup;
    
    [SerializeField] private Image gradientImage1;
    [SerializeField] private Image gradientImage2;
    [SerializeField] private CanvasGroup gradientCanvasGroup;
    [SerializeField] private Color gradientColorNormal;
    [SerializeField] private Color gradientColorRare;
    [SerializeField] private Color gradientColorEpic;
    [SerializeField] private Color gradientColorLegendary;
    [SerializeField] private float gradientLerpSpeed = 5f;
    
    [SerializeField] private SlotSpinner slotSpinner;
    
    private bool _presetsInitialized = false;
    /// <summary>
    /// A stack, so the most recent chest request is spun first; requests that arrive during a spin
    /// wait here.
    /// </summary>
    private readonly Stack<SpinRequest> _spinStack = new();
    private PlayerTeam _pendingTeam;
    private ItemBuffPreset _pendingPreset;
    /// <summary>
    /// True from popping a request until its result is applied; it blocks a new spin from starting
    /// and makes stop events with no request be ignored.
    /// </summary>
    private bool _hasPending;
    /// <summary>
    /// Marks that this panel paused the game, so only this panel undoes that pause, and only once
    /// per chain of spins.
    /// </summary>
    private bool _spinPauseActive = false;
    
    private Color _currentGradientColor;
    private Color _targetGradientColor;
    private Coroutine _selectorFadeCoroutine;
    
    /// <summary>
    /// -1 means no item is centred; it is reset whenever the spinner is inactive, so the colour is
    /// recomputed on the next spin even if the same index is centred.
    /// </summary>
    private int _lastCenteredIndex = -1;

    /// <summary>
    /// Index i here matches the i-th child of itemSpinViewContainer and the index passed to the
    /// spinner, because the views are created in list order.
    /// </summary>
    private List<ItemBuffPreset> allPresets = new List<ItemBuffPreset>();

    private void ReleaseSpinPause()
    {
        // The flag is cleared even when the game stays paused, so a later release does nothing.
        if (!_spinPauseActive)
            return;

        _spinPauseActive = false;

        var gfm = GameFlowManager.I;
        bool over = gfm != null && gfm.GameOverExecuted;
        bool escMenu = UIEscapeMenu.I != null && UIEscapeMenu.I.IsOpen;

        // Unpauses only if the game is not over, the escape menu is closed and no other
        // single-player pause is requested; the timer restarts only if it is stopped.
        if (!over && !escMenu && !UIManager.I.HasSingleplayerPauseRequests)
        {
            GameManager.I.Unpause();

            var timer = SessionTimerService.I;
            if (timer != null && !timer.IsRunning)
                timer.StartTimer();
        }
    }
    
    private void Awake()
    {
        // If no gradient CanvasGroup is assigned, it is looked up on the first image and then on
        // its parents.
        if (gradientCanvasGroup == null && gradientImage1 != null)
        {
            gradientCanvasGroup = gradientImage1.GetComponent<CanvasGroup>();
            if (gradientCanvasGroup == null)
            {
                gradientCanvasGroup = gradientImage1.GetComponentInParent<CanvasGroup>();
            }
        }
        
        _currentGradientColor = gradientColorNormal;
        _targetGradientColor = gradientColorNormal;
        ApplyGradientColorImmediate();
    }

    private void OnEnable()
    {
        slotSpinner.OnStopped += OnSpinnerStopped;
        BuffChest.ChestActivated += OnChestActivated;
        
        if (ShardService.I != null)
        {
            // This subscribes only if the service exists when the panel is enabled.
            ShardService.I.OnContentUnlocked += OnContentUnlocked;
        }
        
        if (selectorCanvasGroup == null && selectorImage != null)
        {
            selectorCanvasGroup = selectorImage.GetComponent<CanvasGroup>();
        }
    }

    private void OnDisable()
    {
        slotSpinner.OnStopped -= OnSpinnerStopped;
        BuffChest.ChestActivated -= OnChestActivated;
        
        if (ShardService.I != null)
        {
            ShardService.I.OnContentUnlocked -= OnContentUnlocked;
        }
        
        // Cleared on disable even while a spin is pending.
        IsSpinnerActive = false;
    }
    
    private void OnContentUnlocked(string contentId)
    {
        // Newly unlocked content changes which presets can be rolled, so the list and the views
        // are rebuilt on the next spin.
        InvalidatePresetsCache();
    }
    
    private void InvalidatePresetsCache()
    {
        _presetsInitialized = false;
        
        if (itemSpinViewContainer != null)
        {
            foreach (Transform child in itemSpinViewContainer)
            {
                // Destroy takes effect at the end of the frame, and the list is rebuilt only when
                // EnsurePresetsInitialized next runs.
                Destroy(child.gameObject);
            }
        }
    }

    public void CreateItemSpinView(ItemBuffPreset preset)
    {
        // Each new view is added as the last child, which keeps the child order in step with
        // allPresets.
        Instantiate(itemSpinViewPrefab, itemSpinViewContainer).Setup(preset);
    }

    private void Update()
    {
        UpdateGradientTargetByCenteredItem();
        UpdateGradientColorLerp();
    }

    private void OnChestActivated(PlayerTeam team)
    {
        // Chests of other teams are ignored; the preset is rolled here, when the chest activates,
        // not when the spin stops.
        if (team != PlayerGameDataManager.I.localPlayerTeam)
            return;

        var preset = TeamUnitBuffPresetService.I.GetRandomItemBuffPreset();
        _spinStack.Push(new SpinRequest { team = team, preset = preset });

        // While a spin is pending, the new request waits and is started by
        // WaitForSpinnerDisableAndStartNext.
        if (!_hasPending)
            StartNextSpin();
    }

    private void OnSpinnerStopped(int winnerIndex)
    {
        if (!_hasPending)
            return;

        StartSelectorFade(false);

        ItemBuffPreset chosen = _pendingPreset;
        // A valid winner index overrides the requested preset; an out-of-range index, for example
        // -1, falls back to the preset that was rolled. With 5 presets and a winner of 3,
        // allPresets[3] is applied.
        if (winnerIndex >= 0 && winnerIndex < allPresets.Count)
        {
            chosen = allPresets[winnerIndex];
        }

        HighlightWinnerView(winnerIndex);

        var rarity = chosen.rarity;

        TeamUnitBuffPresetService.I.ApplyPresetForTeamServerRpc(
            _pendingTeam,
            chosen.SystemId,
            rarity,
            "");

        // The pending state is cleared before the coroutine starts, so the next StartNextSpin can
        // set it again.
        _hasPending = false;
        _pendingPreset = null;

        StartCoroutine(WaitForSpinnerDisableAndStartNext());
    }
    
    private void HighlightWinnerView(int winnerIndex)
    {
        if (itemSpinViewContainer == null)
            return;

        int childCount = itemSpinViewContainer.childCount;
        if (childCount == 0)
            return;

        for (int i = 0; i < childCount; i++)
        {
            var child = itemSpinViewContainer.GetChild(i);
            if (child == null)
                continue;

            var itemSpinView = child.GetComponent<ItemSpinView>();
            if (itemSpinView == null)
                continue;

            // Only the view at winnerIndex glows; an index of -1 turns every glow off.
            bool shouldHighlight = (i == winnerIndex);
            itemSpinView.SetSelectedGlowActive(shouldHighlight);
        }
    }
    
    private IEnumerator WaitForSpinnerDisableAndStartNext()
    {
        // Polls once per frame until the spinner object has been deactivated or destroyed.
        while (slotSpinner != null && slotSpinner.gameObject.activeSelf)
        {
            yield return null;
        }

        if (_spinStack.Count > 0)
        {
            StartNextSpin();
        }
        else
        {
            ReleaseSpinPause();
            IsSpinnerActive = false;
            UIManager.I.ShowRandBuffSelectionPanel();
        }
    }

    private void StartNextSpin()
    {
        // Set before the empty-stack check, so it is true even when there is nothing to pop.
        IsSpinnerActive = true;
        
        // The list must exist before IndexOf below runs.
        EnsurePresetsInitialized();
        
        if (_spinStack.Count == 0)
            return;
        
        var request = _spinStack.Pop();
        _pendingTeam = request.team;
        _pendingPreset = request.preset;
        _hasPending = true;

        UIManager.I.HideRandBuffSelectionPanel();
        // Pauses only once per chain of consecutive spins, and only when UIManager says a
        // single-player pause applies.
        if (!_spinPauseActive && UIManager.I.ShouldSingleplayerPause())
        {
            _spinPauseActive = true;
            GameManager.I.Pause();

            var timer = SessionTimerService.I;
            if (timer != null && timer.IsRunning)
                timer.StopTimer();
        }

        if (!slotSpinner.gameObject.activeSelf)
            slotSpinner.gameObject.SetActive(true);

        // Gives -1 when the rolled preset is not in the unlocked list; the value is passed to the
        // spinner unchanged.
        int presetIndex = allPresets.IndexOf(_pendingPreset);

        slotSpinner.Spin(presetIndex, -1, -1f);

        StartSelectorFade(true);
    }
    
    private void EnsurePresetsInitialized()
    {
        if (_presetsInitialized)
            return;
        
        // Builds the list and one view per preset, in the same order, only once until the cache is
        // invalidated.
        allPresets = TeamUnitBuffPresetService.I.GetUnlockedItemBuffPresets(LocalUnlockRepository.I);

        foreach (var preset in allPresets)
        {
            CreateItemSpinView(preset);
        }
        
        _presetsInitialized = true;
    }
    
    private void StartSelectorFade(bool fadeIn)
    {
        if (selectorImage == null)
        {
            return;
        }
        
        if (selectorCanvasGroup == null)
        {
            selectorCanvasGroup = selectorImage.GetComponent<CanvasGroup>();
        }
        
        if (selectorCanvasGroup == null)
        {
            return;
        }
        
        // Any running fade is stopped so that two coroutines never write the selector alpha at the
        // same time.
        if (_selectorFadeCoroutine != null)
        {
            StopCoroutine(_selectorFadeCoroutine);
            _selectorFadeCoroutine = null;
        }
        
        _selectorFadeCoroutine = StartCoroutine(FadeSelectorCoroutine(fadeIn));
    }
    
    private IEnumerator FadeSelectorCoroutine(bool fadeIn)
    {
        selectorImage.SetActive(true);
        
        // A fade-in always starts from 0, while a fade-out starts from the current alpha, so an
        // interrupted fade-in fades out without a jump.
        float startAlpha = fadeIn ? 0f : selectorCanvasGroup.alpha;
        float endAlpha = fadeIn ? 1f : 0f;
        
        selectorCanvasGroup.alpha = startAlpha;
        
        float time = 0f;
        // Lasts 0.5 s of unscaled time, so Time.timeScale does not affect it; after 0.25 s, t is
        // 0.5 and alpha is halfway.
        while (time < 0.5f)
        {
            time += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(time / 0.5f);
            selectorCanvasGroup.alpha = Mathf.Lerp(startAlpha, endAlpha, t);
            yield return null;
        }
        
        // Sets the exact end value, since the last step of the loop may stop just short of it.
        selectorCanvasGroup.alpha = endAlpha;
        
        if (!fadeIn)
        {
            selectorImage.SetActive(false);
        }
        
        _selectorFadeCoroutine = null;
    }
    
    private void UpdateGradientTargetByCenteredItem()
    {
        if (slotSpinner == null || !slotSpinner.gameObject.activeSelf)
        {
            _lastCenteredIndex = -1;
            return;
        }
        
        int centeredIndex = slotSpinner.GetCenteredIndex();
        // An invalid index keeps the previous target colour.
        if (centeredIndex < 0 || centeredIndex >= allPresets.Count)
            return;

        if (centeredIndex == _lastCenteredIndex)
            return;

        _lastCenteredIndex = centeredIndex;
        var preset = allPresets[centeredIndex];
        _targetGradientColor = GetColorForRarity(preset.rarity);
    }
    
    private void UpdateGradientColorLerp()
    {
        if (gradientImage1 == null && gradientImage2 == null)
            return;
        
        // With 60 fps and a speed of 5, t is about 0.083, so each frame covers about 8% of the
        // remaining gap; Color.Lerp clamps t to at most 1, so long frames snap to the target.
        float t = Time.unscaledDeltaTime * gradientLerpSpeed;
        if (t <= 0f)
            return;
        
        _currentGradientColor = Color.Lerp(_currentGradientColor, _targetGradientColor, t);
        
        if (selectorCanvasGroup != null && gradientCanvasGroup != null)
        {
            // Every frame, the gradient group's alpha copies the selector's alpha, so the gradient
            // fades with the selector.
            gradientCanvasGroup.alpha = selectorCanvasGroup.alpha;
        }
        
        if (gradientImage1 != null)
        {
            var color1 = gradientImage1.color;
            // Only RGB is replaced; each image keeps its own alpha.
            gradientImage1.color = new Color(_currentGradientColor.r, _currentGradientColor.g, _currentGradientColor.b, color1.a);
        }
        
        if (gradientImage2 != null)
        {
            var color2 = gradientImage2.color;
            gradientImage2.color = new Color(_currentGradientColor.r, _currentGradientColor.g, _currentGradientColor.b, color2.a);
        }
    }
    
    /// <summary>
    /// Same as the lerp step, but with no interpolation; Awake uses it to show the normal colour at
    /// once.
    /// </summary>
    private void ApplyGradientColorImmediate()
    {
        if (selectorCanvasGroup != null && gradientCanvasGroup != null)
        {
            gradientCanvasGroup.alpha = selectorCanvasGroup.alpha;
        }
        
        if (gradientImage1 != null)
        {
            var color1 = gradientImage1.color;
            gradientImage1.color = new Color(_currentGradientColor.r, _currentGradientColor.g, _currentGradientColor.b, color1.a);
        }
        
        if (gradientImage2 != null)
        {
            var color2 = gradientImage2.color;
            gradientImage2.color = new Color(_currentGradientColor.r, _currentGradientColor.g, _currentGradientColor.b, color2.a);
        }
    }
    
    /// <summary>
    /// Common, Uncommon and any unlisted rarity all map to the normal colour.
    /// </summary>
    private Color GetColorForRarity(TeamUnitBuffPreset.Rarity rarity)
    {
        switch (rarity)
        {
            case TeamUnitBuffPreset.Rarity.Rare: return gradientColorRare;
            case TeamUnitBuffPreset.Rarity.Epic: return gradientColorEpic;
            case TeamUnitBuffPreset.Rarity.Legendary: return gradientColorLegendary;
            case TeamUnitBuffPreset.Rarity.Uncommon: return gradientColorNormal;
            default: return gradientColorNormal;
        }
    }
}
