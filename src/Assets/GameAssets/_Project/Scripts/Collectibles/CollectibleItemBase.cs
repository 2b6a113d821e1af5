/*
 * Handles a networked pickup that flies to the player unit collecting it, then rewards that unit
 * and despawns. A collect request comes in through TryCollectByUnit or TryForceCollect. An owning
 * client first predicts the flight locally and asks the server through an RPC. The server marks
 * the item collected, removes it from the spatial index and tells every client to run the same
 * flight coroutine. When the server's flight reaches the unit, the subclass applies the reward and
 * a delayed despawn is scheduled, while each peer plays the collect effect once; the collected,
 * localPredictedCollect and collectEffectPlayed flags keep these paths from running twice.
 */
using System.Collections;
using MoreMountains.Feedbacks;
using Unity.Netcode;
using Unity.Netcode.Components;
using TorreTo.Audio;
using UnityEngine;
using UnityEngine.Serialization;

[RequireComponent(typeof(NetworkObject))]
public abstract class CollectibleItemBase : NetworkBehaviour
{
    [Header("Feedbacks")]
    [SerializeField] protected MMF_Player spawnFeedback;
    [SerializeField] protected MMF_Player despawnFeedback;
    [SerializeField] protected GameObject coinVisuals;
    /// <summary>
    /// Overwritten by TryGetCollectorTransform at the start of every flight, so any value assigned
    /// in the inspector is replaced before it is read.
    /// </summary>
    [SerializeField] private Transform targetTransform;
    /// <summary>
    /// Set together with targetTransform from the collector's parents; the reward, the voice
    /// reaction and the collector VFX all go to this unit.
    /// </summary>
    [SerializeField] private Unit targetUnit;
    [SerializeField] private HeroViewInternalVFXContainer.HeroVFXType collectVFXOnCollector;
    
    [Header("Collect Flight")]

    [Tooltip("Смещение точки притяжения относительно позиции юнита")]
    [SerializeField] private Vector3 collectTargetOffset = new Vector3(0f, 1f, 0f);

    [Tooltip("Начальная скорость полёта к цели (м/с)")]
    [SerializeField] private float collectStartSpeed = 2f;

    [Tooltip("Максимальная скорость полёта к цели (м/с)")]
    [SerializeField] private float collectMaxSpeed = 25f;

    [Tooltip("Коэффициент догоняющей скорости: чем больше дистанция, тем выше скорость полёта")]
    [SerializeField] private float collectCatchUpFactor = 6f;

    [FormerlySerializedAs("collectLerpSpeed")]
    [Tooltip("Насколько быстро скорость растёт от начальной к максимальной (больше = быстрее разгон)")]
    [SerializeField] private float collectAcceleration = 18f;

    [Tooltip("Порог (в метрах) до точки цели, при котором предмет считается собранным")]
    [SerializeField] private float collectCompleteDistance = 0.25f;

    [Tooltip("Дистанция короткого отлёта НАЗАД перед полётом к юниту")]
    [SerializeField] private float collectBackstepDistance = 0.45f;

    [Tooltip("Длительность короткого отлёта НАЗАД перед полётом к юниту")]
    [SerializeField] private float collectBackstepDuration = 0.12f;

    /// <summary>
    /// Set only in StartCollect, which runs on the server; clients rely on localPredictedCollect to
    /// block repeat requests.
    /// </summary>
    protected bool collected;
    private Coroutine collectFlightRoutine;
    /// <summary>
    /// Set on the owning client when it starts a predicted flight, so repeated touches and the
    /// server's flight RPC are ignored on that client.
    /// </summary>
    private bool localPredictedCollect;
    /// <summary>
    /// Makes OnCollectCompletedClient run once per spawn, whether the local flight ending or the
    /// server RPC arrives first.
    /// </summary>
    private bool collectEffectPlayed;

    private const float MinDespawnDelay = 2f;

    public bool IsCollected => collected;

    protected abstract void ApplyCollectReward(Unit collectorUnit);

    /// <summary>
    /// Feedback players are initialised once here so the later PlayFeedbacks calls on spawn and
    /// despawn can run.
    /// </summary>
    protected virtual void Awake()
    {
        if (spawnFeedback != null)
        {
            spawnFeedback.Initialization();
        }

        if (despawnFeedback != null)
        {
            despawnFeedback.Initialization();
        }
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        // Регистрация в глобальном spatial manager для traceable-поиска.
        CollectableSpatialManager.I?.Register(this);
    }

