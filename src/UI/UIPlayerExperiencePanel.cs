/*
 * Shows the local player's level, an experience bar and the experience still needed. It subscribes
 * to the player data manager's experience and level-up events and ignores events for other teams.
 * On enable and on level-up it rebuilds the display from stored data; on an experience change it
 * uses the event's values.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIPlayerExperiencePanel : MonoBehaviour
{
    [Header("UI")]
    [SerializeField]
    private Image fillImage;

    [SerializeField]
    private TextMeshProUGUI levelText;

    [SerializeField]
    private TextMeshProUGUI experienceText;

    private PlayerGameDataManager _playerGameDataManager;

    private void Awake()
    {
        _playerGameDataManager = PlayerGameDataManager.I;
    }

    /// <summary>
    /// The manager is looked up again here in case it was missing at Awake.
    /// </summary>
    private void OnEnable()
    {
        if (_playerGameDataManager == null)
        {
            _playerGameDataManager = PlayerGameDataManager.I;
        }

        if (_playerGameDataManager != null)
        {
            _playerGameDataManager.OnExperienceChanged += HandleExperienceChanged;
            _playerGameDataManager.OnLevelUp += HandleLevelUp;
        }

        UpdateFill();
    }

    private void OnDisable()
    {
        if (_playerGameDataManager != null)
        {
            _playerGameDataManager.OnExperienceChanged -= HandleExperienceChanged;
            _playerGameDataManager.OnLevelUp -= HandleLevelUp;
        }
    }

    private void HandleExperienceChanged(PlayerTeam team, int level, float exp)
    {
        if (_playerGameDataManager == null)
        {
            return;
        }

        if (team != _playerGameDataManager.localPlayerTeam)
        {
            return;
        }

        UpdateFill(level, exp);
    }

    /// <summary>
    /// A level-up ignores the event's values and rereads the stored level and experience.
    /// </summary>
    private void HandleLevelUp(PlayerTeam team, int newLevel)
    {
        if (_playerGameDataManager == null)
        {
            return;
        }

        if (team != _playerGameDataManager.localPlayerTeam)
        {
            return;
        }

        UpdateFill();
    }

    private void UpdateFill()
    {
        if (_playerGameDataManager == null)
        {
            return;
        }

        var data = _playerGameDataManager.GetPlayerData(_playerGameDataManager.localPlayerTeam);
        if (data == null)
        {
            SetFill(0f);
            return;
        }

        UpdateFill(data.level, data.experience);
    }

    private void UpdateFill(int level, float exp)
    {
        if (_playerGameDataManager == null)
        {
            SetFill(0f);
            return;
        }

        var required = _playerGameDataManager.GetRequiredExperienceForLevel(level);
        // A requirement of zero or less empties the bar and leaves both texts unchanged.
        if (required <= 0)
        {
            SetFill(0f);
            return;
        }

        // For example, level 3 with 40 experience and 100 required gives a fill of 0.4 and shows
        // "60" still needed.
        var fill = Mathf.Clamp01(exp / required);
        SetFill(fill);

        levelText.text = level.ToString();
        experienceText.text = (required - exp).ToString();
    }

    private void SetFill(float value)
    {
        fillImage.fillAmount = value;
    }
}
