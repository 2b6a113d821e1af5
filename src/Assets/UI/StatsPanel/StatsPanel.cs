/*
 * Builds stat rows for the local player's unit and keeps them current. Enabling the panel
 * subscribes to PlayerGameDataManager events and tries to bind at once. When a local unit is
 * available, its StatsModule is bound and one row per _statDefs entry is created under the
 * container and filled; each StatsChanged event then refreshes the values. Disabling unsubscribes
 * and unbinds, which destroys the rows.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;

public class StatsPanel : MonoBehaviour
{
    [SerializeField] private StatDebugEntryText statEntryPrefab;
    [SerializeField] private Transform statsContainer;

    /// <summary>
    /// Sets the display order. Each label is both the key in _rows and the localization and icon
    /// key passed to StatDebugEntryText.Setup, so labels need to stay unique.
    /// </summary>
    private readonly List<(string Label, System.Func<StatsModule, float> Getter)> _statDefs =
        new List<(string, System.Func<StatsModule, float>)>
        {
            ("Max Health", m => m.MaxHealth),
            ("Damage", m => m.Damage),
            ("Damage Mod", m => m.DamageModifier),
            ("Move Speed", m => m.MovementSpeed),
            ("Attack Range", m => m.AttackRange),
            ("Max Stamina", m => m.MaxStamina),
            ("Damage Reduction", m => m.DamageReduction),
            ("Attack Speed", m => m.AttackSpeed),
            ("Health Regen", m => m.HealthRegeneration),
            ("Ricochet", m => m.RicochetCount),
            ("Barrier", m => m.Barrier),
            ("Lifesteal", m => m.Lifesteal),
            ("Lifesteal Chance", m => m.LifestealChance),
            ("Evasion", m => m.Evasion),
            ("Crit Chance", m => m.CritChance),
            ("Crit Damage", m => m.CritDamage),
            ("Size", m => m.Size),
            ("Cooldown", m => m.Cooldown),
            ("Projectile Speed", m => m.ProjectileSpeed),
            ("Elites Damage", m => m.ElitesDamage),
            ("Duration", m => m.Duration),
            ("Knockback", m => m.Knockback),
            ("Mastery", m => m.Mastery),
            ("Magnet", m => m.Magnet),
            ("Luck", m => m.Luck),
            ("XP Bonus", m => m.ExperienceBonus),
            ("Armor", m => m.Armor)
        };

    private readonly Dictionary<string, StatDebugEntryText> _rows =
        new Dictionary<string, StatDebugEntryText>();

    /// <summary>
    /// The module whose StatsChanged event this panel is subscribed to. It is changed only through
    /// BindModule, which skips rebinding the same module, so the handler is never attached twice.
    /// </summary>
    private StatsModule _boundModule;

    private void OnEnable()
    {
        SubscribeManagerEvents(true);
        TryBindToLocalUnit();
    }

    private void OnDisable()
    {
        SubscribeManagerEvents(false);
        BindModule(null);
    }

    private void SubscribeManagerEvents(bool subscribe)
    {
        PlayerGameDataManager gdm = SafeManager();
        if (gdm == null)
            return;

        if (subscribe)
        {
            gdm.OnPlayerUnitRegistered += OnPlayerUnitRegistered;
            gdm.OnLocalTeamResolved += OnLocalTeamResolved;
        }
        else
        {
            gdm.OnPlayerUnitRegistered -= OnPlayerUnitRegistered;
            gdm.OnLocalTeamResolved -= OnLocalTeamResolved;
        }
    }

    private void OnLocalTeamResolved(PlayerTeam team)
    {
        TryBindToLocalUnit();
    }

    private void OnPlayerUnitRegistered(PlayerTeam team, Unit unit)
    {
        PlayerGameDataManager gdm = SafeManager();
        if (gdm == null)
            return;

        // Registrations for other teams are ignored; only the local team's unit can change what
        // the panel shows.
        if (team != gdm.localPlayerTeam)
            return;

        if (unit == null)
            return;

        TryBindToLocalUnit();
    }

    /// <summary>
    /// Any exception raised while reading PlayerGameDataManager.I is swallowed and reported as
    /// null, so callers treat it the same as having no manager.
    /// </summary>
    private PlayerGameDataManager SafeManager()
    {
        try
        {
            return PlayerGameDataManager.I;
        }
        catch
        {
            return null;
        }
    }

    private void TryBindToLocalUnit()
    {
        PlayerGameDataManager gdm = SafeManager();
        if (gdm == null)
            return;

        Unit local = gdm.GetLocalPlayerUnit();
        if (local == null)
            return;

        StatsModule module = local.GetComponent<StatsModule>();
        // module is null if the unit has no StatsModule, in which case BindModule unbinds and
        // clears the rows.
        BindModule(module);
    }

    private void BindModule(StatsModule module)
    {
        // Rebinding the same module does nothing, which avoids re-subscribing and rebuilding rows
        // when registration events repeat.
        if (_boundModule == module)
            return;

        if (_boundModule != null)
            _boundModule.StatsChanged -= OnStatsChanged;

        _boundModule = module;

        if (_boundModule != null)
        {
            _boundModule.StatsChanged += OnStatsChanged;
            RebuildRows();
            Refresh();
        }
        else
        {
            ClearRows();
        }
    }

    private void OnStatsChanged()
    {
        PlayerGameDataManager gdm = SafeManager();
        if (gdm == null || _boundModule == null)
            return;

        // Ignores changes when the bound module's owner is no longer the current local unit.
        if (_boundModule.owner != gdm.GetLocalPlayerUnit())
            return;

        Refresh();
    }

    private void RebuildRows()
    {
        ClearRows();

        if (statEntryPrefab == null || statsContainer == null)
            return;

        foreach (var def in _statDefs)
        {
            StatDebugEntryText row = Object.Instantiate(statEntryPrefab, statsContainer);
            // Rows start at zero; Refresh fills in the real values right after RebuildRows.
            row.Setup(def.Label, 0f);
            _rows[def.Label] = row;
        }
    }

    private void ClearRows()
    {
        // Destroys every child of the container, not only the rows tracked in _rows. Iterating
        // from the last index keeps indices valid when DestroyImmediate removes children at once
        // outside play mode; in play mode, Destroy is deferred until the end of the frame.
        _rows.Clear();

        if (statsContainer == null)
            return;

        for (int i = statsContainer.childCount - 1; i >= 0; i--)
        {
            Transform child = statsContainer.GetChild(i);

            if (Application.isPlaying)
                Destroy(child.gameObject);
            else
                DestroyImmediate(child.gameObject);
        }
    }

    private void Refresh()
    {
        if (_boundModule == null)
            return;

        foreach (var def in _statDefs)
        {
            if (_rows.TryGetValue(def.Label, out var row))
            {
                float value = 0f;

                // A getter that throws shows 0 instead of stopping the refresh of the remaining
                // rows.
                try
                {
                    value = def.Getter(_boundModule);
                }
                catch
                {
                    value = 0f;
                }

                // Setup is called without a level or DPS value, so those optional texts stay
                // hidden on stat rows.
                row.Setup(def.Label, value);
            }
        }
    }
}
