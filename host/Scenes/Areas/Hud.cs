using System.Collections.Generic;
using MoreMountains.Feedbacks;
using TMPro;
using TorreTo.Audio;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace GameHost
{
    // HUD area: UI hub, local HUD, teammates, stats, UI pieces, sound and music, VFX, unit visuals.
    public sealed partial class GameAssets
    {
        /// <summary>WorldBarsMasterManager.levelLabelPrefab and its visual config.</summary>
        public TextMeshProUGUI LevelLabel { get; private set; }
        public WorldBarsVisualConfig WorldBarsConfig { get; private set; }
        /// <summary>UICoopPanelContainer.coopPanelPrefab: a teammate's HP, icon, name, level, kills and buff slots.</summary>
        public UICoopPanel CoopPanel { get; private set; }
        /// <summary>StatsPanel.statEntryPrefab: stat name, value and its icon from the IconDatabase.</summary>
        public StatDebugEntryText StatsPanelRow { get; private set; }
        /// <summary>VFXSpawner's AlienMushrooms effect (kept until the passive despawns it).</summary>
        public GameObject MushroomsVfx { get; private set; }

        partial void CreateHud()
        {
            GameObject label = Prefab("LevelLabel");
            label.AddComponent<RectTransform>();
            LevelLabel = label.AddComponent<TextMeshProUGUI>();
            WorldBarsConfig = Engine.CreateAsset<WorldBarsVisualConfig>("WorldBarsVisualConfig");

            // The stats panel's row, with an icon per stat (keys are the panel's stat names, also the string table's keys).
            IconDatabase icons = Engine.CreateAsset<IconDatabase>("IconDatabase", d =>
            {
                var entries = (System.Collections.IList)typeof(IconDatabase).GetField("icons", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(d);
                System.Type entryType = typeof(IconDatabase).GetNestedType("IconEntry", System.Reflection.BindingFlags.NonPublic);
                foreach (string stat in new[] { "Max Health", "Damage", "Damage Mod", "Move Speed", "Attack Range", "Max Stamina", "Damage Reduction",
                    "Attack Speed", "Health Regen", "Ricochet", "Barrier", "Lifesteal", "Lifesteal Chance", "Evasion", "Crit Chance", "Crit Damage", "Size",
                    "Cooldown", "Projectile Speed", "Elites Damage", "Duration", "Knockback", "Mastery", "Magnet", "Luck", "XP Bonus", "Armor" })
                    entries.Add(System.Activator.CreateInstance(entryType).SetField("key", stat).SetField("sprite", new Sprite { name = "Icon_" + stat }));
            });
            GameObject row = Prefab("StatsPanelRow");
            StatsPanelRow = row.AddComponent<StatDebugEntryText>().SetField("statText", Child<TextMeshProUGUI>(row, "Name"))
                .SetField("valueText", Child<TextMeshProUGUI>(row, "Value")).SetField("image", Child<Image>(row, "Icon")).SetField("iconDatabase", icons);
            LoadStrings("hud");

            // The UI map of the project's actions: gamepad navigation and cancel (the UI input module's move and cancel).
            InputActionMap uiMap = InputActions.AddActionMap("UI");
            uiMap.AddAction("Navigate", InputActionType.Value, "<Gamepad>/dpad").Enable();
            uiMap.AddAction("Cancel", InputActionType.Button, "<Gamepad>/buttonEast").Enable();
            uiMap.AddAction("NextTab", InputActionType.Button, "<Gamepad>/rightShoulder").Enable();
            uiMap.AddAction("PrevTab", InputActionType.Button, "<Gamepad>/leftShoulder").Enable();
            uiMap.AddAction("FirstTab", InputActionType.Button, "<Gamepad>/buttonNorth");

            GameObject coop = Prefab("CoopPanel");
            GameObject buffs = Engine.CreatePrefab("Buffs", coop.transform);
            UIBuffPresetPanelController buffPanel = buffs.AddComponent<UIBuffPresetPanelController>();
            foreach (string slot in new[] { "buffWeapon1", "buffWeapon2", "buffWeapon3", "buffWeapon4", "buffPassive1", "buffPassive2", "buffPassive3", "buffPassive4" })
            {
                GameObject vision = Engine.CreatePrefab(slot, buffs.transform);
                buffPanel.SetField(slot, vision.AddComponent<UIBuffPresetVision>().SetField("buffIcon", Child<Image>(vision, "Icon"))
                    .SetField("buffCount", Child<TextMeshProUGUI>(vision, "Count")).SetField("countBackground", Engine.CreatePrefab("CountBackground", vision.transform))
                    .SetField("lockIcon", Engine.CreatePrefab("Lock", vision.transform)));
            }
            CoopPanel = coop.AddComponent<UICoopPanel>().SetField("hpFill", Child<Image>(coop, "HpFill")).SetField("heroIcon", Child<Image>(coop, "HeroIcon"))
                .SetField("playerNameText", Child<TextMeshProUGUI>(coop, "Name")).SetField("heroLevelText", Child<TextMeshProUGUI>(coop, "Level"))
                .SetField("playerBuffs", buffPanel)
                .SetField("killCounter", Child<UILocalKillCounter>(coop, "Kills").SetField("localPlayer", false));
            CoopPanel.transform.Find("Kills").GetComponent<UILocalKillCounter>().SetField("killCounterText", CoopPanel.transform.Find("Kills").gameObject.AddComponent<TextMeshProUGUI>());

            // The match's music and ambience in the sound database.
            List<SoundEventDatabase.Entry> sounds = SettingsScene.Get<List<SoundEventDatabase.Entry>>(Sounds, "entries");
            sounds.Add(new SoundEventDatabase.Entry { eventType = SoundEvent.MatchMusic, fmodEventPath = "event:/Music/Match" });
            sounds.Add(new SoundEventDatabase.Entry { eventType = SoundEvent.Ambience, fmodEventPath = "event:/Ambience/Mornfall" });
            sounds.Add(new SoundEventDatabase.Entry { eventType = SoundEvent.HeroLevelUp, fmodEventPath = "event:/Hero/LevelUp" });
            sounds.Add(new SoundEventDatabase.Entry { eventType = SoundEvent.HeroDeath, fmodEventPath = "event:/Hero/Death" });
            sounds.Add(new SoundEventDatabase.Entry { eventType = SoundEvent.SkeletonGetHit, fmodEventPath = "event:/Units/SkeletonGetHit" });

            // Effects: the hero view's level-up, the mob view's death, and a pooled effect of the spawner.
            Feedback(Engine.CreatePrefab("View", Mob.transform).AddComponent<UnitViewInternalVFXContainer>(), "deathVFX");
            Mob.AddComponent<UnitVFXModule>();
            HeroViewInternalVFXContainer heroView = HeroVisual.AddComponent<HeroViewInternalVFXContainer>();
            Feedback(heroView, "levelUpVFX");
            Feedback(heroView, "Barrier"); // the barrier module's shield and its hit effect
            Feedback(heroView, "Shield").TotalDuration = 60f; // a buff's vfxOnApply (combat area): plays until the buff ends
            MushroomsVfx = Prefab("AlienMushroomsVFX");

            // Unit visuals: the barracks soldier takes its faction's view, a legacy Animation whose clips are picked by index
            // (0 move, 1 death, 2 idle, 3 ability) and whose events reach the unit by name; the hero turns ghostly on death.
            GameObject soldierView = Prefab("SoldierVisual_knight");
            soldierView.AddComponent<MeshRenderer>();
            soldierView.AddComponent<ViewModule>();
            soldierView.AddComponent<Animation>();
            LegacyAnimationHelper clips = soldierView.AddComponent<LegacyAnimationHelper>();
            clips.moveClip = new AnimationClip { name = "Move", length = 1f };
            clips.deathClip = new AnimationClip { name = "Death", length = 1f };
            clips.idleClip = new AnimationClip { name = "Idle", length = 1f };
            clips.abilityClip = new AnimationClip { name = "Ability", length = 1f };
            soldierView.AddComponent<AnimationEventRouter>();
            Units.unitEntries.Add(new UnitEntry { unitType = UnitType.Soldier, prefab = Soldier,
                factionVisuals = { new FactionVisualEntry { faction = Faction, visualPrefab = soldierView } } });
            Soldier.AddComponent<UnitVisualHandler>();
            Soldier.AddComponent<LegacyAnimationUnitModule>();
            Soldier.AddComponent<UnitSoundPlayer>().SetField("hitEvent", SoundEvent.UnitHit);
            sounds.Add(new SoundEventDatabase.Entry { eventType = SoundEvent.UnitHit, fmodEventPath = "event:/Units/Hit" });
            HeroVisual.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Hero"));
            Hero.AddComponent<HeroMaterialSwitcher>().SetField("ghostMaterial", new Material(Shader.Find("Ghost")));

            // The cost panel's tooltip: the focused spot's name and description.
            GameObject tooltip = Engine.CreatePrefab("Tooltip", CostPanel.transform);
            CostPanel.SetField("tooltip", tooltip.AddComponent<UITooltip>().SetField("headerText", Child<TextMeshProUGUI>(tooltip, "Header"))
                .SetField("contentText", Child<TextMeshProUGUI>(tooltip, "Content")));

            // Level-up cards lift while hovered (UI elements carry a RectTransform).
            if (BuffCard.GetComponent<RectTransform>() == null) BuffCard.gameObject.AddComponent<RectTransform>();
            BuffCard.gameObject.AddComponent<UIHoverLift>();

            // The hero's sounds and its voice: a line per trigger in English and Russian (English for every other language).
            UnitSoundPlayer heroSounds = Hero.GetComponent<UnitSoundPlayer>() ?? Hero.AddComponent<UnitSoundPlayer>();
            heroSounds.SetField("levelUpEvent", SoundEvent.HeroLevelUp).SetField("deathEvent", SoundEvent.HeroDeath);
            VoiceModule voice = Hero.AddComponent<VoiceModule>();
            voice.Unit = Hero.GetComponent<Unit>();
            voice.VoiceLinesDataList = new List<VoiceLinesData>();
            foreach (string locale in new[] { "en", "ru" })
                voice.VoiceLinesDataList.Add(Engine.CreateAsset<VoiceLinesData>("VoiceLines_" + locale, d =>
                {
                    d.Locale = locale;
                    d.VoiceLines = new List<VoiceLinesData.VoiceLine>();
                    foreach (VoiceModule.TriggerTypes trigger in System.Enum.GetValues(typeof(VoiceModule.TriggerTypes)))
                        d.VoiceLines.Add(new VoiceLinesData.VoiceLine { Trigger = trigger, Paths = new List<string> { $"event:/VO/{locale}/{trigger}" } });
                }));
        }
        /// <summary>A feedback of an effects container: a child MMF_Player that plays for a second.</summary>
        internal static MMF_Player Feedback(Component container, string field)
        {
            MMF_Player player = Engine.CreatePrefab(field, container.transform).AddComponent<MMF_Player>();
            player.TotalDuration = 1f;
            container.SetField(field, player);
            return player;
        }
    }

    public static partial class MornfallScene
    {
        static TextMeshProUGUI Text(SceneContext ctx, string name, Transform parent) => ctx.Place(name, parent).AddComponent<TextMeshProUGUI>();

        static partial void BuildHud(SceneContext ctx)
        {
            BuildSettingsScreen(ctx);

            // Roman level labels over every LevelModule (the manager is placed with the match UI).
            WorldBarsMasterManager bars = ctx.Find<WorldBarsMasterManager>() ?? ctx.Services.AddComponent<WorldBarsMasterManager>();
            bars.levelLabelPrefab = ctx.Assets.LevelLabel;
            bars.visualConfig = ctx.Assets.WorldBarsConfig;

            // The local player's HUD under the main GUI (the UI manager's root, toggled with Home).
            GameObject mainGui = SettingsScene.Get<GameObject>(ctx.Find<UIManager>(), "mainGUIRoot") ?? ctx.Place("MainGUI");

            // Gamepad navigation: the UI module's move and cancel actions, and the button a gamepad selects first.
            InputSystemUIInputModule module = ctx.Find<InputSystemUIInputModule>();
            module.move = InputActionReference.Create(ctx.Assets.InputActions.FindAction("UI/Navigate"));
            module.cancel = InputActionReference.Create(ctx.Assets.InputActions.FindAction("UI/Cancel"));
            ctx.Find<UIManager>().SetField("navigationAnchorButtonGO", ctx.Place("NavigationAnchor", mainGui.transform).AddComponent<Button>().gameObject);
            Transform hud = ctx.Place("PlayerHud", mainGui.transform).transform;
            GameObject meter = ctx.Place("HpMeter", hud);
            meter.AddComponent<Image>().material = new Material(Shader.Find("UI/HealthMeter"));
            ctx.Place("PlayersPanel", hud).AddComponent<UIPlayersPanel>().SetField("hpMeterValueDriver", meter.AddComponent<UIHealthMeterValueDriver>())
                .SetField("hpFill", ctx.Place("HpFill", hud).AddComponent<Image>()).SetField("barrierFill", ctx.Place("BarrierFill", hud).AddComponent<Image>())
                .SetField("hpText", Text(ctx, "Hp", hud)).SetField("barrierText", Text(ctx, "Barrier", hud))
                .SetField("coinCountText", Text(ctx, "Coins", hud));
            ctx.Place("Experience", hud).AddComponent<UIPlayerExperiencePanel>()
                .SetField("fillImage", ctx.Place("XpFill", hud).AddComponent<Image>())
                .SetField("levelText", Text(ctx, "Level", hud)).SetField("experienceText", Text(ctx, "XpToNext", hud));
            ctx.Place("KillCounter", hud).AddComponent<UILocalKillCounter>().SetField("killCounterText", Text(ctx, "Kills", hud));

            // Low-health and ghost-hit vignettes (the screen shader's material), the match clock with the day/night countdown,
            // the keep's HP and base level, enemies alive and the survival banners.
            Material vignette = new Material(Shader.Find("FullScreen/DamageVignette"));
            ctx.Place("DamageVignette", hud).AddComponent<ScreenDamageVignette>().SetField("damageMaterial", vignette);
            ctx.Locator.initialServices.Add(ctx.Place("GhostVignette", hud).AddComponent<GhostDamageVignette>().SetField("vignette", vignette));
            GameObject clock = ctx.Place("Clock", hud);
            clock.AddComponent<TimeDisplayController>().SetField("attackTimeLabel", Text(ctx, "Countdown", clock.transform))
                .SetField("fullTimeLabel", Text(ctx, "Elapsed", clock.transform)).SetField("backgroundImage", clock.AddComponent<Image>())
                .SetField("daySprite", new Sprite { name = "Day" }).SetField("nightSprite", new Sprite { name = "Night" }).SetField("bloodMoonSprite", new Sprite { name = "BloodMoon" });
            GameObject keep = ctx.Place("KeepBar", hud);
            keep.AddComponent<UIKeepBar>().SetField("hpFill", ctx.Place("Fill", keep.transform).AddComponent<Image>())
                .SetField("damageIndicatorFill", ctx.Place("Damage", keep.transform).AddComponent<Image>()).SetField("baseLevelText", Text(ctx, "BaseLevel", keep.transform));
            ctx.Place("EnemiesAlive", hud).AddComponent<UINeutralAliveUnitsCounter>().SetField("counterText", Text(ctx, "EnemiesAliveText", hud));
            GameObject banner = ctx.Place("Banner", hud);
            banner.AddComponent<UIGlobalNotification>().SetField("notificationText", Text(ctx, "BannerText", banner.transform))
                .SetField("canvasGroup", banner.AddComponent<CanvasGroup>());

            // The torch's effects (activation once the final boss falls, level-up when lit) and the spawner's pooled effects.
            GameObject torchView = ctx.Place("View", ctx.Find<Svetoch>().transform);
            SvetochViewInternalVFXContainer torchVfx = torchView.AddComponent<SvetochViewInternalVFXContainer>();
            GameAssets.Feedback(torchVfx, "svetochActivationVFX");
            GameAssets.Feedback(torchVfx, "levelUpVFX");
            ctx.Find<Svetoch>().SetField("vfxContainer", torchVfx);
            ((List<VFXSpawner.VFXEntry>)typeof(VFXSpawner).GetField("vfxEntries", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .GetValue(ctx.Find<VFXSpawner>())).Add(new VFXSpawner.VFXEntry { type = VFXType.AlienMushrooms, prefab = ctx.Assets.MushroomsVfx, maxActiveCount = 4 });

            // A panel per teammate, and name tags over the other players' heroes (F6).
            GameObject teammates = ctx.Place("CoopPanels", hud);
            teammates.AddComponent<UICoopPanelContainer>().SetField("coopPanelPrefab", ctx.Assets.CoopPanel).SetField("coopPanelParent", teammates.transform);
            ctx.Place<CoopPlayerNamePanelManager>().SetField("_panelPrefab", ctx.Assets.NamePanel.GetComponent<PlayerNamePanel>());

            // Match music after a short delay, and the ambience; muffled near the muffler (e.g. a shrine).
            FmodMusicPlayer music = ctx.Place<FmodMusicPlayer>("MatchMusic");
            music.CharacterPlaylists = new List<FmodMusicPlayer.CharacterPlaylist>();
            music.DefaultPlaylist = new List<SoundEvent> { SoundEvent.MatchMusic };
            music.SetField("delaySeconds", 1f);
            MusicMuffler muffler = ctx.Place<MusicMuffler>("MusicMuffler");
            muffler.Radius = 5f;
            muffler.transform.position = new Vector3(0f, 0f, 20f);

            // The local hero's stats panel: a row per stat.
            GameObject stats = ctx.Place("StatsPanel", mainGui.transform);
            stats.AddComponent<StatsPanel>().SetField("statEntryPrefab", ctx.Assets.StatsPanelRow)
                .SetField("statsContainer", ctx.Place("Rows", stats.transform).transform);

            // The stats panel's pages behind tabs (RB/LB switch them, the picked tab's marker is animated, Y jumps back to the first tab), with a tooltip on the page.
            var tabs = new List<UITabPanel.TabEntry>();
            foreach (string page in new[] { "Stats", "Buffs" })
            {
                GameObject tab = ctx.Place(page + "Tab", stats.transform);
                tab.AddComponent<Button>();
                GameObject indicator = ctx.Place("Selected", tab.transform); // fades in when its tab is picked, then pulses
                indicator.AddComponent<RectTransform>();
                indicator.AddComponent<UIAnimatedElement>().SetField("useScalePulse", true);
                tabs.Add(new UITabPanel.TabEntry { button = tab.AddComponent<UITabButton>().SetField("selectedIndicator", indicator)
                    .SetField("text", Text(ctx, "Label", tab.transform)).SetField("selectedColor", Color.white).SetField("neutralColor", Color.gray),
                    content = ctx.Place(page + "Page", stats.transform) });
            }
            stats.AddComponent<UITabPanel>().SetField("tabs", tabs)
                .SetField("nextTabAction", InputActionReference.Create(ctx.Assets.InputActions.FindAction("UI/NextTab")))
                .SetField("prevTabAction", InputActionReference.Create(ctx.Assets.InputActions.FindAction("UI/PrevTab")));
            stats.AddComponent<UIControllerMapper>().SetField("bindings", new List<UIControllerMapper.Binding> { new UIControllerMapper.Binding
                { label = "First tab", action = InputActionReference.Create(ctx.Assets.InputActions.FindAction("UI/FirstTab")), targetButton = tabs[0].button.GetComponent<Button>() } });

            // The large building sites carry a tooltip (shown by the cost panel while focused).
            foreach (GameObject layout in SettingsScene.Get<GameObject[]>(ctx.Find<PlayerBaseManager>(), "baseLayoutsByPlayerCount"))
                foreach (BuildingSpot spot in layout != null ? layout.GetComponentsInChildren<BuildingSpot>(true) : new BuildingSpot[0])
                    if (spot.BuildingSize == BuildingSize.Large_building)
                        spot.GetComponentInChildren<PlayerInteractable>(true).SetField("tooltipHeaderText", "spot_large_name").SetField("tooltipDescriptionText", "spot_large_description");

            // The right panel's icons on a two-row semicircle, and a marker pinned over the torch.
            GameObject right = ctx.Place("RightPanel", hud);
            right.AddComponent<RectTransform>();
            for (int i = 0; i < 6; i++) ctx.Place("Icon" + i, right.transform).AddComponent<RectTransform>();
            right.AddComponent<SemicircleTwoRowLayoutGroup>();
            GameObject marker = ctx.Place("TorchMarker", ctx.Find<Canvas>().transform);
            marker.AddComponent<RectTransform>();
            marker.AddComponent<CanvasScreenSpacePositioner>().SetField("target", ctx.Find<Svetoch>().transform);
        }
    }
}
