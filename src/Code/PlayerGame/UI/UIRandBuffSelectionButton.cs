/*
 * Drives one selectable buff card. Setup stores the preset, rarity and encoded weapon modifiers,
 * sets the icon, localized text, and rarity, buff type and building visuals, and fills the
 * description rows; PlayAppear then allows interaction. Hover and keyboard selection play the
 * Select and Unselect animations, and OnClick hands the card back to the panel given in Setup, so
 * Setup must run before PlayAppear and OnClick. Text is rebuilt on each locale change while the
 * card is enabled, and Update holds the canvas alpha at 1 once the appear lock has passed.
 */
using System.Collections.Generic;
using DG.Tweening;
using TorreTo.Audio;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

public class UIRandBuffSelectionButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
{
    public TeamUnitBuffPreset preset;
    public TeamUnitBuffPreset.Rarity selectedRarity;

    private UIRandBuffSelectionPanel parentPanel;

    [SerializeField] private Image iconImage;
    [SerializeField] private TextMeshProUGUI nameText;
    [SerializeField] private TextMeshProUGUI descriptionText;
    [SerializeField] private FmodSoundEventPlayer clickSoundPlayer;
    [SerializeField] private GameObject selectFrame;
    [SerializeField] private TextMeshProUGUI hotkeyText;

    /// <summary>
    /// isConfigured stays false until Setup, which keeps RefreshLocalizedText from running on an
    /// unset preset; _isHovered records pointer or selection focus even before the card can react.
    /// </summary>
    private bool isConfigured;
    private bool _isReadyForInteraction;
    private bool _isHovered;
    private bool _isDisappearing;
    private CanvasGroup _canvasGroup;
    private string _encodedWeaponMods;

    /// <summary>
    /// Shows the hotkey one-based, so index 0 reads 1.
    /// </summary>
    public void SetHotkeyIndex(int index)
    {
        hotkeyText.text = (index + 1).ToString();
    }
    public string EncodedWeaponMods => _encodedWeaponMods;

    [SerializeField] private TextMeshProUGUI buffTypeText;
    [SerializeField] private Animator animator;
    [SerializeField] private StatesContainer statesContainer;
    [SerializeField] private RarityStatesContainer rarityStatesContainer;
    [SerializeField] private UIRanBuffCardDescriptionContainer cardDescriptionContainer;
    [SerializeField] private TMPro.TextMeshProUGUI customDescriptionText;

    [SerializeField] private GameObject buildingUniqueBG;
    [SerializeField] private GameObject buildingUniqueFrame;

    [SerializeField] private GameObject buildingLevel5icon;
    [SerializeField] private GameObject buildingLevel10icon;
    [SerializeField] private GameObject buildingLevel15icon;

    [SerializeField] private GameObject rarityMarkers;

    private static readonly int AnimAppear = Animator.StringToHash("Appear");
    private static readonly int AnimDisappear = Animator.StringToHash("Disappear");
    private static readonly int AnimSelect = Animator.StringToHash("Select");
    private static readonly int AnimSelected = Animator.StringToHash("Selected");
    private static readonly int AnimUnselect = Animator.StringToHash("Unselect");

    [System.Serializable]
    public class CardState
    {
        public TeamUnitBuffPreset.Rarity rarity;
        public RandBuffType buffType;
        [SerializeField] private List<GameObject> gameObjects;

        public void SetState(bool on)
        {
            foreach (GameObject o in gameObjects)
            {
                o.SetActive(on);
            }
        }
    }

    [System.Serializable]
    public class StatesContainer
    {
        [SerializeField] private List<CardState> states;

        /// <summary>
        /// Turns on the entries that match both buff type and rarity and turns every other entry
        /// off; when two entries share an object, the later one in the list decides its final
        /// state.
        /// </summary>
        public void SetState(RandBuffType randBuffType, TeamUnitBuffPreset.Rarity rarity)
        {
            foreach (CardState cardState in states)
            {
                if (cardState.buffType == randBuffType && cardState.rarity == rarity)
                {
                    cardState.SetState(true);
                }
                else
                {
                    cardState.SetState(false);
                }
            }
        }
    }

    [System.Serializable]
    public class RarityState
    {
        public TeamUnitBuffPreset.Rarity rarity;
        [SerializeField] private List<GameObject> gameObjects;

        public void SetState(bool on)
        {
            foreach (GameObject o in gameObjects)
            {
                o.SetActive(on);
            }
        }
    }

