/*
 * Builds a debug cheat overlay for a networked survival game, drawn with Unity's immediate-mode
 * GUI while the back-quote key is held and IsEnabled is true. Start gathers every mob prefab
 * referenced by the per-stage spawn settings into one name-sorted, duplicate-free list. OnGUI
 * rebuilds the whole panel on each GUI event: grant buttons for items, coins, experience and
 * towers; spawn toggling and a kill-all button; coin and item drops; mob spawn buttons; voice
 * triggers; a stat table; and luck diagnostics. SpawnUnit places a chosen mob on the network,
 * preferring the object pool over direct instantiation.
 */
using DG.Tweening;
using Heathen.SteamworksIntegration;
using System;
using System.Linq;
using TMPro;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Netcode;
using Unity.Services.Lobbies;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;

public class CheatsManager : MonoBehaviour
{
    /// <summary>
    /// Overlay object that is activated while the menu is shown and deactivated as soon as the
    /// back-quote key is released.
    /// </summary>
    public GameObject GuiBlockerGo;

    private UIDebugModifierPanel debugModifierPanel;

    /// <summary>
    /// Starts with whatever is assigned in the inspector; Start appends the stage mobs, then
    /// replaces the list with a deduplicated, sorted copy.
    /// </summary>
    public System.Collections.Generic.List<GameObject> MobPrefabs;

    /// <summary>
    /// Gate for the whole menu; OnGUI draws nothing and leaves the blocker untouched while this is
    /// false.
    /// </summary>
    public bool IsEnabled;

    private void Start()
    {
        // Pulls mobs from four sources per stage: the boss schedule, every entry of every spawning
        // pool, the first pool and the final-wave pool.
        foreach (var stageSettings in Database.I.SurvivalSpawnSettingsPerStage)
        {
            foreach (var spawnEntry in stageSettings.bossSpawnSchedule)
            {
                MobPrefabs.Add(spawnEntry.bossPrefab);
            }

            foreach (var spawningPool in stageSettings.poolsDatabase.pools)
            {
                foreach (var poolEntry in spawningPool.entries)
                {
                    MobPrefabs.Add(poolEntry.prefab.gameObject);
                }
            }

            foreach (var poolEntry in stageSettings.firstPool.entries)
            {
                MobPrefabs.Add(poolEntry.prefab.gameObject);
            }

            foreach (var poolEntry in stageSettings.finalWavePool.entries)
            {
                MobPrefabs.Add(poolEntry.prefab.gameObject);
            }
        }

        // The same prefab can appear in several pools or stages; Distinct keeps one reference per
        // prefab.
        MobPrefabs = MobPrefabs.Distinct().ToList();

        // Sorting by name puts prefabs that share a name prefix next to each other, which the
        // column grouping in OnGUI depends on.
        MobPrefabs.Sort((a, b) => a.name.CompareTo(b.name));
    }

    private void TryActivateCheats()
    {
        // All three keys must be held in the same frame for the menu to switch on; nothing here
        // switches it back off.
        if (Input.GetKey(KeyCode.J) && Input.GetKey(KeyCode.K) && Input.GetKey(KeyCode.Z))
        {
            IsEnabled = true;
        }
    }

