/*
 * Rebuilds the local team's item icons each time that team's buffs change. It destroys the current
 * children, counts identical item presets in the list while skipping other buff types, and creates
 * one icon per distinct preset with its count.
 */
using System.Collections.Generic;
using UnityEngine;

public class UIItemsPanel : MonoBehaviour
{
    [SerializeField] private UIItemIcon itemIconPrefab;

    private void OnEnable()
    {
        TeamUnitBuffPresetService.OnTeamBuffsChanged += HandleTeamBuffsChanged;
    }

    private void OnDisable()
    {
        TeamUnitBuffPresetService.OnTeamBuffsChanged -= HandleTeamBuffsChanged;
    }

    private void HandleTeamBuffsChanged(PlayerTeam team, IReadOnlyList<TeamUnitBuffPreset> list)
    {
        if (team != PlayerGameDataManager.I.localPlayerTeam)
            return;

        // Destroy takes effect at the end of the frame, so the old icons stay children until then.
        foreach (Transform card in transform)
            Destroy(card.gameObject);

        // Presets are counted by dictionary key equality; a list [A, A, B] gives A: 2 and B: 1,
        // shown as an "x2" icon and an icon with no label.
        Dictionary<ItemBuffPreset, int> countedBuffs = new Dictionary<ItemBuffPreset, int>();
       
        foreach (TeamUnitBuffPreset baseBuff in list)
        {
            if (baseBuff is not ItemBuffPreset)
                continue;

            ItemBuffPreset buff = (ItemBuffPreset)baseBuff;
            
            if (countedBuffs.ContainsKey(buff))
            {
                countedBuffs[buff]++;
            }
            else
            {
                countedBuffs[buff] = 1;
            }
        }

        foreach (var countedBuffKeyValuePair in countedBuffs)
        {
            ItemBuffPreset buff = countedBuffKeyValuePair.Key;
            int quantity = countedBuffKeyValuePair.Value; 
            
            UIItemIcon itemSlot = Instantiate(itemIconPrefab, transform);
            itemSlot.Setup(buff, quantity);
        }
    }
}
