/*
 * Keeps a list of live bosses from BossModule spawn and defeat events and rebuilds the HP bar
 * display after each change. No bosses hides everything. One boss uses the single large bar. Two
 * or more use the multi-bar root, one slot per boss in list order, and bosses beyond the available
 * slots get no bar. Events are only handled while the component is enabled.
 */
using System.Collections.Generic;
using UnityEngine;

public class UIBossHPPanel : MonoBehaviour
{
    [SerializeField] private UIBossHPBar bossHPBar;
    [SerializeField] private GameObject multipleBossesHPPanelRoot;
    [SerializeField] private List<UIBossHPBar> multipleBossHPBars;
    /// <summary>
    /// Insertion order decides which multi-bar slot each boss gets.
    /// </summary>
    [SerializeField] private List<Unit> trackedBossUnits = new();

    private void OnEnable()
    {
        BossModule.OnBossSpawned += HandleBossSpawned;
        BossModule.OnBossDefeated += HandleBossDefeated;
    }

    private void OnDisable()
    {
        BossModule.OnBossSpawned -= HandleBossSpawned;
        BossModule.OnBossDefeated -= HandleBossDefeated;
    }

    private void HandleBossSpawned(Unit bossUnit)
    {
        if (bossUnit == null) return;

        // Duplicate spawn events for a boss already tracked cause no rebuild.
        if (trackedBossUnits.Contains(bossUnit))
        {
            return;
        }

        trackedBossUnits.Add(bossUnit);
        SetupHPBars();
    }

    private void HandleBossDefeated(Unit bossUnit)
    {
        if (bossUnit == null) return;

        // Remove returns false for untracked bosses, so their defeat events skip the rebuild.
        if (!trackedBossUnits.Remove(bossUnit))
        {
            return;
        }

        SetupHPBars();
    }

    /// <summary>
    /// Rebuilds from scratch on each change. Removing one boss can shift the others into lower
    /// slots and re-initialize them.
    /// </summary>
    private void SetupHPBars()
    {
        int trackedCount = trackedBossUnits.Count;

        if (trackedCount == 0)
        {
            bossHPBar.gameObject.SetActive(false);
            multipleBossesHPPanelRoot.SetActive(false);
            for (int i = 0; i < multipleBossHPBars.Count; i++)
            {
                multipleBossHPBars[i].gameObject.SetActive(false);
            }
            return;
        }

        if (trackedCount == 1)
        {
            bossHPBar.gameObject.SetActive(true);
            multipleBossesHPPanelRoot.SetActive(false);
            // The single bar is activated before Initialize, so Initialize runs on an active
            // object.
            bossHPBar.Initialize(trackedBossUnits[0]);
            for (int i = 0; i < multipleBossHPBars.Count; i++)
            {
                multipleBossHPBars[i].gameObject.SetActive(false);
            }
            return;
        }

        bossHPBar.gameObject.SetActive(false);
        multipleBossesHPPanelRoot.SetActive(true);

        if (trackedCount > multipleBossHPBars.Count)
        {
            // Only warns. For example, with 4 bosses and 3 slots the fourth boss is not displayed.
            Debug.LogWarning($"UIBossHPPanel: Not enough multipleBossHPBars to display all bosses. Tracked={trackedCount}, Slots={multipleBossHPBars.Count}");
        }

        for (int i = 0; i < multipleBossHPBars.Count; i++)
        {
            if (i < trackedCount)
            {
                multipleBossHPBars[i].gameObject.SetActive(true);
                multipleBossHPBars[i].Initialize(trackedBossUnits[i]);
            }
            else
            {
                multipleBossHPBars[i].gameObject.SetActive(false);
            }
        }
    }
}