    /// <summary>
    /// Stops any running flight, clears all three flags and puts the visual back on the item, so a
    /// later spawn of this object starts uncollected.
    /// </summary>
    public override void OnNetworkDespawn()
    {
        CollectableSpatialManager.I?.Unregister(this);
        if (collectFlightRoutine != null)
        {
            StopCoroutine(collectFlightRoutine);
            collectFlightRoutine = null;
        }

        collected = false;
        localPredictedCollect = false;
        collectEffectPlayed = false;

        if (coinVisuals != null)
        {
            coinVisuals.SetActive(true);
            coinVisuals.transform.position = transform.position;
        }
    }

    protected void PrepareVisualAfterSpawn()
    {
        if (coinVisuals != null)
        {
            coinVisuals.SetActive(true);
            coinVisuals.transform.position = transform.position;
        }
    }

    /// <summary>
    /// Plays the spawn feedback on every client by way of a ClientRpc.
    /// </summary>
    protected void PlaySpawnFeedbackOnAllClients()
    {
        PlaySpawnFeedbackClientRpc();
    }

    /// <summary>
    /// A collector must be a living player character that belongs to a team; subclasses may narrow
    /// this further.
    /// </summary>
    protected virtual bool IsValidCollector(Unit unit)
    {
        return unit != null
               && unit.isPlayerCharacter
               && unit.Team != PlayerTeam.None
               && !unit.IsDead;
    }

    /// <summary>
    /// The server collects at once, an owning client predicts, and any other client ignores the
    /// touch, so only the collector's owner sends a request.
    /// </summary>
    public void TryCollectByUnit(Unit unit)
    {
        if (collected || localPredictedCollect)
        {
            return;
        }

        if (!IsValidCollector(unit))
        {
            return;
        }

        if (IsServer)
        {
            StartCollect(unit);
            return;
        }

        if (!unit.IsOwner)
        {
            return;
        }

        PredictCollectLocal(unit);
    }

    [SerializeField] private FmodSoundEventPlayer _fmodSoundEventPlayer;
    protected virtual void OnCollectCompletedClient()
    {
        if (_fmodSoundEventPlayer != null)
        {
            _fmodSoundEventPlayer.PlayManual();   
        }
        
        // The voice reaction plays only when the collector is this peer's local player unit.
        var localPlayerUnit = PlayerGameDataManager.I.GetLocalPlayerUnit();
        if (targetUnit && targetUnit.voiceModule 
                       && targetUnit == localPlayerUnit)
        {
            targetUnit.voiceModule.OnCollectItem(this);
        }
    }

    private void PredictCollectLocal(Unit collectorUnit)
    {
        localPredictedCollect = true;

        // Локально убираем предиктед собравший из spatial-индекса — иначе traceable
        // без учёта FirstCandidate-фликера продолжит показывать стрелку конкретному
        // сборщику, пока сервер окончательно не пометит item как collected.
        CollectableSpatialManager.I?.Unregister(this);

        // The flight starts before the server replies, so the pickup moves without waiting a
        // network round trip; the reward itself is still granted only by the server.
        var collectorNetworkObjectId = collectorUnit.NetworkObject.NetworkObjectId;
        StartCollectFlightLocal(collectorNetworkObjectId, transform.position);
        RequestCollectServerRpc(collectorNetworkObjectId);
    }

    /// <summary>
    /// RequireOwnership is off so any client may send this; the owner check below limits it to the
    /// sender's own unit.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void RequestCollectServerRpc(ulong collectorNetworkObjectId, ServerRpcParams rpcParams = default)
    {
        if (collected)
        {
            return;
        }

        if (NetworkManager.Singleton == null || NetworkManager.Singleton.SpawnManager == null)
        {
            return;
        }

        if (!NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(collectorNetworkObjectId, out NetworkObject networkObject)
            || networkObject == null)
        {
            return;
        }

        if (networkObject.OwnerClientId != rpcParams.Receive.SenderClientId)
        {
            // Защита от подделки: сбор разрешён только своему юниту.
            return;
        }

        // The unit may sit on the network object itself or on one of its children.
        var unit = networkObject.GetComponent<Unit>();

        if (unit == null)
        {
            unit = networkObject.GetComponentInChildren<Unit>();
        }

        if (!IsValidCollector(unit))
        {
            return;
        }

        StartCollect(unit);
    }

    /// <summary>
    /// Server-only collect that bypasses the prediction path; returns false off the server, when
    /// already collected or when the unit is not a valid collector.
    /// </summary>
    public bool TryForceCollect(Unit collectorUnit)
    {
        if (!IsServer || collected)
        {
            return false;
        }

        if (!IsValidCollector(collectorUnit))
        {
            return false;
        }

        StartCollect(collectorUnit);
        return true;
    }

