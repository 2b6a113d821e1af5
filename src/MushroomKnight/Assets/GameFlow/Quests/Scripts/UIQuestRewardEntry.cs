/*
 * Shows one reward icon and its amount, leaving the count blank at 1 or below: 3 shows "3", while
 * 1 shows nothing.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIQuestRewardEntry : MonoBehaviour
{
    [SerializeField] private Image rewardIcon;
    [SerializeField] private TextMeshProUGUI rewardCounter;

    public void Setup(Sprite icon, int amount)
    {
        rewardIcon.sprite = icon;
        rewardCounter.text = amount > 1 ? $"{amount}":string.Empty;
    }
}
