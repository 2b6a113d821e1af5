/*
 * A networked bag that, once opened, spills coins, plays its feedback and sound, reports the
 * pickup to quests and then hides itself. Interact asks the server to open it. The server sets the
 * synced _isOpened flag once, and each client reacts through the value-change callback into
 * ApplyOpenedState. A static minimap icon is shown from match start until the bag is opened or
 * despawned.
 */
using System.Collections;
using MoreMountains.Feedbacks;
using Unity.Netcode;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(NetworkObject))]
public class AnkhoBag : MatchNetworkObject, IMiniMapEntry
{
    [SerializeField] private Color iconColor = Color.white;
    [SerializeField] private float iconSize = 8f;

    [Header("Feedbacks")]
    [SerializeField] private MMF_Player openFeedback;

    [Tooltip("Сколько монет заспавнить при открытии")]
    public int coinAmount = 6;
    [Tooltip("Смещение вверх для центра дропа монет")]
    public float verticalOffset = 0.5f;
    [SerializeField] private TorreTo.Audio.FmodSoundEventPlayer soundPlayer;

    private readonly NetworkVariable<bool> _isOpened = new(false);


    /// <summary>
    /// Adds a trigger capsule of radius 1.5 if none exists. It then casts a ray from 10 units
    /// above, 20 units down onto the Terrain layer, and snaps the bag to the hit point; without a
    /// hit the position stays as placed.
    /// </summary>
    private void OnEnable()
    {
        if (GetComponent<CapsuleCollider>() == null)
        {
            var c = gameObject.AddComponent<CapsuleCollider>();
            c.isTrigger = true;
            c.radius = 1.5f;
        }
        //vfx under the ground
        if (Physics.Raycast(transform.position + Vector3.up * 10, Vector3.down, out var hit, 20f, LayerMask.GetMask("Terrain")))
        {
            transform.position = hit.point;
        }
    }

    protected override void OnMatchStarted()
    {
        base.OnMatchStarted();
        soundPlayer =  GetComponent<TorreTo.Audio.FmodSoundEventPlayer>();
        openFeedback.Initialization();
        _isOpened.OnValueChanged += OnOpenedChanged;
        // Applying the value already synced covers a bag that was opened before this callback was
        // attached.
        ApplyOpenedState(_isOpened.Value);
        
        PushToMinimap(transform.position, iconColor, iconSize);
    }

    public override void OnNetworkDespawn()
    {
        base.OnNetworkDespawn();

        _isOpened.OnValueChanged -= OnOpenedChanged;
        RemoveIcon();
    }

    private void OnOpenedChanged(bool previous, bool current)
    {
        ApplyOpenedState(current);
    }

    private void ApplyOpenedState(bool opened)
    {
        // Closed bags do nothing, and an inactive bag is skipped because StartCoroutine cannot run
        // on an inactive GameObject.
        if (!opened || !gameObject.activeSelf) return;

        RemoveIcon();
        StartCoroutine(HideAfterDelay(openFeedback.TotalDuration));
        soundPlayer.PlayManual();
        // Сообщаем событие о сборе сумки
        QuestEventBus.RaiseBagCollected();

        // Визуально рассыпаем монеты из сумки
        Vector3 dropCenter = transform.position + Vector3.up * verticalOffset;
        CoinDropService.I?.SpawnLocalCoins(dropCenter, coinAmount);
    }

    public void Interact()
    {
        RequestOpenChestServerRpc();
    }

    [Rpc(SendTo.Server)]
    private void RequestOpenChestServerRpc(RpcParams rpcParams = default)
    {
        // Requests are ignored while networking is not running or once the bag is open, so
        // repeated interactions open it only once.
        if (NetworkManager == null || !NetworkManager.IsListening)
            return;

        if (_isOpened.Value)
            return;

        // Feedback is broadcast before the flag is set; the flag change then drives hiding, sound
        // and coins on each client.
        PlayOpenFeedbackClientRpc();
        _isOpened.Value = true;
    }

    private void TryPlayOpenFeedback()
    {
        openFeedback.PlayFeedbacks();
    }

    [ClientRpc]
    private void PlayOpenFeedbackClientRpc()
    {
        TryPlayOpenFeedback();
    }

    private IEnumerator HideAfterDelay(float delay)
    {
        // A zero or negative duration hides the bag in the same frame.
        if (delay > 0f)
            yield return new WaitForSeconds(delay);
        gameObject.SetActive(false);
    }

    // Minimap API
    public void PushToMinimap(Vector3 worldPosition, Color iconColor, float size)
    {
        MinimapController.I.AddStaticIcon(this, worldPosition, iconColor, size);
    }

    public void RemoveIcon()
    {
        MinimapController.I.RemoveStaticIcon(this);
    }
}
