/*
 * Shows the meta currency balance as plain text, refreshing it on start, on enable and on each
 * balance-change event while enabled.
 */
using UnityEngine;
using TMPro;

public class UIMetaCurrencyDisplay : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI _amountText;

    private void Start()
    {
        Refresh();
    }

    private void OnEnable()
    {
        MetaCurrencyService.I.OnBalanceChanged += Refresh;
        Refresh();
    }

    private void OnDisable()
    {
        MetaCurrencyService.I.OnBalanceChanged -= Refresh;
    }

    private void Refresh()
    {
        _amountText.text = MetaCurrencyService.I.GetBalance().ToString();
    }
}
