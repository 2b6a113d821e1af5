/*
 * Connects Steam lobby events to Netcode for GameObjects. Once a NetworkManager exists, it
 * installs the Steam sockets transport. Creating a lobby starts a host and entering one starts a
 * client, each from a coroutine that first shuts down any earlier session and waits up to 2
 * seconds for it to stop. Leaving goes through LeaveSteamLobby, which raises
 * _suppressNextOnUserLeft so the OnUserLeft callback that follows skips a second teardown.
 * Starting a match waits for clients, copies factions and skins into LobbySessionData, asks
 * everyone to leave the lobby, then loads the selected mission scene.
 */
using System.Collections;
using Unity.Netcode;
using UnityEngine;
using System.Linq;
using Heathen.SteamworksIntegration;
using Netcode.Transports;
using Steamworks;

// Подключать к объекту сцены, где управляются действия лобби.
public class UILobbySteamController : MonoBehaviour, IService
{
    /// <summary>
    /// Looks the instance up through ServiceLocator on every access instead of caching it.
    /// </summary>
    public static UILobbySteamController I => ServiceLocator.I.GetService<UILobbySteamController>();

    /// <summary>
    /// Current Steam lobby wrapper; its Data is reset to default or Nil on leave, and many methods
    /// read Data.Me or Data.Owner from it, so they expect a lobby to be set.
    /// </summary>
    public SteamLobbyData steamLobbyData;
    /// <summary>
    /// Receives per-client team, faction and skin just before the mission loads; when unassigned,
    /// ApplyLobbyDataToSessionData writes nothing.
    /// </summary>
    [SerializeField] private LobbySessionData _sessionData;

    /// <summary>
    /// Only one deferred scene load runs at a time, because StartDeferredSceneLoad stops the
    /// previous one before starting another.
    /// </summary>
    private Coroutine startGameCoroutine;

    // True, когда выход из Steam-лобби инициирован нами через LeaveSteamLobby() — тогда NGO-соединение трогать не нужно.
    private bool _suppressNextOnUserLeft = false;

    #region Network Management

    /// <summary>
    /// Each handle is nulled by its own coroutine when it ends, so the null checks in OnEnable,
    /// OnDisable and the lobby handlers only stop coroutines that are still pending; this keeps two
    /// host or client starts from overlapping.
    /// </summary>
    private Coroutine waitForNetworkManagerCoroutine;
    private Coroutine delayedHostStartCoroutine;
    private Coroutine delayedClientStartCoroutine;

    public void OnEnable()
    {
        // Ожидаем NetworkManager, потому что он может появиться позже этого компонента.
        if (waitForNetworkManagerCoroutine != null)
        {
            // Re-enabling restarts the wait, so SetTransport and callback registration run again
            // for the current NetworkManager.
            StopCoroutine(waitForNetworkManagerCoroutine);
        }
        waitForNetworkManagerCoroutine = StartCoroutine(WaitForNetworkManagerAndSetTransport());
    }

    /// <summary>
    /// Stops any pending host or client start so it cannot call StartHost or StartClient after the
    /// component has been disabled.
    /// </summary>
    public void OnDisable()
    {
        if (waitForNetworkManagerCoroutine != null)
        {
            StopCoroutine(waitForNetworkManagerCoroutine);
            waitForNetworkManagerCoroutine = null;
        }
        if (delayedHostStartCoroutine != null)
        {
            StopCoroutine(delayedHostStartCoroutine);
            delayedHostStartCoroutine = null;
        }
        if (delayedClientStartCoroutine != null)
        {
            StopCoroutine(delayedClientStartCoroutine);
            delayedClientStartCoroutine = null;
        }
        UnregisterNetworkCallbacks();
    }

    /// <summary>
    /// Polls once per frame with no timeout; until NetworkManager.Singleton exists, the transport
    /// is left as it is.
    /// </summary>
    private IEnumerator WaitForNetworkManagerAndSetTransport()
    {
        // Ждём появления NetworkManager
        while (NetworkManager.Singleton == null)
        {
            yield return null;
        }
        
        // SetTransport dereferences NetworkManager.Singleton, so it runs only after the loop above
        // has seen it non-null.
        SetTransport();
        RegisterNetworkCallbacks();
        
        waitForNetworkManagerCoroutine = null;
    }