    private void Update()
    {
    }
    void OnGUI()
    {
        void AddItemBuff(string displayName, int amount)
        {
            // Looks the preset up by display name and then sends one server RPC per unit of amount
            // at Common rarity, so "Leg x30" issues 30 separate calls.
            var preset = TeamUnitBuffPresetService.I.GetItemBuffPresets().Find(v => v.displayName == displayName);
            for (int n = 0; n < amount; n++)
            {
                TeamUnitBuffPresetService.I.ApplyPresetForTeamServerRpc(PlayerGameDataManager.I.localPlayerTeam, preset.SystemId, TeamUnitBuffPreset.Rarity.Common, "");
            }
        }

        if (!IsEnabled)
        {
            return;
        }

        // Checked before any layout call, so an early return never leaves a GUILayout group open.
        if (!Input.GetKey(KeyCode.BackQuote))
        {
            if (GuiBlockerGo.activeSelf)
            {
                GuiBlockerGo.SetActive(false);
            }
            return;
        }

        GuiBlockerGo.SetActive(true);
        var unit = PlayerGameDataManager.I.GetLocalPlayerUnit();

        GUILayout.BeginVertical();
        GUILayout.BeginHorizontal();
        // Combines the grants of the next two buttons with 10000 coins in a single click.
        if (GUILayout.Button("Набор тестировщика"))
        {
            AddItemBuff("LegOfMonster", 30);
            AddItemBuff("Phoenix feather", 99);
            PlayerCoinCounter.I.AddCoins(unit.Team, 10000);
        }
        if (GUILayout.Button("Leg x30"))
        {
            AddItemBuff("LegOfMonster", 30);
        }
        if (GUILayout.Button("Feather x99"))
        {
            AddItemBuff("Phoenix feather", 99);
        }
        if (GUILayout.Button("1000 Gold"))
        {
            PlayerCoinCounter.I.AddCoins(unit.Team, 1000);
        }
        if (GUILayout.Button("1000 Exp"))
        {
            PlayerGameDataManager.I.AddExperience(unit.Team, 1000);
        }
        if (GUILayout.Button("10 towers"))
        {
            var towerBuilderModule = unit.GetComponent<TowerBuilderModule>(); 
            if (towerBuilderModule != null)
            {
                towerBuilderModule.AddTowerReserve(10);
            }
        }

        // Each of the three counters is raised by 10 through a client RPC for the local player's
        // team.
        if (GUILayout.Button("10 Reroll/Skip/Ban"))
        {
            var	randBuffSelectionPanel = UIManager.I.randBuffSelectionPanel;
            randBuffSelectionPanel.AddRerollClientRpc(unit.Team, 10);
            randBuffSelectionPanel.AddSkipClientRpc(unit.Team, 10);
            randBuffSelectionPanel.AddBanClientRpc(unit.Team, 10);
        }

        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();

        // Flips the active state of the spawner under every player unit, so clicking twice
        // restores each spawner to its previous state.
        if (GUILayout.Button("Toggle spawn"))
        {
            foreach (var playerUnit in PlayerGameDataManager.I.GetAllPlayerUnits())
            {
                var spawner = playerUnit.GetComponentInChildren<PlayerSurvivalSpawner>();
                spawner.gameObject.SetActive(!spawner.gameObject.activeSelf);
            }
        }

        // Skips player characters, units already dead and buildings; every other active unit
        // receives direct damage.
        if (GUILayout.Button("Kill all"))
        {
            foreach (var activeUnit in UnitManager.I.ActiveUnits)
            {
                if (activeUnit.isPlayerCharacter || activeUnit.IsDead || activeUnit.isBuilding)
                {
                    continue;
                }

                activeUnit.Damageable.TakeDirectDamage(987654321f, null, true);
            }
        }

        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Coin"))
        {
            // Coins and drop-table items appear 10 units ahead of the player, while mobs below
            // appear 20 units ahead.
            CoinDropService.I.SpawnLocalCoins(unit.transform.position + unit.transform.forward * 10, 1);
        }
        // One button per drop-table entry, labelled with its prefab name.
        foreach (var entry in CustomItemDropService.I.DropTable)
        {
            if (GUILayout.Button(entry.prefab.name))
            {
                CustomItemDropService.I.SpawnItem(unit.transform.position + unit.transform.forward * 10, entry.prefab);
            }
        }
        GUILayout.EndHorizontal();
        GUILayout.Space(30);

        // Mob buttons appear only on the server, because SpawnUnit calls NetworkObject.Spawn.
        if (unit.IsServer)
        {
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical();
            // A new column starts whenever a name does not begin with the name that opened the
            // current column; for sorted names Mob_Bat, Mob_Bat_Big, Mob_Crab, the first two share
            // a column and Mob_Crab opens the next. The first prefab always closes the group
            // opened above and opens a fresh one.
            string currentPath = "ololo";
            foreach (var go in MobPrefabs)
            {
                if (!go.name.StartsWith(currentPath))
                {
                    GUILayout.EndVertical();
                    GUILayout.BeginVertical();
                    currentPath = go.name;
                }
                if (GUILayout.Button(go.name.Replace("Mob_", "")))
                {
                    SpawnUnit(go.GetComponent<Unit>(), unit.transform.position + unit.transform.forward * 20);
                }
            }

            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }

        // One button per TriggerTypes value, shown only when the local unit has a VoiceModule.
        var voiceModule = unit.GetComponent<VoiceModule>();
        if (voiceModule)
        {
            GUILayout.Space(30);
            GUILayout.BeginHorizontal();
            foreach (var trig in Enum.GetValues(typeof(VoiceModule.TriggerTypes)).Cast<VoiceModule.TriggerTypes>())
            {
                if (GUILayout.Button(trig.ToString()))
                {
                    voiceModule.Play(trig, true);
                }
            }
            GUILayout.EndHorizontal();
        }

        var labelWidth = GUILayout.Width(150);

        void DrawStat(string name, float value)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(name, labelWidth);
            GUILayout.Label(value.ToString(), labelWidth);
            GUILayout.EndHorizontal();
        }

