using Heathen.SteamworksIntegration;
using Steamworks;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Следит за SteamUserData (Heathen) и списком фракций LobbyFactionManager.
/// Когда пользователь или список меняется, обновляет иконку фракции этого пользователя.
/// Так иконка верна и для игроков, пришедших поздно или сменивших фракцию.
/// </summary>
[AddComponentMenu("Siege of Sundown/UI/Lobby Faction Icon")]
[RequireComponent(typeof(SteamUserData))]
public partial class LobbyFactionIcon : MonoBehaviour
{
    [Tooltip("Image, на который будет выставлен спрайт иконки фракции.")]
    public Image image;

    private SteamUserData _userData;
    private LobbyFactionManager _lfm;

    private void Awake()
    {
        _userData = GetComponent<SteamUserData>();
        // Registered once in Awake and never removed, so user changes refresh the icon even while
        // disabled.
        _userData.onChanged.AddListener(OnUserChanged);
    }

    private void OnEnable()
    {
        TrySubscribe();
    }

    private void OnDisable()
    {
        // Clearing _lfm lets OnEnable or Update subscribe again exactly once.
        if (_lfm != null)
        {
            _lfm.PlayerFactions.OnListChanged -= OnListChanged;
            _lfm = null;
        }
    }

    private void Update()
    {
        // иногда Singleton загружается не при подключении — ловим здесь.
        if (_lfm == null) TrySubscribe();
    }

    private void TrySubscribe()
    {
        var lfm = LobbyFactionManager.I;
        // Until the manager is spawned, _lfm stays null and Update retries.
        if (lfm == null || !lfm.IsSpawned) return;
        _lfm = lfm;
        _lfm.PlayerFactions.OnListChanged += OnListChanged;
        Refresh();
    }

    private void OnUserChanged(UserData user, EPersonaChange flag)
    {
        Refresh();
    }

    private void Refresh()
    {
        if (image == null) return;
        var lfm = _lfm ?? LobbyFactionManager.I;
        if (lfm == null) return;

        if (_userData == null || !_userData.Data.IsValid)
        {
            // An invalid user clears the sprite but leaves image.enabled as it was.
            image.sprite = null;
            return;
        }

        var fd = lfm.GetFactionBySteamId(_userData.Data.SteamId);
        image.sprite = fd != null ? fd.icon : null;
        image.enabled = image.sprite != null;
    }
}