    [System.Serializable]
    public class RarityStatesContainer
    {
        [SerializeField] private List<RarityState> states;

        /// <summary>
        /// Same rule by rarity alone; DisableAll hides every rarity visual for community task
        /// cards.
        /// </summary>
        public void SetState(TeamUnitBuffPreset.Rarity rarity)
        {
            foreach (RarityState state in states)
            {
                state.SetState(state.rarity == rarity);
            }
        }

        public void DisableAll()
        {
            foreach (RarityState state in states)
            {
                state.SetState(false);
            }
        }
    }

    private void OnEnable()
    {
        // Replaces the serialized sound player with the one on this object each time the card is
        // enabled.
        clickSoundPlayer = GetComponent<FmodSoundEventPlayer>();
        LocalizationSettings.SelectedLocaleChanged += OnSelectedLocaleChanged;
        // Before Setup has run, this call returns early because isConfigured is still false.
        RefreshLocalizedText();
    }

    public void Setup(TeamUnitBuffPreset preset, TeamUnitBuffPreset.Rarity rarity, string encodedWeaponMods, UIRandBuffSelectionPanel parent, HouseType buildingHouseType = HouseType.None, int buildingUniqueLevel = 0)
    {
        this.preset = preset;
        selectedRarity = rarity;
        // Null is stored as an empty string, so later DecodeMods calls and ActivatePreset receive
        // a string rather than null.
        _encodedWeaponMods = encodedWeaponMods ?? "";

        isConfigured = true;

        // Building buffs with a house type show that building's icon when the house database has
        // one; otherwise the preset icon is kept, and a null icon hides the image.
        Sprite iconSprite = preset.icon;
        if (preset.buffType == RandBuffType.Building && buildingHouseType != HouseType.None)
        {
            HouseStatsEntry buildingStats = Database.I?.HouseStatsDatabase?.GetStats(buildingHouseType);
            if (buildingStats?.icon != null)
            {
                iconSprite = buildingStats.icon;
            }
        }

        if (iconSprite == null)
        {
            iconImage.gameObject.SetActive(false);
        }
        else
        {
            iconImage.gameObject.SetActive(true);
            iconImage.sprite = iconSprite;
        }

        RefreshLocalizedText();

        parentPanel = parent;
        statesContainer.SetState(preset.buffType, rarity);
        cardDescriptionContainer?.SetupDescriptions(preset, rarity, _encodedWeaponMods);

        // Building unique levels 5, 10 and 15 mark a community task card. With level 10, the
        // rarity visuals and markers are hidden, the unique background and frame show, and only
        // the level 10 icon is on. Any other level, including 0, keeps the normal rarity look.
        var isCommunityTaskBuffType = buildingUniqueLevel is 5 or 10 or 15;
        
        if (isCommunityTaskBuffType)
        {
            rarityStatesContainer.DisableAll();
        }
        else
        {
            rarityStatesContainer.SetState(rarity);
        }
        
        buildingUniqueBG?.SetActive(isCommunityTaskBuffType);
        buildingUniqueFrame?.SetActive(isCommunityTaskBuffType);

        buildingLevel5icon?.SetActive(buildingUniqueLevel == 5);
        buildingLevel10icon?.SetActive(buildingUniqueLevel == 10);
        buildingLevel15icon?.SetActive(buildingUniqueLevel == 15);
        
        rarityMarkers?.SetActive(!isCommunityTaskBuffType);
        
        // Resets interaction state so a reused card waits for PlayAppear before reacting to hover
        // or focus.
        _isReadyForInteraction = false;
        _isHovered = false;
        _isDisappearing = false;
        _appearTriggeredTime = float.MaxValue;
        gameObject.SetActive(true);
    }

    /// <summary>
    /// Opens the card for interaction and starts the 0.6 s lock checked in Update. If the pointer
    /// or selection was already on the card, Select plays one frame later, after checking that
    /// focus has not left.
    /// </summary>
    public void PlayAppear()
    {
        _isReadyForInteraction = true;
        _isDisappearing = false;
        _appearTriggeredTime = Time.unscaledTime;
        animator?.SetTrigger(AnimAppear);

        if (_isHovered)
        {
            StartCoroutine(PlaySelectAfterFrame());
        }
    }

    private System.Collections.IEnumerator PlaySelectAfterFrame()
    {
        yield return null;
        if (_isHovered)
        {
            PlaySelect();
        }
    }

