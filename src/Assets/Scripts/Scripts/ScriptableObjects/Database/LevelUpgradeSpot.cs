/*
 * Networked upgrade spot on a building: when a player builds on it, the server raises the target
 * LevelModule's level and restores the owner's health. Clients send the request through a
 * ServerRpc that any client may call, and the server checks the conditions again before upgrading.
 * A replicated consumed flag, set once the level reaches GetMaxLevel, disables the component on
 * peers that subscribed at match start. The cost is the stats entry's cost for the configured
 * house type, plus one per level above 1.
 */
using Unity.Netcode;
using UnityEngine;

[RequireComponent(typeof(NetworkObject))]
[RequireComponent(typeof(LevelModule))]
public class LevelUpgradeSpot : MatchNetworkObject
{
    [Header("Target Components")]
    [Tooltip("Юнит (здание), уровень которого будет повышаться")]
    [SerializeField]
    private Unit targetUnit;

    [Tooltip("Модуль уровня (если не задан, будет взят с targetUnit)")]
    [SerializeField]
    private LevelModule levelModule;

    [Tooltip("Тип дома для извлечения текущей стоимости")]
    [SerializeField]
    private HouseType houseType;

    /// <summary>
    /// Both entries are looked up in OnEnable; statsEntry supplies the base cost.
    /// </summary>
    private HouseEntry houseEntry;
    private HouseStatsEntry statsEntry;

    [SerializeField] private string _interactionResult;
    /// <summary>
    /// Written by the server. Once it is true, Build and CanUpgrade refuse further upgrades.
    /// </summary>
    private NetworkVariable<bool> isConsumed = new(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// Radius of the trigger capsule that OnEnable adds, only when no CapsuleCollider is present.
    /// </summary>
    public float colliderRadiusOverride = 3.78f;
    public Transform Transform
    {
        get
        {
            // A destroyed spot may still be referenced; return null instead of throwing
            if (this == null) return null;
            try
            {
                return transform;
            }
            catch (MissingReferenceException)
            {
                return null;
            }
        }
    }
    /// <summary>
    /// Base cost plus Level - 1, with levels below 1 counted as 1. For example, base 10 at level 3
    /// gives 10 + 2 = 12, and at level 0 gives 10. With no stats entry the base is 0.
    /// </summary>
    public int cost => (statsEntry?.cost ?? 0) + (levelModule != null ? Mathf.Max(0, Mathf.Max(1, levelModule.Level) - 1) : 0);
    
    private int GetMaxLevel()
    {
        return int.MaxValue;
    }

    /// <summary>
    /// True while a level module exists and its level is below GetMaxLevel.
    /// </summary>
    public bool isEnabled => levelModule != null && levelModule.Level < GetMaxLevel();
    public string interactionResult { get => _interactionResult; set => _interactionResult = value; }

    /// <summary>
    /// Runs on every enable and re-reads the database. It requires Database.I and its house prefab
    /// database to be set.
    /// </summary>
    private void OnEnable()
    {
        houseEntry = Database.I.HousePrefabsDatabase.GetHouseEntry(houseType);
        statsEntry = Database.I.HouseStatsDatabase?.GetStats(houseType);

        // Falls back to a Unit on this object or a parent, then to that Unit's LevelModule.
        if (targetUnit == null) targetUnit = GetComponentInParent<Unit>();
        if (levelModule == null && targetUnit != null) levelModule = targetUnit.GetComponent<LevelModule>();

        // Добавляем коллайдер, если отсутствует
        if (GetComponent<CapsuleCollider>() == null)
        {
            var col = this.gameObject.AddComponent<CapsuleCollider>();
            col.isTrigger = true;
            col.radius = colliderRadiusOverride;
        }
    }

    /// <summary>
    /// The current value is applied right after subscribing, because a value replicated before the
    /// subscription raises no change event.
    /// </summary>
    protected override void OnMatchStarted()
    {
        base.OnMatchStarted();
        isConsumed.OnValueChanged += OnConsumedChanged;
        ApplyConsumedState(isConsumed.Value);
    }

    public void Interact(PlayerTeam playerTeam)
    {
    }

    /// <summary>
    /// The local pre-checks avoid sending an RPC that would be refused; the server repeats them in
    /// CanUpgrade.
    /// </summary>
    public void Build(PlayerInteract interactor)
    {
        if (levelModule == null) return;
        if (levelModule.Level >= GetMaxLevel()) return;
        if (isConsumed.Value) return;

        // Serverside logic: repair + upgrade
        if (!IsServer)
        {
            RequestUpgradeServerRpc();
            return;
        }

        TryUpgradeServer();
    }

    private bool CanUpgrade()
    {
        if (!IsServer) return false;
        if (isConsumed.Value) return false;
        if (levelModule == null) return false;
        if (levelModule.Level >= GetMaxLevel()) return false;

        return true;
    }
    
    private void TryUpgradeServer()
    {
        if (!CanUpgrade()) return;

        // If LevelModule refuses the upgrade, health and the consumed flag are left untouched.
        if (!levelModule.UpgradeLevel(true)) return;

        //  Heal target to full health after upgrade (server only)
        if (levelModule.owner.Damageable != null)
        {
            levelModule.owner.Damageable.RestoreFullHealth();
        }
        if (levelModule.Level >= GetMaxLevel())
        {
            isConsumed.Value = true;
        }

    }

    /// <summary>
    /// RequireOwnership = false lets any client, not just the owner, request the upgrade.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void RequestUpgradeServerRpc(ServerRpcParams rpcParams = default)
    {
        TryUpgradeServer();
    }

    private void OnConsumedChanged(bool oldValue, bool newValue)
    {
        ApplyConsumedState(newValue);
    }

    /// <summary>
    /// Disables only this component; the object stays active and visible. A later false value does
    /// not re-enable it.
    /// </summary>
    private void ApplyConsumedState(bool consumed)
    {
        // Keep visibility; disable local interaction when consumed
        if (consumed && gameObject.activeSelf) enabled = false;
    }

    public override void OnNetworkDespawn()
    {
        base.OnNetworkDespawn();
        // Removes the handler added in OnMatchStarted.
        isConsumed.OnValueChanged -= OnConsumedChanged;
    }

}
