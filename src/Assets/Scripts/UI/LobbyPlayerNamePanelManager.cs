using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Вешается на префаб лобби в Common сцене.
/// Подписывается на LobbyFactionManager.PlayerFactions, как только синглтон готов и spawned,
/// и создаёт панели с именами для всех игроков, кроме локального.
/// </summary>
public partial class LobbyPlayerNamePanelManager : MonoBehaviour
{
    [SerializeField] private PlayerNamePanel _panelPrefab;

    private LobbyFactionManager        _lfm;
    /// <summary>
    /// Keyed by ClientId. An entry is added only once the player's NetworkObject has been found, so
    /// a missing key means the panel is retried next frame.
    /// </summary>
    private readonly Dictionary<ulong, PlayerNamePanel> _panels = new();
    private PlayerNamePanel            _debugLocalPanel;

    // -------------------------------------------------------------------------
    // Жизненный цикл
    // -------------------------------------------------------------------------

    /// <summary>
    /// Подписываемся в Update, потому что LobbyFactionManager.I может стать доступен
    /// и spawned позже этого компонента. После подписки каждый кадр создаются
    /// недостающие панели для игроков, чей NetworkObject уже spawned.
    /// </summary>
    private void Update()
    {
        // Шаг 1: singleton ещё не готов — ждём
        if (_lfm == null)
        {
            // Until the singleton exists and is spawned, Update returns here every frame without
            // subscribing.
            LobbyFactionManager found = LobbyFactionManager.I;
            if (found == null || !found.IsSpawned) return;

            _lfm = found;
            // This runs only while _lfm is null, so there is one subscription per enable.
            // OnDisable unsubscribes and clears _lfm, so re-enabling subscribes again.
            _lfm.PlayerFactions.OnListChanged += OnFactionListChanged;
        }

        // Шаг 2: подписка уже есть — синхронизируем панели
        var nm = NetworkManager.Singleton;
        if (nm == null) return;

        ulong localId  = nm.LocalClientId;
        var   spawned  = nm.SpawnManager?.SpawnedObjects;
        if (spawned == null) return;

        foreach (LobbyPlayerFactionData data in _lfm.PlayerFactions)
        {
            // The local player never gets a regular panel. Only the F1 debug panel shows the local
            // name.
            if (data.ClientId == localId) continue;
            // This check lets the loop run every frame and still create at most one panel per
            // ClientId.
            if (_panels.ContainsKey(data.ClientId)) continue;

            // The object may not have replicated to this client yet. Nothing is stored on a miss,
            // so a later frame tries again.
            if (spawned.TryGetValue(data.NetworkObjectId, out NetworkObject netObj))
                SpawnPanel(data, netObj);
            // если ещё не spawned — подождём следующего кадра
        }
    }

    private void OnDisable()
    {
        if (_lfm != null)
        {
            _lfm.PlayerFactions.OnListChanged -= OnFactionListChanged;
            _lfm = null;
        }

        // The debug panel is not kept in _panels, so DestroyAll does not remove it.
        if (_debugLocalPanel != null)
        {
            Destroy(_debugLocalPanel.gameObject);
            _debugLocalPanel = null;
        }

        DestroyAll();
    }

    // -------------------------------------------------------------------------
    // Панели
    // -------------------------------------------------------------------------

    private void SpawnPanel(LobbyPlayerFactionData data, NetworkObject netObj)
    {
        // Returns without adding a dictionary entry, so the same player is attempted again on
        // later frames.
        if (_panelPrefab == null)
        {
            Debug.LogError("[LobbyPlayerNamePanelManager] _panelPrefab не назначен!");
            return;
        }

        var panel = Instantiate(_panelPrefab);
        panel.SetTarget(netObj.transform);
        panel.SetName(data.SteamName.ToString());
        _panels[data.ClientId] = panel;
    }

    private void DestroyPanel(ulong clientId)
    {
        if (!_panels.TryGetValue(clientId, out PlayerNamePanel panel)) return;
        // The panel may already be destroyed elsewhere; Unity's null check skips Destroy, but the
        // key is still removed.
        if (panel != null) Destroy(panel.gameObject);
        _panels.Remove(clientId);
    }

    private void DestroyAll()
    {
        foreach (var panel in _panels.Values)
            if (panel != null) Destroy(panel.gameObject);
        _panels.Clear();
    }

    // -------------------------------------------------------------------------
    // Debug
    // -------------------------------------------------------------------------

    private void ToggleDebugLocalPanel()
    {
        // Acts as a toggle: a call while the debug panel exists only destroys it.
        if (_debugLocalPanel != null)
        {
            Destroy(_debugLocalPanel.gameObject);
            _debugLocalPanel = null;
            return;
        }

        var nm = NetworkManager.Singleton;
        if (nm == null || _lfm == null || _panelPrefab == null) return;

        // The local player must be both listed in PlayerFactions and spawned. Either miss logs and
        // leaves the toggle off, so the next call retries.
        ulong localId = nm.LocalClientId;

        // Ищем данные локального игрока в _lfm.PlayerFactions
        LobbyPlayerFactionData localData = default;
        bool found = false;
        foreach (LobbyPlayerFactionData d in _lfm.PlayerFactions)
        {
            if (d.ClientId == localId) { localData = d; found = true; break; }
        }

        if (!found)
        {
            Debug.Log("[LobbyPlayerNamePanelManager] F1-debug: локальный игрок ещё не зарегистрирован.");
            return;
        }

        // Ищем NetworkObject по ID
        if (!nm.SpawnManager.SpawnedObjects.TryGetValue(localData.NetworkObjectId, out NetworkObject netObj))
        {
            Debug.Log("[LobbyPlayerNamePanelManager] F1-debug: NetworkObject локального игрока не найден.");
            return;
        }

        _debugLocalPanel = Instantiate(_panelPrefab);
        _debugLocalPanel.SetTarget(netObj.transform);
        _debugLocalPanel.SetName($"[YOU] {localData.SteamName}");
    }
}