    private void RegisterNetworkCallbacks()
    {
    }

    private void UnregisterNetworkCallbacks()
    {
    }

    #endregion

    /// <summary>
    /// Precondition: NetworkManager.Singleton is not null. When a NetworkTransportSelector resolved
    /// UnityTransport, the existing transport stays. Otherwise the Steam sockets transport on the
    /// same GameObject becomes the active one, and if that component is absent, only an error is
    /// logged and the transport is unchanged.
    /// </summary>
    public void SetTransport()
    {
        NetworkManager networkManager = NetworkManager.Singleton;
        // Если NetworkTransportSelector существует и разрешил UnityTransport — не перезаписываем transport.
        // Это позволяет QuickStartLobby работать независимо от UILobbySteamController.
        var selector = networkManager.GetComponent<NetworkTransportSelector>();
        if (selector != null && selector.ResolvedMode == NetworkTransportSelector.TransportMode.UnityTransport)
            return;

        var steamTransport = networkManager.gameObject.GetComponent<SteamNetworkingSocketsTransport>();
        
        if (steamTransport == null)
        {
            Debug.LogError("[UILobbySteamController] SteamNetworkingSocketsTransport не найден на NetworkManager!");
            return;
        }
        else
        {
            networkManager.NetworkConfig.NetworkTransport = steamTransport;
        }
        
    }

    #region Lobby Management

    /// <summary>
    /// Only the owner schedules a host start here; other members start their client from
    /// OnLobbyEntered.
    /// </summary>
    public void OnLobbyCreated(LobbyData lobby)
    {
        NetworkManager networkManager = NetworkManager.Singleton;

        Debug.LogError($"OnLobbyCreated: IsOwner={lobby.IsOwner}");

        // Устанавливаем ConnectToSteamID ДО StartHost, чтобы клиент знал куда подключаться.
        var steamTransport = networkManager.gameObject.GetComponent<SteamNetworkingSocketsTransport>();
        if (steamTransport != null)
            steamTransport.ConnectToSteamID = steamLobbyData.Data.Owner.user.SteamId;

        if (lobby.IsOwner)
        {
            // Перед стартом владелец отключает прежнюю NGO-сессию, чтобы не захватить чужой transport
            // или оставить старый listener после предыдущего матча.
            if (delayedHostStartCoroutine != null)
                StopCoroutine(delayedHostStartCoroutine);

            delayedHostStartCoroutine = StartCoroutine(StartHostAfterCleanShutdown(networkManager));
        }
    }

    /// <summary>
    /// Order matters: wait a frame, stop any running session, fix the local faction, prepare the id
    /// mapper and QuickStartLobby, then StartHost. If the old session is still listening after
    /// about 2 seconds of unscaled time (roughly 120 frames at 60 fps), the host start is
    /// abandoned.
    /// </summary>
    private IEnumerator StartHostAfterCleanShutdown(NetworkManager networkManager)
    {
        // Ждем кадр важен на повторном входе в лобби: TransportSelector должен завершить OnDisable.
        yield return null;

        if (networkManager == null)
        {
            delayedHostStartCoroutine = null;
            yield break;
        }

        if (networkManager.IsListening)
        {
            // The shutdown is issued only when the manager is still listening; a stopped manager
            // goes straight to setup.
            networkManager.Shutdown();

            // Shutdown может обработаться не сразу.
            float elapsed = 0f;
            while (networkManager.IsListening && elapsed < 2f)
            {
                // Unscaled time keeps the 2-second limit running even when Time.timeScale is zero.
                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }

            if (networkManager.IsListening)
            {
                Debug.LogError("[UILobbySteamController] NetworkManager не остановился за отведённое время — StartHost отменён.");
                delayedHostStartCoroutine = null;
                yield break;
            }
        }

        // Назначаем фракцию налету: хост может создать лобби до успешного доступа к лобби-данным.
        AssignFirstAvailableFactionIfUnset();

        // Подготавливаем SteamClientIdMapper и QuickStartLobby до StartHost.
        int factionIndex = GetLocalFactionIndex();
        // The mapper is set up with the host's faction before StartHost, so the host's own entry
        // exists when connections begin.
        SteamClientIdMapper.Setup(networkManager, factionIndex);
        QuickStartLobby.I?.PrepareAsLobbyHost(networkManager);

        var transport = networkManager.NetworkConfig.NetworkTransport;        
        ulong localSteamId = SteamUser.GetSteamID().m_SteamID;
        Debug.Log($"[DIAG HOST] StartHost | LocalSteamID={localSteamId} | Transport={transport?.GetType().Name} | IsListening={networkManager.IsListening}");

        networkManager.StartHost();

        // Clearing the handle marks the start as finished for later null checks.
        delayedHostStartCoroutine = null;
    }

