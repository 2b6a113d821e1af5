using System;
using UnityEngine.UI;

/// <summary>
/// Связывает id вкладки с её кнопкой.
/// </summary>
[Serializable]
public class UISettingsTabButtonEntry
{
    public string tabId;
    public Button button;
}
