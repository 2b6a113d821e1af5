/*
 * Grows a networked damage sphere from zero to a set scale over a fixed time, then detonates it.
 * At detonation every peer hides the zone and plays its effect and sound, while only the server
 * damages the enemy player characters inside it and can knock them back. Initialize runs on the
 * server, because it writes the networked damage and sends a client RPC. It starts the expansion
 * on clients through that RPC, and directly on a server that is not also a client. Server trigger
 * callbacks keep the list of units inside the zone current until detonation, and knockback is sent
 * only to each hit unit's owning client.
 */
using System.Collections;
using System.Collections.Generic;
using TorreTo.Audio;
using Unity.Netcode;
using UnityEngine;

public class BossDamageZone : NetworkBehaviour, IDamageSource
{
    [SerializeField] private NetworkVariable<float> damage = new(0);
    [SerializeField] private Unit _owner;

    [SerializeField] private LayerMask damageLayerMask;
    
    /// <summary>
    /// Used as the uniform scale at full size, so a value of 4 gives a scale of (4,4,4). Half of it
    /// is the radius used for knockback.
    /// </summary>
    [SerializeField] private float finalRadius = 4f;
    [SerializeField] private float expansionDuration = 2f;
    /// <summary>
    /// Units whose colliders are inside the trigger, kept on the server. They are the only
    /// candidates for damage at detonation.
    /// </summary>
    [SerializeField] private List<Unit> damagedUnits = new();
    [SerializeField] private VFXType vfxType;

    [SerializeField] private FmodSoundEventPlayer _fmodSoundEventPlayer;

    [Header("Explosion Launch")]
    [SerializeField]
    [Tooltip("Если включено, взрыв еще и отбрасывает игрока.")]
    private bool applyLaunchOnExplosion;
    [SerializeField]
    [Tooltip("Скорость отбрасывания по краю взрыва.")]
    private float explosionEdgeLaunchSpeed = 8f;
    [SerializeField]
    [Tooltip("Скорость отбрасывания в самом центре взрыва.")]
    private float explosionCenterLaunchSpeed = 16f;
    [SerializeField]
    [Tooltip("Насколько сильно взрыв подкидывает вверх.")]
    private float explosionVerticalLaunchSpeed = 8f;
    [SerializeField]
    [Tooltip("На сколько секунд после взрыва кратко блокируется управление.")]
    private float explosionControlLockDuration = 0.15f;
    [SerializeField]
    [Tooltip("На сколько секунд игрок принудительно отрывается от земли.")]
    private float explosionForceUngroundTime = 0.15f;
    [SerializeField]
    [Tooltip("Сбросить текущую скорость по земле перед толчком.")]
    private bool resetPlanarVelocityOnExplosion = true;
    [SerializeField]
    [Tooltip("Сбросить текущую скорость вверх-вниз перед толчком.")]
    private bool resetVerticalVelocityOnExplosion = true;
    [SerializeField]
    [Tooltip("Если игрок почти в центре, берем это расстояние как порог для запасного направления.")]
    private float epicenterDirectionFallbackDistance = 0.1f;


    /// <summary>
    /// Without an owner the source reports the name "Unknown" and PlayerTeam.None.
    /// </summary>
    public string SourceName => _owner != null ? _owner.name : "Unknown";
    public Unit SourceUnit => _owner;
    public PlayerTeam Team => _owner != null ? _owner.Team : PlayerTeam.None;

    public void Initialize(Unit owner, float damageAmount)
    {
        this._owner = owner;
        this.damage.Value = damageAmount;
        
        // Clearing first means units collected during an earlier use of this component cannot be
        // damaged by this detonation.
        damagedUnits.Clear();

        StartCoroutineClientRPC();

        // On a host IsClient is true, so the client RPC above already starts the coroutine there.
        // This branch covers a server that is not a client, so the trigger still grows where the
        // damage is decided.
        if (!IsClient)
        {
            transform.localScale = Vector3.zero;
            StartCoroutine(ExpandAndDamage());
        }
    }

    [ClientRpc]
    private void StartCoroutineClientRPC()
    {
        // Calling a ClientRpc from the server still runs the body on the server, so this guard
        // skips a server that is not a client. Initialize starts the coroutine there instead.
        if (!IsClient)
        {
            return;
        }
        transform.localScale = Vector3.zero;
        StartCoroutine(ExpandAndDamage());
    }

