/*
 * Each time the panel is enabled it rebuilds its buttons, one per preset returned by the preset
 * service. The previous buttons are destroyed first, so repeated enables never stack duplicates.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Serialization;

public class UIDebugModifierPanel : MonoBehaviour
{
    [SerializeField] private UIDebugModifierButton buttonPrefab;

    [SerializeField] private Transform contentParent;

    private List<UIDebugModifierButton> buttons = new List<UIDebugModifierButton>();
    private List<TeamUnitBuffPreset> presets = new List<TeamUnitBuffPreset>();

    private void OnEnable()
    {
        CreateButtons();
    }

    public void CreateButtons()
    {
        presets = TeamUnitBuffPresetService.I.GetAllPresets();
        ClearButtons();

        for (int i = 0; i < presets.Count; i++)
        {
            var button = GameObject.Instantiate<UIDebugModifierButton>(buttonPrefab,contentParent);
            button.Setup(presets[i]);
            buttons.Add(button);
        }
    }

    private void ClearButtons()
    {
        for (int i = 0; i < buttons.Count; i++)
        {
            // Destruction happens later in the frame, while the list itself is cleared at once
            // below.
            GameObject.Destroy(buttons[i].gameObject);
        }
        buttons.Clear();
    }
}
