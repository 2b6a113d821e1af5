using System;
using System.Collections;
using System.Collections.Generic;
using InteractableObjects;
using TorreTo;
using TorreTo.Audio;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using static PlayerRespawnManager;
using static PlayerGameDataManager;

/// <summary>
/// Drives a match on the server: a ready handshake after each scene load, registration of player
/// units, victory or defeat, and rematch voting. Clients read the state through the network
/// variables.
/// </summary>
public class GameFlowManager : NetworkBehaviour, IService
{
    //  Синглтон
    public static GameFlowManager I => ServiceLocator.I.GetService<GameFlowManager>();

    [SerializeField]
    private NetworkVariable<bool> gameplayStarted = new NetworkVariable<bool>(false,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server);

    [SerializeField]
    private NetworkVariable<bool> allPlayersRegistered = new NetworkVariable<bool>(false,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server);

    [SerializeField]
    private NetworkVariable<bool> isSinglePlayer = new NetworkVariable<bool>(false,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server);

    [SerializeField]
    private NetworkVariable<bool> victoryConditionExecuted = new NetworkVariable<bool>(false,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server);

    [SerializeField]
    private NetworkVariable<bool> gameOverExecuted = new NetworkVariable<bool>(false,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server);

    /// <summary>
    /// Server-side bookkeeping only; they are cleared together with the network flags in
    /// ResetHandshakeState.
    /// </summary>
    private readonly HashSet<ulong> readyClients = new();
    private readonly HashSet<ulong> rematchVoters = new();

    //  События (только сервер)
    public static event Action<bool> OnGameOverScreenShown;
    public static event Action OnAllPlayersRegisteredEvent;

    //  Событие: голосование за реванш обновлено (voted, required)
    public static event Action<int, int> OnRematchVoteChanged;

    //  Публичные свойства
    public bool GameplayStarted => gameplayStarted.Value;
    public bool AllPlayersRegistered => allPlayersRegistered.Value;
    public bool IsSinglePlayer => isSinglePlayer.Value;
    public bool VictoryConditionExecuted => victoryConditionExecuted.Value;
    public bool GameOverExecuted => gameOverExecuted.Value;

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();

        // Сброс паузы при любом входе в сессию
        GameManager.I.Unpause();
        UIManager.I?.ShowMapRestartLoadingScreen(false);

        // Подписка на Netcode‑события
        if (NetworkManager.SceneManager != null)
        {
            // Removing before adding keeps exactly one HandleSceneEvent subscription if
            // OnNetworkSpawn runs again on the same object.
            NetworkManager.SceneManager.OnSceneEvent -= HandleSceneEvent;
            NetworkManager.SceneManager.OnSceneEvent += HandleSceneEvent;
        }

        // При первом входе на арену сессия отыгрывания стартует сразу после матчмейкинга.
        BeginSceneReadyWindowIfServer();
        TryAutoNotifyClientReady();

        if (IsServer)
        {
            // Определяем режим (всегда после загрузки сцены)
            if (PlayerGameDataManager.I != null)
            {
                PlayerGameDataManager.I.OnPlayerUnitRegistered += HandlePlayerUnitRegistered;
            }

            if (NetworkManager != null)
            {
                NetworkManager.OnClientConnectedCallback -= HandleClientConnected;
                NetworkManager.OnClientDisconnectCallback -= HandleClientDisconnected;

                NetworkManager.OnClientConnectedCallback += HandleClientConnected;
                NetworkManager.OnClientDisconnectCallback += HandleClientDisconnected;
            }

            UpdateIsSinglePlayer();
        }
        