    private void StartCollect(Unit collectorUnit)
    {
        // Set first so any second request arriving during the flight is rejected by the checks in
        // TryCollectByUnit, the server RPC and TryForceCollect.
        collected = true;

        // Server-side: убираем item из глобального spatial-индекса. С этого момента
        // он больше не становится целью FirstCandidate/NearestInRange, и арроу-ресолв
        // его пропустит (см. CollectableSpatialManager.ResolveTraceableTarget).
        CollectableSpatialManager.I?.Unregister(this);

        var collectorNetworkObjectId = collectorUnit.NetworkObject.NetworkObjectId;
        // The start position is sent so every client flies from the same point.
        StartCollectFlightClientRpc(collectorNetworkObjectId, transform.position);

        // A host is also a client and runs the flight through the RPC above; only a server without
        // a client starts it here, otherwise its flight, and so the reward, would never complete.
        if (!IsClient)
        {
            StartCollectFlightLocal(collectorNetworkObjectId, transform.position);
        }
    }

    [ClientRpc]
    private void StartCollectFlightClientRpc(ulong collectorNetworkObjectId, Vector3 startWorldPos)
    {
        // The predicting client already started its own flight from its local position, so
        // restarting here would make the visual jump back.
        if (localPredictedCollect)
        {
            return;
        }

        StartCollectFlightLocal(collectorNetworkObjectId, startWorldPos);
    }

    private void StartCollectFlightLocal(ulong collectorNetworkObjectId, Vector3 startWorldPos)
    {
        // Only one flight runs at a time; a new start replaces the old one.
        if (collectFlightRoutine != null)
        {
            StopCoroutine(collectFlightRoutine);
        }

        collectFlightRoutine = StartCoroutine(CollectFlightRoutine(collectorNetworkObjectId, startWorldPos));
    }

    private IEnumerator CollectFlightRoutine(ulong collectorNetworkObjectId, Vector3 startWorldPos)
    {
        // The return value is ignored; the null check on targetTransform below takes its place.
        TryGetCollectorTransform(collectorNetworkObjectId);

        // Если цель не нашлась, флаер сразу завершается, чтобы не "зависать".
        if (targetTransform == null)
        {
            yield break;
        }

        var hasVisual = coinVisuals != null;
        var flightPos = startWorldPos;

        if (hasVisual)
        {
            coinVisuals.SetActive(true);
            coinVisuals.transform.position = startWorldPos;
        }

        // Короткий выразительный отлёт НАЗАД перед полётом к юниту: сначала монета немного
        // отстраняется от игрока, и только потом начинается "приклеивание" к нему.
        if (collectBackstepDistance > 0f && collectBackstepDuration > 0f)
        {
            var startPos = flightPos;
            // Example: with the target 3 m ahead along +Z and the default backstep of 0.45, the
            // item eases to 0.45 m along −Z over 0.12 s.
            var toRaw = targetTransform.position + collectTargetOffset - startPos;

            // Skips the backstep when the item already sits on the target point, where no
            // direction can be taken.
            if (toRaw.sqrMagnitude > 0.0001f)
            {
                var backTargetPos = startPos - toRaw.normalized * collectBackstepDistance;
                var backstepElapsed = 0f;

                while (backstepElapsed < collectBackstepDuration)
                {
                    var dt = Time.deltaTime;
                    backstepElapsed += dt;

                    // Clamp01 keeps the last frame from passing the back target, and SmoothStep
                    // eases both ends of the move.
                    var t = Mathf.Clamp01(backstepElapsed / collectBackstepDuration);
                    t = Mathf.SmoothStep(0f, 1f, t);

                    flightPos = Vector3.Lerp(startPos, backTargetPos, t);

                    if (hasVisual)
                    {
                        coinVisuals.transform.position = flightPos;
                    }

                    yield return null;
                }
            }
        }

        var homingElapsed = 0f;

        while (true)
        {
            var dt = Time.deltaTime;
            homingElapsed += dt;

            var targetPos = targetTransform.position + collectTargetOffset;
            var currentDist = Vector3.Distance(flightPos, targetPos);

            // Ускорение не по расстоянию (дало бы эффект "глохнет на подлёте"),
            // а по времени c экспоненциальным утворением: t = 1 - exp(-k * elapsed).
            // k = collectAcceleration, скорость разгоняется плавно и естественно.
            var accelT = 1f - Mathf.Exp(-collectAcceleration * homingElapsed);
            var baseSpeed = Mathf.Lerp(collectStartSpeed, collectMaxSpeed, accelT);

            // Догоняющая компонента: при большой дистанции скорость растёт пропорционально,
            // чтобы монета не отставала от движущейся цели даже при длинных траекториях.
            var catchUpSpeed = currentDist * collectCatchUpFactor;

            // Example with defaults after 0.05 s: accelT = 1 − e^(−0.9) ≈ 0.59, so base ≈ 2 + 23 ×
            // 0.59 ≈ 15.6 m/s; at 4 m away the catch-up term is 24 m/s, which wins, and a 60 fps
            // frame moves about 0.4 m.
            var dynamicSpeed = Mathf.Max(baseSpeed, catchUpSpeed);

            // MoveTowards never passes the target, so a high speed cannot overshoot it.
            var nextPos = Vector3.MoveTowards(flightPos, targetPos, dynamicSpeed * dt);
            flightPos = nextPos;

            if (hasVisual)
            {
                coinVisuals.transform.position = nextPos;
            }

            // Squared comparison avoids a square root; with 0.25 m the threshold is 0.0625.
            if ((targetPos - nextPos).sqrMagnitude <= collectCompleteDistance * collectCompleteDistance)
            {
                // Only the server rewards and despawns; a client whose flight ends plays only the
                // local effects.
                if (IsServer)
                {
                    CompleteServerCollect(targetUnit);
                }

                if (!collectEffectPlayed)
                {
                    collectEffectPlayed = true;
                    OnCollectCompletedClient();
                }

                // Runs on every peer whose flight ends, so the collector VFX is local to each
                // machine.
                HeroViewInternalVFXContainer vfxContainer = targetUnit.GetComponentInChildren<HeroViewInternalVFXContainer>();
                if (vfxContainer != null && collectVFXOnCollector != default)
                {
                    vfxContainer.PlayHeroVFX(collectVFXOnCollector);
                }
                
                yield break;
            }

            yield return null;
        }
    }