    /// <summary>
    /// Same shutdown-then-start pattern as the host path. It differs in three ways: it checks for
    /// the Steam transport only after the old session has stopped, it takes the target from the
    /// lobby argument's owner, and it refuses to connect when that owner is the local user.
    /// </summary>
    private IEnumerator StartClientAfterCleanShutdown(
        NetworkManager networkManager,
        LobbyData lobby)
    {
        // Ждём отдельный кадр, чтобы TransportSelector.OnDisable отработал,
        // прежде чем мы восстановим транспорт и вызовем StartClient.
        yield return null;

        if (networkManager == null)
        {
            delayedClientStartCoroutine = null;
            yield break;
        }

        // Clean Shutdown before changing the transport
        if (networkManager.IsListening)
        {
            Debug.Log("[UILobbySteamController] NetworkManager активен — выполняем Shutdown перед StartClient.");
            networkManager.Shutdown();

            float elapsed = 0f;
            while (networkManager.IsListening && elapsed < 2f)
            {
                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }

            if (networkManager.IsListening)
            {
                Debug.LogError("[UILobbySteamController] NetworkManager не остановился за отведённое время — StartClient отменён.");
                delayedClientStartCoroutine = null;
                yield break;
            }
        }

        // Restore the transport AFTER shutdown completed
        var steamTransport = networkManager.gameObject.GetComponent<SteamNetworkingSocketsTransport>();
        // A missing Steam transport cancels the client start and leaves the NetworkManager
        // stopped.
        if (steamTransport == null)
        {
            Debug.LogError("[UILobbySteamController] StartClientAfterCleanShutdown: SteamNetworkingSocketsTransport не найден!");
            delayedClientStartCoroutine = null;
            yield break;
        }

        ulong localSteamId2 = SteamUser.GetSteamID().m_SteamID;
        ulong ownerSteamId2 = lobby.Owner.user.SteamId;
        Debug.Log($"[DIAG CLIENT] StartClient | LocalSteamID={localSteamId2} | LobbyOwnerSteamID={ownerSteamId2} | LobbyIsOwner={lobby.IsOwner} | LobbyIsValid={lobby.IsValid}");
        Debug.Log($"[DIAG CLIENT] steamLobbyData.Data.Owner.SteamID={steamLobbyData?.Data.Owner.user.SteamId} | selector.ResolvedMode={networkManager.GetComponent<NetworkTransportSelector>()?.ResolvedMode}");
        
        // Connecting to one's own Steam ID would make the client dial itself, so the start is
        // cancelled.
        if (localSteamId2 == ownerSteamId2)
        {
            Debug.LogError("[DIAG CLIENT] LocalSteamID == HostSteamID — подключение к себе! Отменяем StartClient.");
            delayedClientStartCoroutine = null;
            yield break;
        }
        
        // Устанавливаем ConnectToSteamID прямо перед запуском клиента.
        steamTransport.ConnectToSteamID = ownerSteamId2;
        // Assigning the transport here also overrides a selector-chosen UnityTransport, which
        // SetTransport would have kept.
        networkManager.NetworkConfig.NetworkTransport = steamTransport;
        Debug.Log($"[DIAG CLIENT] Transport установлен: {networkManager.NetworkConfig.NetworkTransport?.GetType().Name}, ConnectToSteamID={steamTransport.ConnectToSteamID}");

        int factionIndex = GetLocalFactionIndex();
        // Places the faction index and Steam identity into the connection data sent with the
        // connection request.
        SteamClientIdMapper.SetConnectionDataFromSteam(networkManager, factionIndex);
        QuickStartLobby.I?.PrepareAsLobbyClient(networkManager);

        networkManager.StartClient();

        Debug.Log("[UILobbySteamController] StartClient запущен после чистого Shutdown.");
        delayedClientStartCoroutine = null;
    }

