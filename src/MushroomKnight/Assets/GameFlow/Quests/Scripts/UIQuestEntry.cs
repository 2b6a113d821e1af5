/*
 * Shows one quest row in a list: a progress counter and fill bar, a claim button, a check mark
 * once the reward is taken, and a background colour chosen from the quest state and the selection.
 * Initialize stores the quest, wires the two buttons and calls Refresh, which reads progress and
 * status from QuestProgressRepository and redraws everything. SetSelected only recolours the
 * background. The row text comes either from a localized string, whose StringChanged event writes
 * it, or straight from the quest condition. At most one localized subscription is held at a time,
 * and OnDestroy releases it.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

public class UIQuestEntry : MonoBehaviour
{
    /// <summary>
    /// RefreshBGColor uses the four background colours in priority order: rewarded, then
    /// ready-to-claim, then selected, then default. The two fill colours go to the progress bar,
    /// depending on whether progress has reached the requirement.
    /// </summary>
    [Header("BG States")]
    [SerializeField] Color colorDefault   = Color.white;
    [SerializeField] Color colorSelected  = new Color(0.3f, 0.6f, 1f, 1f);
    [SerializeField] Color colorReadyToClaim = new Color(0.3f, 0.9f, 0.3f, 1f);
    [SerializeField] Color colorRewarded  = new Color(0.5f, 0.5f, 0.5f, 1f);
    [SerializeField] Color fullProgressFillColor = new Color(0.3f, 0.9f, 0.3f, 1f);
    [SerializeField] Color partialProgressFillColor = new Color(0.3f, 0.6f, 1f, 1f);


    [SerializeField] private TextMeshProUGUI questName;
    [SerializeField] private TextMeshProUGUI questCounter;
    [SerializeField] private Image counterFillImage;
    [SerializeField] private GameObject checkMark;
    [SerializeField] private Button claimButton;
    [SerializeField] private Button entryButton;
    [SerializeField] private Image BGImage;

    /// <summary>
    /// Raised with this row's quest when the row button is clicked; UIQuestsScreen adds
    /// ShowQuestDetails here.
    /// </summary>
    public Action<QuestDefinition> OnSelected;

    public QuestDefinition Quest => _quest;
    public Button SelectableButton => entryButton;

    private QuestDefinition _quest;
    /// <summary>
    /// Held so its handler can be removed before another string is tracked, and on destroy.
    /// </summary>
    private LocalizedString _trackedLocalized;
    /// <summary>
    /// Only changes the background when the quest is neither completed nor rewarded.
    /// </summary>
    private bool _isSelected;

    public void Initialize(QuestDefinition quest)
    {
        _quest = quest;

        // Removing before adding means a pooled row that is initialized again still has one
        // listener per button, not one per call.
        claimButton.onClick.RemoveListener(OnClaimClicked);
        claimButton.onClick.AddListener(OnClaimClicked);
        entryButton.onClick.RemoveListener(OnEntryClicked);
        entryButton.onClick.AddListener(OnEntryClicked);

        gameObject.SetActive(true);
        Refresh();
    }
    public void Refresh()
    {
        int  progress  = QuestProgressRepository.GetProgress(_quest);
        int  required  = _quest.condition.RequiredProgress;
        bool completed = QuestProgressRepository.IsCompleted(_quest);
        bool rewarded  = QuestProgressRepository.IsRewarded(_quest);

        // The text clamps progress to the requirement but the fill does not: progress 7 of 5 shows
        // "5/5" with a fill of 1.4. The bar switches to the full colour once progress >= required.
        questCounter.text = $"{Mathf.Min(progress, required)}/{required}";
        counterFillImage.fillAmount = (float)progress / required;

        if (progress >= required)
        {
            counterFillImage.color = fullProgressFillColor;
        }
        else
        {
            counterFillImage.color = partialProgressFillColor;
        }

        checkMark.SetActive(rewarded);
        // Claiming is possible only between completion and reward. A rewarded row also stops
        // taking row clicks and shows the check mark.
        claimButton.interactable = completed && !rewarded;
        entryButton.interactable = !rewarded;

        RefreshDescription();
        RefreshBGColor(completed, rewarded);
    }
    private void RefreshDescription()
    {
        // Dropping the old subscription first keeps repeated Refresh calls from stacking handlers.
        UntrackLocalizedString();

        LocalizedString localized = _quest.GetActiveLocalizedDescription();
        // Without a usable localized string, the text is set at once from the condition's progress
        // description, or from questId when there is no condition. Otherwise the text is written
        // later by OnDescriptionChanged when the string reports its value.
        if (localized == null || localized.IsEmpty)
        {
            questName.text = _quest.condition != null
                ? _quest.condition.GetProgressDescription(QuestProgressRepository.GetProgress(_quest))
                : _quest.questId;
            return;
        }
        _trackedLocalized = localized;
        _trackedLocalized.StringChanged += OnDescriptionChanged;
    }
    public void SetSelected(bool selected)
    {
        _isSelected = selected;

        // Status is read again here instead of calling Refresh, so only the background changes.
        bool completed = QuestProgressRepository.IsCompleted(_quest);
        bool rewarded = QuestProgressRepository.IsRewarded(_quest);
        RefreshBGColor(completed, rewarded);
    }
    private void RefreshBGColor(bool completed, bool rewarded)
    {
        // Because rewarded and completed are checked first, they override the selection highlight.
        // A selected row that is ready to claim still shows colorReadyToClaim.
        if (BGImage == null) return;
        if (rewarded)  { BGImage.color = colorRewarded; return; }
        if (completed) { BGImage.color = colorReadyToClaim; return; }
        if (_isSelected) { BGImage.color = colorSelected; return; }
        BGImage.color = colorDefault;
    }

    private void UntrackLocalizedString()
    {
        if (_trackedLocalized == null) return;
        _trackedLocalized.StringChanged -= OnDescriptionChanged;
        _trackedLocalized = null;
    }

    private void OnDescriptionChanged(string value)
    {
        questName.text = value;
    }
    private void OnClaimClicked()
    {
        // Only this row is redrawn after the claim.
        QuestService.I.ClaimReward(_quest);
        Refresh();
    }
    private void OnEntryClicked()
    {
        OnSelected?.Invoke(_quest);
    }
    void OnDestroy()
    {
        // Releases the localized subscription and both button listeners.
        UntrackLocalizedString();
        claimButton.onClick.RemoveListener(OnClaimClicked);
        entryButton.onClick.RemoveListener(OnEntryClicked);
    }
}
