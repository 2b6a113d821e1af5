/*
 * Sets a filled Image's fill fraction, clamped to 0–1, and its tint, to act as a health bar.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIHPBar : MonoBehaviour
{
    [SerializeField] private Image fillImage;

    public void SetHPPercent(float percent) // 0–1
    {
        fillImage.fillAmount = Mathf.Clamp01(percent);
    }

    public void SetColor(Color color)
    {
        fillImage.color = color;
    }
}