    /// <summary>
    /// LeaveSteamLobby runs first so _suppressNextOnUserLeft is set before Steam reports the leave,
    /// and the OnUserLeft callback then skips the restart and disconnect done here. If no valid
    /// lobby exists, the flag stays false and nothing is suppressed.
    /// </summary>
    public void LeaveLobby()
    {
        // Сначала выходим из Steam-лобби.
        LeaveSteamLobby();

        QuickStartLobby.I?.RequestLocalRestart();
        DisconnectNetworkCompletely();
    }

    // Вызывается когда Steam фактически выводит локального пользователя из лобби.
    public void OnUserLeft()
    {
        // Сбрасываем данные лобби, чтобы при следующем входе не использовать устаревший объект.
        if (steamLobbyData != null)
        {
            // Cleared before the suppression check, so stale lobby data is dropped even for leaves
            // this component started.
            steamLobbyData.Data = default;
        }
        
        if (_suppressNextOnUserLeft)
        {
            // The flag covers a single callback; it is cleared here so the next Steam-initiated
            // leave tears down the network.
            _suppressNextOnUserLeft = false;
            Debug.Log("[UILobbySteamController] OnUserLeft: выход инициирован нами — NGO-соединение не разрываем.");
            return;
        }

        Debug.Log("[UILobbySteamController] OnUserLeft: разрываем NGO-соединение.");

        // Tear down the local NetworkManager so QuickStart can restart the next lobby from a clean state.
        QuickStartLobby.I?.RequestLocalRestart();
        DisconnectNetworkCompletely();
    }

    /// <summary>
    /// The host is recognised by comparing the leaver's Steam ID with the stored owner, which only
    /// works while steamLobbyData.Data is still valid.
    /// </summary>
    public void OnOtherUserLeft(UserLobbyLeaveData leaveData)
    {
        Debug.Log($"[UILobbySteamController] Другой игрок покинул лобби: {leaveData.user.Nickname}");

        // Если покинувший игрок является владельцем (хостом) лобби — выходим сами.
        bool isHostLeaving = steamLobbyData != null && 
                             steamLobbyData.Data.IsValid && 
                             leaveData.user.SteamId == steamLobbyData.Data.Owner.user.SteamId;

        if (isHostLeaving)
        {
            Debug.Log("[UILobbySteamController] Хост покинул лобби — переходим в соло-режим.");

            QuickStartLobby.I?.RequestLocalRestart();

            // Выходим из Steam-лобби вручную.
            LeaveSteamLobby();

            // Разрываем сетевую сессию явно.
            DisconnectNetworkCompletely();
        }
    }

    public void LeaveSteamLobby()
    {
        // With no valid lobby the call does nothing and leaves the suppression flag untouched.
        if (steamLobbyData != null && steamLobbyData.Data.IsValid)
        {
            _suppressNextOnUserLeft = true;
            steamLobbyData.Data.Leave();
            // Setting Nil makes Data.IsValid false, so a second call is a no-op.
            steamLobbyData.Data = Steamworks.CSteamID.Nil;
        }
    }

