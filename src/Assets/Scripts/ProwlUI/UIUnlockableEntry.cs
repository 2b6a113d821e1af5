/*
 * Shows one unlockable content item in a list and keeps its lock, shard-progress, ban and debug
 * visuals in line with ShardService and BonusService. Initialize stores the entry and selection
 * callback, then wires every button and the ban toggle. Each handler changes service or
 * PlayerPrefs state and then calls RefreshState, which recomputes all visuals from the current
 * service data. Initialize must run before SetDevMode, because RefreshState dereferences the
 * stored entry. Subclasses can hook in through OnInitialized and RefreshLockedVisuals.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class UIUnlockableEntry : MonoBehaviour, ISelectHandler
{
    [SerializeField] private TextMeshProUGUI _nameText;
    [SerializeField] protected Image _iconImage;
    [SerializeField] private Button _button;
    [SerializeField] private GameObject _selectedIndicator;

    [Header("Locked state")]
    [Tooltip("Активен, пока контент заблокирован предварительным условием (квест и т.п.)")]
    [SerializeField] private GameObject _lockedOverlay;
    [SerializeField] private GameObject _questNotDoneOverlay;

    [Header("Dev debug")]
    [SerializeField] private Button _debugUnlockButton;
    [SerializeField] private Button _debugLockButton;
    [SerializeField] private Button _debugGrantAccessButton;
    [SerializeField] private Button _debugRevokeAccessButton;
    [SerializeField] private Button _debugAddShards;
    [SerializeField] private Button _debugRemoveShards;

    [SerializeField] private TextMeshProUGUI shardsText;
    [SerializeField] private Image         shardsFillImage;
    [SerializeField] private GameObject shardsCountContainer;

    /// <summary>Иконка "можно открыть": все шарды собраны, доступ есть, но элемент ещё не открыт.</summary>
    [SerializeField] private GameObject canBeOpenedObject;

    [SerializeField] private Toggle banToggle;

    [SerializeField] private UICollectableEntryState entryState;

    /// <summary>Маркеры редкости: скрываются, пока активен оверлей замка.</summary>
    [SerializeField] protected GameObject _rarityMarkers;

    public Button SelectableButton => _button;
    public ContentEntry Data => _data;

    private ContentEntry _data;

    private Action<ContentEntry> _onSelected;
    private bool                 _devMode;

    /// <summary>
    /// One PlayerPrefs int per content id; a stored 1 means banned, and a missing key reads as not
    /// banned.
    /// </summary>
    private static string BanKey(string contentId) => $"ban_{contentId}";

    public static bool IsBanned(string contentId) =>
        PlayerPrefs.GetInt(BanKey(contentId), 0) == 1;

    public void Initialize(ContentEntry entry, Action<ContentEntry> onSelected)
    {
        _data = entry;
        _onSelected = onSelected;

        _nameText.text = entry.DisplayName;
        _iconImage.sprite = entry.Icon;

        entryState?.Apply(entry.EntryType, entry.Rarity);

        // Listeners are cleared before adding so that calling Initialize again on the same entry
        // does not stack handlers. The lambdas read _data when clicked, so they act on the latest
        // entry.
        _debugUnlockButton.onClick.RemoveAllListeners();
        _debugUnlockButton.onClick.AddListener(() =>
        {
            var entryId = _data.Condition.contentId;
            ShardService.I.GrantAccess(entryId);
            // Access is granted first, and the visuals refresh in the unlock callback rather than
            // right away.
            ShardService.I.RequestUnlock(_data.Condition, _ => RefreshState());
        });

        _debugLockButton.onClick.RemoveAllListeners();
        _debugLockButton.onClick.AddListener(() =>
        {
            var entryId = _data.Condition.contentId;
            ShardService.I.DevRevokeUnlock(entryId);
            RefreshState();
        });

        _debugGrantAccessButton.onClick.RemoveAllListeners();
        _debugGrantAccessButton.onClick.AddListener(() =>
        {
            var entryId = _data.Condition.contentId;
            ShardService.I.GrantAccess(entryId);
            RefreshState();
        });

        _debugRevokeAccessButton.onClick.RemoveAllListeners();
        _debugRevokeAccessButton.onClick.AddListener(() =>
        {
            var entryId = _data.Condition.contentId;
            ShardService.I.DevRevokeAccess(entryId);
            RefreshState();
        });

        _debugAddShards.onClick.RemoveAllListeners();
        _debugAddShards.onClick.AddListener(() =>
        {
            ShardService.I.GrantContentShards(
                _data.Condition.contentId,
                amount: 1,
                total: _data.Condition.requiredShards
            );
            RefreshState();
        });

        _debugRemoveShards.onClick.RemoveAllListeners();
        _debugRemoveShards.onClick.AddListener(() =>
        {
            ShardService.I.DevRemoveContentShards(_data.Condition.contentId, 1);
            RefreshState();
        });

        if (banToggle != null)
        {
            banToggle.onValueChanged.RemoveAllListeners();
            banToggle.onValueChanged.AddListener(isOn =>
            {
                // The toggle being on means allowed, so on stores 0 and off stores 1; RefreshState
                // shows the inverse of IsBanned to match.
                PlayerPrefs.SetInt(BanKey(_data.Condition.contentId), isOn ? 0 : 1);
                PlayerPrefs.Save();
            });
        }

        // RefreshState runs before the subclass hook, so overrides see the visuals already set for
        // this entry.
        RefreshState();
        OnInitialized(entry);
    }
    protected virtual void OnInitialized(ContentEntry entry)
    {
    }
    private void RefreshState()
    {
        // With zero required shards an item counts as opened. This also keeps the fill below from
        // dividing 0 by 0, because that case takes the 1f branch.
        var opened = _data.ForceUnlocked
                     || _data.Condition.requiredShards == 0
                     || ShardService.I.IsUnlocked(_data.Condition.contentId);

        var contentAccessible = _data.ForceUnlocked
                                || ShardService.I.IsContentAccessible(_data.Condition);

        // Квест не пройден и элемент не открыт.
        var questNotDone = !contentAccessible && !opened;

        var remaining = ShardService.I.GetShardsRemaining(_data.Condition);
        var total = _data.Condition.requiredShards;
        // Example: 10 required and 3 remaining gives owned 7, text "7/10" and fill 0.7.
        var owned = total - remaining;

        shardsText.text = $"{owned}/{total}";
        shardsFillImage.fillAmount = opened ? 1f : Mathf.Clamp01((float)owned / total);

        if (canBeOpenedObject != null)
        {
            // The "can be opened" icon needs access, not yet opened, and every shard collected; it
            // then replaces the shard counter.
            if (!questNotDone && !opened && owned >= total)
            {
                canBeOpenedObject.SetActive(true);
                shardsCountContainer.SetActive(false);
            }
            else
            {
                canBeOpenedObject.SetActive(false);
            }
        }

        if (opened)
        {
            shardsCountContainer.SetActive(false);
        }

        RefreshLockedVisuals(opened);

        if (_questNotDoneOverlay != null)
            _questNotDoneOverlay.SetActive(questNotDone);

        // The ban toggle is shown only when the Bonus_Toggler level is above zero, the item is
        // opened, and the entry is marked bannable.
        var isToggleVisible = BonusService.I.GetLevel("Bonus_Toggler") > 0;

        // Бан доступен только для открытых элементов при наличии бонуса.
        var banVisible = _data.Bannable && opened && isToggleVisible;

        banToggle?.gameObject.SetActive(banVisible);

        // SetIsOnWithoutNotify syncs the toggle without firing its listener, so refreshing does
        // not write PlayerPrefs.
        if (banVisible)
            banToggle.SetIsOnWithoutNotify(!IsBanned(_data.Condition.contentId));

        _debugUnlockButton.gameObject.SetActive(_devMode && !opened);
        _debugLockButton.gameObject.SetActive(_devMode && opened);

        var hasPrerequisite = _data.Condition.RequiresPrerequisite;

        // The grant and revoke access buttons are mutually exclusive by accessibility. Both stay
        // hidden for opened items and for items with no prerequisite.
        _debugGrantAccessButton.gameObject.SetActive(
            _devMode && hasPrerequisite && !contentAccessible && !opened
        );

        _debugRevokeAccessButton.gameObject.SetActive(
            _devMode && hasPrerequisite && contentAccessible && !opened
        );
    }

    /// <summary>
    /// Визуал "ещё не открыт": оверлей замка. Переопределяемо, чтобы подтипы
    /// могли выбрать другой способ отображения.
    /// </summary>
    protected virtual void RefreshLockedVisuals(bool opened)
    {
        if (_lockedOverlay != null)
            _lockedOverlay.SetActive(!opened);

        // This reads the overlay's activeSelf after it was just set, so the rarity markers show
        // exactly when the overlay is absent or off. Keep these two steps in this order.
        if (_rarityMarkers != null)
            _rarityMarkers.SetActive(_lockedOverlay == null || !_lockedOverlay.activeSelf);
    }

    public void SetSelected(bool selected)
    {
        if (_selectedIndicator != null)
            _selectedIndicator.SetActive(selected);
    }

    public void SetDevMode(bool devMode)
    {
        _devMode = devMode;
        // Only the shard buttons follow devMode directly; the other debug buttons also depend on
        // lock state, so RefreshState sets them.
        _debugAddShards.gameObject.SetActive(devMode);
        _debugRemoveShards.gameObject.SetActive(devMode);
        RefreshState();
    }

    public void OnClick()
    {
        _onSelected?.Invoke(_data);
    }

    /// <summary>
    /// Срабатывает при выделении элемента через EventSystem.
    /// Выбор выполняется автоматически только при подключённом геймпаде.
    /// </summary>
    public void OnSelect(BaseEventData eventData)
    {
        // Selection through EventSystem navigation counts as a click only while a gamepad is
        // connected; without one, OnClick must be wired to the button to select.
        if (Gamepad.current != null)
            OnClick();
    }
}
