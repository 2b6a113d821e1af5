/*
 * Button that shows a buff preset's name and, when clicked, asks the server to apply that preset
 * to the local player's team.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIDebugModifierButton : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI label;

    [SerializeField] private TeamUnitBuffPreset BuffPreset;

    public void Setup(TeamUnitBuffPreset buffPreset)
    {
        BuffPreset = buffPreset;
        label.text = buffPreset.name;
        gameObject.SetActive(true);
    }

    public void OnClick()
    {
        // Always requests Common rarity and passes an empty string as the last argument.
        TeamUnitBuffPresetService.I.ApplyPresetForTeamServerRpc(PlayerGameDataManager.I.localPlayerTeam,BuffPreset.SystemId, TeamUnitBuffPreset.Rarity.Common, "");
    }
}
