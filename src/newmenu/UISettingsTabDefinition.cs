/*
 * Serializable tab: an id matched against tab buttons, a label, and the setting definitions
 * spawned for it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[Serializable]
public class UISettingsTabDefinition
{
    public string tabId = "tab";
    public string tabLabel = "Tab";
    public List<UISettingDefinition> definitions = new List<UISettingDefinition>();
}