        GUILayout.BeginHorizontal();
        var statsModule = unit.Stats as StatsModule;
        int count = 0;
        GUILayout.BeginVertical(labelWidth);
        // Stats are listed alphabetically by enum name; types the module returns null for are
        // skipped and do not count toward the column size.
        foreach (var e in Enum.GetValues(typeof(StatType)).Cast<StatType>().ToList().OrderBy(v => v.ToString()))
        {
            var stat = statsModule.GetStat(e);
            if (stat == null)
                continue;

            DrawStat(stat.statType.ToString(), stat.Value);
            count += 1;
            // Wraps into a new column after every 10 drawn stats, so 23 stats give columns of 10,
            // 10 and 3.
            if (count == 10)
            {
                count = 0;
                GUILayout.EndVertical();
                GUILayout.BeginVertical(labelWidth);
            }
        }
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();

        // Luck + drop-rate diagnostics
        {
            float baseLuck = unit.Stats.Luck;
            float dynamic = LuckCalculator.I.DynamicLuck;
            float total = LuckCalculator.I.GetTotalLuck(baseLuck);
            // The setting is stored as a fraction and shown as a percentage, so 0.25 displays as
            // 25%.
            float lockdownPct = Database.I.LuckCalculatorSettings.LegendaryLuckPenaltyPercent * 100f;

            GUILayout.BeginHorizontal();
            GUILayout.Label($"Luck: base={baseLuck:F2}  dynamic={dynamic:F2}  penalty=-{LuckCalculator.I.LuckPenalty:F2}  total={total:F2}  (Legendary penalty: {lockdownPct:F0}% of total per roll)", GUILayout.Width(800));
            GUILayout.EndHorizontal();

            // Common is left out, so the percentages below are shares among these four rarities
            // only.
            var rarities = new[]
            {
                TeamUnitBuffPreset.Rarity.Uncommon,
                TeamUnitBuffPreset.Rarity.Rare,
                TeamUnitBuffPreset.Rarity.Epic,
                TeamUnitBuffPreset.Rarity.Legendary
            };

            var weights = new float[rarities.Length];
            float sumWeights = 0f;
            for (int i = 0; i < rarities.Length; i++)
            {
                weights[i] = LuckCalculator.I.GetLuckModifiedWeight(rarities[i], total);
                sumWeights += weights[i];
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label("Drop chances:", GUILayout.Width(100));
            for (int i = 0; i < rarities.Length; i++)
            {
                // Each weight divided by the sum of the four weights; weights 6, 3, 1 and 0 show
                // as 60%, 30%, 10% and 0%. A zero sum shows 0% for every rarity instead of
                // dividing by zero.
                float pct = sumWeights > 0 ? (weights[i] / sumWeights) * 100f : 0f;
                GUILayout.Label($"{rarities[i]}: {pct:F1}%", GUILayout.Width(130));
            }
            GUILayout.EndHorizontal();
        }

        GUILayout.EndVertical();
    }

    /// <summary>
    /// Takes an instance from NetworkObjectPool when one exists and falls back to Instantiate;
    /// returns null if either route yields no Unit.
    /// </summary>
    protected Unit SpawnUnit(Unit prefab, Vector3 position)
    {
        var pool = NetworkObjectPool.I;
        NetworkObject networkObject = null;
        GameObject go = null;
        if (pool != null)
        {
            networkObject = pool.GetNetworkObject(prefab.gameObject, position, Quaternion.identity, true);
            go = networkObject != null ? networkObject.gameObject : null;
        }

        // Covers both a missing pool and a pool that returns no object for this prefab.
        if (go == null || networkObject == null)
        {
            Unit instance = GameObject.Instantiate(prefab, position, Quaternion.identity);
            if (!instance)
            {
                return null;
            }
            networkObject = instance.GetComponent<NetworkObject>();
            go = instance.gameObject;
        }

        Unit unit = go.GetComponent<Unit>();
        if (!unit)
        {
            return null;
        }

        // The team is set before Spawn so the unit is already neutral when it goes out on the
        // network; Spawn(true) ties the object's lifetime to the scene.
        unit.SetTeam(PlayerTeam.Neutral);
        networkObject.Spawn(true);

        return unit;
    }
}
