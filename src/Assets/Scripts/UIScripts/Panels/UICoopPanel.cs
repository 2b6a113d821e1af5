/*
 * Shows one other player's status in co-op: health bar, faction hero icon, name, hero level, buff
 * panel and kill counter. SetupForPlayerTeam or ResolveLocalPlayerUnit binds the panel to a
 * player's data and unit, and passes the team on to the buff panel and kill counter. Update then
 * polls the unit's health every frame. Name, level and unregistration events from the player data
 * manager are filtered by the bound team. The panel hides itself when there is no unit or when the
 * player is the local one.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UICoopPanel : MonoBehaviour
{
    private Unit coopPlayerUnit;
    [SerializeField] private Image hpFill;
    [SerializeField] private Image heroIcon;
    [SerializeField] private TextMeshProUGUI playerNameText;
    [SerializeField] private PlayerGameDataManager.PlayerData playerData;
    [SerializeField] private UIBuffPresetPanelController playerBuffs;
    [SerializeField] private UILocalKillCounter killCounter;
    [SerializeField] private TextMeshProUGUI heroLevelText;

    private void OnEnable()
    {
        SubscribeNameEvents();

        // Refreshes the name from stored player data whenever the panel is re-enabled after being
        // bound to a team.
        if (_observedTeam != PlayerTeam.None)
        {
            var dataNow = PlayerGameDataManager.I?.GetPlayerData(_observedTeam);
            if (dataNow != null && playerNameText != null && !string.IsNullOrEmpty(dataNow.playerSteamName))
                playerNameText.text = dataNow.playerSteamName;
        }
    }

    private void OnDestroy()
    {
        UnsubscribeNameEvents();
    }

    private void SubscribeNameEvents()
    {
        // The flag stops OnEnable and SetupForPlayerTeam from registering the handlers twice; the
        // handlers stay registered while the panel is disabled and are removed only in OnDestroy.
        if (_nameEventSubscribed) return;
        PlayerGameDataManager.I.OnPlayerSteamNameChanged += HandlePlayerSteamNameChanged;
        PlayerGameDataManager.I.OnExperienceChanged += HandlePlayerExperienceChanged;
        PlayerGameDataManager.I.OnPlayerUnitUnregistered += HandlePlayerUnitUnregistered;
        _nameEventSubscribed = true;
    }

    private void UnsubscribeNameEvents()
    {
        if (!_nameEventSubscribed) return;
        PlayerGameDataManager.I.OnPlayerSteamNameChanged -= HandlePlayerSteamNameChanged;
        PlayerGameDataManager.I.OnExperienceChanged -= HandlePlayerExperienceChanged;
        PlayerGameDataManager.I.OnPlayerUnitUnregistered -= HandlePlayerUnitUnregistered;
        _nameEventSubscribed = false;
    }

    private void HandlePlayerSteamNameChanged(PlayerTeam team, string steamName)
    {
        if (team != _observedTeam)
            return;

        playerNameText.text = string.IsNullOrEmpty(steamName) ? string.Empty : steamName;
    }

    private void HandlePlayerExperienceChanged(PlayerTeam team, int level, float experience)
    {
        if (team != _observedTeam)
            return;
        UpdateHeroLevel(level);
    }

    private void HandlePlayerUnitUnregistered(PlayerTeam team)
    {
        if (team != _observedTeam)
            return;
        // Drops the unit and its health source so Update finds nothing to track, and hides the
        // panel.
        coopPlayerUnit = null;
        _damageable = null;
        gameObject.SetActive(false);
    }

    private PlayerTeam _observedTeam = PlayerTeam.None;
    private IDamageable _damageable;
    /// <summary>
    /// A value of -1 marks that no health has been shown yet, which forces the first Update to
    /// write the bar.
    /// </summary>
    private float _lastHp = -1f;
    private float _lastHpMax = -1f;
    private bool _nameEventSubscribed;

    private void Update()
    {
        if (coopPlayerUnit == null)
        {
            gameObject.SetActive(false);
            return;
        }

        float current = _damageable.CurrentHealth;
        // A negative max health is treated as 0, which SetHealth shows as an empty bar.
        float max = Mathf.Max(0f, _damageable.MaxHealth);
        // Writes the bar only while _lastHp is still -1, or when current or max health has moved
        // by more than 0.01 since the last write.
        if (_lastHp < 0f || !NearlyEqual(current, _lastHp) || !NearlyEqual(max, _lastHpMax))
        {
            SetHealth(current, max);
            _lastHp = current;
            _lastHpMax = max;
        }
    }

    public void SetHealth(float current, float max)
    {
        if (max <= 0f)
        {
            hpFill.fillAmount = 0f;
            return;
        }

        // For example, current 30 of max 120 fills 0.25; current 150 of max 100 is clamped to 100
        // and fills 1.
        float r = Mathf.Clamp(current, 0f, max) / max;
        hpFill.fillAmount = r;
    }

    private bool NearlyEqual(float a, float b, float eps = 0.01f)
    {
        return Mathf.Abs(a - b) <= eps;
    }

    public void SetupForPlayerTeam(PlayerGameDataManager.PlayerData data)
    {
        SubscribeNameEvents();
        if (data == null)
        {
            _observedTeam = PlayerTeam.None;
            UpdateHeroLevel(0);
            gameObject.SetActive(false);
            return;
        }

        // The local player's own status is not shown here, so its panel stays hidden with no
        // observed team.
        if (data.team == PlayerGameDataManager.I.localPlayerTeam)
        {
            _observedTeam = PlayerTeam.None;
            UpdateHeroLevel(0);
            gameObject.SetActive(false);
            return;
        }

        ResolveLocalPlayerUnit(data);
    }

    public void ResolveLocalPlayerUnit(PlayerGameDataManager.PlayerData data)
    {
        // сбрасываем текущую привязку если есть
        coopPlayerUnit = null;
        _damageable = null;

        if (data == null)
        {
            _observedTeam = PlayerTeam.None;
            UpdateHeroLevel(0);
            gameObject.SetActive(false);
            return;
        }

        // Records the team before checking the unit, so name and level events for this player are
        // still matched even if the panel is hidden below.
        _observedTeam = data.team;

        // Обновляем иконку героя, если указана в данных фракции
        var faction = FactionManager.I.GetTeamFaction(data.team);
        if (heroIcon != null)
        {
            heroIcon.sprite = faction != null ? faction.icon : null;
            heroIcon.enabled = heroIcon.sprite != null;
        }

        coopPlayerUnit = data.playerUnit;

        if (coopPlayerUnit == null)
        {
            gameObject.SetActive(false);
            return;
        }

        // Prefers the unit's Damageable property and falls back to a component lookup.
        _damageable = coopPlayerUnit.Damageable ?? coopPlayerUnit.GetComponent<IDamageable>();

        playerData = data;
        if (playerNameText != null)
            playerNameText.text = string.IsNullOrEmpty(data.playerSteamName) ? string.Empty : data.playerSteamName;
        UpdateHeroLevel(PlayerGameDataManager.I.GetPlayerLevel(data.team));
        playerBuffs.SetTargetTeam(data.team);
        killCounter.SetTargetTeam(data.team);
        // Activation comes last, after all fields are set; if the panel was inactive, this runs
        // OnEnable, which re-reads the name.
        gameObject.SetActive(true);
    }

    private void UpdateHeroLevel(int level)
    {
        if (heroLevelText == null)
            return;
        // Negative levels show as empty text; the hidden states above pass level 0, which shows as
        // "0".
        heroLevelText.text = level >= 0 ? level.ToString() : string.Empty;
    }
}
