/*
 * Drives the rematch button and vote counter on the game-over screen. A click disables the button
 * and sends a vote to the server through GameFlowManager. The static rematch-vote event then
 * reports voted and required counts, shown as a localized votes string or, once reached, a
 * starting string. The last counts are cached so a locale change can rebuild the text. Each enable
 * resets the widget to a clickable, text-hidden state.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

public class UIRepeatMatchVoteWidget : MonoBehaviour
{
    private const string UiTable = "Valdavex_ui";
    private const string RepeatMatchKey = "gameover_repeat_match";
    private const string RepeatMatchVotesKey = "gameover_repeat_match_votes";
    private const string RepeatMatchStartingKey = "gameover_repeat_match_starting";

    private readonly LocalizedString repeatMatchLocalized = new LocalizedString(UiTable, RepeatMatchKey);
    private readonly LocalizedString repeatMatchVotesLocalized = new LocalizedString(UiTable, RepeatMatchVotesKey);
    private readonly LocalizedString repeatMatchStartingLocalized = new LocalizedString(UiTable, RepeatMatchStartingKey);
    /// <summary>
    /// One reused argument object whose voted and required fields feed the votes string's
    /// formatting.
    /// </summary>
    private readonly RepeatMatchVotesArgs votesArgs = new RepeatMatchVotesArgs();

    [SerializeField] private Button repeatMatchButton;
    [SerializeField] private TMP_Text repeatMatchVoteText;
    [SerializeField] private TMP_Text repeatMatchButtonText;

    /// <summary>
    /// True only while vote text is shown; it decides whether a locale change needs to rebuild it.
    /// </summary>
    private bool hasActiveVoting;
    private int lastVoted;
    private int lastRequired;

    private void OnEnable()
    {
        repeatMatchButton.onClick.AddListener(OnRepeatMatchClick);
        GameFlowManager.OnRematchVoteChanged += UpdateVoteUI;
        LocalizationSettings.SelectedLocaleChanged += HandleLocaleChanged;
        // The button label arrives only through this callback, so it follows locale changes
        // without HandleLocaleChanged.
        repeatMatchLocalized.StringChanged += ApplyLocalizedRepeatMatchButton;

        ResetVotingState();
    }

    private void OnDisable()
    {
        repeatMatchButton.onClick.RemoveListener(OnRepeatMatchClick);
        GameFlowManager.OnRematchVoteChanged -= UpdateVoteUI;
        LocalizationSettings.SelectedLocaleChanged -= HandleLocaleChanged;
        repeatMatchLocalized.StringChanged -= ApplyLocalizedRepeatMatchButton;
    }

    public void ResetVotingState()
    {
        hasActiveVoting = false;
        lastVoted = 0;
        lastRequired = 0;
        SetVoteTextVisible(false);

        repeatMatchButton.interactable = true;
    }

    public void OnRepeatMatchClick()
    {
        // Disabled before sending so repeated clicks cannot send more votes; only ResetVotingState
        // re-enables it.
        repeatMatchButton.interactable = false;
        GameFlowManager.I.VoteRematchServerRpc();
    }

    private void UpdateVoteUI(int voted, int required)
    {
        lastVoted = voted;
        lastRequired = required;

        // No requirement, or no votes yet, both hide the text and mark voting inactive.
        if (required <= 0)
        {
            SetVoteTextVisible(false);
            hasActiveVoting = false;
            return;
        }

        if (voted <= 0)
        {
            SetVoteTextVisible(false);
            hasActiveVoting = false;
            return;
        }

        hasActiveVoting = true;
        SetVoteTextVisible(true);
        // Example: 3 of 3 shows the starting text, while 2 of 3 falls through to the formatted
        // votes text.
        if (voted >= required)
        {
            repeatMatchVoteText.text = repeatMatchStartingLocalized.GetLocalizedString();
            return;
        }

        votesArgs.voted = voted;
        votesArgs.required = required;
        // Arguments must be set before GetLocalizedString so the text uses the current counts.
        repeatMatchVotesLocalized.Arguments = new object[] { votesArgs };
        repeatMatchVoteText.text = repeatMatchVotesLocalized.GetLocalizedString();
    }

    private void HandleLocaleChanged(Locale locale)
    {
        // Nothing is shown, so there is nothing to re-localize.
        if (!hasActiveVoting)
        {
            return;
        }

        UpdateVoteUI(lastVoted, lastRequired);
    }

    private void ApplyLocalizedRepeatMatchButton(string value)
    {
        repeatMatchButtonText.text = value;
    }

    private void SetVoteTextVisible(bool visible)
    {
        repeatMatchVoteText.gameObject.SetActive(visible);
    }

    private sealed class RepeatMatchVotesArgs
    {
        public int voted;
        public int required;
    }
}
