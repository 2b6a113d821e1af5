/*
 * Shows a team's selected buff presets as up to four weapon icons and four passive icons, each
 * with a stack count, and marks the third and fourth slot of each row as locked or unlocked. A
 * local-player panel reads its unlock levels once in Start from the local bonus repository. Any
 * other panel gets them from SetTargetTeam and later from the bonus-flag event. Whenever the buff
 * service reports a team-buffs change, or SetTargetTeam pulls the current list,
 * HandleTeamBuffsChanged groups the presets and writes them into the slots, using the unlock
 * booleans that the other methods keep up to date.
 */
using System.Collections.Generic;
using UnityEngine;

public class UIBuffPresetPanelController : MonoBehaviour
{
    /// <summary>
    /// When set, the panel follows the local player's team and unlock levels, and it ignores the
    /// team field and bonus-flag events.
    /// </summary>
    [SerializeField] private bool localPlayer;
    [Tooltip("Игнорируется если флаг локального игрока")]
    [SerializeField] private PlayerTeam team;
    [SerializeField] private UIBuffPresetVision buffWeapon1;
    [SerializeField] private UIBuffPresetVision buffWeapon2;
    [SerializeField] private UIBuffPresetVision buffWeapon3;
    [SerializeField] private UIBuffPresetVision buffWeapon4;
    [SerializeField] private UIBuffPresetVision buffPassive1;
    [SerializeField] private UIBuffPresetVision buffPassive2;
    [SerializeField] private UIBuffPresetVision buffPassive3;
    [SerializeField] private UIBuffPresetVision buffPassive4;

    /// <summary>
    /// Unlock state of the optional third and fourth slots; ApplySlotVisibility shows it as lock
    /// icons, and HandleTeamBuffsChanged leaves locked slots untouched.
    /// </summary>
    private bool _hasWeaponSlot3;
    private bool _hasWeaponSlot4;
    private bool _hasPassiveSlot3;
    private bool _hasPassiveSlot4;

    private void Start()
    {
        // Panels for other players get their unlock state from SetTargetTeam and
        // HandleBonusFlagsChanged instead.
        if (!localPlayer)
            return;

        int weaponSlotLevel = LocalBonusRepository.I.GetLevel("Bonus_WeaponSlot");
        int boostSlotLevel = LocalBonusRepository.I.GetLevel("Bonus_BoostSlot");
        // Level 0 unlocks no extra slot, level 1 unlocks the third slot, and level 2 or more
        // unlocks both the third and the fourth.
        _hasWeaponSlot3 = weaponSlotLevel >= 1;
        _hasWeaponSlot4 = weaponSlotLevel >= 2;
        _hasPassiveSlot3 = boostSlotLevel >= 1;
        _hasPassiveSlot4 = boostSlotLevel >= 2;

        ApplySlotVisibility();
    }

    private void ApplySlotVisibility()
    {
        buffWeapon3.SetLockState(!_hasWeaponSlot3);
        buffWeapon4.SetLockState(!_hasWeaponSlot4);
        buffPassive3.SetLockState(!_hasPassiveSlot3);
        buffPassive4.SetLockState(!_hasPassiveSlot4);
    }

    private void OnEnable()
    {
        TeamUnitBuffPresetService.OnTeamBuffsChanged += HandleTeamBuffsChanged;

        if (!localPlayer)
        {
            // Only panels for other teams listen for bonus flags; the local panel's levels come
            // from the repository in Start.
            TeamUnitBuffPresetService.OnBonusFlagsChanged += HandleBonusFlagsChanged;
        }
    }

    private void OnDisable()
    {
        TeamUnitBuffPresetService.OnTeamBuffsChanged -= HandleTeamBuffsChanged;

        if (!localPlayer)
        {
            TeamUnitBuffPresetService.OnBonusFlagsChanged -= HandleBonusFlagsChanged;
        }
    }

    public void SetTargetTeam(PlayerTeam playerTeam)
    {
        team = playerTeam;
        // Reads the unlock state first so that the buff refresh below places icons against the new
        // team's slots.
        var service = TeamUnitBuffPresetService.I;
        _hasWeaponSlot3 = service.HasWeaponSlot3(team);
        _hasWeaponSlot4 = service.HasWeaponSlot4(team);
        _hasPassiveSlot3 = service.HasPassiveSlot3(team);
        _hasPassiveSlot4 = service.HasPassiveSlot4(team);
        ApplySlotVisibility();
        RefreshCurrentTeamBuffs();
    }

    private void HandleBonusFlagsChanged(PlayerTeam changedTeam, byte newFlags)
    {
        if (changedTeam != team)
            return;

        // The low two bits hold the weapon-slot level and the next two hold the boost-slot level.
        // For example, flags 6 (binary 0110) give weapon level 2, which unlocks weapon slots 3 and
        // 4, and boost level 1, which unlocks only passive slot 3.
        int weaponSlotLevel = newFlags & 0x3;
        int boostSlotLevel = (newFlags >> 2) & 0x3;
        _hasWeaponSlot3 = weaponSlotLevel >= 1;
        _hasWeaponSlot4 = weaponSlotLevel >= 2;
        _hasPassiveSlot3 = boostSlotLevel >= 1;
        _hasPassiveSlot4 = boostSlotLevel >= 2;
        ApplySlotVisibility();
    }

