/*
 * Switches a collectable entry's visuals, picking background, frame and marker objects by entry
 * type and, for artifacts, by rarity. Apply always hides every object first and then enables one
 * set, so the result does not depend on the previous call. Non-artifact types show the common
 * frame with a type background, while artifacts take their whole look from rarity.
 */
using UnityEngine;

public class UICollectableEntryState : MonoBehaviour
{
    [SerializeField] private GameObject weaponBG;
    [SerializeField] private GameObject passiveBG;
    [SerializeField] private GameObject factionBG;
    [SerializeField] private GameObject skinBG;
    [SerializeField] private GameObject artifactBGUncommon;
    [SerializeField] private GameObject artifactBGRare;
    [SerializeField] private GameObject artifactBGEpic;
    [SerializeField] private GameObject artifactBGLegendary;
    /// <summary>
    /// commonFrame serves every non-artifact type and Common artifacts; the other frames appear
    /// only on artifacts of their rarity.
    /// </summary>
    [SerializeField] private GameObject commonFrame;
    [SerializeField] private GameObject uncommonFrame;
    [SerializeField] private GameObject rareFrame;
    [SerializeField] private GameObject epicFrame;
    [SerializeField] private GameObject legendaryFrame;
    [SerializeField] private GameObject artifactUncommonMarker;
    [SerializeField] private GameObject artifactRareMarker;
    [SerializeField] private GameObject artifactEpicMarker;
    [SerializeField] private GameObject artifactLegendaryMarker;

    /// <summary>
    /// rarity is read only when type is Artifact and defaults to Common.
    /// </summary>
    public void Apply(CollectableEntryType type, TeamUnitBuffPreset.Rarity rarity = TeamUnitBuffPreset.Rarity.Common)
    {
        DisableAll();

        // Returning early keeps artifacts from also getting the common frame enabled below.
        if (type == CollectableEntryType.Artifact)
        {
            ApplyArtifact(rarity);
            return;
        }

        commonFrame?.SetActive(true);

        // Any other type is left with only the common frame.
        switch (type)
        {
            case CollectableEntryType.Weapon:  weaponBG?.SetActive(true);  break;
            case CollectableEntryType.Tome:    passiveBG?.SetActive(true); break;
            case CollectableEntryType.Faction: factionBG?.SetActive(true); break;
            case CollectableEntryType.Skin:    skinBG?.SetActive(true);    break;
        }
    }

    private void ApplyArtifact(TeamUnitBuffPreset.Rarity rarity)
    {
        switch (rarity)
        {
            // Common artifacts borrow the Tome background and get no marker; each higher rarity
            // shows its own background, frame and marker.
            case TeamUnitBuffPreset.Rarity.Common:
                passiveBG?.SetActive(true);
                commonFrame?.SetActive(true);
                break;
            case TeamUnitBuffPreset.Rarity.Uncommon:
                artifactBGUncommon?.SetActive(true);
                uncommonFrame?.SetActive(true);
                artifactUncommonMarker?.SetActive(true);
                break;
            case TeamUnitBuffPreset.Rarity.Rare:
                artifactBGRare?.SetActive(true);
                rareFrame?.SetActive(true);
                artifactRareMarker?.SetActive(true);
                break;
            case TeamUnitBuffPreset.Rarity.Epic:
                artifactBGEpic?.SetActive(true);
                epicFrame?.SetActive(true);
                artifactEpicMarker?.SetActive(true);
                break;
            case TeamUnitBuffPreset.Rarity.Legendary:
                artifactBGLegendary?.SetActive(true);
                legendaryFrame?.SetActive(true);
                artifactLegendaryMarker?.SetActive(true);
                break;
        }
    }

    /// <summary>
    /// Has to cover every object that Apply can enable; one missing here would stay on after a
    /// later Apply with a different type or rarity.
    /// </summary>
    private void DisableAll()
    {
        weaponBG?.SetActive(false);
        passiveBG?.SetActive(false);
        factionBG?.SetActive(false);
        skinBG?.SetActive(false);
        artifactBGUncommon?.SetActive(false);
        artifactBGRare?.SetActive(false);
        artifactBGEpic?.SetActive(false);
        artifactBGLegendary?.SetActive(false);
        commonFrame?.SetActive(false);
        uncommonFrame?.SetActive(false);
        rareFrame?.SetActive(false);
        epicFrame?.SetActive(false);
        legendaryFrame?.SetActive(false);
        artifactUncommonMarker?.SetActive(false);
        artifactRareMarker?.SetActive(false);
        artifactEpicMarker?.SetActive(false);
        artifactLegendaryMarker?.SetActive(false);
    }
}