    /// <summary>
    /// Looks the collector up in the spawned-object table and fills targetTransform and targetUnit;
    /// an id of 0 or a missing object leaves targetTransform null.
    /// </summary>
    private bool TryGetCollectorTransform(ulong collectorNetworkObjectId)
    {
        targetTransform = null;

        if (collectorNetworkObjectId == 0 || NetworkManager.Singleton == null || NetworkManager.Singleton.SpawnManager == null)
        {
            return false;
        }

        if (!NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(collectorNetworkObjectId, out NetworkObject networkObject)
            || networkObject == null)
        {
            return false;
        }

        targetTransform = networkObject.transform;
        targetUnit = targetTransform.GetComponentInParent<Unit>();
        return targetTransform != null;
    }

    /// <summary>
    /// Called when the server's own flight ends; the collected check ties the reward to a
    /// StartCollect that really ran.
    /// </summary>
    private void CompleteServerCollect(Unit collectorUnit)
    {
        if (!IsServer || !collected)
        {
            return;
        }

        ApplyCollectReward(collectorUnit);
        PlayDespawnFeedbackClientRpc();
        PlayCollectCompletedClientRpc();

        var totalDuration = 0f;

        if (despawnFeedback != null)
        {
            totalDuration = despawnFeedback.TotalDuration;
        }

        // Example: a despawn feedback of 1.2 s still waits 2 s, one of 3.5 s waits 3.5 s, so the
        // feedback can finish before the object goes away.
        var delay = Mathf.Max(MinDespawnDelay, totalDuration);
        // The coroutine runs on the manager's behaviour, so deactivating this object does not stop
        // the pending despawn.
        PlayerGameDataManager.I.StartCoroutine(DespawnAfterDelay(delay));
    }

    private void TryPlaySpawnFeedback()
    {
        if (coinVisuals != null)
        {
            coinVisuals.SetActive(true);
        }

        if (spawnFeedback != null)
        {
            spawnFeedback.PlayFeedbacks();
        }
    }

    private void TryPlayDespawnFeedback()
    {
        if (despawnFeedback != null)
        {
            despawnFeedback.PlayFeedbacks();
        }
    }

    [ClientRpc]
    private void PlayDespawnFeedbackClientRpc()
    {
        TryPlayDespawnFeedback();
    }

    [ClientRpc]
    private void PlaySpawnFeedbackClientRpc()
    {
        TryPlaySpawnFeedback();
    }

    [ClientRpc]
    private void PlayCollectCompletedClientRpc()
    {
        // The effect may already have played when this peer's own flight ended.
        if (collectEffectPlayed)
        {
            return;
        }

        collectEffectPlayed = true;
        OnCollectCompletedClient();
    }

    private IEnumerator DespawnAfterDelay(float delay)
    {
        if (delay > 0f)
        {
            yield return new WaitForSeconds(delay);
        }

        // Checked again after the wait because the object may have been despawned in the meantime.
        if (IsServer && NetworkObject != null && NetworkObject.IsSpawned)
        {
            NetworkObject.Despawn();
        }
    }
}
