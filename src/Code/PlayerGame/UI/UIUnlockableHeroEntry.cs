/*
 * Hero collection entry that marks skin entries and, while locked, shows the hero icon as a black
 * silhouette and hides rarity markers.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIUnlockableHeroEntry : UIUnlockableEntry
{
    [SerializeField] private GameObject skinMark;

    protected override void OnInitialized(ContentEntry entry)
    {
        skinMark.SetActive(entry.EntryType == CollectableEntryType.Skin);
    }
    
    protected override void RefreshLockedVisuals(bool opened)
    {
        if (_iconImage != null)
        {
            // Locked entries use a black, fully-opaque silhouette of the hero icon.
            _iconImage.color = opened ? Color.white : Color.black;
        }

        if (_rarityMarkers != null)
        {
            // Rarity markers appear only once the entry is opened.
            _rarityMarkers.SetActive(opened);
        }
    }

}
