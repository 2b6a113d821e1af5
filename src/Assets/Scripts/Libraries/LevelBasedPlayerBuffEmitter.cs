/*
 * Gives the player unit of this object's team a stackable buff with one stack per level of the
 * attached LevelModule, each stack carrying a single stepPerLevel modifier. The server reapplies
 * it on network spawn, on every level change and when a player unit registers for the team, each
 * time removing this source's stacks first and then adding the current count. If the player unit
 * is not yet available, a coroutine retries every 0.25 seconds until one attempt succeeds. Despawn
 * removes the stacks.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

public class LevelBasedPlayerBuffEmitter : NetworkBehaviour
{
    [Header("Buff params")]
    [Tooltip("Целевой стат, который будет модифицироваться баффом на персонаже игрока соответствующей команды.")]
    public StatType stat;
    [Tooltip("Тип модификатора для стата. Для плоского бонуса используйте Flat.")]
    public StatModType modType = StatModType.Flat;
    [Tooltip("Шаг бонуса на каждый уровень. Например, 10 => уровень 1:+10, уровень 2:+20 и т.д.")]
    public float stepPerLevel = 10f;

    [Header("Runtime (debug)")]
    [SerializeField][ReadOnlyInInspector]
    private int lastAppliedLevel = -1;

    /// <summary>
    /// Looked up on the same GameObject in Awake. TryApply fails while either one is missing.
    /// </summary>
    private LevelModule _level;
    private Unit _ownerUnit;
    private BuffDefinition _def;

    /// <summary>
    /// Set after the first successful apply and never cleared. It only stops EnsureAppliedRoutine.
    /// </summary>
    private bool Applied = false;
    private Coroutine _ensureRoutine;

    private void Awake()
    {
        _level = GetComponent<LevelModule>();
        _ownerUnit = GetComponent<Unit>();
        // Built before network spawn, so the definition exists for the first TryApply.
        BuildRuntimeBuffDefinition();
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();

        if (_level != null)
        {
            _level.LevelChanged += OnLevelChanged;
        }

        if (PlayerGameDataManager.I != null)
        {
            PlayerGameDataManager.I.OnPlayerUnitRegistered += OnPlayerUnitRegistered;
        }

        if (!TryApply())
        {
            // Retry path for when the team's player unit is not registered yet.
            StartEnsureAppliedRoutine();
        }
    }

    public override void OnNetworkDespawn()
    {
        base.OnNetworkDespawn();
        if (_level != null)
        {
            _level.LevelChanged -= OnLevelChanged;
        }

        if (PlayerGameDataManager.I != null)
        {
            PlayerGameDataManager.I.OnPlayerUnitRegistered -= OnPlayerUnitRegistered;
        }
        ServerRemoveFromCurrentTarget();
    }

    public override void OnDestroy()
    {
        if (_level != null)
        {
            _level.LevelChanged -= OnLevelChanged;
        }

        if (PlayerGameDataManager.I != null)
        {
            PlayerGameDataManager.I.OnPlayerUnitRegistered -= OnPlayerUnitRegistered;
        }

        base.OnDestroy();
    }

    private void OnPlayerUnitRegistered(PlayerTeam team, Unit unit)
    {
        if (!IsServer) return;
        // Only registrations for this object's own team trigger a reapply.
        if (_ownerUnit != null && team == _ownerUnit.Team)
        {
            TryApply();
        }
    }

    private void OnLevelChanged(int newLevel)
    {
        if (!IsServer) return;
        TryApply();
    }

    private void BuildRuntimeBuffDefinition()
    {
        _def = ScriptableObject.CreateInstance<BuffDefinition>();
        _def.displayName = "LevelBuff_" + name;
        _def.durationSeconds = 0f;
        _def.stackable = true;
        _def.maxStacks = 0;

        _def.modifiers.Clear();
        _def.modifiers.Add(new StatModifierDefinition
        {
            stat = stat,
            type = modType,
            value = stepPerLevel,
            order = 0
        });
    }

    private bool TryApply()
    {
        if (!IsServer)
        {
            // Clients report success, so they never start the retry coroutine.
            return true;
        }

        if (_level == null || _ownerUnit == null)
        {
            return false;
        }

        // Фильтр: баффим только персонажа игрока (команды игроков)
        if (_ownerUnit.Team == PlayerTeam.None)
        {
            return false;
        }

        // Актуализируем модификаторы из инспектора (на сервере на этом объекте)
        if (_def != null && _def.modifiers.Count == 1)
        {
            // Copies the current inspector values so edits made after Awake take effect at the
            // next apply. This is skipped unless the list holds exactly one entry.
            _def.modifiers[0].stat = stat;
            _def.modifiers[0].type = modType;
            _def.modifiers[0].value = stepPerLevel;
        }

        var team = _ownerUnit.Team;
        var playerData = PlayerGameDataManager.I != null ? PlayerGameDataManager.I.GetPlayerData(team) : null;
        if (playerData == null || playerData.playerUnit == null)
        {
            return false;
        }

        // Removing this emitter's stacks first keeps the stack count equal to the level instead of
        // adding to old stacks.
        BuffService.I.RemoveBuffs(playerData.playerUnit, this, _def);

        // Level 0 or below still gets one stack. With stepPerLevel 10 at level 3, this makes three
        // ApplyBuff calls, each with a +10 modifier.
        int level = Mathf.Max(1, _level.Level);
        lastAppliedLevel = level;

        for (int i = 0; i < level; i++)
        {
            BuffService.I.ApplyBuff(playerData.playerUnit, _def, this, TeamUnitBuffPreset.Rarity.Common);
        }
        Applied = true;
        return true;
    }

    private void StartEnsureAppliedRoutine()
    {
        if (_ensureRoutine != null)
        {
            return;
        }
        // Only one retry coroutine runs at a time.
        _ensureRoutine = StartCoroutine(EnsureAppliedRoutine());
    }

    private IEnumerator EnsureAppliedRoutine()
    {
        // Exits when an attempt succeeds or when this object is no longer the server.
        while (IsServer && !Applied)
        {
            if (TryApply())
            {
                break;
            }
            yield return new WaitForSeconds(0.25f);
        }
        // Clearing the handle lets StartEnsureAppliedRoutine start a new routine later.
        _ensureRoutine = null;
    }

    private void ServerRemoveFromCurrentTarget()
    {
        if (!IsServer)
        {
            return;
        }
        if (PlayerGameDataManager.I == null)
        {
            return;
        }
        if (_ownerUnit == null)
        {
            return;
        }
        // Removes from whatever unit is registered for the team at this moment.
        var playerData = PlayerGameDataManager.I.GetPlayerData(_ownerUnit.Team);
        if (playerData == null || playerData.playerUnit == null)
        {
            return;
        }
        BuffService.I.RemoveBuffs(playerData.playerUnit, this, _def);
    }
}

/// <summary>
/// Marker attribute with no members, placed on lastAppliedLevel.
/// </summary>
public class ReadOnlyInInspectorAttribute : PropertyAttribute { }
