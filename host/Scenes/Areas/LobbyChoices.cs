/*
 * Adds the lobby's choices. GameAssets.CreateLobbyChoices makes the ranger faction, a default and
 * a winter skin for every faction, the map database, two lobby modifier presets, three UI prefabs
 * and ten custom-modifier cards. LobbyScene.BuildLobbyChoices places the faction manager, hero
 * grid, skins, hero panel, character models, map selector and modifier grid. It attaches them
 * under the lobby window that BuildLobby made, finding "HeroesPanel/Content" and
 * "ModsPanel/Content" by path. MornfallScene.BuildLobbyChoices copies the cards into
 * UniqueUpgrades, so a picked card resolves by id without entering a random pool.
 */
using System.Collections.Generic;
using Heathen.SteamworksIntegration;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace GameHost
{
    // Lobby choices: factions and skins, the hand-off to the match, maps, hover panels and lobby modifiers.
    public sealed partial class GameAssets
    {
        /// <summary>The second playable faction "ranger" (same hero template as "knight").</summary>
        public FactionDefinition Ranger { get; private set; }
        /// <summary>
        /// Holds the single Mornfall map; the Database gets it in BuildLobbyChoices.
        /// </summary>
        public MapDatabase Maps { get; private set; }
        /// <summary>The lobby modifier grid's presets (ModificatorsDatabase, also TeamUnitBuffPresetService's regular pool).</summary>
        public ModificatorsDatabase LobbyModificators { get; private set; }
        /// <summary>LobbyHeroSelectionGrid.factionButtonTemplate.</summary>
        public GameObject FactionButton { get; private set; }
        /// <summary>
        /// Template that HeroInfoPanel spawns for each ability.
        /// </summary>
        public GameObject AbilityItem { get; private set; }
        /// <summary>
        /// Template that the lobby modifier grid clones for each preset.
        /// </summary>
        public GameObject ModificatorItem { get; private set; }
        /// <summary>Cards carrying one CustomModifier each, for the hero ("Card_Difficulty", …) or the barracks ("Card_MaxUnits", …).</summary>
        public List<TeamUnitBuffPreset> ModifierCards { get; } = new List<TeamUnitBuffPreset>();

        /// <summary>
        /// Ranger is added before the faction loop, so it also gets an icon, localized texts and
        /// skins.
        /// </summary>
        partial void CreateLobbyChoices()
        {
            LoadStrings("lobby-choices");

            Ranger = Engine.CreateAsset<FactionDefinition>("Faction_ranger", f =>
            {
                f.factionId = "ranger";
                f.heroPrefab = Hero;
                f.SetField("heroVisualPrefab", HeroVisual);
            });
            // Ranger joins the shared Factions asset, which the lobby's Database and
            // FactionManager both read.
            Factions.factions.Add(Ranger);
            foreach (FactionDefinition faction in Factions.factions)
            {
                // Every string here comes from the faction id. For "ranger": icon "Icon_ranger",
                // lore keys "faction_name_ranger" and "faction_description_ranger", default skin
                // "Skin_ranger", and alternate "Skin_ranger_winter" with skinId "ranger_winter".
                string id = faction.factionId;
                faction.icon = new Sprite { name = "Icon_" + id };
                faction.SetField("heroName", new LocalizedString("Valdavex_lore", "faction_name_" + id))
                    .SetField("heroDescription", new LocalizedString("Valdavex_lore", "faction_description_" + id));
                faction.defaultSkin = Engine.CreateAsset<FactionSkinDefinition>("Skin_" + id, s => { s.skinId = id; s.defaultSkin = true; });
                // Only the winter skin sets its own hero visual; the default skin sets none here.
                faction.alternateSkins.Add(Engine.CreateAsset<FactionSkinDefinition>("Skin_" + id + "_winter", s =>
                {
                    s.skinId = id + "_winter";
                    s.heroVisualPrefab = HeroVisual;
                }));
            }
            MapData mornfall = Engine.CreateAsset<MapData>("Map_Mornfall", m => m.SetField("mapId", "Mornfall")
                .SetField("mapName", "Mornfall").SetField("mapImage", new Sprite { name = "Map_Mornfall" }));
            // The array holds only Mornfall, so the next and previous map buttons have one entry
            // to cycle.
            Maps = Engine.CreateAsset<MapDatabase>("MapDatabase", d => d.SetField("maps", new[] { mornfall }));

            // Asset ids drop the spaces: "Sharpened Blades" becomes "SharpenedBlades", while
            // displayName keeps the spaced form.
            LobbyModificators = Engine.CreateAsset<ModificatorsDatabase>("ModificatorsDatabase", d =>
            {
                foreach (string name in new[] { "Sharpened Blades", "Iron Skin" })
                    d.presets.Add(Engine.CreateAsset<TeamUnitBuffPreset>(name.Replace(" ", ""), p =>
                    {
                        p.displayName = name;
                        p.icon = new Sprite { name = "Icon_" + name };
                    }));
            });

            FactionButton = Prefab("FactionButton");
            FactionButton.AddComponent<RectTransform>();
            // Four selection marks, one per lobby member, sit as named children of the button.
            FactionButton.AddComponent<LobbyHeroItemUI>().SetField("selectableButton", FactionButton.AddComponent<Button>())
                .SetField("iconImage", FactionButton.AddComponent<Image>())
                .SetField("nameText", Engine.CreatePrefab("Name", FactionButton.transform).AddComponent<TextMeshProUGUI>())
                .SetField("localSelectedMark", Engine.CreatePrefab("Local", FactionButton.transform))
                .SetField("secondSelectedMark", Engine.CreatePrefab("Second", FactionButton.transform))
                .SetField("thirdSelectedMark", Engine.CreatePrefab("Third", FactionButton.transform))
                .SetField("fourthSelectedMark", Engine.CreatePrefab("Fourth", FactionButton.transform));
            // UIFactionHover on the button drives the hover hero panel.
            FactionButton.AddComponent<UIFactionHover>();

            AbilityItem = Prefab("AbilityItem");
            // The ability name text sits on the item root.
            AbilityItem.AddComponent<HeroAbilityItem>().SetField("nameText", AbilityItem.AddComponent<TextMeshProUGUI>());

            ModificatorItem = Prefab("ModificatorItem");
            // Icon and button sit on the root; only the label is a child.
            ModificatorItem.AddComponent<UILobbyModificator>().SetField("icon", ModificatorItem.AddComponent<Image>())
                .SetField("label", Engine.CreatePrefab("Label", ModificatorItem.transform).AddComponent<TextMeshProUGUI>()).SetField("button", ModificatorItem.AddComponent<Button>());

            // Ten cards in all. The first five target the hero and become Passive cards. The last
            // five target "Barracks" and become Building cards. Each carries exactly one modifier.
            ModifierCards.AddRange(new[]
            {
                Card("Difficulty", Hero.name, Modifier<DifficultyModifier>("difficulty", m => m.Difficulty = 5f)),
                Card("HeroLevel", Hero.name, Modifier<HeroLevelModifier>("hero_levels", m => m.Levels = 2)),
                Card("Rerolls", Hero.name, Modifier<RerollsModifier>("rerolls", m => m.Bonus = 1)),
                Card("SlotDamage", Hero.name, Modifier<WeaponDamageSlotModifier>("slot_damage", m => { m.FlatDamage = 5f; m.TargetSlotType = WeaponDamageSlotModifier.TargetSlotTypes.First; })),
                Card("RemoveWeapon", Hero.name, Modifier<RemoveWeaponModifier>("remove_weapon", m => { })),
                Card("MinRarity", "Barracks", Modifier<BuildingMinRarityModifier>("min_rarity", m => m.MinRarity = TeamUnitBuffPreset.Rarity.Epic)),
                Card("MaxUnits", "Barracks", Modifier<MaxUnitsModifier>("max_units", m => m.MaxCount = 1)),
                Card("TrainingTime", "Barracks", Modifier<UnitsSpawnIntervalModifier>("training_time", m => m.AddSpawnIntervalPercent = -0.2f)),
                Card("HeroStatsToUnits", "Barracks", Modifier<HeroStatsToUnitModifier>("hero_stats_to_units", m => m.SyncStats =
                    new List<HeroStatsToUnitModifier.SyncStat> { new HeroStatsToUnitModifier.SyncStat { StatType = StatType.Health, Percent = 0.2f } })),
                Card("RandomArtifacts", "Barracks", Modifier<RandomArtifactsModifier>("random_artifacts", m => { m.Count = 1; m.MinRarity = TeamUnitBuffPreset.Rarity.Rare; })),
            });
        }

        /// <summary>
        /// The asset is named after the modifier type, and the key gets a "modifier_" prefix. For
        /// example, "difficulty" becomes "modifier_difficulty".
        /// </summary>
        static T Modifier<T>(string key, System.Action<T> fill) where T : CustomModifier =>
            Engine.CreateAsset<T>(typeof(T).Name, m => { m.LocalizationKey = "modifier_" + key; fill(m); });

        /// <summary>
        /// The target decides the card's shape. Hero.name gives a Passive card with Hero in
        /// targetPrefabs. Any other name gives a Building card with empty targetPrefabs, matched
        /// only through _prefabNames.
        /// </summary>
        TeamUnitBuffPreset Card(string id, string target, CustomModifier modifier) =>
            Engine.CreateAsset<TeamUnitBuffPreset>("Card_" + id, p =>
            {
                p.SetField("systemId", "Card_" + id);
                p.displayName = "Card_" + id;
                p.buffType = target == Hero.name ? RandBuffType.Passive : RandBuffType.Building;
                if (target == Hero.name) p.targetPrefabs.Add(Hero);
                p.SetField("_prefabNames", new List<string> { target });
                p.onHitEffects = new WeaponOnHitEffect[0];
                p.passiveAbilities = new PassiveAbilityDefinition[0];
                // Unlike hero presets, the stat modifier list stays empty; the effect lives
                // entirely in the custom modifier.
                p.customModifiers.Add(modifier);
            });
    }

    public static partial class LobbyScene
    {
        /// <summary>
        /// Expects BuildLobby's Database, UILobbyWindow and UILobbySteamController to exist, since
        /// each is fetched with Find.
        /// </summary>
        static partial void BuildLobbyChoices(SceneContext ctx)
        {
            ctx.Find<Database>().SetField("mapDatabase", ctx.Assets.Maps);
            GameObject factions = ctx.Place("FactionManager");
            factions.AddComponent<NetworkObject>();
            // The faction manager is networked and reads and writes the same SessionData as the
            // lobby's other managers.
            factions.AddComponent<FactionManager>().SetField("factionsAsset", ctx.Assets.Factions).SetField("_sessionData", ctx.Assets.SessionData);
            // The map id must equal the mapId given in CreateLobbyChoices, "Mornfall".
            ctx.Place<LobbySceneSelector>().SetField("selectedMapId", "Mornfall");

            Transform lobbyUi = ctx.Find<UILobbyWindow>().transform;
            // Found by path, so it depends on the names given by Switcher ("HeroesPanel",
            // "Content").
            Transform heroesPanel = lobbyUi.Find("HeroesPanel/Content");

            // Faction grid, skin buttons and the hero panel shown on hover.
            Transform grid = ctx.Place("FactionGrid", heroesPanel).transform;
            // One button per faction is cloned from the template into the grid itself.
            grid.gameObject.AddComponent<LobbyHeroSelectionGrid>().SetField("factionButtonsContainer", grid)
                .SetField("factionButtonTemplate", ctx.Assets.FactionButton.GetComponent<LobbyHeroItemUI>());
            GameObject skins = ctx.Place("SkinSelector", heroesPanel);
            skins.AddComponent<LobbySkinSelector>().SetField("previousSkinButton", MakeButton("PreviousSkin", skins.transform))
                .SetField("nextSkinButton", MakeButton("NextSkin", skins.transform));
            GameObject info = ctx.Place("HeroInfoPanel", heroesPanel);
            // Hidden until a faction button is hovered.
            info.SetActive(false);
            info.AddComponent<HeroInfoPanel>().SetField("heroNameText", Text(info, "Name")).SetField("heroIconImage", info.AddComponent<Image>())
                .SetField("descriptionText", Text(info, "Description")).SetField("hpText", Text(info, "HP"))
                .SetField("damageText", Text(info, "Damage")).SetField("armorText", Text(info, "Armor")).SetField("speedText", Text(info, "Speed"))
                .SetField("abilityItemPrefab", ctx.Assets.AbilityItem.GetComponent<HeroAbilityItem>())
                .SetField("abilitiesContainer", ctx.Place("Abilities", info.transform).transform);

            // Character models shown for the local member's faction, and faction icons on the ready-state slots.
            GameObject models = ctx.Place("CharacterModels", heroesPanel);
            // One named model object per faction, keyed by the faction's id, so ranger and knight
            // each get their own model.
            var characterModels = new List<LobbyCharacterSelection.FactionCharacterModel>();
            foreach (FactionDefinition faction in ctx.Assets.Factions.factions)
                characterModels.Add(new LobbyCharacterSelection.FactionCharacterModel { faction = faction, characterModel = ctx.Place(faction.factionId, models.transform) });
            // The models follow the Steam lobby data from BuildLobby's controller.
            models.AddComponent<LobbyCharacterSelection>().SetField("factionCharacterModels", characterModels)
                .SetField("steamLobbyData", ctx.Find<UILobbySteamController>().steamLobbyData);
            // includeInactive is true because the lobby window, and so every ready slot's
            // SteamUserData, is still inactive here.
            foreach (SteamUserData user in lobbyUi.GetComponentsInChildren<SteamUserData>(true))
                user.gameObject.AddComponent<LobbyFactionIcon>().image = ctx.Place("FactionIcon", user.transform).AddComponent<Image>();

            // Map selector.
            GameObject map = ctx.Place("MapSelection", lobbyUi);
            // The map image sits on the selector's root; the name is a child text.
            map.AddComponent<UIMapSelection>().SetField("currentMapImage", map.AddComponent<Image>()).SetField("currentMapName", Text(map, "MapName"))
                .SetField("nextMapButton", MakeButton("NextMap", map.transform)).SetField("previousMapButton", MakeButton("PreviousMap", map.transform));

            // Lobby modifiers: the services' lobby, the preset catalog, the grid with its counter and the info panel.
            ctx.Place<LobbyManager>();
            // This lobby-scene service gets only the regular pool, the same LobbyModificators that
            // the grid shows.
            ctx.Place<TeamUnitBuffPresetService>().SetField("modificatorsDatabase", ctx.Assets.LobbyModificators);
            Transform modsPanel = lobbyUi.Find("ModsPanel/Content");
            GameObject modInfo = ctx.Place("ModificatorInfoPanel", modsPanel);
            // The grid shows details of a hovered or chosen preset in this panel.
            ModificatorInfoPanel modInfoPanel = modInfo.AddComponent<ModificatorInfoPanel>().SetField("_titleText", Text(modInfo, "Title"))
                .SetField("_descriptionText", Text(modInfo, "Description"));
            GameObject modGrid = ctx.Place("ModificatorsGrid", modsPanel);
            // Items are cloned into the grid itself, and the counter text is a sibling under the
            // panel's content.
            modGrid.AddComponent<LobbyModificatorsController>().SetField("_gridContainer", modGrid.transform)
                .SetField("_gridItemTemplate", ctx.Assets.ModificatorItem.GetComponent<UILobbyModificator>())
                .SetField("_counterText", Text(modsPanel.gameObject, "Counter")).SetField("_database", ctx.Assets.LobbyModificators).SetField("_infoPanel", modInfoPanel);
        }

        /// <summary>
        /// Like LevelUpParts.Text, but it builds a scene object under parent rather than a prefab
        /// child.
        /// </summary>
        private static TextMeshProUGUI Text(GameObject parent, string name) => new GameObject(name).AddTo(parent).AddComponent<TextMeshProUGUI>();

        /// <summary>
        /// Extension used by Text: parents child without keeping world position, then returns it
        /// for chaining.
        /// </summary>
        private static GameObject AddTo(this GameObject child, GameObject parent)
        {
            child.transform.SetParent(parent.transform, false);
            return child;
        }
    }

    public static partial class MornfallScene
    {
        /// <summary>
        /// The Contains check keeps each card listed once, even if this runs again on the same
        /// assets.
        /// </summary>
        static partial void BuildLobbyChoices(SceneContext ctx)
        {
            // The custom-modifier cards are catalogued with the unique upgrades: found by id when picked, in no random pool.
            foreach (TeamUnitBuffPreset card in ctx.Assets.ModifierCards)
                if (!ctx.Assets.UniqueUpgrades.presets.Contains(card)) ctx.Assets.UniqueUpgrades.presets.Add(card);
        }
    }
}