    /// <summary>
    /// Precondition: NetworkManager.Singleton is not null. Shutdown is requested without waiting
    /// for it to finish; callers that need a stopped manager poll IsListening afterwards, as
    /// WaitForShutdownThenJoinLobby does.
    /// </summary>
    public void DisconnectNetworkCompletely()
    {
        NetworkManager networkManager = NetworkManager.Singleton;

        if (networkManager.IsListening)
            networkManager.Shutdown();

        // Сбрасываем ConnectToSteamID чтобы следующий запуск (QuickStart или Steam-лобби)
        // не использовал устаревший Steam ID от прошлой сессии.
        var steamTransport = networkManager.gameObject.GetComponent<SteamNetworkingSocketsTransport>();
        if (steamTransport != null)
            steamTransport.ConnectToSteamID = 0;
    }

    #endregion

    /// <summary>
    /// Non-owners pick a faction and then schedule the client start; a start already pending is
    /// replaced by one for this lobby.
    /// </summary>
    public void OnLobbyEntered(LobbyData lobby)
    {
        // Хост пришёл с OnLobbyCreated — переинициализация не нужна.
        // Обычным участникам нужен клиент.
        if (lobby.IsOwner)
            return;

        NetworkManager networkManager = NetworkManager.Singleton;

        // Назначаем фракцию ДО подключения, чтобы SteamClientIdMapper
        // взял правильный индекс фракции локального игрока.
        AssignFirstAvailableFactionIfUnset();

        if (delayedClientStartCoroutine != null)
            StopCoroutine(delayedClientStartCoroutine);
        delayedClientStartCoroutine = StartCoroutine(StartClientAfterCleanShutdown(networkManager, lobby));
    }

    /// <summary>
    /// An invalid lobby is rejected before anything is torn down, so the current session survives a
    /// bad invite.
    /// </summary>
    public void OnLobbyInvite(UserData inviter, LobbyData lobby, GameData game)
    {
        if (!lobby.IsValid)
        {
            Debug.LogWarning("[LobbyManager] Получен инвайт в невалидное лобби. Автовход отменён.");
            return;
        }

        Debug.Log($"[LobbyManager] Получен инвайт от {inviter.Nickname}. Автовход в лобби {lobby.HexId}.");

        // Разрываем NGO до входа в лобби — иначе старый transport может схватить чужое соединение.
        DisconnectNetworkCompletely();

        // Joining waits for the shutdown to finish instead of following it in the same frame.
        StartCoroutine(WaitForShutdownThenJoinLobby(lobby));
    }

    // Ждёт, пока NetworkManager фактически остановится (IsListening == false), но не дольше 2 секунд.
    private IEnumerator WaitForShutdownThenJoinLobby(LobbyData lobby)
    {
        // Gives up after about 2 seconds of unscaled time; if the manager is still listening, the
        // invite is dropped without joining.
        float elapsed = 0f;
        while (NetworkManager.Singleton != null &&
               NetworkManager.Singleton.IsListening &&
               elapsed < 2f)
        {
            elapsed += Time.unscaledDeltaTime;
            yield return null;
        }

        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening)
        {
            Debug.LogError("[UILobbySteamController] OnLobbyInvite: NetworkManager не остановился — вход в лобби отменён.");
            yield break;
        }

        // A SteamLobbyJoin on the same GameObject handles the join when present. Otherwise the
        // lobby is joined directly, and on success this code stores it and calls OnLobbyEntered
        // itself to start the client.
        SteamLobbyJoin lobbyJoin = GetComponent<SteamLobbyJoin>();
        if (lobbyJoin != null)
            lobbyJoin.Join(lobby);
        else
            lobby.Join((enterLobby, enterIoError) =>
            {
                if (!enterIoError && enterLobby.Response == Steamworks.EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
                {
                    steamLobbyData.Data = enterLobby.Lobby;
                    OnLobbyEntered(enterLobby.Lobby);
                }
                else
                    Debug.LogError($"[LobbyManager] Не удалось войти в лобби по инвайту. ioError={enterIoError}, response={enterLobby.Response}");
            });
    }

