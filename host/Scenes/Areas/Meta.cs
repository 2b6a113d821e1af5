/*
 * Builds meta progression for both scenes. GameAssets.CreateMeta creates two bonuses and their
 * database, the meta currency config, and the Ember faction, whose four skins each use a different
 * kind of unlock condition. It also creates a shard-gated artifact, the unlock registry that lists
 * them, and the entry prefabs for the shop and collection screens. LobbyScene.BuildMeta places the
 * save repositories and services, the currency and shard displays, the shop and collection
 * windows, a shard dev panel, and a forge bought at a trigger spot. MornfallScene.BuildMeta places
 * the same services plus currency granting and bonus application. MetaParts holds the helpers both
 * scenes use, such as reflective field setting and UnityEvent initialisation.
 */
using System;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace GameHost
{
    // Meta area: meta currency, the bonus shop, unlock conditions, shard and unlock saves, the collection screen
    // and the lobby unlock spots.
    public sealed partial class GameAssets
    {
        public BonusDatabase BonusDatabase { get; private set; }
        /// <summary>
        /// This is the same object that sits in BonusDatabase and that Mornfall's
        /// MetaCurrencyGrantService receives as _currencyMultiplierBonus.
        /// </summary>
        public BonusDefinition CurrencyMultiplierBonus { get; private set; }
        public MetaCurrencyConfig MetaCurrencyConfig { get; private set; }
        public ContentUnlockRegistry ContentRegistry { get; private set; }
        /// <summary>The faction of the collection: shard condition "ember" (5), skins with each kind of unlock condition; the lobby's
        /// third playable faction (same hero template as "knight").</summary>
        public FactionDefinition EmberFaction { get; private set; }
        public UIShopBonusEntry ShopBonusEntry { get; private set; }
        public UIUnlockableEntry UnlockableEntry { get; private set; }
        public UIUnlockableHeroEntry UnlockableHeroEntry { get; private set; }
        public UIHeroesGrid HeroesGrid { get; private set; }

        partial void CreateMeta()
        {
            LoadStrings("meta");
            // Each tuple is one level, read as (cost, value). This bonus costs 100 for 1.5 and 200
            // for 2, and it is shown as a percent. The second bonus has levels 50 for 1 and 80 for
            // 2 and is not shown as a percent.
            CurrencyMultiplierBonus = Bonus("Bonus_CurrencyMultiplier", true, (100, 1.5f), (200, 2f));
            BonusDatabase = Engine.CreateAsset<BonusDatabase>("BonusDatabase", d =>
            {
                d.EditorAdd(CurrencyMultiplierBonus);
                d.EditorAdd(Bonus("Bonus_Toggler", false, (50, 1f), (80, 2f)));
            });
            // Mornfall's MetaCurrencyGrantService receives this asset as _config.
            MetaCurrencyConfig = Engine.CreateAsset<MetaCurrencyConfig>("MetaCurrencyConfig", c =>
            {
                c.mobKillBatchSize = 10; c.coinsPerMobBatch = 10; c.defaultBossCoins = 20; c.coinsPerSurvivalMinute = 5;
                c.defaultMapCoins = 50; c.defaultArtifactChestChance = 1f; c.defaultArtifactChestCoins = 30;
            });

            // The condition is created before the faction so the faction's initializer can
            // reference it. Ember needs 5 "ember" shards with no prerequisite, and the ash skin
            // needs 3 "ember_ash" shards.
            ShardUnlockCondition emberShards = Shards("ember", 5, false);
            FactionSkinDefinition ash = Skin("ember_ash", Shards("ember_ash", 3, false));
            EmberFaction = Engine.CreateAsset<FactionDefinition>("Faction_Ember", f =>
            {
                // The icon is a bare Sprite carrying only a name. heroPrefab and heroVisualPrefab
                // reuse the shared Hero assets.
                f.factionId = "ember"; f.icon = new Sprite { name = "ember_icon" }; f.unlockCondition = emberShards; f.bannable = true;
                f.heroPrefab = Hero; f.SetField("heroVisualPrefab", HeroVisual);
                f.SetField("heroName", new LocalizedString("Valdavex_lore", "faction_name_ember"));
                f.SetField("heroDescription", new LocalizedString("Valdavex_lore", "faction_description_ember"));
                // The default skin is the only one with a FreeUnlockCondition, and it is also
                // flagged defaultSkin.
                f.defaultSkin = Skin("ember_default", Engine.CreateAsset<FreeUnlockCondition>("Unlock_Free"));
                f.defaultSkin.defaultSkin = true;
                f.alternateSkins.Add(ash);
                // The gold skin is bought for 150 meta currency under unlock id "ember_gold". The
                // next skin is gated by the achievement id "ach_ember_hero".
                f.alternateSkins.Add(Skin("ember_gold", Engine.CreateAsset<MetaCurrencyUnlockCondition>("Unlock_ember_gold", c => { c.unlockId = "ember_gold"; c.cost = 150; })));
                f.alternateSkins.Add(Skin("ember_hero", Engine.CreateAsset<AchievementUnlockCondition>("Unlock_ember_hero", c => c.achievementId = "ach_ember_hero")));
            });
            // Appending to the shared Factions list makes Ember a playable faction wherever that
            // asset is used, including the match's FactionManager.
            Factions.factions.Add(EmberFaction);
            // systemId is set through SetField, while the other fields are assigned directly. This
            // is the only unlock condition in this file created with a prerequisite (4 shards).
            ItemBuffPreset amulet = Engine.CreateAsset<ItemBuffPreset>("artifact_amulet", i =>
            {
                i.SetField("systemId", "artifact_amulet");
                i.displayName = "artifact_amulet"; i.localizeFromDisplayName = true; i.icon = new Sprite { name = "amulet_icon" };
                i.rarity = TeamUnitBuffPreset.Rarity.Rare; i.bannable = true; i.unlockCondition = Shards("artifact_amulet", 4, true);
            });
            // The registry lists only the Ember faction, the ash skin and the amulet. The default,
            // gold and achievement skins are not added to its skins list.
            ContentRegistry = Engine.CreateAsset<ContentUnlockRegistry>("ContentUnlockRegistry", r =>
            {
                r.factions.Add(EmberFaction); r.skins.Add(ash); r.items.Add(amulet);
            });

            // The Ui helper declared at the end of this method parents each part under
            // ShopBonusEntry. The property must therefore be assigned on the previous line before
            // any Ui call.
            ShopBonusEntry = Prefab("UIShopBonusEntry").AddComponent<UIShopBonusEntry>();
            ShopBonusEntry.SetFields(("nameLabel", Ui<TextMeshProUGUI>("Name")), ("descLabel", Ui<TextMeshProUGUI>("Desc")), ("icon", Ui<Image>("Icon")),
                ("maxOutObject", Ui<Image>("MaxOut").gameObject), ("selectedHighlight", Ui<Image>("Selected").gameObject),
                ("currentLevel", Ui<TextMeshProUGUI>("Level")), ("currentLevelFill", Ui<Image>("LevelFill")), ("selectableButton", Ui<Button>("Button")));
            // SkinMark is added only to the hero entry. The loop then gives both entries the same
            // named child parts.
            UnlockableEntry = Prefab("UIUnlockableEntry").AddComponent<UIUnlockableEntry>();
            UnlockableHeroEntry = Prefab("UIUnlockableHeroEntry").AddComponent<UIUnlockableHeroEntry>();
            UnlockableHeroEntry.SetField("skinMark", Prefab("SkinMark", UnlockableHeroEntry.transform));
            foreach (UIUnlockableEntry entry in new[] { UnlockableEntry, UnlockableHeroEntry })
            {
                entry.SetFields(("_nameText", Part<TextMeshProUGUI>("Name")), ("_iconImage", Part<Image>("Icon")), ("_button", Part<Button>("Button")),
                    ("_lockedOverlay", Part<Image>("Locked").gameObject), ("_questNotDoneOverlay", Part<Image>("QuestNotDone").gameObject),
                    ("_debugUnlockButton", Part<Button>("DevUnlock")), ("_debugLockButton", Part<Button>("DevLock")),
                    ("_debugGrantAccessButton", Part<Button>("DevGrantAccess")), ("_debugRevokeAccessButton", Part<Button>("DevRevokeAccess")),
                    ("_debugAddShards", Part<Button>("DevAddShards")), ("_debugRemoveShards", Part<Button>("DevRemoveShards")),
                    ("shardsText", Part<TextMeshProUGUI>("Shards")), ("shardsFillImage", Part<Image>("ShardsFill")),
                    ("shardsCountContainer", Part<Image>("ShardsCount").gameObject), ("canBeOpenedObject", Part<Image>("CanBeOpened").gameObject),
                    ("banToggle", Part<Toggle>("Ban")), ("_selectedIndicator", Part<Image>("SelectedIndicator").gameObject));
                // Part captures the current loop entry, so each pass creates a fresh set of
                // children under that entry.
                T Part<T>(string name) where T : Component => Prefab(name, entry.transform).AddComponent<T>();
            }
            // The grid gets a faction name label and a Content transform as its _contentParent.
            HeroesGrid = Prefab("UIHeroesGrid").AddComponent<UIHeroesGrid>();
            HeroesGrid.SetFields(("_factionName", Prefab("FactionName", HeroesGrid.transform).AddComponent<TextMeshProUGUI>()),
                ("_contentParent", Prefab("Content", HeroesGrid.transform).transform));

            T Ui<T>(string name) where T : Component => Prefab(name, ShopBonusEntry.transform).AddComponent<T>();
        }

        /// <summary>
        /// The id serves as the asset name, as _bonusId and inside the localization keys:
        /// "Bonus_Toggler" yields the key "bonus_name_Bonus_Toggler". Levels are converted
        /// one-to-one in order, so passing no tuples gives an empty levels array.
        /// </summary>
        private static BonusDefinition Bonus(string id, bool percent, params (int cost, float value)[] levels) =>
            Engine.CreateAsset<BonusDefinition>(id, b =>
            {
                b.SetFields(("_bonusId", id), ("_descriptionAsPercent", percent),
                    ("_displayName", new LocalizedString("Valdavex_lore", $"bonus_name_{id}")),
                    ("_description", new LocalizedString("Valdavex_lore", $"bonus_description_{id}")));
                b.levels = Array.ConvertAll(levels, l => new BonusLevelData { cost = l.cost, effectValue = l.value });
            });

        /// <summary>
        /// The asset is named "Unlock_" plus the content id. For example, Shards("ember", 5, false)
        /// creates "Unlock_ember" with contentId "ember", requiredShards 5 and no prerequisite.
        /// </summary>
        private static ShardUnlockCondition Shards(string contentId, int required, bool prerequisite) =>
            Engine.CreateAsset<ShardUnlockCondition>("Unlock_" + contentId, c =>
            {
                c.contentId = contentId; c.requiredShards = required;
                c.SetField("_requiresPrerequisite", prerequisite);
            });

        /// <summary>
        /// The asset is named "Skin_" plus the id, the preview is a Sprite named after the id, and
        /// every skin built here is bannable.
        /// </summary>
        private static FactionSkinDefinition Skin(string id, UnlockCondition condition) =>
            Engine.CreateAsset<FactionSkinDefinition>("Skin_" + id, s =>
            {
                s.skinId = id; s.preview = new Sprite { name = id }; s.condition = condition; s.bannable = true;
            });

        /// <summary>
        /// This parented overload is what the Ui and Part local functions use to build child
        /// objects.
        /// </summary>
        private static GameObject Prefab(string name, Transform parent) => Engine.CreatePrefab(name, parent);
    }

    public static partial class LobbyScene
    {
        /// <summary>
        /// Services are placed before ShardService and the Database, following the
        /// repositories-first order of PlaceServices.
        /// </summary>
        static partial void BuildMeta(SceneContext ctx)
        {
            GameAssets a = ctx.Assets;
            MetaParts.PlaceServices(ctx);
            ctx.Place<ShardService>();
            // The Database is found or created, then pointed at the same registry the collection
            // grid uses.
            MetaParts.Database(ctx).SetField("contentUnlockRegistry", a.ContentRegistry);

            GameObject ui = ctx.Place("MetaUI");
            // The amount texts are placed under MetaUI beside the display objects, not as their
            // children.
            ctx.Place("CurrencyDisplay", ui.transform).AddComponent<UIMetaCurrencyDisplay>()
                .SetField("_amountText", MetaParts.Ui<TextMeshProUGUI>(ctx, "CoinsText", ui.transform));
            ctx.Place("ShardsDisplay", ui.transform).AddComponent<UIUniversalShardsDisplay>()
                .SetField("_amountText", MetaParts.Ui<TextMeshProUGUI>(ctx, "UniversalShardsText", ui.transform));

            // The window stays closed until the "OpenShop" button created under MetaUI is clicked.
            Transform shop = MetaParts.Window(ctx, "ShopMenu", "OpenShop", ui.transform);
            // The shop builds its entries from the ShopBonusEntry prefab into the Entries child,
            // reading bonuses from BonusDatabase. The selected-bonus widgets are children of the
            // shop window.
            shop.gameObject.AddComponent<UIShopGrid>().SetFields(("bonusEntryPrefab", a.ShopBonusEntry),
                ("bonusEntryContainer", ctx.Place("Entries", shop).transform), ("database", a.BonusDatabase),
                ("selectedBonusName", Ui<TextMeshProUGUI>(shop, "SelectedName")), ("selectedBonusDesc", Ui<TextMeshProUGUI>(shop, "SelectedDesc")),
                ("selectedBonusIcon", Ui<Image>(shop, "SelectedIcon")), ("selectedBonusPrice", Ui<TextMeshProUGUI>(shop, "SelectedPrice")),
                ("buyButton", Ui<Button>(shop, "Buy")));

            // Each button calls its dev panel method directly through a runtime listener.
            ShardDevPanel dev = ctx.Place("ShardDevPanel", ui.transform).AddComponent<ShardDevPanel>();
            Ui<Button>(dev.transform, "UnlockAll").onClick.AddListener(dev.DevUnlockAllContent);
            Ui<Button>(dev.transform, "ResetProgression").onClick.AddListener(dev.DevResetMetaProgression);

            Transform screen = MetaParts.Window(ctx, "CollectionScreen", "OpenCollection", ui.transform);
            UIUnlockableGrid grid = screen.gameObject.AddComponent<UIUnlockableGrid>();
            // Each tab button switches the grid to one content list: factions, items or skins.
            Ui<Button>(screen, "TabFactions").onClick.AddListener(grid.ShowFactions);
            Ui<Button>(screen, "TabArtifacts").onClick.AddListener(grid.ShowItems);
            Ui<Button>(screen, "TabSkins").onClick.AddListener(grid.ShowSkins);
            // The confirm window and its Confirm, Cancel and ConfirmAmount parts live under one
            // child. The child itself is passed as universalShardSpendConfirmWindow.
            Transform confirm = ctx.Place("UniversalShardConfirm", screen).transform;
            grid.SetFields(("_entryPrefab", a.UnlockableEntry), ("_factionEntryPrefab", a.UnlockableHeroEntry), ("_heroesGridPrefab", a.HeroesGrid),
                ("_contentParent", ctx.Place("Content", screen).transform), ("_factionContentParent", ctx.Place("FactionContent", screen).transform),
                ("_selectedEntryNameText", Ui<TextMeshProUGUI>(screen, "EntryName")), ("_selectedEntryDescriptionText", Ui<TextMeshProUGUI>(screen, "EntryDesc")),
                ("_selectedEntryIconImage", Ui<Image>(screen, "EntryIcon")), ("_registry", a.ContentRegistry),
                ("_unlockButton", Ui<Button>(screen, "Unlock")), ("needQuestLabel", ctx.Place("NeedQuest", screen)),
                ("devModeButton", Ui<Button>(screen, "DevMode")),
                ("universalShardSpendConfirmButton", Ui<Button>(confirm, "Confirm")), ("universalShardSpendCancelButton", Ui<Button>(confirm, "Cancel")),
                ("_selectedEntryShardsContainer", ctx.Place("EntryShards", screen)), ("_selectedEntryShardsText", Ui<TextMeshProUGUI>(screen, "EntryShardsText")),
                ("_selectedEntryShardsFillImage", Ui<Image>(screen, "EntryShardsFill")), ("_universalShardAmountText", Ui<TextMeshProUGUI>(screen, "UniversalShards")),
                ("universalShardSpendConfirmWindow", confirm.gameObject), ("universalShardSpendConfirmWindowAmountText", Ui<TextMeshProUGUI>(confirm, "ConfirmAmount")));

            // The forge of the lobby: bought with meta currency at its spot, shown by the unlock registry.
            GameObject forge = ctx.Place("Forge"), scaffold = ctx.Place("ForgeScaffold");
            // This button is listed in buttonsToEnable, so it is tied to the forge unlock.
            Button forgeMenu = Ui<Button>(ui.transform, "ForgeMenuButton");
            // When ForgeUnlockId is unlocked, this binding shows the forge and hides the scaffold.
            // Its UI lists are empty arrays and onUnlocked is a fresh UnityEvent, so none of them
            // are null.
            ctx.Place<LobbyUnlockRegistry>().SetField("bindings", new[] { new LobbyUnlockRegistry.UnlockBinding
            {
                unlockId = MetaParts.ForgeUnlockId, showWhenUnlocked = new[] { forge }, hideWhenUnlocked = new[] { scaffold },
                buttonsToEnable = new[] { forgeMenu }, uiShowWhenUnlocked = new GameObject[0], uiHideWhenUnlocked = new GameObject[0],
                onUnlocked = new UnityEvent(),
            } });
            GameObject spot = ctx.Place("ForgeUnlockSpot");
            spot.transform.position = new Vector3(4f, 0f, 0f);
            // A trigger only reports contacts when at least one of the colliders has a Rigidbody.
            // The kinematic Rigidbody supplies one here without letting physics move the spot.
            spot.AddComponent<BoxCollider>().isTrigger = true;
            spot.AddComponent<Rigidbody>().isKinematic = true;
            // WithEvents runs first so that no UnityEvent field on the interactable is null before
            // it is configured.
            PlayerInteractable interactable = MetaParts.WithEvents(spot.AddComponent<PlayerInteractable>()).SetFields(
                ("mode", PlayerInteractable.InteractionMode.PressToInteract), ("invokeMode", PlayerInteractable.InteractionInvokeMode.LocalOnly));
            // Interacting with the spot is paid in meta currency, at an initial cost of 100.
            interactable.CurrencyType = PlayerInteractable.CurrencyTypes.MetaCurrency;
            interactable.initialCost = 100;
            // The spot uses the same ForgeUnlockId as the registry binding above.
            MetaParts.WithEvents(spot.AddComponent<LobbyBuildingUnlockSpot>()).SetFields(("unlockId", MetaParts.ForgeUnlockId), ("interactable", interactable));

            // This wrapper reorders the arguments to (parent, name) for MetaParts.Ui.
            T Ui<T>(Transform parent, string name) where T : Component => MetaParts.Ui<T>(ctx, name, parent);
        }
    }

    public static partial class MornfallScene
    {
        static partial void BuildMeta(SceneContext ctx)
        {
            // Mornfall places the same services as the lobby, without ShardService or the
            // Database.
            MetaParts.PlaceServices(ctx);
            // The grant service gets the config and the very CurrencyMultiplierBonus object that
            // is stored in BonusDatabase.
            ctx.Place<MetaCurrencyGrantService>().SetFields(("_config", ctx.Assets.MetaCurrencyConfig), ("_currencyMultiplierBonus", ctx.Assets.CurrencyMultiplierBonus));
            ctx.Place<BonusApplicator>().SetField("_database", ctx.Assets.BonusDatabase);
        }
    }

    /// <summary>Scene parts the meta, quest and XP chest areas share.</summary>
    internal static class MetaParts
    {
        /// <summary>
        /// This one constant links the registry binding to the unlock spot.
        /// </summary>
        public const string ForgeUnlockId = "lobby.building.forge";

        /// <summary>The saves (repositories, placed first so they load before their readers) and the meta services.</summary>
        public static void PlaceServices(SceneContext ctx)
        {
            ctx.Place<LocalMetaCurrencyRepository>(); ctx.Place<LocalUnlockRepository>();
            ctx.Place<LocalBonusRepository>(); ctx.Place<LocalShardRepository>();
            ctx.Place<MetaCurrencyService>(); ctx.Place<BonusService>();
        }

        /// <summary>The scene's Database (one per scene; the first area that needs it places it).</summary>
        public static Database Database(SceneContext ctx) => ctx.Find<Database>() ?? ctx.Services.AddComponent<Database>();

        /// <summary>
        /// Places a named child under the parent and returns the component added to it.
        /// </summary>
        public static T Ui<T>(SceneContext ctx, string name, Transform parent) where T : Component => ctx.Place(name, parent).AddComponent<T>();

        /// <summary>A lobby window, closed until its button on the lobby menu opens it.</summary>
        public static Transform Window(SceneContext ctx, string name, string openButton, Transform menu)
        {
            // The window is placed at the scene root, and only its open button goes under the
            // menu. The listener captures the window, which is then deactivated.
            GameObject window = ctx.Place(name);
            Ui<Button>(ctx, openButton, menu).onClick.AddListener(() => window.SetActive(true));
            window.SetActive(false);
            return window.transform;
        }

        /// <summary>Sets several serialized fields, as the scene or prefab file holds them.</summary>
        public static T SetFields<T>(this T target, params (string field, object value)[] fields) where T : class
        {
            // Fields are set in the given order, so a repeated name keeps its last value.
            // Returning the target allows chaining.
            foreach ((string field, object value) in fields) target.SetField(field, value);
            return target;
        }

        /// <summary>Gives the component's UnityEvent fields their (empty) instances, as Unity's serializer does.</summary>
        public static T WithEvents<T>(T component) where T : Component
        {
            // The walk goes from the concrete type up to, but not including, MonoBehaviour.
            // DeclaredOnly reads each class level's own fields, including private ones that
            // GetFields would not return from the derived type. Only null UnityEvent fields are
            // filled, and each gets a new instance of its exact field type.
            for (Type t = component.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(UnityEventBase).IsAssignableFrom(f.FieldType) && f.GetValue(component) == null)
                        f.SetValue(component, Activator.CreateInstance(f.FieldType));
            return component;
        }
    }
}