    private void RefreshCurrentTeamBuffs()
    {
        var presets = TeamUnitBuffPresetService.I.GetTeamSelectedBuffs(team);
        HandleTeamBuffsChanged(team, presets);
    }

    private void HandleTeamBuffsChanged(PlayerTeam team, IReadOnlyList<TeamUnitBuffPreset> presets)
    {
        // The parameter team shadows the field; a local panel matches the local player's team, and
        // any other panel matches this.team.
        if (localPlayer)
        {
            if (team != PlayerGameDataManager.I.localPlayerTeam)
                return;
        }
        else
        {
            if (team != this.team)
                return;
        }

        var weaponCounts = new Dictionary<WeaponType, int>();
        var weaponSprites = new Dictionary<WeaponType, Sprite>();
        var passiveCounts = new Dictionary<string, int>();
        var passiveSprites = new Dictionary<string, Sprite>();

        // Groups presets into one icon per weapon type or per passive SystemId, counting how many
        // presets share a key and keeping the icon of the first one seen.
        foreach (var preset in presets)
        {
            // Shrine modifiers and item buffs get no slot.
            if (preset.isShrineModifier)
                continue;

            if (preset is ItemBuffPreset)
                continue;

            if (preset is TeamUnitWeaponUnlockPreset weaponUnlock)
            {
                WeaponType w = weaponUnlock.weaponToUnlock;
                weaponCounts.TryGetValue(w, out int c);
                weaponCounts[w] = c + 1;
                if (!weaponSprites.ContainsKey(w))
                    weaponSprites[w] = preset.icon;
            }
            else if (preset is TeamUnitWeaponStatLevelPreset weaponStatLevel)
            {
                WeaponType w = weaponStatLevel.weaponType;
                weaponCounts.TryGetValue(w, out int c);
                weaponCounts[w] = c + 1;
                if (!weaponSprites.ContainsKey(w))
                    weaponSprites[w] = preset.icon;
            }
            else if (preset is RandomWeaponStatLevelPreset randomWeaponStatLevel)
            {
                WeaponType w = randomWeaponStatLevel.weaponType;
                weaponCounts.TryGetValue(w, out int c);
                weaponCounts[w] = c + 1;
                if (!weaponSprites.ContainsKey(w))
                    weaponSprites[w] = preset.icon;
            }
            else
            {
                // Every preset that is not one of the three weapon kinds counts as a passive,
                // keyed by its SystemId.
                string sys = preset.SystemId;
                passiveCounts.TryGetValue(sys, out int c);
                passiveCounts[sys] = c + 1;
                if (!passiveSprites.ContainsKey(sys))
                    passiveSprites[sys] = preset.icon;
            }
        }

        int wi = 0;
        // weapons
        foreach (var kv in weaponCounts)
        {
            // Groups map to slots by position. Index 2 or 3 gives null when that slot is locked,
            // and index 4 and above always gives null, so those groups are not shown. The index
            // still advances, so a locked third slot does not move the fourth group into it.
            UIBuffPresetVision slot = wi == 0 ? buffWeapon1 : wi == 1 ? buffWeapon2 : wi == 2 ? (_hasWeaponSlot3 ? buffWeapon3 : null) : wi == 3 ? (_hasWeaponSlot4 ? buffWeapon4 : null) : null;
            weaponSprites.TryGetValue(kv.Key, out Sprite icon);
            if (slot == null) { wi++; continue; }
            slot.Setup(icon, kv.Value);
            wi++;
        }
        // clear remaining weapon slots
        for (int i = weaponCounts.Count; i < 4; i++)
        {
            // With four or more weapon groups this loop does not run; a locked third or fourth
            // slot maps to null and is not cleared.
            UIBuffPresetVision slot = i == 0 ? buffWeapon1 : i == 1 ? buffWeapon2 : i == 2 ? (_hasWeaponSlot3 ? buffWeapon3 : null) : (_hasWeaponSlot4 ? buffWeapon4 : null);
            if (slot == null) continue;
            slot.Clear();
        }

        // passives
        int pi = 0;
        foreach (var kv in passiveCounts)
        {
            // Uses the same positional mapping as the weapon row, applied to passive groups and
            // the passive unlock flags.
            UIBuffPresetVision slot = pi == 0 ? buffPassive1 : pi == 1 ? buffPassive2 : pi == 2 ? (_hasPassiveSlot3 ? buffPassive3 : null) : pi == 3 ? (_hasPassiveSlot4 ? buffPassive4 : null) : null;
            passiveSprites.TryGetValue(kv.Key, out Sprite icon);
            if (slot == null) { pi++; continue; }
            slot.Setup(icon, kv.Value);
            pi++;
        }
        // clear remaining passive slots
        for (int i = passiveCounts.Count; i < 4; i++)
        {
            // A locked passive slot maps to null and is skipped here, just as in the weapon row.
            UIBuffPresetVision slot = i == 0 ? buffPassive1 : i == 1 ? buffPassive2 : i == 2 ? (_hasPassiveSlot3 ? buffPassive3 : null) : (_hasPassiveSlot4 ? buffPassive4 : null);
            if (slot == null) continue;
            slot.Clear();
        }
    }
}