    public void OnStartGame()
    {
        StartGame();
    }

    /// <summary>
    /// In a valid Steam lobby, only the owner who is also the running host may start. The Steam
    /// member count (at least 1) is the expected number of players, and with more than one member
    /// the start is blocked until every member is connected. For example, 3 members with 2
    /// connected logs 2/3 and returns. A lone member is never blocked.
    /// </summary>
    public void StartGame()
    {
        if (steamLobbyData != null && steamLobbyData.Data != null && steamLobbyData.Data.IsValid)
        {
            if (!steamLobbyData.Data.Me.IsOwner)
                return;

            NetworkManager networkManager = NetworkManager.Singleton;
            if (networkManager == null || !networkManager.IsHost)
                return;

            // Количество Steam-участников (включая хост)
            int expectedPlayers = Mathf.Max(1, steamLobbyData.Data.Members.Count());
            // ConnectedClientsList includes the host, so it is directly comparable with the member
            // count.
            int connected = networkManager.ConnectedClientsList.Count;

            if (expectedPlayers > 1 && connected < expectedPlayers)
            {
                Debug.Log($"[LobbyManager] Start blocked: waiting for players {connected}/{expectedPlayers}.");
                return;
            }

            // Ставим флаг синхронно из нажатия кнопки старта.
            SteamClientIdMapper.SetGameStarting();

            // Блокируем доступность Steam-лобби для последующих инвайтов.
            steamLobbyData.Data.SetJoinable(false);

            // Passes the connected count, which at this point covers every member when there are
            // several.
            StartDeferredSceneLoad(connected, LobbySceneSelector.I.SelectedMapId);
            return;
        }

        // Без Steam-лобби: тот же отложенный старт сцены и ожидание коннектов.
        {
            // Without a valid Steam lobby, the count already connected becomes the target, so the
            // client wait in the coroutine ends at once.
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsHost)
                return;
            StartDeferredSceneLoad(nm.ConnectedClientsList.Count, LobbySceneSelector.I.SelectedMapId);
        }
    }

    private void StartDeferredSceneLoad(int expectedPlayers, string sceneName)
    {
        if (startGameCoroutine != null)
            StopCoroutine(startGameCoroutine);
        startGameCoroutine = StartCoroutine(WaitForClientsAndLoadScene(expectedPlayers, sceneName));
    }

    /// <summary>
    /// Waits one frame, then up to 15 seconds of unscaled time for expectedPlayers clients. It goes
    /// on even after a timeout, only logging the flag. Session data is filled before it is synced
    /// to clients, then the loading screen is shown and clients are told to leave the lobby. After
    /// waiting up to 3 more seconds for everyone to leave, the mission load is requested with the
    /// same expected count.
    /// </summary>
    private IEnumerator WaitForClientsAndLoadScene(int expectedPlayers, string sceneName)
    {
        NetworkManager networkManager = NetworkManager.Singleton;
        if (networkManager == null)
            yield break;

        // Ждём фактического появления всех ожидаемых клиентов после старта.
        yield return null;
        float t = 0f;
        while (networkManager.ConnectedClientsList.Count < expectedPlayers && t < 15f)
        {
            t += Time.unscaledDeltaTime;
            yield return null;
        }

        int connectedCount = networkManager.ConnectedClientsList.Count;
        bool timedOut = connectedCount < expectedPlayers;
        Debug.Log($"[LobbyManager] Переходим к загрузке сцены '{sceneName}'. Подключено {connectedCount}/{expectedPlayers}. Таймаут={timedOut}");

        // Must run before the sync below so the data sent to clients already holds every member's
        // faction and skin.
        ApplyLobbyDataToSessionData(steamLobbyData);

        // Синхронизируем итоговый LobbySessionData со всеми участниками.
        LobbyFactionManager.I?.SyncSessionDataToAllClients();

        // Показываем экран загрузки у всех клиентов перед началом загрузки геймсцены.
        LobbyFactionManager.I?.ShowLoadingScreenOnAllClientsClientRpc();

        LobbyFactionManager lfm = LobbyFactionManager.I;

        // Просим всех клиентов выйти из Steam-лобби до загрузки сцены миссии.
        LobbyFactionManager.I?.LeaveLobbyOnAllClientsClientRpc();

        // Ждём выхода ВСЕХ игроков из лобби перед запуском загрузки сцены миссии. Таймаут 3 секунды.
        if (lfm != null)
        {
            float lobbyLeaveTimer = 0f;
            while (!lfm.AllPlayersLeftLobby(expectedPlayers) && lobbyLeaveTimer < 3f)
            {
                lobbyLeaveTimer += Time.unscaledDeltaTime;
                yield return null;
            }
            // On timeout only the host's own Steam lobby is left here; clients that have not left
            // are not forced out by this code.
            if (!lfm.AllPlayersLeftLobby(expectedPlayers))
            {
                UnityEngine.Debug.LogWarning("[LobbyManager] Таймаут ожидания выхода из лобби. Принудительный выход.");
                LeaveSteamLobby();
            }
        }

        UnityEngine.Debug.Log($"[LobbyManager] Все игроки покинули лобби — запускаем загрузку сцены '{sceneName}'.");
        ProjectSceneManager.I.PrepareFirstMissionAfterSync(sceneName, expectedPlayers);
    }

    private bool IsLobbyHost()
    {
        return steamLobbyData.Data.Me.IsOwner;
    }

    /// <summary>
    /// Writes one session entry per lobby member that has a Faction value. The owner always maps to
    /// ServerClientId as Player1. Other members need a clientId recorded in SteamClientIdMapper;
    /// members without one, or whose team resolves to None, are skipped. For example, a host and
    /// one mapped client give entries for clientId 0 and that client's id.
    /// </summary>
    private void ApplyLobbyDataToSessionData(SteamLobbyData lobby)
    {
        if (lobby == null || !lobby.Data.IsValid) return;
        if (_sessionData == null) return;

        NetworkManager networkManager = NetworkManager.Singleton;

        for (int i = 0; i < lobby.Data.Members.Count(); i++)
        {
            var  member = lobby.Data.Members[i];
            string factionData = member["Faction"];
            if (string.IsNullOrEmpty(factionData)) continue;

            PlayerTeam team;
            ulong    clientId;

            if (member.IsOwner)
            {
                // Хост — всегда Player1, clientId всегда 0
                team     = PlayerTeam.Player1;
                clientId = NetworkManager.ServerClientId;
            }
            else if (networkManager != null && SteamClientIdMapper.TryGetClientId(member.user.SteamId, out clientId))
            {
                // Клиент уже подключился — взяли реальный clientId
                team = PlayerTeamResolver.ResolveTeam(networkManager, clientId);
            }
            else
            {
                // Клиент не подключился до старта сцены.
                // SteamClientIdMapper должен был быть заполнен при подключении клиента.
                Debug.LogError($"[LobbyManager] SteamID={member.user.SteamId} не найден в SteamClientIdMapper — клиент не подключился перед стартом сцены!");
                continue;
            }

            if (team == PlayerTeam.None) continue;

            _sessionData.SetFaction(clientId, team, factionData, null, 0, null);
            Debug.Log($"[LobbyManager] SessionData: clientId={clientId} → {team}, faction='{factionData}'");
        }

        // Snapshot skinId from the selected skin index into session data.
        var lfm = LobbyFactionManager.I;
        if (lfm != null)
        {
            // Second pass over the session players: the skin index chosen in the lobby selects a
            // skinId from that faction's skin list, and a missing faction or out-of-range index
            // leaves SkinId unchanged.
            foreach (var p in _sessionData.Players)
            {
                var fd = FactionManager.I?.GetFactionByName(p.FactionId);
                if (fd == null) continue;
                int skinIdx = lfm.GetSkinIndex(p.ClientId);
                var skins = fd.GetAllSkins();
                // An index of -1, or one equal to or above skins.Count, gives null, and the
                // existing SkinId is kept.
                string skinId = skinIdx >= 0 && skinIdx < skins.Count ? skins[skinIdx].skinId : null;
                if (!string.IsNullOrEmpty(skinId)) p.SkinId = skinId;
            }
        }
    }

    // Возвращает глобальный индекс фракции локального игрока.
    // Использует Database.FactionsDatabase.factions как канонический порядок.
    private int GetLocalFactionIndex()
    {
        // Приоритет: фракция, реально сохранённая в лобби-данных участника.
        // Иначе используется сохранённый в настройках выбор.
        string currentLobbyFaction = steamLobbyData?.Data.Me["Faction"];
        if (!string.IsNullOrEmpty(currentLobbyFaction))
        {
            var factionDB = Database.I != null ? Database.I.FactionsDatabase : null;
            var factions = factionDB != null ? factionDB.factions : null;
            if (factions != null)
            {
                for (int gi = 0; gi < factions.Count; gi++)
                    if (factions[gi] != null && factions[gi].factionId == currentLobbyFaction)
                        return gi;
            }
        }

        int factionIndex = LocalFactionPrefs.LoadIndex();
        int skinIndex    = LocalFactionPrefs.LoadSkinIndex();
        // The out parameters overwrite both loaded values, so the returned index is whatever the
        // validation produced.
        LocalFactionPrefs.TryGetValidatedSelection(out factionIndex, out skinIndex, persistIfCorrected: true);
        return factionIndex;
    }

    // Назначает фракцию в Steam-лобби, если поле Faction пустое.
    //
    // Используется FactionManager.AvailableFactions — кеш доступных фракций.
    // Сначала пробуется сохранённый выбор, затем первая незанятая фракция, затем первая доступная.
    private void AssignFirstAvailableFactionIfUnset()
    {
        if (!string.IsNullOrEmpty(steamLobbyData.Data.Me["Faction"]))
            return;

        var allowed = FactionManager.I?.AvailableFactions;
        if (allowed == null || allowed.Count == 0) return;

        string targetFactionId = null;

        int preferredFactionIndex = LocalFactionPrefs.LoadIndex();
        int preferredSkinIndex = LocalFactionPrefs.LoadSkinIndex();
        // The saved preference is used only if it is valid, exists in the database and also
        // appears in the available list.
        if (LocalFactionPrefs.TryGetValidatedSelection(out preferredFactionIndex, out preferredSkinIndex, true))
        {
            var factions = Database.I != null && Database.I.FactionsDatabase != null
                ? Database.I.FactionsDatabase.factions
                : null;
            if (factions != null &&
                preferredFactionIndex >= 0 &&
                preferredFactionIndex < factions.Count &&
                factions[preferredFactionIndex] != null)
            {
                string preferredFactionId = factions[preferredFactionIndex].factionId;
                for (int i = 0; i < allowed.Count; i++)
                {
                    if (allowed[i] != null && allowed[i].factionId == preferredFactionId)
                    {
                        targetFactionId = preferredFactionId;
                        break;
                    }
                }
            }
        }

        if (targetFactionId == null)
        {
            // The local member's own Faction is empty at this point, so it never counts as taken.
            var taken = new System.Collections.Generic.HashSet<string>();
            foreach (var m in steamLobbyData.Data.Members)
                if (!string.IsNullOrEmpty(m["Faction"]))
                    taken.Add(m["Faction"]);

            // Picks the first available faction no other member holds. For example, with available
            // [a, b, c] and members on a and b, the result is c.
            for (int i = 0; i < allowed.Count; i++)
            {
                if (!taken.Contains(allowed[i].factionId))
                {
                    targetFactionId = allowed[i].factionId;
                    break;
                }
            }
        }

        if (string.IsNullOrEmpty(targetFactionId))
            targetFactionId = allowed[0].factionId;

        if (!string.IsNullOrEmpty(targetFactionId))
            steamLobbyData.Data.Me["Faction"] = targetFactionId;
    }

}
