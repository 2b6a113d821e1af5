/*
 * Runs a network-synced activation point that becomes usable after the final boss falls. Only the
 * server writes its two flags: boss-defeated is set from the BossModule event, and activated is
 * set when a player interaction reaches TryActivate on the server. Every peer reacts through
 * OnValueChanged, switching the activation and level-up effects and the interactable, while
 * ApplyCurrentState applies values already present at spawn. If activation changes the game stage,
 * the server instead clears boss-defeated, revives dead players and damages their towers.
 */
using System;
using System.Linq;
using UnityEngine;
using Unity.Netcode;

public class Svetoch : NetworkBehaviour
{
    [SerializeField] private SvetochViewInternalVFXContainer vfxContainer;
    /// <summary>
    /// OnEnable overwrites this with the first PlayerInteractable on this object or its children.
    /// </summary>
    [SerializeField] private PlayerInteractable interactable;

    private readonly NetworkVariable<bool> _isBossDefeated =
        new NetworkVariable<bool>(false,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);

    private readonly NetworkVariable<bool> _isActivated =
        new NetworkVariable<bool>(false,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);

    /// <summary>
    /// Invoked on the server inside TryActivate before the outcome is decided. A listener that
    /// advances the stage switches TryActivate to its reset branch.
    /// </summary>
    public static Action OnSvetochActivated;
    
    public bool test;

    private void OnEnable()
    {
        BossModule.OnFinalBossDefeated += OnFinalBossDefeated;
        interactable = GetComponentInChildren<PlayerInteractable>();
    }

    private void OnDisable()
    {
        BossModule.OnFinalBossDefeated -= OnFinalBossDefeated;
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();

        // OnValueChanged does not fire for values already set when the object spawns, so
        // ApplyCurrentState applies them once after subscribing.
        _isBossDefeated.OnValueChanged += OnBossDefeatedChanged;
        _isActivated.OnValueChanged += OnActivatedChanged;

        ApplyCurrentState();
    }

    public override void OnNetworkDespawn()
    {
        _isBossDefeated.OnValueChanged -= OnBossDefeatedChanged;
        _isActivated.OnValueChanged -= OnActivatedChanged;

        base.OnNetworkDespawn();
    }

    // Босс умер -> включаем FX активации и включаем колайдер (только сервер меняет сетевые переменные)
    private void OnFinalBossDefeated(Unit bossUnit)
    {
        if (!IsServer || !IsSpawned)
            return;

        // An already-set flag is not written again, so repeated boss events change nothing.
        if (_isBossDefeated.Value)
            return;

        _isBossDefeated.Value = true;
    }

    private void OnBossDefeatedChanged(bool previous, bool current)
    {
        EnsureVfxContainer();

        // False comes from TryActivate after a stage change; the point goes inert until the next
        // final boss falls.
        if (!current)
        {
            // Боссу на респавн - отключаем интерактивку
            vfxContainer?.StopActivationVFX();
            interactable?.SetEnabled(false);
            return;
        }

        // An already activated point keeps the effects that OnActivatedChanged set.
        if (!_isActivated.Value)
        {
            vfxContainer?.PlayActivationVFX();
            interactable?.SetEnabled(true);
        }
    }

    private void OnActivatedChanged(bool previous, bool current)
    {
        if (!current)
            return;

        EnsureVfxContainer();

        vfxContainer?.StopActivationVFX();
        vfxContainer?.PlayLevelUpVFX();

        interactable?.SetEnabled(false);
    }

    private void EnsureVfxContainer()
    {
        if (vfxContainer == null)
            vfxContainer = GetComponentInChildren<SvetochViewInternalVFXContainer>();
    }

    public void OnInteraction(PlayerTeam team)
    {
        // Clients forward the request through the RPC, while the server decides directly.
        if (!IsSpawned) return;

        if (IsServer)
        {
            TryActivate();
        }
        else
        {
            RequestActivateServerRpc();
        }
    }

    /// <summary>
    /// Any client may invoke this, so TryActivate re-checks the server role and both flags.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void RequestActivateServerRpc()
    {
        TryActivate();
    }

    private void TryActivate()
    {
        if (!IsServer)
        {
            return;
        }

        if (!_isBossDefeated.Value)
        {
            return;
        }
        
        if (_isActivated.Value)
        {
            return;
        }
        
        // The stage is read before and after the event, with -1 when there is no stage manager.
        // With no manager both reads match and the point is simply activated. Example: the stage
        // is 2 before, a listener moves it to 3, so the reset branch runs.
        var beforeStage = GameStageManager.I != null ? GameStageManager.I.CurrentStage : -1;

        OnSvetochActivated?.Invoke();

        var afterStage = GameStageManager.I != null ? GameStageManager.I.CurrentStage : -1;
        if (beforeStage != afterStage)
        {
            // Clearing boss-defeated instead of setting activated disables the interactable on
            // every peer and lets the next final boss enable it again.
            _isBossDefeated.Value = false;
            
            var units = PlayerGameDataManager.I.GetAllPlayerUnits();
            foreach (var unit in units)
            {
                if (!unit) continue;

                if (unit.IsDead)
                {
                    PlayerRespawnManager.I.CancelRespawn(unit);
                    // The unit's pending respawn is canceled before it is resurrected directly.
                    unit.ResurrectPlayerUnitRPC();
                }
                // ToList takes a snapshot, so buildings leaving the manager's collection during
                // the damage do not change the list being walked.
                var buildings = PlayerBaseManager.I.GetPlayerBuildings(unit.Team).ToList();
                for (int i = buildings.Count - 1; i >= 0; i--)
                {
                    var building = buildings[i];
                    if (building.HouseType == HouseType.Tower)
                    {
                        building.Owner.Damageable.TakeDirectDamage(100500f, null, true);
                    }
                }
            }
        }
        else
        {
            _isActivated.Value = true;
        }
    }
    
    /// <summary>
    /// Ticking test in the Inspector runs the same revive and tower-damage pass as a stage change,
    /// then unticks itself.
    /// </summary>
    public void OnValidate()
    {
        if (test)
        {
            test = false;
            
            var units = PlayerGameDataManager.I.GetAllPlayerUnits();
            foreach (var unit in units)
            {
                if (!unit) continue;

                if (unit.IsDead)
                {
                    PlayerRespawnManager.I.CancelRespawn(unit);
                    unit.ResurrectPlayerUnitRPC();
                }
                var buildings = PlayerBaseManager.I.GetPlayerBuildings(unit.Team).ToList();
                for (int i = buildings.Count - 1; i >= 0; i--)
                {
                    var building = buildings[i];
                    if (building.HouseType == HouseType.Tower)
                    {
                        building.Owner.Damageable.TakeDirectDamage(100500f, null, true);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Activated is checked before boss-defeated, which matches the state the two change callbacks
    /// produce.
    /// </summary>
    private void ApplyCurrentState()
    {
        EnsureVfxContainer();

        if (_isActivated.Value)
        {
            vfxContainer?.StopActivationVFX();
            vfxContainer?.PlayLevelUpVFX();
            interactable?.SetEnabled(false);
            return;
        }

        if (_isBossDefeated.Value)
        {
            vfxContainer?.PlayActivationVFX();
            interactable?.SetEnabled(true);
            return;
        }

        interactable?.SetEnabled(false);
    }
}
