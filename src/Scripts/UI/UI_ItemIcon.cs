/*
 * Fills one item icon from a preset: sets the sprite, shows an "xN" label and its background only
 * for counts above one, tints the background by rarity, then activates the icon.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIItemIcon : MonoBehaviour
{
    [SerializeField] private ItemBuffPreset itemBuffPreset;
    [SerializeField] private Image iconImage;
    [SerializeField] private TextMeshProUGUI quantityText;
    [SerializeField] private GameObject textBackground;
    [SerializeField] private Image backgroundImage;
    [SerializeField] private Color commonBackgroundColor;
    [SerializeField] private Color rareBackgroundColor;
    [SerializeField] private Color epicBackgroundColor;
    [SerializeField] private Color legendaryBackgroundColor;

    public void Setup(ItemBuffPreset preset, int quantity)
    {
        itemBuffPreset = preset;
        iconImage.sprite = itemBuffPreset.icon;
        
        // A quantity of 1, 0 or less gives an empty label and hides the label's background.
        if (quantity > 1)
            quantityText.text = "x" + quantity;
        else
            quantityText.text = "";
        
        textBackground.SetActive(quantity > 1);
        
        if (backgroundImage)
        {
            // Common and Uncommon share one colour; any other rarity leaves the background colour
            // as it was.
            switch (itemBuffPreset.rarity)
            {
                case TeamUnitBuffPreset.Rarity.Common:
                case TeamUnitBuffPreset.Rarity.Uncommon:
                    backgroundImage.color = commonBackgroundColor;
                    break;
                case TeamUnitBuffPreset.Rarity.Rare:
                    backgroundImage.color = rareBackgroundColor;
                    break;
                case TeamUnitBuffPreset.Rarity.Epic:
                    backgroundImage.color = epicBackgroundColor;
                    break;
                case TeamUnitBuffPreset.Rarity.Legendary:
                    backgroundImage.color = legendaryBackgroundColor;
                    break;
            }
        }

        gameObject.SetActive(true);
    }
}
