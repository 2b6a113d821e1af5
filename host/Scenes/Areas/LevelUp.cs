/*
 * Builds the level-up area in two stages. GameAssets.CreateLevelUp makes the assets: luck
 * settings, the buff, shrine, unique-upgrade, item and weapon-stat databases, the sword unlock,
 * and the card, spin-card and item-icon prefabs. MornfallScene.BuildLevelUp then wires those
 * assets into the scene's Database, services and HUD. HeroPreset is the shared factory for every
 * hero-targeted preset made here. LevelUpParts.Borrow places another area's service only when that
 * area has no builder and the scene has no such component yet. BuildLevelUp reads every asset from
 * ctx.Assets, so it relies on CreateLevelUp having filled them.
 */
using System.Collections.Generic;
using SiegeOfSundown.UI;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace GameHost
{
    // Level-up area: hero XP and levels, team buff presets, the level-up card panel, the artifact spinner and the items HUD.
    public sealed partial class GameAssets
    {
        /// <summary>
        /// Handed to the scene's Database as luckCalculatorSettings in BuildLevelUp.
        /// </summary>
        public LuckCalculatorSettings LuckSettings { get; private set; }
        /// <summary>Level-up cards: stat buffs of the hero and the faction's weapon unlock (ModificatorsDatabase).</summary>
        public ModificatorsDatabase Buffs { get; private set; }
        /// <summary>
        /// Created with no presets; it only reaches TeamUnitBuffPresetService as the shrine pool.
        /// </summary>
        public ModificatorsDatabase ShrineBuffs { get; private set; }
        /// <summary>
        /// Starts with BowUnlock only; MornfallScene.BuildLobbyChoices later appends the modifier
        /// cards.
        /// </summary>
        public ModificatorsDatabase UniqueUpgrades { get; private set; }
        /// <summary>Artifacts, one per rarity from Uncommon to Legendary.</summary>
        public ItemDatabase Items { get; private set; }
        /// <summary>
        /// Given both to the Database and to TeamUnitBuffPresetService, so the two share one
        /// instance.
        /// </summary>
        public RandomWeaponPresetDatabase WeaponStatPresets { get; private set; }
        /// <summary>The faction's starting weapon (FactionDefinition.startingWeaponUnlock).</summary>
        public TeamUnitWeaponUnlockPreset StartingWeapon { get; private set; }
        /// <summary>
        /// Template for each card the selection panel spawns through buffButtonPrefab.
        /// </summary>
        public UIRandBuffSelectionButton BuffCard { get; private set; }
        /// <summary>
        /// Template that RandomItemPanel spawns into the spinner's track.
        /// </summary>
        public ItemSpinView ItemSpinCard { get; private set; }
        /// <summary>
        /// Template that UIItemsPanel spawns for each held item.
        /// </summary>
        public UIItemIcon ItemIcon { get; private set; }

        partial void CreateLevelUp()
        {
            LuckSettings = Engine.CreateAsset<LuckCalculatorSettings>("LuckCalculatorSettings");
            // Unit.ProceedHeroLevelUp plays the hero's level-up sound.
            if (Hero.GetComponent<TorreTo.Audio.UnitSoundPlayer>() == null) Hero.AddComponent<TorreTo.Audio.UnitSoundPlayer>();
            // The sword unlock is a Weapon-type card. It is also marked heroic through the private
            // _isHeroicBuff field, which has no public setter.
            StartingWeapon = HeroPreset<TeamUnitWeaponUnlockPreset>("Unlock_Sword", RandBuffType.Weapon, p =>
            {
                p.weaponToUnlock = WeaponType.Sword;
                p.SetField("_isHeroicBuff", true);
            });
            // Each playable faction's starting weapon: the knight's and the ember knight's sword, the ranger's bow.
            Faction.startingWeaponUnlock = EmberFaction.startingWeaponUnlock = StartingWeapon;
            // BowUnlock is the same object placed in UniqueUpgrades below, so the ranger's start
            // weapon resolves by id there.
            Ranger.startingWeaponUnlock = BowUnlock;
            // The regular level-up pool has four stat cards plus the sword unlock. Health, armor
            // and luck add flat amounts (10, 2, 1). Speed uses PercentAdd with 0.1.
            Buffs = Engine.CreateAsset<ModificatorsDatabase>("ModificatorsDatabase", d => d.presets.AddRange(new TeamUnitBuffPreset[]
            {
                StatPreset("Buff_Health", StatType.Health, StatModType.Flat, 10f), StatPreset("Buff_Speed", StatType.MovementSpeed, StatModType.PercentAdd, 0.1f),
                StatPreset("Buff_Armor", StatType.Armor, StatModType.Flat, 2f), StatPreset("Buff_Luck", StatType.Luck, StatModType.Flat, 1f), StartingWeapon,
            }));
            // Left empty on purpose; the service still needs a non-null database to read.
            ShrineBuffs = Engine.CreateAsset<ModificatorsDatabase>("ShrineModificatorsDatabase");
            UniqueUpgrades = Engine.CreateAsset<ModificatorsDatabase>("UniqueUpgradesDatabase", d => d.presets.Add(BowUnlock)); // the ranger's start weapon is found by its id
            // The pool holds four artifacts, named Item_Uncommon, Item_Rare, Item_Epic and
            // Item_Legendary. Common is not in the list. Each one adds a flat +5 health.
            Items = Engine.CreateAsset<ItemDatabase>("ItemsDatabase", d =>
            {
                foreach (TeamUnitBuffPreset.Rarity r in new[] { TeamUnitBuffPreset.Rarity.Uncommon, TeamUnitBuffPreset.Rarity.Rare, TeamUnitBuffPreset.Rarity.Epic, TeamUnitBuffPreset.Rarity.Legendary })
                    d.presets.Add(HeroPreset<ItemBuffPreset>("Item_" + r, RandBuffType.Passive, p =>
                    {
                        p.rarity = r;
                        p.modifiers.Add(new StatModifierDefinition { stat = StatType.Health, type = StatModType.Flat, value = 5f });
                    }));
            });
            // Per-level growth for the sword: +2 damage and +0.1 size for each weapon level step.
            WeaponStats swordStats = Engine.CreateAsset<WeaponStats>("SwordStats", s => { s.DisplayName = WeaponType.Sword; s.DamageLvlUp = 2f; s.SizeLvlUp = 0.1f; });
            // The sword's level preset goes through HeroPreset, so it carries the same hero
            // targeting as the other cards.
            WeaponStatPresets = Engine.CreateAsset<RandomWeaponPresetDatabase>("RandomWeaponPresetDatabase", d => d.presets.Add(
                HeroPreset<RandomWeaponStatLevelPreset>("WeaponStats_Sword", RandBuffType.Weapon, p => { p.weaponType = WeaponType.Sword; p.weaponStats = swordStats; })));

            // Its child parts are filled by SetField below. The click listener is added before any
            // of them.
            BuffCard = Prefab("BuffCard").AddComponent<UIRandBuffSelectionButton>();
            // The card is a button: a click takes it (the prefab's onClick → OnClick).
            UnityEditor.Events.UnityEventTools.AddVoidPersistentListener(BuffCard.gameObject.AddComponent<Button>().onClick, BuffCard.OnClick);
            // Prefab for one stat line. The card's description container clones it through
            // cardDescriptionPrefab.
            GameObject description = Prefab("CardDescription");
            // SetField returns the component, so the whole chain fills one
            // UIRanBuffCardDescription.
            description.AddComponent<UIRanBuffCardDescription>().SetField("statText", LevelUpParts.Text(description, "Stat"))
                .SetField("DescriptionGroup", Engine.CreatePrefab("Group", description.transform))
                .SetField("statCurrentValueText", LevelUpParts.Text(description, "Current"))
                .SetField("statPotentialValueText", LevelUpParts.Text(description, "Potential"))
                .SetField("legacyDescriptionText", LevelUpParts.Text(description, "Legacy"))
                .SetField("arrowBtwValues", Engine.CreatePrefab("Arrow", description.transform).AddComponent<Image>());
            // Used to parent the card's child parts under the card root.
            GameObject card = BuffCard.gameObject;
            // The state lists start empty rather than null, so the card can iterate them without a
            // null check.
            BuffCard.SetField("iconImage", Engine.CreatePrefab("Icon", card.transform).AddComponent<Image>())
                .SetField("nameText", LevelUpParts.Text(card, "Name")).SetField("descriptionText", LevelUpParts.Text(card, "Description"))
                .SetField("hotkeyText", LevelUpParts.Text(card, "Hotkey")).SetField("buffTypeText", LevelUpParts.Text(card, "BuffType"))
                .SetField("statesContainer", new UIRandBuffSelectionButton.StatesContainer().SetField("states", new List<UIRandBuffSelectionButton.CardState>()))
                .SetField("rarityStatesContainer", new UIRandBuffSelectionButton.RarityStatesContainer().SetField("states", new List<UIRandBuffSelectionButton.RarityState>()))
                .SetField("cardDescriptionContainer", Engine.CreatePrefab("Descriptions", card.transform).AddComponent<UIRanBuffCardDescriptionContainer>()
                    .SetField("cardDescriptionPrefab", description.GetComponent<UIRanBuffCardDescription>()));
            // Set after the chain because the container must exist first. It finds the parent by
            // the "Descriptions" name used above, so renaming one requires renaming the other.
            card.GetComponentInChildren<UIRanBuffCardDescriptionContainer>().SetField("descriptionsParent", card.transform.Find("Descriptions"));

            // The RectTransform is added explicitly because the prefab starts as a plain
            // GameObject.
            ItemSpinCard = Prefab("ItemSpinCard").AddComponent<ItemSpinView>();
            ItemSpinCard.gameObject.AddComponent<RectTransform>();
            ItemSpinCard.SetField("iconImage", Engine.CreatePrefab("Icon", ItemSpinCard.transform).AddComponent<Image>())
                .SetField("nameText", LevelUpParts.Text(ItemSpinCard.gameObject, "Name")).SetField("descriptionText", LevelUpParts.Text(ItemSpinCard.gameObject, "Description"));
            // Each string is used twice: as the child object's name and as the private field it
            // fills. That makes 21 children, one per rarity or state visual.
            foreach (string field in new[] { "uncommonRarityBackground", "uncommonRarityFrame", "uncommonRarityIndicator", "rareRarityBackground", "rareRarityFrame",
                "rareRarityIndicator", "epicRarityBackground", "epicRarityFrame", "epicRarityIndicator", "legendaryRarityBackground", "legendaryRarityFrame",
                "legendaryRarityIndicator", "commonRarityGlow", "rareRarityGlow", "epicRarityGlow", "legendaryRarityGlow", "commonSelectedFrame",
                "rareSelectedFrame", "epicSelectedFrame", "legendarySelectedFrame", "winFrame" })
                ItemSpinCard.SetField(field, Engine.CreatePrefab(field, ItemSpinCard.transform));

            // Quantity text, its backdrop and a rarity-tinted background are all children of the
            // icon root.
            ItemIcon = Prefab("ItemIcon").AddComponent<UIItemIcon>();
            // The four rarity colours go to the background: gray, blue, magenta and yellow, from
            // common up to legendary.
            ItemIcon.SetField("iconImage", Engine.CreatePrefab("Icon", ItemIcon.transform).AddComponent<Image>())
                .SetField("quantityText", LevelUpParts.Text(ItemIcon.gameObject, "Quantity"))
                .SetField("textBackground", Engine.CreatePrefab("QuantityBackground", ItemIcon.transform))
                .SetField("backgroundImage", Engine.CreatePrefab("Background", ItemIcon.transform).AddComponent<Image>())
                .SetField("commonBackgroundColor", Color.gray).SetField("rareBackgroundColor", Color.blue)
                .SetField("epicBackgroundColor", Color.magenta).SetField("legendaryBackgroundColor", Color.yellow);
            // Loads this area's localized strings under the "levelup" key.
            LoadStrings("levelup");
        }

        /// <summary>A preset aimed at the hero: Matches reads _prefabNames, the card reads targetPrefabs (OnValidate, which
        /// filled one from the other, is empty), so both are filled as the asset file holds them.</summary>
        T HeroPreset<T>(string id, RandBuffType type, System.Action<T> fill) where T : TeamUnitBuffPreset =>
            Engine.CreateAsset<T>(id, p =>
            {
                // systemId and displayName both take the id, so lookups by id and the shown name
                // agree.
                p.SetField("systemId", id);
                p.displayName = id;
                p.buffType = type;
                // Hero goes into targetPrefabs, for the card, and into _prefabNames, for Matches,
                // because nothing copies one list into the other.
                p.targetPrefabs.Add(Hero);
                p.SetField("_prefabNames", new List<string> { Hero.name });
                // Empty arrays rather than null, so consumers can loop over them without checks.
                p.onHitEffects = new WeaponOnHitEffect[0];
                p.passiveAbilities = new PassiveAbilityDefinition[0];
                // fill runs last, so a caller can override any default set above.
                fill(p);
            });

        /// <summary>
        /// Always a Passive card with exactly one modifier. For example, Buff_Armor yields one Flat
        /// +2 Armor modifier.
        /// </summary>
        TeamUnitBuffPreset StatPreset(string id, StatType stat, StatModType type, float value) =>
            HeroPreset<TeamUnitBuffPreset>(id, RandBuffType.Passive, p => p.modifiers.Add(new StatModifierDefinition { stat = stat, type = type, value = value }));
    }

    /// <summary>
    /// Helpers for the level-up area; Borrow is also usable by other areas.
    /// </summary>
    static class LevelUpParts
    {
        /// <summary>
        /// Creates a named child under parent and returns its new TMP text component.
        /// </summary>
        public static TextMeshProUGUI Text(GameObject parent, string name) => Engine.CreatePrefab(name, parent.transform).AddComponent<TextMeshProUGUI>();

        /// <summary>A service of another area (its scene part X) that this area's jobs need: placed here only while the program
        /// has no MornfallScene.BuildX, so that the scene holds it once.</summary>
        public static void Borrow<T>(SceneContext ctx, string area, System.Func<T> place) where T : Component
        {
            // Both conditions must hold. For example, Borrow(ctx, "Meta", …) adds the repository
            // only if Find returns null and MornfallScene has no static non-public BuildMeta. The
            // reflection name is "Build" plus area, so an area name must match its method name
            // exactly.
            if (ctx.Find<T>() == null && typeof(MornfallScene).GetMethod("Build" + area, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic) == null)
                place();
        }
    }

    public static partial class MornfallScene
    {
        /// <summary>
        /// Expects a Database, a Canvas and a UIManager already in the scene, since each is fetched
        /// with Find rather than placed.
        /// </summary>
        static partial void BuildLevelUp(SceneContext ctx)
        {
            GameAssets a = ctx.Assets;
            // Points the scene Database at the same luck and weapon-stat assets the service gets
            // below.
            ctx.Find<Database>().SetField("luckCalculatorSettings", a.LuckSettings).SetField("randomWeaponPresetDatabase", a.WeaponStatPresets);
            ctx.Services.AddComponent<LuckCalculator>();
            // Both Meta repositories check separately, so one present never suppresses the other.
            LevelUpParts.Borrow(ctx, "Meta", () => ctx.Services.AddComponent<LocalBonusRepository>());
            LevelUpParts.Borrow(ctx, "Meta", () => ctx.Services.AddComponent<LocalUnlockRepository>());
            LevelUpParts.Borrow(ctx, "Settings", () => ctx.Services.AddComponent<GameSettingsManager>());
            // BuffService sits on its own NetworkObject, placed only when the Combat area does not
            // supply it.
            LevelUpParts.Borrow(ctx, "Combat", () => ctx.Place<NetworkObject>("BuffService").gameObject.AddComponent<BuffService>());

            // The service receives all five databases: the regular, shrine, unique, item and
            // weapon-stat pools.
            ctx.Place<NetworkObject>("TeamUnitBuffPresetService").gameObject.AddComponent<TeamUnitBuffPresetService>()
                .SetField("modificatorsDatabase", a.Buffs).SetField("shrineModificatorsDatabase", a.ShrineBuffs)
                .SetField("uniqueUpgradesDatabase", a.UniqueUpgrades).SetField("itemDatabase", a.Items)
                .SetField("randomWeaponPresetDatabase", a.WeaponStatPresets);

            // The level-up card panel (a network object of the HUD) with its reroll, skip and ban buttons.
            Transform ui = ctx.Find<Canvas>().transform;
            // The NetworkObject goes on the panel root, making the whole card panel one networked
            // object.
            GameObject panelRoot = ctx.Place("RandBuffSelectionPanel", ui);
            panelRoot.AddComponent<NetworkObject>();
            // The same object serves as both buttonsContainer and buttonsLayout, so cards spawn
            // directly under it.
            GameObject layout = ctx.Place("ButtonsLayout", panelRoot.transform);
            // Cards are cloned from a.BuffCard into the layout. The three buttons are siblings of
            // the layout, not children of it.
            UIRandBuffSelectionPanel panel = panelRoot.AddComponent<UIRandBuffSelectionPanel>()
                .SetField("buffButtonPrefab", a.BuffCard).SetField("buttonsContainer", layout.transform).SetField("buttonsLayout", layout)
                .SetField("rerollButton", ctx.Place("Reroll", panelRoot.transform).AddComponent<Button>())
                .SetField("skipButton", ctx.Place("Skip", panelRoot.transform).AddComponent<Button>())
                .SetField("banPerSessionButton", ctx.Place("Ban", panelRoot.transform).AddComponent<Button>());
            // UIManager reaches the panel through this public field.
            ctx.Find<UIManager>().randBuffSelectionPanel = panel;

            // The artifact spinner: a slot machine over the unlocked items, shown when a chest of the local team opens.
            GameObject itemPanel = ctx.Place("RandomItemPanel", ui);
            // The spinner is disabled after setup, so it stays hidden until the panel shows it.
            GameObject spinner = ctx.Place("SlotSpinner", itemPanel.transform);
            // The track is shared: the spinner scrolls it, and RandomItemPanel fills it with spin
            // views.
            RectTransform track = ctx.Place("Track", spinner.transform).AddComponent<RectTransform>();
            spinner.AddComponent<SlotSpinner>().SetField("track", track);
            spinner.SetActive(false);
            itemPanel.AddComponent<RandomItemPanel>().SetField("itemSpinViewPrefab", a.ItemSpinCard)
                .SetField("itemSpinViewContainer", track).SetField("slotSpinner", spinner.GetComponent<SlotSpinner>());

            // The items HUD only needs its icon template; icons are spawned at runtime.
            ctx.Place("ItemsPanel", ui).AddComponent<UIItemsPanel>().SetField("itemIconPrefab", a.ItemIcon);
        }
    }
}
