using UnityEngine;

/// <summary>
/// Scene service of the tutorial. While the tutorial runs (isActive), the buff-card panel hands out
/// no bonus rerolls, skips or bans.
/// </summary>
public class TutorialManager : MonoBehaviour, IService
{
    /// <summary>
    /// Looked up through the ServiceLocator on every access; nothing is cached here.
    /// </summary>
    public static TutorialManager I => ServiceLocator.I.GetService<TutorialManager>();

    [Tooltip("True while the tutorial is running")]
    public bool isActive;
}
