using UnityEngine;

/// <summary>
/// this object will NOT be activated if current version is a demo version
/// </summary>
public class DemoExcludeObject : MonoBehaviour
{
    [SerializeField] private bool disableInFullMode;
    /// <summary>
    /// This runs on every enable. With no ConfigManager instance, neither branch fires and the
    /// object stays active.
    /// </summary>
    private void OnEnable()
    {
        if (ConfigManager.I && ConfigManager.I.IsInDemoMode && !disableInFullMode)
        {
            gameObject.SetActive(false);
            return;
        }

        if (disableInFullMode && ConfigManager.I && !ConfigManager.I.IsInDemoMode)
        {
            gameObject.SetActive(false);
            return;
        }
    }
}
