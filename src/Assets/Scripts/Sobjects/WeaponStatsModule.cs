/*
 * Keeps one weapon's final stats, which the server computes from a WeaponStats asset, per-stat
 * modifier lists and the owner's IStatsModule, then copies to every peer through fourteen float
 * NetworkVariables. Initialize links the owner's StatsChanged to a recalculation, and on the
 * server it runs RecalculateAndSync once. AddStatModifier and RemoveStatModifier also trigger that
 * recalculation. The modifier lists live only on the server and are never synced, so clients see
 * only the computed results. After OnNetworkSpawn, any change to a NetworkVariable raises
 * StatsChanged locally, so weapons on every peer can re-read the properties.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;

[DisallowMultipleComponent]
public class WeaponStatsModule : NetworkBehaviour
{
    /// <summary>
    /// Raised once for each NetworkVariable whose value changes. One recalculation that alters
    /// three stats therefore raises it three times.
    /// </summary>
    public event System.Action StatsChanged;

    // --- Networked output values (read by weapons) ---
    private NetworkVariable<float> _netRange = new NetworkVariable<float>();
    private NetworkVariable<float> _netDamage = new NetworkVariable<float>();
    private NetworkVariable<float> _netCritChance = new NetworkVariable<float>();
    private NetworkVariable<float> _netCritDamage = new NetworkVariable<float>();
    /// <summary>
    /// Projectile count and size start at 1 instead of 0. Reads made before the first server
    /// recalculation therefore give one projectile at unit scale.
    /// </summary>
    private NetworkVariable<float> _netProjectileCount = new NetworkVariable<float>(1);
    private NetworkVariable<float> _netSize = new NetworkVariable<float>(1);
    private NetworkVariable<float> _netCooldown = new NetworkVariable<float>();
    private NetworkVariable<float> _netProjectileSpeed = new NetworkVariable<float>();
    private NetworkVariable<float> _netElitesDamage = new NetworkVariable<float>();
    private NetworkVariable<float> _netDuration = new NetworkVariable<float>();
    private NetworkVariable<float> _netKnockback = new NetworkVariable<float>();
    private NetworkVariable<float> _netRicochets = new NetworkVariable<float>();
    private NetworkVariable<float> _netEnemyPiercing = new NetworkVariable<float>();
    private NetworkVariable<float> _netLifesteal = new NetworkVariable<float>();

    // --- Server-only modifier collections ---
    private WeaponStats weaponStats;
    /// <summary>
    /// The owner's stats are folded into every stat except piercing and lifesteal during
    /// recalculation. Its StatsChanged event also drives recomputation.
    /// </summary>
    private IStatsModule ownerStatsModule;

    // Modifier collections per stat (not networked)
    private readonly List<WeaponStatModifier> _rangeMods = new();
    private readonly List<WeaponStatModifier> _damageMods = new();
    private readonly List<WeaponStatModifier> _critChanceMods = new();
    private readonly List<WeaponStatModifier> _critDamageMods = new();
    private readonly List<WeaponStatModifier> _projectileCountMods = new();
    private readonly List<WeaponStatModifier> _sizeMods = new();
    private readonly List<WeaponStatModifier> _cooldownMods = new();
    private readonly List<WeaponStatModifier> _projectileSpeedMods = new();
    private readonly List<WeaponStatModifier> _elitesDamageMods = new();
    private readonly List<WeaponStatModifier> _durationMods = new();
    private readonly List<WeaponStatModifier> _knockbackMods = new();
    private readonly List<WeaponStatModifier> _ricochetsMods = new();
    private readonly List<WeaponStatModifier> _enemyPiercingMods = new();
    private readonly List<WeaponStatModifier> _lifestealMods = new();
    // Public API: read-only accessors for current stat values
    public float Range => _netRange.Value;
    public float Damage => _netDamage.Value;
    public float CritChance => _netCritChance.Value;
    public float CritDamage => _netCritDamage.Value;
    /// <summary>
    /// Projectile count and ricochets are stored as floats and rounded on read. Mathf.RoundToInt
    /// rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
    /// </summary>
    public int ProjectileCount => Mathf.RoundToInt(_netProjectileCount.Value);
    public float Size => _netSize.Value;
    public float Cooldown => _netCooldown.Value;
    public float ProjectileSpeed => _netProjectileSpeed.Value;
    public float ElitesDamage => _netElitesDamage.Value;
    public float Duration => _netDuration.Value;
    public float Knockback => _netKnockback.Value;
    public int Ricochets => Mathf.RoundToInt(_netRicochets.Value);
    public float EnemyPiercing => _netEnemyPiercing.Value;
    public float Lifesteal => _netLifesteal.Value;
    // Expose get
    public bool UseSizeAsRange => weaponStats.useSizeAsRange;
    // Initialization from server
    public void Initialize(IStatsModule statsModule, WeaponStats stats)
    {
        // Clean previous subscription (hot swap/debug runtime)
        if (ownerStatsModule != null)
        {
            // Detaching from the previous owner first means re-initialising does not leave the old
            // module recalculating this weapon.
            ownerStatsModule.StatsChanged -= OnOwnerStatsChanged;
        }

        weaponStats = stats;
        ownerStatsModule = statsModule;

        if (ownerStatsModule != null)
        {
            ownerStatsModule.StatsChanged += OnOwnerStatsChanged;
        }

        // Only server computes authoritative values
        if (IsServer)
        {
            ApplyBaseValues();
            // IsServer is true only once the object is spawned on a server. If Initialize runs
            // before spawn, the defaults stay until a modifier or the owner's stats change.
            RecalculateAndSync();
        }
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();

        // (Re)subscribe local event to propagate changes to clients' WeaponStats reads
        if (ownerStatsModule != null)
        {
            ownerStatsModule.StatsChanged -= OnOwnerStatsChanged; // évite double abonnement
            // Subscribing again at spawn covers an Initialize that ran before this point. The
            // removal just above keeps the handler from being attached twice.
            ownerStatsModule.StatsChanged += OnOwnerStatsChanged;
        }

        // Propagate value changes to local subscribers
        _netRange.OnValueChanged += OnAnyChanged;
        // All fourteen variables share one handler. Listeners learn only that something changed
        // and must re-read whichever properties they need.
        _netDamage.OnValueChanged += OnAnyChanged;
        _netCritChance.OnValueChanged += OnAnyChanged;
        _netCritDamage.OnValueChanged += OnAnyChanged;
        _netProjectileCount.OnValueChanged += OnAnyChanged;
        _netSize.OnValueChanged += OnAnyChanged;
        _netCooldown.OnValueChanged += OnAnyChanged;
        _netProjectileSpeed.OnValueChanged += OnAnyChanged;
        _netElitesDamage.OnValueChanged += OnAnyChanged;
        _netDuration.OnValueChanged += OnAnyChanged;
        _netKnockback.OnValueChanged += OnAnyChanged;
        _netRicochets.OnValueChanged += OnAnyChanged;
        _netEnemyPiercing.OnValueChanged += OnAnyChanged;
        _netLifesteal.OnValueChanged += OnAnyChanged;
    }

    public override void OnNetworkDespawn()
    {
        base.OnNetworkDespawn();

        // Detach from owner stats
        if (ownerStatsModule != null)
        {
            // A despawned weapon stops recalculating when its owner's stats change.
            ownerStatsModule.StatsChanged -= OnOwnerStatsChanged;
        }

        // Removing these handlers mirrors OnNetworkSpawn. Without it, a respawn would add a second
        // copy of each handler and double every StatsChanged.
        _netRange.OnValueChanged -= OnAnyChanged;
        _netDamage.OnValueChanged -= OnAnyChanged;
        _netCritChance.OnValueChanged -= OnAnyChanged;
        _netCritDamage.OnValueChanged -= OnAnyChanged;
        _netProjectileCount.OnValueChanged -= OnAnyChanged;
        _netSize.OnValueChanged -= OnAnyChanged;
        _netCooldown.OnValueChanged -= OnAnyChanged;
        _netProjectileSpeed.OnValueChanged -= OnAnyChanged;
        _netElitesDamage.OnValueChanged -= OnAnyChanged;
        _netDuration.OnValueChanged -= OnAnyChanged;
        _netKnockback.OnValueChanged -= OnAnyChanged;
        _netRicochets.OnValueChanged -= OnAnyChanged;
        _netEnemyPiercing.OnValueChanged -= OnAnyChanged;
        _netLifesteal.OnValueChanged -= OnAnyChanged;
    }

    private void OnDestroy()
    {
        if (ownerStatsModule != null)
        {
            // Also covers objects destroyed without a despawn. Removing a handler that is not
            // attached is harmless for C# events.
            ownerStatsModule.StatsChanged -= OnOwnerStatsChanged;
        }
    }
    /// <summary>
    /// The previous and new values are ignored. Subscribers are only told to re-read.
    /// </summary>
    private void OnAnyChanged(float prev, float next) { StatsChanged?.Invoke(); }

    private void OnOwnerStatsChanged()
    {
        // Only server recalculates authoritative values
        if (IsServer)
        {
            // Clients skip this step, because the server owns the values.
            RecalculateAndSync();
        }
        // Clients will receive updated NetworkVariables automatically
    }

    // Public API: add/remove additional modifiers (server only)
    public void AddStatModifier(WeaponStatModifier modifier)
    {
        // A modifier added on a client never reaches the server's lists, so a client-side call has
        // no effect on any peer.
        if (!IsServer)
        {
            Debug.LogWarning($"AddStatModifier called on client. Ignored.");
            return;
        }

        // The modifier's own StatType chooses the list it goes into.
        var list = GetMods(modifier.StatType);
        // Duplicates are not filtered out. Adding the same modifier twice makes it count twice
        // until it is removed twice.
        list.Add(modifier);
        RecalculateAndSync();
    }

    public bool RemoveStatModifier(WeaponStatType stat, WeaponStatModifier modifier)
    {
        if (!IsServer)
        {
            Debug.LogWarning($"RemoveStatModifier called on client. Ignored.");
            return false;
        }

        // The stat passed here must match the StatType the modifier was added under, otherwise the
        // wrong list is searched.
        var list = GetMods(stat);
        // List.Remove drops only the first equal entry, so one call removes a single copy of a
        // duplicated modifier.
        bool removed = list.Remove(modifier);
        // The server recalculates only when the list actually changed.
        if (removed)
        {
            RecalculateAndSync();
        }
        return removed;
    }

    #region Public API - Base getters
    /// <summary>
    /// Retourne la valeur BASE (SO) du stat, sans aucun modificateur ou scaling (joueur)
    /// </summary>
    public float GetBaseStatValue(WeaponStatType stat)
    {
        // Returns 0 before Initialize. The values are the raw asset values, without the floors
        // that RecalculateAndSync applies.
        if (weaponStats == null) return 0f;
        return stat switch
        {
            WeaponStatType.Range => weaponStats.Range,
            WeaponStatType.Damage => weaponStats.Damage,
            WeaponStatType.CritChance => weaponStats.CritChance,
            WeaponStatType.CritDamage => weaponStats.CritDamage,
            WeaponStatType.ProjectileCount => weaponStats.ProjectileCount,
            WeaponStatType.Size => weaponStats.Size,
            WeaponStatType.Cooldown => weaponStats.Cooldown,
            WeaponStatType.ProjectileSpeed => weaponStats.ProjectileSpeed,
            WeaponStatType.ElitesDamage => weaponStats.ElitesDamage,
            WeaponStatType.Duration => weaponStats.Duration,
            WeaponStatType.Knockback => weaponStats.Knockback,
            WeaponStatType.Ricochets => weaponStats.Ricochets,
            WeaponStatType.EnemyPiercing => weaponStats.EnemyPiercing,
            WeaponStatType.Lifesteal => weaponStats.Lifesteal,
            _ => 0f
        };
    }

    /// <summary>
    /// Retourne la valeur finale (base + modifiers + player stats) synchronisée network
    /// </summary>
    public float GetStatValue(WeaponStatType stat)
    {
        // Reads the replicated values, so it works on clients. ProjectileCount and Ricochets come
        // back as rounded whole numbers widened to float.
        return stat switch
        {
            WeaponStatType.Range => Range,
            WeaponStatType.Damage => Damage,
            WeaponStatType.CritChance => CritChance,
            WeaponStatType.CritDamage => CritDamage,
            WeaponStatType.ProjectileCount => ProjectileCount,
            WeaponStatType.Size => Size,
            WeaponStatType.Cooldown => Cooldown,
            WeaponStatType.ProjectileSpeed => ProjectileSpeed,
            WeaponStatType.ElitesDamage => ElitesDamage,
            WeaponStatType.Duration => Duration,
            WeaponStatType.Knockback => Knockback,
            WeaponStatType.Ricochets => Ricochets,
            WeaponStatType.EnemyPiercing => EnemyPiercing,
            WeaponStatType.Lifesteal => Lifesteal,
            _ => 0f
        };
    }
    #endregion

    // Internal helpers
    private List<WeaponStatModifier> GetMods(WeaponStatType stat)
    {
        // Any stat type not listed falls through to the damage list.
        return stat switch
        {
            WeaponStatType.Range => _rangeMods,
            WeaponStatType.Damage => _damageMods,
            WeaponStatType.CritChance => _critChanceMods,
            WeaponStatType.CritDamage => _critDamageMods,
            WeaponStatType.ProjectileCount => _projectileCountMods,
            WeaponStatType.Size => _sizeMods,
            WeaponStatType.Cooldown => _cooldownMods,
            WeaponStatType.ProjectileSpeed => _projectileSpeedMods,
            WeaponStatType.ElitesDamage => _elitesDamageMods,
            WeaponStatType.Duration => _durationMods,
            WeaponStatType.Knockback => _knockbackMods,
            WeaponStatType.Ricochets => _ricochetsMods,
            WeaponStatType.EnemyPiercing => _enemyPiercingMods,
            WeaponStatType.Lifesteal => _lifestealMods,
            _ => _damageMods,
        };
    }

    private void ApplyBaseValues()
    {
        // Nothing cached; we always read from base + mods in RecalculateAndSync
    }

    private void RecalculateAndSync()
    {
        // Flat adds, then summed percent adds, then each percent mult, then summed independent multipliers
        float ApplyMods(float baseVal, List<WeaponStatModifier> mods)
        {
            // Example: base 10 with a Flat +2, PercentAdds of 0.1 and 0.2, a PercentMult of 0.5
            // and an Independent of 0.1. The steps give 12, then 12 × 1.3 = 15.6, then 15.6 × 1.5
            // = 23.4, then 23.4 × 1.1 = 25.74.
            float value = baseVal;
            foreach (var mod in mods)
            {
                if (mod.Mode == WeaponStatModifierMode.Flat)
                {
                    value += mod.Value;
                }
            }

            float percentAdd = 0f;
            foreach (var mod in mods)
            {
                if (mod.Mode == WeaponStatModifierMode.PercentAdd)
                {
                    percentAdd += mod.Value;
                }
            }
            // Percent adds are summed before they are applied, so two +0.5 bonuses give ×2, not
            // ×2.25.
            value *= 1f + percentAdd;

            foreach (var mod in mods)
            {
                if (mod.Mode == WeaponStatModifierMode.PercentMult)
                {
                    // Each percent-mult modifier compounds on the running value, so two +0.5
                    // modifiers give ×2.25.
                    value *= 1f + mod.Value;
                }
            }

            float independent = 0f;
            foreach (var mod in mods)
            {
                if (mod.Mode == WeaponStatModifierMode.IndependentMultiplicator)
                {
                    // Independent modifiers are summed like percent adds but applied last, after
                    // the compounding step.
                    independent += mod.Value;
                }
            }
            value *= 1f + independent;

            // Rounding to four decimals limits how precise the replicated values are. For example,
            // 25.740002 becomes 25.74.
            return (float)System.Math.Round(value, 4);
        }

        // The guard sits here because the local function above is only a declaration. On clients,
        // nothing is computed or written.
        if (!IsServer) return;

        // --- Base weapon values (server authoritative) ---
        float baseRange = Mathf.Max(0.1f, weaponStats.Range);
        // Range, projectile count and size have floors of 0.1, 1 and 0.01, and every other stat
        // clamps negatives to 0. Only the asset values are clamped, so modifiers applied
        // afterwards can still push a stat lower.
        float baseDamage = Mathf.Max(0f, weaponStats.Damage);
        float baseCritChance = Mathf.Max(0f, weaponStats.CritChance);
        float baseCritDamage = Mathf.Max(0f, weaponStats.CritDamage);
        float baseProjectileCount = Mathf.Max(1f, weaponStats.ProjectileCount);
        float baseSize = Mathf.Max(0.01f, weaponStats.Size);
        float baseCooldown = Mathf.Max(0f, weaponStats.Cooldown);
        float baseProjectileSpeed = Mathf.Max(0f, weaponStats.ProjectileSpeed);
        float baseElitesDamage = Mathf.Max(0f, weaponStats.ElitesDamage);
        float baseDuration = Mathf.Max(0f, weaponStats.Duration);
        float baseKnockback = Mathf.Max(0f, weaponStats.Knockback);
        float baseRicochets = Mathf.Max(0f, weaponStats.Ricochets);
        float baseEnemyPiercing = Mathf.Max(0f, weaponStats.EnemyPiercing);
        float baseLifesteal = Mathf.Max(0f, weaponStats.Lifesteal);

        // --- Apply local WeaponStatModifiers (per-stat) ---
        float modRange = ApplyMods(baseRange, _rangeMods);
        float modDamage = ApplyMods(baseDamage, _damageMods);
        float modCritChance = ApplyMods(baseCritChance, _critChanceMods);
        float modCritDamage = ApplyMods(baseCritDamage, _critDamageMods);
        float modProjectileCount = ApplyMods(baseProjectileCount, _projectileCountMods);
        float modSize = ApplyMods(baseSize, _sizeMods);
        // Cooldown modifiers start from 0, so they produce a reduction total rather than a scaled
        // cooldown. Percent modes only act on whatever Flat modifiers added first.
        float modCooldownReduc = ApplyMods(0f, _cooldownMods);
        float playerCooldownRed = ownerStatsModule != null ? ownerStatsModule.Cooldown : 0f;
        float cooldownMult = modCooldownReduc + playerCooldownRed;

        // The divisor is floored at 0.01, so a total reduction of -1 or less cannot give zero or a
        // negative divisor. A total of -0.5 gives a divisor of 0.5, which doubles the cooldown.
        float modCooldown = Mathf.Max(0.01f, 1f + cooldownMult);
        // Example: a 3 s base with a 0.2 modifier reduction and a 0.3 player reduction gives a
        // divisor of 1.5 and a cooldown of 2 s.
        float modCooldown2 = baseCooldown / modCooldown;
        float modProjectileSpeed = ApplyMods(baseProjectileSpeed, _projectileSpeedMods);
        float modElitesDamage = ApplyMods(baseElitesDamage, _elitesDamageMods);
        float modDuration = ApplyMods(baseDuration, _durationMods);
        float modKnockback = ApplyMods(baseKnockback, _knockbackMods);
        float modRicochets = ApplyMods(baseRicochets, _ricochetsMods);
        float modEnemyPiercing = ApplyMods(baseEnemyPiercing, _enemyPiercingMods);
        float modLifesteal = ApplyMods(baseLifesteal, _lifestealMods);

        // --- Synchronize NetworkVariables (server authority) ---
        _netSize.Value = modSize * ownerStatsModule.Size;
        // When useSizeAsRange is set, range equals the final size, and range modifiers and the
        // owner's AttackRange are ignored.
        _netRange.Value = weaponStats.useSizeAsRange ? _netSize.Value : modRange * ownerStatsModule.AttackRange;
        _netDamage.Value = modDamage * ownerStatsModule.DamageModifier;
        // Crit chance and crit damage add the owner's values, while damage, size, speed, duration,
        // elites damage and knockback multiply by them.
        _netCritChance.Value = modCritChance + ownerStatsModule.CritChance;
        _netCritDamage.Value = modCritDamage + ownerStatsModule.CritDamage;
        // The floor of 1 is applied again after the owner's count is added, so a negative owner
        // value cannot drop the count below one projectile.
        _netProjectileCount.Value = Mathf.Max(1f, modProjectileCount + ownerStatsModule.ProjectileCount);
        _netSize.Value = modSize * ownerStatsModule.Size;
        _netCooldown.Value = modCooldown2;
        _netProjectileSpeed.Value = modProjectileSpeed * ownerStatsModule.ProjectileSpeed;
        _netElitesDamage.Value = modElitesDamage * ownerStatsModule.ElitesDamage;
        _netDuration.Value = modDuration * ownerStatsModule.Duration;
        _netKnockback.Value = modKnockback * ownerStatsModule.Knockback;
        // Ricochets add the owner's count as-is, with no floor after the addition.
        _netRicochets.Value = modRicochets + ownerStatsModule.RicochetCount;
        // Piercing and lifesteal take only this weapon's modifiers and get no contribution from
        // the owner.
        _netEnemyPiercing.Value = modEnemyPiercing;
        _netLifesteal.Value = modLifesteal;
    }
}
