/*
 * Holds the project's list of FactionDefinition assets and decides which faction and skin a player
 * may pick, given an unlock repository and whether demo mode is on.
 * TryResolveSelectableFactionAndSkin turns preferred indices into valid ones using
 * IsFactionSelectable and the faction's skin lists. The demo methods toggle one faction's
 * ExcludeInDemo flag and keep that choice in PlayerPrefs.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[CreateAssetMenu(fileName = "FactionsAsset", menuName = "Torreto/Factions/Factions Asset")]
public class FactionsAsset : ScriptableObject
{
    public const string DefaultResourcesPath = "Data/FactionsAsset";

    [Tooltip("Список фракций проекта.")]
    public List<FactionDefinition> factions = new List<FactionDefinition>();

    private const string DemoFactionUnlockedPrefsKey = "Demo_FactionUnlocked";

    public FactionDefinition demoFactionToUnlock;

    /// <summary>
    /// Returns the first entry with a matching factionId, whether playable or not, or null when
    /// none matches.
    /// </summary>
    public FactionDefinition GetFactionDefinition(string id)
    {
        return factions.FirstOrDefault(t => t.factionId == id);
    }

    /// <summary>
    /// Checks run in order. A null or non-playable faction fails first. Demo mode then decides by
    /// ExcludeInDemo alone and ignores unlock conditions. Outside demo mode, a faction with a
    /// condition needs a non-null repository that meets it.
    /// </summary>
    public bool IsFactionSelectable(FactionDefinition faction, IUnlockRepository unlockRepository, bool isDemoMode)
    {
        if (faction == null || !faction.isPlayable)
        {
            return false;
        }

        if (isDemoMode)
        {
            return !faction.ExcludeInDemo;
        }

        if (faction.unlockCondition == null)
        {
            return true;
        }

        return unlockRepository != null && faction.unlockCondition.IsMet(unlockRepository);
    }

    /// <summary>
    /// Returns false only when the list is empty or holds no playable faction. Example with three
    /// factions and preferredFactionIndex 5: the index is out of range, so the scan picks the first
    /// selectable faction, and if none is selectable, the fallback below picks the first playable
    /// one.
    /// </summary>
    public bool TryResolveSelectableFactionAndSkin(int preferredFactionIndex, int preferredSkinIndex, IUnlockRepository unlockRepository, bool isDemoMode, out int resolvedFactionIndex, out int resolvedSkinIndex)
    {
        resolvedFactionIndex = -1;
        resolvedSkinIndex = 0;

        if (factions == null || factions.Count == 0)
        {
            return false;
        }

        if (preferredFactionIndex >= 0 && preferredFactionIndex < factions.Count && IsFactionSelectable(factions[preferredFactionIndex], unlockRepository, isDemoMode))
        {
            resolvedFactionIndex = preferredFactionIndex;
        }
        else
        {
            for (int i = 0; i < factions.Count; i++)
            {
                if (IsFactionSelectable(factions[i], unlockRepository, isDemoMode))
                {
                    resolvedFactionIndex = i;
                    break;
                }
            }
        }

        // Fallback: если все фракции скрыты unlock-условиями, берём первую playable фракцию.
        // Это нужно для проверки состояний в редакторе, когда реальные unlock-элементы ещё не реализованы.
        if (resolvedFactionIndex < 0)
        {
            for (int i = 0; i < factions.Count; i++)
            {
                if (factions[i] != null && factions[i].isPlayable)
                {
                    resolvedFactionIndex = i;
                    break;
                }
            }
        }

        if (resolvedFactionIndex < 0)
        {
            return false;
        }

        FactionDefinition faction = factions[resolvedFactionIndex];

        // In demo mode the skin is always the faction's default, whatever skin was preferred.
        if (isDemoMode)
        {
            resolvedSkinIndex = GetDefaultSkinIndex(faction);
            return true;
        }

        List<FactionSkinDefinition> unlocked = faction != null ? faction.GetUnlockedSkins(unlockRepository) : null;
        if (unlocked == null || unlocked.Count == 0)
        {
            resolvedSkinIndex = 0;
            return true;
        }

        List<FactionSkinDefinition> allSkins = faction.GetAllSkins();
        // Example: all skins are [A, B, C], unlocked skins are [C], and the preferred index is 1.
        // B is locked, so the result is C's index in the full list, which is 2.
        if (preferredSkinIndex >= 0 && preferredSkinIndex < allSkins.Count && unlocked.Contains(allSkins[preferredSkinIndex]))
        {
            resolvedSkinIndex = preferredSkinIndex;
            return true;
        }

        resolvedSkinIndex = allSkins.IndexOf(unlocked[0]);
        if (resolvedSkinIndex < 0)
        {
            resolvedSkinIndex = 0;
        }

        return true;
    }

    private static int GetDefaultSkinIndex(FactionDefinition faction)
    {
        if (faction == null)
        {
            return 0;
        }

        List<FactionSkinDefinition> skins = faction.GetAllSkins();
        if (skins == null || skins.Count == 0)
        {
            return 0;
        }

        if (faction.defaultSkin != null)
        {
            int idx = skins.IndexOf(faction.defaultSkin);
            if (idx >= 0) return idx;
        }

        return 0;
    }

    public void UnlockDemoFaction()
    {
        if (demoFactionToUnlock == null)
        {
            return;
        }

        // Changes the asset in memory and stores a flag, so that ApplySavedDemoUnlocks can restore
        // the unlock later. LockDemoFaction reverses both.
        demoFactionToUnlock.ExcludeInDemo = false;
        PlayerPrefs.SetInt(DemoFactionUnlockedPrefsKey, 1);
        PlayerPrefs.Save();
    }

    public void LockDemoFaction()
    {
        if (demoFactionToUnlock == null)
        {
            return;
        }

        demoFactionToUnlock.ExcludeInDemo = true;
        PlayerPrefs.DeleteKey(DemoFactionUnlockedPrefsKey);
        PlayerPrefs.Save();
    }

    public void ApplySavedDemoUnlocks()
    {
        if (demoFactionToUnlock == null)
        {
            return;
        }

        // Only ever clears ExcludeInDemo. With no saved flag, the asset keeps whatever value it
        // already has.
        if (PlayerPrefs.GetInt(DemoFactionUnlockedPrefsKey, 0) == 1)
        {
            demoFactionToUnlock.ExcludeInDemo = false;
        }
    }
}
