/*
 * Each LateUpdate shows the local player unit's current and maximum tower reserve and a cooldown
 * fill. While no unit is held, it only tries to find one.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UILocalTowerReserve : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI towerReserveText;
    [SerializeField] private TextMeshProUGUI maxTowerReserveText;

    [SerializeField] private Image cooldownBarImage;
    private Unit _playerUnit;

    private void LateUpdate()
    {
        if (!_playerUnit)
        {
            _playerUnit = PlayerGameDataManager.I.GetLocalPlayerUnit();
            return;
        }

        int current = _playerUnit.TowerBuilderModule.CurrentTowerReserve;
        int max = _playerUnit.Stats.MaxTowerReserve;

        towerReserveText.text = current.ToString();
        maxTowerReserveText.text = max.ToString();

        if (_playerUnit.TowerBuilderModule.IsCooldownStarted)
        {
            float timeLeft = _playerUnit.TowerBuilderModule.TowerCooldownLeft;
            float totalCooldown = _playerUnit.Stats.TowerCooldown;
            // InverseLerp from the total down to zero turns the time left into progress. With a 10
            // s cooldown and 2.5 s left, the fill is 0.75.
            cooldownBarImage.fillAmount = Mathf.InverseLerp(totalCooldown, 0f, timeLeft);
        }
        else
        {
            cooldownBarImage.fillAmount = 0f;
        }
    }
}