    /// <summary>
    /// Marks the card as disappearing so Update stops forcing its alpha.
    /// </summary>
    public void PlayDisappear()
    {
        _isDisappearing = true;
        animator?.SetTrigger(AnimDisappear);
    }

    public void PlaySelect()
    {
        animator?.SetTrigger(AnimSelect);
        selectFrame?.SetActive(true);
    }

    /// <summary>
    /// Plays on the chosen card; like PlayDisappear, it stops the alpha forcing in Update, and it
    /// also hides the select frame.
    /// </summary>
    public void PlaySelected()
    {
        _isDisappearing = true;
        animator?.SetTrigger(AnimSelected);
        selectFrame?.SetActive(false);
    }

    public void PlayUnselect()
    {
        animator?.SetTrigger(AnimUnselect);
        selectFrame?.SetActive(false);
    }

    private float _appearTriggeredTime = float.MaxValue;

    /// <summary>
    /// Once the card is interactive and more than 0.6 s of unscaled time has passed since
    /// PlayAppear, keeps the CanvasGroup alpha at 1 each frame until the card starts disappearing.
    /// For an appear at 10 s, forcing begins after 10.6 s, and unscaled time keeps this working
    /// when the time scale is 0.
    /// </summary>
    private void Update()
    {
        if (!_isReadyForInteraction || _isDisappearing)
        {
            return;
        }

        const float appearLockSeconds = 0.6f;
        if (Time.unscaledTime - _appearTriggeredTime <= appearLockSeconds)
        {
            return;
        }

        // The CanvasGroup is looked up lazily and cached; without one, Update does nothing.
        if (_canvasGroup == null)
        {
            _canvasGroup = GetComponent<CanvasGroup>();
            if (_canvasGroup == null)
            {
                return;
            }
        }

        if (_canvasGroup.alpha < 1f)
        {
            _canvasGroup.alpha = 1f;
        }
    }

    /// <summary>
    /// Hover is recorded even while the card is not ready, so PlayAppear can still play Select for
    /// a pointer that arrived earlier.
    /// </summary>
    public void OnPointerEnter(PointerEventData eventData)
    {
        _isHovered = true;
        if (!_isReadyForInteraction)
        {
            return;
        }
        PlaySelect();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        _isHovered = false;
        if (!_isReadyForInteraction)
        {
            return;
        }
        PlayUnselect();
    }

    public void OnSelect(BaseEventData eventData)
    {
        _isHovered = true;
        if (!_isReadyForInteraction)
        {
            return;
        }
        PlaySelect();
    }

    public void OnDeselect(BaseEventData eventData)
    {
        _isHovered = false;
        if (!_isReadyForInteraction)
        {
            return;
        }
        PlayUnselect();
    }

    /// <summary>
    /// Passes this card along with its preset, rarity and encoded modifiers; parentPanel is
    /// assigned in Setup, which must have run first.
    /// </summary>
    public void OnClick()
    {
        clickSoundPlayer?.PlayManual();
        parentPanel.ActivatePreset(preset, selectedRarity, _encodedWeaponMods, this);
    }

    /// <summary>
    /// Unsubscribes to match the subscription in OnEnable, so disabled cards ignore locale changes.
    /// </summary>
    private void OnDisable()
    {
        LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
    }

    private void OnSelectedLocaleChanged(UnityEngine.Localization.Locale locale)
    {
        RefreshLocalizedText();
    }

    /// <summary>
    /// Rebuilds name, description and buff type text in the current locale. Random weapon cards
    /// describe their decoded modifiers when there are any and fall back to the rarity description
    /// otherwise; other presets show the rarity description with underscores turned into spaces.
    /// </summary>
    private void RefreshLocalizedText()
    {
        if (!isConfigured || preset == null)
        {
            return;
        }

        if (nameText != null)
        {
            nameText.text = preset.GetLocalizedName();
        }

        if (descriptionText != null)
        {
            if (preset is RandomWeaponStatLevelPreset randPreset)
            {
                var mods = randPreset.DecodeMods(_encodedWeaponMods);
                descriptionText.text = mods.Count > 0
                    ? randPreset.GetDescriptionForMods(mods)
                    : randPreset.GetDescription(selectedRarity);
            }
            else
            {
                descriptionText.text = preset.GetDescription(selectedRarity).Replace("_", " ");
            }
        }

        if (buffTypeText != null)
        {
            buffTypeText.text = preset.GetLocalizedBuffType();
        }
    }
}