        Svetoch.OnSvetochActivated += OnSvetochActivated;
        Unit.keyBuildingDestroyed += HandleKeyBuildingDestroyed;
        Unit.playerCharacterDied += OnPlayerCharacterDied;
    }

    public override void OnDestroy()
    {
        base.OnDestroy();

        if (NetworkManager != null && NetworkManager.SceneManager != null)
        {
            NetworkManager.SceneManager.OnSceneEvent -= HandleSceneEvent;
        }

        // Отписка от событий сервера
        if (IsServer && PlayerGameDataManager.I != null)
        {
            PlayerGameDataManager.I.OnPlayerUnitRegistered -= HandlePlayerUnitRegistered;
        }

        if (IsServer && NetworkManager != null)
        {
            NetworkManager.OnClientConnectedCallback -= HandleClientConnected;
            NetworkManager.OnClientDisconnectCallback -= HandleClientDisconnected;
        }

        Svetoch.OnSvetochActivated -= OnSvetochActivated;
        Unit.keyBuildingDestroyed -= HandleKeyBuildingDestroyed;
        Unit.playerCharacterDied -= OnPlayerCharacterDied;
    }
    #region Networking state

    public NetworkVariable<bool> GameplayStartedNV => gameplayStarted;
    public NetworkVariable<bool> AllPlayersRegisteredNV => allPlayersRegistered;
    public NetworkVariable<bool> IsSinglePlayerNV => isSinglePlayer;
    #endregion

    #region Networking handlers

    private void HandleClientConnected(ulong clientId)
    {
        if (!IsServer)
            return;

        UpdateIsSinglePlayer();
    }

    private void HandleClientDisconnected(ulong clientId)
    {
        if (!IsServer)
            return;

        // The leaver is already gone from ConnectedClientsIds, so the ready check that follows may
        // now pass. For example, with 3 connected and 2 ready, the unready one leaving lets
        // gameplay start.
        UpdateIsSinglePlayer();

        // Если игрок отключился во время рукопожатия — проверяем, готовы ли оставшиеся
        TryStartGameplay();

        // Если игрок отключился во время голосования — убираем голос и обновляем прогресс
        if (gameOverExecuted.Value && rematchVoters.Count > 0)
        {
            // The leaver's vote is dropped and the required count is taken from the remaining
            // clients, so the rematch can start here. For example, with 3 connected and 2 votes,
            // the non-voter leaving gives 2/2.
            rematchVoters.Remove(clientId);
            int required = NetworkManager.ConnectedClientsIds.Count;
            NotifyRematchVoteClientRpc(rematchVoters.Count, required);
            TryStartRematch();
        }
    }

    //  Колбек NGO при смене сцены (сбрасываем готовность)
    private void HandleSceneEvent(SceneEvent sceneEvent)
    {
        switch (sceneEvent.SceneEventType)
        {
            case SceneEventType.Unload:
                if (IsServer)
                    ResetHandshakeState();
                break;

            case SceneEventType.LoadComplete:
                // LoadComplete is raised for every client's load; only the local client's own
                // completion should send its ready signal.
                if (sceneEvent.ClientId == NetworkManager.LocalClientId)
                    TryAutoNotifyClientReady();
                break;
        }
    }
    #endregion
    #region Handshake logic

    private bool sceneHandshakeActive;

    // ---------- Serverside API ----------

    private void BeginSceneReadyWindowIfServer()
    {
        if (!IsServer)
            return;

        // Если ждём подтверждений или игра уже идёт — не перезапускаем.
        if (sceneHandshakeActive)
            return;

        // ResetHandshakeState clears sceneHandshakeActive, so the flag must be set after the
        // reset, not before.
        ResetHandshakeState();
        sceneHandshakeActive = true;
    }

    private void ResetHandshakeState()
    {
        if (IsServer)
        {
            readyClients.Clear();
            rematchVoters.Clear();
            gameplayStarted.Value = false;
            allPlayersRegistered.Value = false;
            victoryConditionExecuted.Value = false;
            gameOverExecuted.Value = false;
            UpdateIsSinglePlayer();
        }
        // Only this flag is reset on every peer; the sets and network variables are touched only
        // on the server, which alone may write them.
        sceneHandshakeActive = false;
    }

    private void HandleKeyBuildingDestroyed(PlayerTeam defeatedTeam)
    {
        if (!IsServer || !IsSpawned)
            return;

        // Ключевое здание разрушено — ПОРАЖЕНИЕ.
        StartGameOver(victoryByCondition: false);
    }

    private void OnPlayerCharacterDied(Unit unit)
    {
        if (!IsServer || !IsSpawned)
            return;

        // Поражение только если все игроки мертвы и ни у одной команды нет второго шанса.
        List<Unit> playerUnits = PlayerGameDataManager.I.GetAllPlayerUnits();
        for (int i = 0; i < playerUnits.Count; i++)
        {
            Unit playerUnit = playerUnits[i];
            // Any living player unit, or a dead one whose team still has second chances, cancels
            // the defeat. With no registered player units the loop is skipped and defeat is
            // declared.
            if (!playerUnit.IsDead || PlayerRespawnManager.I.GetTeamSecondChances(playerUnit.Team) > 0)
                return;
        }

        StartGameOver(victoryByCondition: false);
    }

    /// <summary>
    /// RPC для обращения клиентов
    /// </summary>
    [Rpc(SendTo.Everyone)]
    private void ShowEndGameClientRpc(bool victoryByCondition)
    {
        //  Останавливаем все HUD‑индикаторы при окончании игры
        WorldBarsMasterManager.I.DisableHuds();

        //  Показываем экран‑заставку с результатом матча.
        UIManager.I.ShowEndGameScreen(victoryByCondition);

        // Звук конца матча
        SoundEventService.I.Play(
            victoryByCondition ? SoundEvent.MatchVictory : SoundEvent.MatchDefeat);

        //  Фиксируем логическую паузу.
        GameManager.I.Pause();

        // Победа на финальной локации — событие для квестов
        if (victoryByCondition) 
            QuestEventBus.RaiseMapCleared("Mornfall");

        // Сессия завершилась — события для квестов
        QuestEventBus.RaiseSessionEnded();

        //  Публичное событие для других систем
        OnGameOverScreenShown?.Invoke(victoryByCondition);
    }
    private static PlayerTeam GetLocalPlayerTeam()
    {
        foreach (var u in UnityEngine.Object.FindObjectsByType<Unit>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (u.isPlayerCharacter && u.IsOwner)
                return u.Team;
        }
        return PlayerTeam.Neutral;
    }
    //  Обработчик NGO‑callback‑а (вызывается автоматически)

    private void OnSvetochActivated()
    {
        if (!IsServer || !IsSpawned)
            return;

        // В демо-режиме победа по факту активации светоча без прогресса по храмам
        if (ConfigManager.I.IsInDemoMode)
        {
            // In demo mode the stage progression is skipped and the first activation ends the
            // match as a victory.
            StartGameOver(victoryByCondition: true);
            return;
        }

        //  Пробуем перейти к следующему этапу (специальный босс либо финал).
        if (GameStageManager.I != null && GameStageManager.I.TryAdvanceStage())
        {
            // Игра не заканчивается, переходим к новому этапу.
            return;
        }

        //  Этапов больше нет — фиксируем ПОБЕДУ.
        StartGameOver(victoryByCondition: true);
    }

    /// <summary>
    /// Обновляет флаг <see cref="isSinglePlayer"/>: true, если на арене присутствует
    /// ровно один клиент (локальный игрок).
    /// </summary>
    private void UpdateIsSinglePlayer()
    {
        if (!IsServer || NetworkManager == null)
            return;

        // True only for exactly one connected client; a null id list gives false.
        isSinglePlayer.Value = NetworkManager.ConnectedClientsIds != null &&
                               NetworkManager.ConnectedClientsIds.Count == 1;
    }
    /// <summary>
    /// Клиент сообщает серверу о готовности.
    /// </summary>
    private void TryAutoNotifyClientReady()
    {
        if (IsServer)
        {
            // The host is not sent through the RPC; it marks its own LocalClientId directly.
            MarkClientReady(NetworkManager.LocalClientId);
            return;
        }

        NotifyClientReadyServerRpc();
    }

    [ServerRpc(RequireOwnership = false)]
    private void NotifyClientReadyServerRpc(ServerRpcParams serverRpcParams = default)
    {
        // The id comes from the RPC's sender, not from a parameter, so a client can only mark
        // itself ready.
        var clientId = serverRpcParams.Receive.SenderClientId;
        MarkClientReady(clientId);
    }

    // ---------- Serverside core ----------

    private void MarkClientReady(ulong clientId)
    {
        if (!IsServer)
            return;

        // Если рукопожатие сейчас не активно (игра уже идёт), игнорируем готовность.
        if (!sceneHandshakeActive)
            return;

        // Add returns false for a repeated ready signal, so duplicates neither log nor re-run the
        // start check.
        if (readyClients.Add(clientId))
        {
            Debug.Log($"[GameFlow] Клиент {clientId} ready ({readyClients.Count}/{NetworkManager.ConnectedClientsIds.Count})");
            TryStartGameplay();
        }
    }

    /// <summary>Запускает игру, когда все подключённые клиенты готовы.</summary>
    private void TryStartGameplay()
    {
        if (!IsServer)
            return;

        if (gameplayStarted.Value)
            return;

        if (!sceneHandshakeActive)
            return;

        // Проверяем, что каждый connected‑клиент есть в readyClients
        foreach (var id in NetworkManager.ConnectedClientsIds)
        {
            if (!readyClients.Contains(id))
                return; // кто‑то ещё не готов
        }

        gameplayStarted.Value = true;
        // From here MarkClientReady ignores late signals until an Unload or a new spawn reopens
        // the window.
        sceneHandshakeActive = false; // рукопожатие завершено, дальше игра
        Debug.Log("[GameFlow] Все клиенты готовы. GameplayStarted = TRUE");

        // Если PlayerGameDataManager уже заспавнен, а все юниты зарегистрированы — триггер тоже сработает.
        if (IsServer && PlayerGameDataManager.I != null)
        {
            // Units registered before gameplay started were skipped by HandlePlayerUnitRegistered,
            // so the check is repeated here to catch them.
            EvaluateAllPlayersRegistered();
        }
    }
    #endregion
    #region Quests / Broadcast

    /// <summary>
    /// Серверный обработчик регистрации юнита игрока в <see cref="PlayerGameDataManager"/>.
    /// Триггерит рассчёт условия «все зарегистрированы».
    /// </summary>
    private void HandlePlayerUnitRegistered(PlayerTeam team, Unit unit)
    {
        if (!IsServer)
            return;

        // Не спешим: пока не стартовал геймплей — не заполняем флаг.
        if (!gameplayStarted.Value)
            return;

        // Если уже выставили флаг — нет смысла проверять снова.
        if (allPlayersRegistered.Value)
            return;

        EvaluateAllPlayersRegistered();
    }

    /// <summary>
    /// Проверяет, что число ClientId, для которых существует зарегистрированный юнит игрока,
    /// равно числу подключённых клиентов. Если да — выставляет <see cref="allPlayersRegistered"/>.
    /// </summary>
    private void EvaluateAllPlayersRegistered()
    {
        if (!IsServer)
            return;

        if (!gameplayStarted.Value)
            return;

        if (allPlayersRegistered.Value)
            return;

        var dataManager = PlayerGameDataManager.I;
        if (dataManager == null)
            return;

        foreach (var clientId in NetworkManager.ConnectedClientsIds)
        {
            bool hasUnit = false;

            // A client counts as registered when any base holds a player unit whose NetworkObject
            // it owns. One client without such a unit stops the whole check.
            foreach (var baseData in dataManager.playerBases)
            {
                if (baseData.playerUnit != null)
                {
                    var ownerComponent = baseData.playerUnit.GetComponent<NetworkObject>();
                    if (ownerComponent != null && ownerComponent.OwnerClientId == clientId)
                    {
                        hasUnit = true;
                        break;
                    }
                }
            }

            if (!hasUnit)
                return; // ещё не все игроки готовы
        }

        allPlayersRegistered.Value = true;
        Debug.Log("[GameFlow] Все игроки зарегистрировали свои юниты. AllPlayersRegistered = TRUE");

        // Щёт рассылается через QuestEventBus.RaisePlayersReadyInSession
        // который триггерится в PlayerGameDataManager.PropagateSessionStartedToClients().
        // Здесь только внутренний сигнал для HUD / обратного отсчёта.
        OnAllPlayersRegisteredEvent?.Invoke();
    }
    #endregion
    #region Global state

    /// <summary>
    /// Триггер для окончания игры.
    /// </summary>
    private void StartGameOver(bool victoryByCondition)
    {
        if (!IsServer || !IsSpawned)
            return;
        
        // Only the first outcome applies; a later victory or defeat in the same match is ignored
        // until ResetHandshakeState clears the flag.
        if (gameOverExecuted.Value)
            return;

        gameOverExecuted.Value = true;
        victoryConditionExecuted.Value = victoryByCondition;

        // Игра окончена → таймер сессионного магазина останавливается.
        // Квест «Открыть магазин через N минут» не должен срабатывать если игра кончилась.
        var sessionTimer = SessionTimerService.I;
        // The session timer is stopped only if it is running.
        if (sessionTimer != null && sessionTimer.IsRunning)
            sessionTimer.StopTimer();

        // Делаем центральный RPC, чтобы всем клиентам показать UI.
        ShowEndGameClientRpc(victoryByCondition);
    }
    #endregion

    #region Rematch

    /// <summary>
    /// Игрок нажал «Реванш» — отправляет серверу свой голос.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void VoteRematchServerRpc(ServerRpcParams rpcParams = default)
    {
        ProcessRematchVote(rpcParams.Receive.SenderClientId);
    }

    /// <summary>
    /// Регистрирует голос reванша локально (без проверки RPC) — используется когда
    /// источник вызова уже на сервере. Для решений, которые требуют межсерверного
    /// вызова, всегда использовать <see cref="VoteRematchServerRpc"/>.
    /// </summary>
    public void RegisterRematchVoteLocal(ulong clientId)
    {
        // ProcessRematchVote has no server check of its own, so this local entry point rejects
        // non-server callers itself.
        if (!IsServer)
            return;

        ProcessRematchVote(clientId);
    }

    /// <summary>
    /// Сервер регистрирует голос игрока за реванш, отправляет прогресс всем клиентам
    /// и проверяет условие запуска перезапуска матча.
    /// </summary>
    private void ProcessRematchVote(ulong clientId)
    {
        // A repeated vote from the same client returns before the progress broadcast, so the HUD
        // count is not resent.
        if (!rematchVoters.Add(clientId))
            return; // Уже голосовал

        // Required votes equal the number of clients connected at the moment of this vote, so the
        // count shown can change when someone leaves.
        int required = NetworkManager.ConnectedClientsIds.Count;
        NotifyRematchVoteClientRpc(rematchVoters.Count, required);
        Debug.Log($"[GameFlow] Реванш: голос от ClientId={clientId} ({rematchVoters.Count}/{required})");

        TryStartRematch();
    }

    private void TryStartRematch()
    {
        if (!IsServer)
            return;

        // With no connected clients the loop below would pass with nothing checked, so that case
        // never starts a rematch.
        if (NetworkManager.ConnectedClientsIds.Count <= 0)
            return;

        // Все подключённые клиенты должны проголосовать
        foreach (var id in NetworkManager.ConnectedClientsIds)
        {
            if (!rematchVoters.Contains(id))
                return;
        }

        Debug.Log("[GameFlow] Все игроки проголосовали за реванш — перезапускаем матч.");

        // Перезапускаем только текущую карту через пайплайн
        string sceneName = SceneManager.GetActiveScene().name;
        // The active scene's name is used, so the rematch reloads the same map.
        StartCoroutine(DoRematch(sceneName));
    }

    /// <summary>
    /// Перезапуск карты с задержкой в 1 кадр — позволяет всем клиентам получить
    /// RPC с сигналом рестарта до того, как сервер начнёт загрузку новой сцены.
    /// </summary>
    private IEnumerator DoRematch(string sceneName)
    {
        // Interactables are destroyed before the restart RPC. The single-frame yield lets the
        // unpause and loading-screen RPC go out before StartMission begins the load.
        CleanupServerWorldBeforeRematch();
        UnpauseForRematchRpc();
        yield return null;
        ProjectSceneManager.I.StartMission(sceneName);
    }

    private void CleanupServerWorldBeforeRematch()
    {
        if (!IsServer)
            return;

        // A cleanup failure is only logged; the rematch still proceeds.
        try
        {
            InteractableObjectsGenerator.I?.DestroySpawnedObjects();
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[GameFlow] Failed to cleanup interactables before rematch: {ex.Message}");
        }
    }

    /// <summary>Одновременно сбрасывает паузу и показывает заставку загрузки карты на всех машинах.</summary>
    [Rpc(SendTo.Everyone)]
    private void UnpauseForRematchRpc()
    {
        GameManager.I.Unpause();
        UIManager.I?.ShowMapRestartLoadingScreen(true);
    }

    /// <summary>Рассылка текущего прогресса голосования всем клиентам для обновления HUD.</summary>
    [Rpc(SendTo.Everyone)]
    private void NotifyRematchVoteClientRpc(int voted, int required)
    {
        OnRematchVoteChanged?.Invoke(voted, required);
    }
    #endregion
}
