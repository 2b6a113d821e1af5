using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Netcode.Transports;
using UnityEngine;

/// <summary>
/// Выбирает нужный транспорт NetworkTransport до или при запуске хоста/клиента.
/// Вешается на NetworkManager.GameObject (все ссылки на транспорты предзад в компонентах).
///
/// Прикрепи этот компонент к тому же GO, куда уже добавлены:
///   - UnityTransport (UTP)  ← через инспектор
///   - SteamNetworkingSocketsTransport  ← через инспектор
///
/// Режим определяется в рантайме:
///   Auto             — редактор → Unity Transport, билд → Steam P2P
///   UnityTransport   — всегда UTP (для локального теста двумя инстансами)
///   Steam            — всегда Steam P2P (для реального теста с друзьями)
/// </summary>
public class NetworkTransportSelector : MonoBehaviour
{
    // ─────────────────────────────────────────────
    // Режимы
    // ─────────────────────────────────────────────
    public enum TransportMode { Auto, UnityTransport, Steam }

    [Header("Transport Mode")]
    [Tooltip("Auto = редактор → Unity, билд → Steam")]
    [SerializeField] TransportMode mode = TransportMode.Auto;

    [Tooltip("Только в режиме Auto: использовать Steam P2P прямо из редактора " +
             "(Steamworks должен быть запущен)")]
    [SerializeField] bool forceSteamInEditor = false;

    // ─────────────────────────────────────────────
    // Ссылки (добавляются в инспекторе заранее)
    // ─────────────────────────────────────────────
    [Header("References (pre-added on NetworkManager GO)")]
    [SerializeField] UnityTransport unityTransport;
    [SerializeField] SteamNetworkingSocketsTransport steamTransport;

    // ─────────────────────────────────────────────
    // Unity Transport параметры хоста / клиента
    // ─────────────────────────────────────────────
    [Header("Unity Transport — Host")]
    [Tooltip("Порт, на котором хост слушает входящие подключения")]
    [SerializeField] ushort listenPort = 7777;

    [Header("Unity Transport — Client defaults")]

    [Tooltip("IP хоста по умолчанию (можно переопределить при вызове ApplyAsClient)")]
    [SerializeField] string defaultHostIp = "127.0.0.1";

    // ─────────────────────────────────────────────
    // Публичный API
    // ─────────────────────────────────────────────

    /// <summary>Вычисленный реальный режим (Auto уже развёрнут).</summary>
    public TransportMode ResolvedMode
    {
        get
        {
            // An explicit mode always wins; forceSteamInEditor is read only in Auto.
            if (mode != TransportMode.Auto) return mode;

            // In Auto a build always uses Steam; the editor uses UTP unless it is forced to Steam.
            bool useSteam = !Application.isEditor || forceSteamInEditor;
            return useSteam ? TransportMode.Steam : TransportMode.UnityTransport;
        }
    }

    public ushort ListenPort => listenPort;

    public string DefaultHostIp => defaultHostIp;

    /// <summary>
    /// Вызвать перед nm.StartHost().
    /// Активирует выбранный транспорт, настраивает параметры хоста.
    /// </summary>
    /// <param name="factionIndex">Индекс фракции хоста (-1 = читать из PlayerPrefs)</param>
    public void ApplyAsHost(NetworkManager nm, int factionIndex = -1)
    {
        // Must run before StartHost, because it replaces NetworkConfig.NetworkTransport.
        var resolved = ResolvedMode;
        Debug.Log($"[TransportSelector] ApplyAsHost mode={resolved}");

        if (resolved == TransportMode.Steam)
        {
            // Транспорт уже назначен заранее в инспекторе — только настраиваем Steam-специфику
            nm.NetworkConfig.NetworkTransport = RequireSteamTransport(nm);
            // A negative factionIndex falls back to the index stored by LocalFactionPrefs.
            SteamClientIdMapper.Setup(nm, factionIndex >= 0 ? factionIndex : LocalFactionPrefs.LoadIndex());
        }
        else
        {
            var utp = RequireUnityTransport(nm);
            nm.NetworkConfig.NetworkTransport = utp;
            // Only the UTP path turns connection approval off; the Steam path does not touch it
            // here.
            nm.NetworkConfig.ConnectionApproval = false;
            // Хост слушает на всех интерфейсах (0.0.0.0)
            utp.SetConnectionData("0.0.0.0", listenPort);
        }
    }

    /// <summary>
    /// Вызвать перед nm.StartClient().
    /// </summary>
    /// <param name="hostSteamId">
    ///   Steam ID хоста — обязателен в режиме Steam.
    /// </param>
    /// <param name="hostIp">
    ///   IP хоста для UTP-режима (если null — используется defaultHostIp).
    /// </param>
    public bool ApplyAsClient(NetworkManager nm,
                               ulong hostSteamId = 0,
                               string hostIp = null,
                               ushort port = 0,
                               int factionIndex = -1)
    {
        var resolved = ResolvedMode;
        Debug.Log($"[TransportSelector] ApplyAsClient mode={resolved}");

        if (resolved == TransportMode.Steam)
        {
            // 0 is the default and counts as missing; the method returns false before
            // NetworkConfig is changed.
            if (hostSteamId == 0)
            {
                Debug.LogError(
                    "[TransportSelector] hostSteamId не задан — подключение невозможно.");
                return false;
            }

            var tr = RequireSteamTransport(nm);
            // The target Steam ID is set on the transport before it becomes the active one.
            tr.ConnectToSteamID = hostSteamId;
            nm.NetworkConfig.NetworkTransport = tr;

            // Кодируем фракцию в ConnectionData (Steam ID уже в транспорте)
            SteamClientIdMapper.SetConnectionDataFromSteam(nm,
                factionIndex >= 0 ? factionIndex : LocalFactionPrefs.LoadIndex());
        }
        else
        {
            var utp = RequireUnityTransport(nm);
            nm.NetworkConfig.NetworkTransport = utp;
            nm.NetworkConfig.ConnectionApproval = false;
            utp.SetConnectionData(
                string.IsNullOrEmpty(hostIp) ? defaultHostIp : hostIp,
                port > 0 ? port : listenPort);
        }

        // True means the configuration was applied, not that a connection exists.
        return true;
    }

    // ─────────────────────────────────────────────
    // Вспомогательные методы
    // ─────────────────────────────────────────────

    SteamNetworkingSocketsTransport RequireSteamTransport(NetworkManager nm)
    {
        // The inspector reference comes first, then a component on the NetworkManager object; if
        // neither exists this throws.
        var tr = steamTransport != null
            ? steamTransport
            : nm.GetComponent<SteamNetworkingSocketsTransport>();

        if (tr == null)
            throw new System.InvalidOperationException(
                "[TransportSelector] SteamNetworkingSocketsTransport не найден на NetworkManager! " +
                "Добавьте компонент заранее и назначьте в поле steamTransport.");

        return tr;
    }

    UnityTransport RequireUnityTransport(NetworkManager nm)
    {
        // Unlike Steam, a missing UTP is added at runtime, and the caller then sets its connection
        // data.
        var tr = unityTransport != null
            ? unityTransport
            : nm.GetComponent<UnityTransport>();

        if (tr == null)
        {
            // Авто-добавляем если не добавлен: избегаем краша в редакторе
            Debug.LogWarning("[TransportSelector] UnityTransport не найден, добавляю AddComponent.");
            tr = nm.gameObject.AddComponent<UnityTransport>();
        }

        return tr;
    }
}
