/*
 * Fills one row of the chest rewards list from a ChestRewardResult, choosing by reward type which
 * icon, name, amount label and badges are visible. Content shards and whole items take their icon
 * and name from the content registry entry whose ContentId matches the result. Universal shards
 * and meta currency use configured icons and localized names instead. The last result is kept so
 * the row can be rebuilt when the selected locale changes while the row is enabled.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

public class UIXPChestRewardEntry : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI itemNameText;
    [SerializeField] private TextMeshProUGUI itemAmountText;
    [SerializeField] private TextMeshProUGUI currencyAndUniversalAmountText;
    [SerializeField] private Image heroWeaponSkinImage;
    [SerializeField] private Image otherItemIconImage;
    [SerializeField] private GameObject shardsCounter;
    [SerializeField] private TextMeshProUGUI shardsAmountText;
    [SerializeField] private List<GameObject> readyToOpenObjects;
    [SerializeField] private GameObject skinMark;
    [SerializeField] private GameObject pieceMark;

    /// <summary>
    /// Kept so HandleLocaleChanged can rebuild the row; _isInitialized stops that rebuild from
    /// running before the first Initialize.
    /// </summary>
    private ChestRewardResult _currentResult;
    private bool _isInitialized;
    
    private readonly LocalizedString _metaCurrencyLocalized =
        new LocalizedString("Valdavex_lore", "MetaCurrency");

    private readonly LocalizedString _universalShardLocalized =
        new LocalizedString("Valdavex_lore", "tricksters");
    
    private void OnEnable()
    {
        LocalizationSettings.SelectedLocaleChanged += HandleLocaleChanged;
    }
    
    private void OnDisable()
    {
        LocalizationSettings.SelectedLocaleChanged -= HandleLocaleChanged;
    }

    private void HandleLocaleChanged(UnityEngine.Localization.Locale _)
    {
        if (_isInitialized)
            Initialize(_currentResult);
    }
    
    public void Initialize(ChestRewardResult result)
    {
        _currentResult = result;
        _isInitialized = true;
        
        // Both badges are hidden first because only the shard and whole-item cases turn one back
        // on, so every call starts from the same state.
        skinMark.SetActive(false);
        pieceMark.SetActive(false);

        switch (result.Type)
        {
            case ChestRewardType.ContentShard:
            {
                var entry = Database.I.ContentRegistry.GetAllEntries().Find(e => e.ContentId == result.ContentId);
                // Content rewards use the hero/weapon/skin image and itemAmountText, while
                // currency and universal shards use the other icon and the other amount label, so
                // each case toggles both pairs.
                heroWeaponSkinImage.sprite = entry.Icon;
                heroWeaponSkinImage.gameObject.SetActive(true);
                otherItemIconImage.gameObject.SetActive(false);
                itemNameText.text = entry.DisplayName;
                itemAmountText.gameObject.SetActive(true);
                currencyAndUniversalAmountText.gameObject.SetActive(false);
                itemAmountText.text = $"+{result.Amount}";
                // Progress is derived from what is still missing: a condition needing 10 shards
                // with 3 remaining shows 7/10.
                int total = entry.Condition.requiredShards;
                int current = total - ShardService.I.GetShardsRemaining(entry.Condition);
                foreach (var readyToOpenObject in readyToOpenObjects)
                {
                    readyToOpenObject.SetActive(false);
                }
                shardsCounter.SetActive(true);
                shardsAmountText.text = $"{current}/{total}";
                pieceMark.SetActive(true);
                // Once enough shards are collected, the counter is swapped for the ready-to-open
                // objects, and the piece badge stays on.
                if (current >=  total)
                {
                    shardsCounter.SetActive(false);
                    foreach (var readyToOpenObject in readyToOpenObjects)
                    {
                        readyToOpenObject.SetActive(true);
                    }
                }
                break;
            }
            case ChestRewardType.WholeItem:
            {
                var entry = Database.I.ContentRegistry.GetAllEntries().Find(e => e.ContentId == result.ContentId);
                heroWeaponSkinImage.sprite = entry.Icon;
                heroWeaponSkinImage.gameObject.SetActive(true);
                otherItemIconImage.gameObject.SetActive(false);
                itemNameText.text = entry.DisplayName;
                itemAmountText.gameObject.SetActive(true);
                currencyAndUniversalAmountText.gameObject.SetActive(false);
                itemAmountText.text = $"+{result.Amount}";
                // Only skin entries get the skin badge; other whole items keep it hidden from the
                // reset above.
                skinMark.SetActive(entry.EntryType == CollectableEntryType.Skin);
                shardsCounter.SetActive(false);
                foreach (var readyToOpenObject in readyToOpenObjects)
                {
                    readyToOpenObject.SetActive(false);
                }
                break;
            }
            case ChestRewardType.UniversalShard:
            {
                otherItemIconImage.sprite = Database.I.RewardIconConfig.universalShardsIcon;
                heroWeaponSkinImage.gameObject.SetActive(false);
                otherItemIconImage.gameObject.SetActive(true);
                // Names for these two types come from localized strings, which is why a locale
                // change re-runs Initialize; content names are read from the registry entry's
                // DisplayName.
                itemNameText.text = _universalShardLocalized.GetLocalizedString();
                itemAmountText.gameObject.SetActive(false);
                currencyAndUniversalAmountText.gameObject.SetActive(true);
                currencyAndUniversalAmountText.text = $"+{result.Amount}";
                shardsCounter.SetActive(false);
                foreach (var readyToOpenObject in readyToOpenObjects)
                {
                    readyToOpenObject.SetActive(false);
                }
                break;
            }
            case ChestRewardType.Currency:
            {
                otherItemIconImage.sprite = Database.I.RewardIconConfig.metaCurrencyIcon;
                heroWeaponSkinImage.gameObject.SetActive(false);
                otherItemIconImage.gameObject.SetActive(true);
                itemNameText.text = _metaCurrencyLocalized.GetLocalizedString();
                itemAmountText.gameObject.SetActive(false);
                currencyAndUniversalAmountText.gameObject.SetActive(true);
                currencyAndUniversalAmountText.text = $"+{result.Amount}";
                shardsCounter.SetActive(false);
                foreach (var readyToOpenObject in readyToOpenObjects)
                {
                    readyToOpenObject.SetActive(false);
                }
                break;
            }
        }
    }
}