    /// <summary>
    /// Interpolates from the current scale, reset to zero just before the call, to finalRadius. For
    /// example, with a duration of 2 and finalRadius 4, one second in gives t = 0.5 and a scale of
    /// 2. The loop ends on the first frame at or past the duration, so the full scale may be
    /// reached only on the last frame or not at all.
    /// </summary>
    private IEnumerator ExpandAndDamage()
    {
        float elapsed = 0f;
        var initialScale = transform.localScale;
        var targetScale = new Vector3(finalRadius, finalRadius, finalRadius);

        while (elapsed < expansionDuration)
        {
            float t = elapsed / expansionDuration;
            transform.localScale = Vector3.Lerp(initialScale, targetScale, t);
            elapsed += Time.deltaTime;
            yield return null; 
        }

        // The zone shrinks back to zero on every peer. The visual effect gets targetScale so its
        // size matches the full zone.
        transform.localScale = Vector3.zero;

        VFXSpawner.I.SpawnVFX(vfxType, transform.position, -1f, targetScale);
        
        if (_fmodSoundEventPlayer)
        {
            _fmodSoundEventPlayer.PlayManual();
        }

        // Применение урона
        if (IsServer)
        {
            // Damage is applied in the same coroutine step that shrinks the zone, using the list
            // as collected so far. The half-second wait before despawning gives the launch RPCs
            // time to be sent.
            ApplyDamage();
            yield return new WaitForSeconds(0.5f);
            NetworkObject.Despawn();
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        if (!IsServer) return;
        // Layer check by bit: a collider on layer 8 passes only if bit 8 (value 256) is set in
        // damageLayerMask.
        if ((damageLayerMask.value & (1 << other.gameObject.layer)) == 0)
            return;

        Unit unit = other.GetComponent<Unit>();
        // The Contains check keeps each unit in the list once, even when it has several colliders
        // entering.
        if (unit != null && !damagedUnits.Contains(unit))
        {
            damagedUnits.Add(unit);
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (!IsServer) return;
        // Exit does not check the layer mask. Removing a unit that was never added leaves the list
        // unchanged.
        Unit unit = other.GetComponent<Unit>();
        if (unit != null)
        {
            damagedUnits.Remove(unit);
        }
    }

    private void ApplyDamage()
    {
        if(!IsServer) return;
        foreach (var unit in damagedUnits)
        {
            // Only living player characters on a team the owner's team is not allied with are hit.
            // Knockback is still attempted when the unit has no Damageable.
            if (unit != null && unit.isPlayerCharacter && !unit.IsDead)
            {
                if (!GameManager.isAlly(_owner.Team, unit.Team))
                {
                    if (unit.Damageable != null)
                    {
                        unit.Damageable.TakeDamage(damage.Value, this);
                    }
                    TryApplyExplosionLaunch(unit);
                }
            }
        }
    }

    private void TryApplyExplosionLaunch(Unit unit)
    {
        if (!applyLaunchOnExplosion)
            return;

        if (unit == null || unit.NetworkObject == null)
            return;

        Vector3 launchVelocity = CalculateExplosionLaunchVelocity(unit);
        // A velocity whose squared length is at most 0.0001, meaning a speed of about 0.01 or
        // less, is treated as no launch.
        if (launchVelocity.sqrMagnitude <= 0.0001f)
            return;

        ulong ownerId = unit.NetworkObject.OwnerClientId;
        // Restricting the RPC to the owner's client id means only the client that owns the unit's
        // NetworkObject receives and applies the launch.
        ClientRpcParams rpcParams = new ClientRpcParams
        {
            Send = new ClientRpcSendParams
            {
                TargetClientIds = new[] { ownerId }
            }
        };

        ApplyExplosionLaunchClientRpc(
            unit.NetworkObjectId,
            launchVelocity,
            explosionControlLockDuration,
            explosionForceUngroundTime,
            resetPlanarVelocityOnExplosion,
            resetVerticalVelocityOnExplosion,
            rpcParams
        );
    }

    /// <summary>
    /// The unit's forward direction is passed along as the direction to use when the unit stands
    /// almost on the epicenter, below epicenterDirectionFallbackDistance.
    /// </summary>
    private Vector3 CalculateExplosionLaunchVelocity(Unit unit)
    {
        Vector3 playerDirection = unit.transform.forward;
        return PlayerLaunchUtility.CalculateRadialLaunchVelocity(
            transform.position,
            unit.transform.position,
            playerDirection,
            GetEffectiveExplosionRadius(),
            explosionEdgeLaunchSpeed,
            explosionCenterLaunchSpeed,
            explosionVerticalLaunchSpeed,
            epicenterDirectionFallbackDistance
        );
    }

    private float GetEffectiveExplosionRadius()
    {
        // Half the final scale, with a floor of 0.01: finalRadius 4 gives 2, and finalRadius 0
        // gives 0.01.
        return Mathf.Max(0.01f, finalRadius * 0.5f);
    }

    [ClientRpc]
    private void ApplyExplosionLaunchClientRpc(
        ulong targetUnitId,
        Vector3 worldVelocity,
        float controlLockDuration,
        float forceUngroundTime,
        bool resetPlanarVelocity,
        bool resetVerticalVelocity,
        ClientRpcParams clientRpcParams = default
    )
    {
        if (!IsClient)
            return;

        PlayerLaunchData data = new PlayerLaunchData(
            worldVelocity,
            controlLockDuration,
            forceUngroundTime,
            resetPlanarVelocity,
            resetVerticalVelocity
        );

        // The unit travels as its network object id, not a reference, and is looked up on the
        // receiving client. The lookup can return null.
        Unit targetUnit = ResolveUnit(targetUnitId);
        PlayerLaunchUtility.TryApplyLaunchToUnit(targetUnit, data);
    }


    private Unit ResolveUnit(ulong unitId)
    {
        // Returns null when there is no NetworkManager or the id is not among this peer's spawned
        // objects.
        if (NetworkManager.Singleton == null)
            return null;

        if (!NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(unitId, out NetworkObject networkObject))
            return null;

        return networkObject.GetComponent<Unit>();
    }

    public void PlayAttackSound()
    {
    }
    public void PlayHitSound(Vector3? position = null)
    {
    }
}
