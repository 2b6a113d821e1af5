/*
 * Draws one buff slot: an icon, a stack-count badge and a lock overlay, each switched on or off by
 * the methods below. The lock overlay is kept apart from the contents, so SetLockState can be
 * called before or after Setup or Clear without either one undoing the other.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UIBuffPresetVision : MonoBehaviour
{
    [SerializeField] private Image buffIcon;
    [SerializeField] private TextMeshProUGUI buffCount;
    [SerializeField] private GameObject countBackground;
    [SerializeField] private GameObject lockIcon;

    public void SetLockState(bool locked)
    {
        lockIcon.SetActive(locked);
    }

    public void Setup(TeamUnitBuffPreset preset, int count)
    {
        // Unlike the Sprite overload, this shows the icon object even when the preset's icon is
        // null.
        buffIcon.sprite = preset.icon;
        buffIcon.enabled = true;
        buffIcon.gameObject.SetActive(true);

        // A count of 0 or below hides both the number and its background.
        if (count > 0)
        {
            buffCount.text = count.ToString();
            buffCount.gameObject.SetActive(true);
            countBackground.SetActive(true);
        }
        else
        {
            buffCount.gameObject.SetActive(false);
            countBackground.SetActive(false);
        }
    }

    public void Setup(Sprite icon, int count)
    {
        buffIcon.sprite = icon;
        // A null sprite hides the icon image entirely.
        buffIcon.enabled = icon != null;
        buffIcon.gameObject.SetActive(icon != null);

        if (count > 0)
        {
            buffCount.text = count.ToString();
            buffCount.gameObject.SetActive(true);
            countBackground.SetActive(true);
        }
        else
        {
            buffCount.gameObject.SetActive(false);
            countBackground.SetActive(false);
        }
    }

    public void Clear()
    {
        // Leaves the lock overlay as it is.
        buffIcon.sprite = null;
        buffIcon.enabled = false;
        buffIcon.gameObject.SetActive(false);
        buffCount.gameObject.SetActive(false);
        countBackground.SetActive(false);
    }
}
