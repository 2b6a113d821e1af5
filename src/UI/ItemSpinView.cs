/*
 * Shows one item card: Setup copies a preset's icon, localized name, rarity-based description and
 * rarity into the card, then shows only that rarity's background, frame and indicator.
 * SetSelectedGlowActive turns the highlight on or off: the win frame, the description text, and
 * the selected frame and glow for the stored rarity. OnEnable turns the highlight off, so a card
 * that becomes active starts unhighlighted. The selectedRarity set by Setup drives both the
 * background and the highlight, so Setup should run before the highlight is turned on.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Вешать на префаб карточки предмета (слот в ItemSpinView).
/// </summary>
public class ItemSpinView : MonoBehaviour
{
    /// <summary>
    /// The preset passed to the last Setup call, left public for other code to read.
    /// </summary>
    public ItemBuffPreset preset;
    /// <summary>
    /// Copied from preset.rarity in Setup; picks both the background set and the highlight objects.
    /// </summary>
    public TeamUnitBuffPreset.Rarity selectedRarity;

    [SerializeField] private Image      iconImage;
    [SerializeField] private TextMeshProUGUI nameText;
    [SerializeField] private TextMeshProUGUI descriptionText;

    /// <summary>
    /// Each rarity from Uncommon to Legendary has its own background, frame and indicator.
    /// </summary>
    [SerializeField] private GameObject     uncommonRarityBackground;
    [SerializeField] private GameObject     uncommonRarityFrame; 
    [SerializeField] private GameObject     uncommonRarityIndicator;
    
    [SerializeField] private GameObject     rareRarityBackground;
    [SerializeField] private GameObject     rareRarityFrame; 
    [SerializeField] private GameObject     rareRarityIndicator;
        
    [SerializeField] private GameObject     epicRarityBackground; 
    [SerializeField] private GameObject     epicRarityFrame; 
    [SerializeField] private GameObject     epicRarityIndicator;   
    
    [SerializeField] private GameObject     legendaryRarityBackground;
    [SerializeField] private GameObject     legendaryRarityFrame; 
    [SerializeField] private GameObject     legendaryRarityIndicator; 
    
    /// <summary>
    /// The objects named "common" here are the ones shown for Uncommon rarity.
    /// </summary>
    [Header("Glows on selection")]
    [SerializeField] private GameObject     commonRarityGlow;
    [SerializeField] private GameObject     rareRarityGlow;
    [SerializeField] private GameObject     epicRarityGlow;
    [SerializeField] private GameObject     legendaryRarityGlow;
    
    [SerializeField] private GameObject     commonSelectedFrame; 
    [SerializeField] private GameObject     rareSelectedFrame; 
    [SerializeField] private GameObject     epicSelectedFrame; 
    [SerializeField] private GameObject     legendarySelectedFrame; 
    /// <summary>
    /// Shown on any highlighted card, whatever its rarity.
    /// </summary>
    [SerializeField] private GameObject     winFrame;
    
    void OnEnable()
    {
        SetSelectedGlowActive(false);
    }

    /// <summary>
    /// The preset must not be null, because its fields are read with no check.
    /// </summary>
    public void Setup(ItemBuffPreset preset)
    {
        this.preset = preset;
        
        selectedRarity = preset.rarity;
    
        // With no icon, the image object is hidden rather than shown empty.
        if (preset.icon == null)
            iconImage.gameObject.SetActive(false);
        else
        {
            iconImage.gameObject.SetActive(true);
            iconImage.sprite = preset.icon;
        }

        nameText.text        = preset.GetLocalizedName();
        // The description text depends on the rarity, so it is read after selectedRarity is set.
        descriptionText.text = preset.GetDescription( selectedRarity );
        
        UpdateBackgroundByRarity();
        
        // If the card was inactive, this call runs OnEnable, which hides the description text
        // until the card is highlighted.
        gameObject.SetActive(true);
    }
    
    void UpdateBackgroundByRarity()
    {
        // All twelve objects are turned off first, so a card reused for a new preset keeps nothing
        // from its old rarity.
        uncommonRarityBackground.SetActive(false);
        uncommonRarityFrame.SetActive(false);
        uncommonRarityIndicator.SetActive(false);
        
        rareRarityBackground.SetActive(false);
        rareRarityFrame.SetActive(false);
        rareRarityIndicator.SetActive(false);
        
        epicRarityBackground.SetActive(false);
        epicRarityFrame.SetActive(false);
        epicRarityIndicator.SetActive(false);
        
        legendaryRarityBackground.SetActive(false);
        legendaryRarityFrame.SetActive(false);
        legendaryRarityIndicator.SetActive(false);
        
        // A rarity with no case here leaves every background, frame and indicator hidden.
        switch ( selectedRarity )
        {
            case TeamUnitBuffPreset.Rarity.Uncommon:
                uncommonRarityBackground.SetActive(true);
                uncommonRarityFrame.SetActive(true);
                uncommonRarityIndicator.SetActive(true);
                break;
            
            case TeamUnitBuffPreset.Rarity.Rare:
                rareRarityBackground.SetActive(true);
                rareRarityFrame.SetActive(true);
                rareRarityIndicator.SetActive(true);
                break;
            
            case TeamUnitBuffPreset.Rarity.Epic:
                epicRarityBackground.SetActive(true);
                epicRarityFrame.SetActive(true);
                epicRarityIndicator.SetActive(true);
                break;
            
            case TeamUnitBuffPreset.Rarity.Legendary:
                legendaryRarityBackground.SetActive(true);
                legendaryRarityFrame.SetActive(true);
                legendaryRarityIndicator.SetActive(true);
                break;
        }
    }

    /// <summary>
    /// When isActive is false, every object here is turned off; when true, only the pair that
    /// matches selectedRarity is shown.
    /// </summary>
    public void SetSelectedGlowActive(bool isActive)
    {
        winFrame.SetActive(isActive);
        descriptionText.gameObject.SetActive(isActive);
        
        // For example, an Epic card with isActive true shows only epicSelectedFrame among the four
        // frames.
        commonSelectedFrame.gameObject.SetActive((isActive) && (selectedRarity == TeamUnitBuffPreset.Rarity.Uncommon));
        rareSelectedFrame.gameObject.SetActive((isActive) && (selectedRarity == TeamUnitBuffPreset.Rarity.Rare));
        epicSelectedFrame.gameObject.SetActive((isActive) && (selectedRarity == TeamUnitBuffPreset.Rarity.Epic));
        legendarySelectedFrame.gameObject.SetActive((isActive) && (selectedRarity == TeamUnitBuffPreset.Rarity.Legendary));
        
        commonRarityGlow.gameObject.SetActive((isActive) && (selectedRarity == TeamUnitBuffPreset.Rarity.Uncommon));
        rareRarityGlow.gameObject.SetActive((isActive) && (selectedRarity == TeamUnitBuffPreset.Rarity.Rare));
        epicRarityGlow.gameObject.SetActive((isActive) && (selectedRarity == TeamUnitBuffPreset.Rarity.Epic));
        legendaryRarityGlow.gameObject.SetActive((isActive) && (selectedRarity == TeamUnitBuffPreset.Rarity.Legendary));
    }
}
