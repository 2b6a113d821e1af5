/*
 * Shows the universal shard count from ShardService, refreshed on enable, on Start and on each
 * shards-changed event while enabled.
 */
using TMPro;
using UnityEngine;

public class UIUniversalShardsDisplay : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI _amountText;

    void Start()
    {
        Refresh();
    }

    void OnEnable()
    {
        ShardService.I.OnShardsChanged += Refresh;
        Refresh();
    }

    private void OnDisable()
    {
        ShardService.I.OnShardsChanged -= Refresh;
    }

    private void Refresh()
    {
        _amountText.text = ShardService.I.GetUniversalShards().ToString();
    }
}
