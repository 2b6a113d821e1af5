/*
 * Integration tests that start a match through MatchFixture, act on it, and then read the
 * resulting UI, audio, VFX and animation state back from the scene, comparing it with the game's
 * own data managers. Each test acts through damage, experience, simulated input devices or direct
 * service calls. It advances time with Engine.Step or Engine.RunFrames so that scene updates run
 * before it asserts. Each test ends by requiring Engine.Exceptions to be empty. Objects are found
 * by their scene names, and private fields are read through the Reflected.Field extension.
 */
using System.Linq;
using FMOD.Studio;
using FMODUnity;
using TMPro;
using TorreTo;
using TorreTo.Audio;
using UnityEngine.InputSystem;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Game.Tests
{
    static class Reflected
    {
        /// <summary>
        /// Reads an instance field by name through reflection, whether public or non-public, and
        /// casts it to T. The lookup runs on the runtime type, so a private field declared on a
        /// base class is not found. An unknown name makes GetField return null, and the following
        /// GetValue call then throws.
        /// </summary>
        public static T Field<T>(this object o, string name) =>
            (T)o.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public).GetValue(o);
    }

    public class HudTests : SceneTest
    {
        /// <summary>
        /// Returns the text of the first TMP_Text with this name whose direct parent is named
        /// PlayerHud; First throws when nothing matches. This parent filter keeps same-named texts
        /// elsewhere in the scene from being picked.
        /// </summary>
        static string Text(string name) =>
            Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None).First(t => t.name == name && t.transform.parent.name == "PlayerHud").text;

        [Fact]
        public void TheLocalHudShowsHealthGoldExperienceKillsAndStats()
        {
            // StartMatch returns the player units, and index 0 is the local hero.
            Unit hero = MatchFixture.StartMatch(clients: 1)[0];
            // Killing a mob with the hit credited to the hero makes the Kills text read "1".
            RecordsTests.SpawnMob().Damageable.TakeDamage(1e6f, new RecordsTests.Hit { SourceUnit = hero });
            hero.Damageable.TakeDirectDamage(10f, null);
            PlayerGameDataManager.I.AddExperience(PlayerTeam.Player1, 1);
            hero.Stats.AddStatModifier(StatType.Barrier, new StatModifier(20f, StatModType.Flat));
            // One step lets the HUD refresh from all of the changes above.
            Engine.Step();

            Assert.Equal(Mathf.CeilToInt(hero.Damageable.CurrentHealth).ToString(), Text("Hp"));
            Assert.Equal("20", Text("Barrier"));
            Assert.True(hero.Damageable.CurrentHealth < hero.Damageable.MaxHealth);
            Assert.Equal(Mathf.FloorToInt(PlayerCoinCounter.I.GetCoins(PlayerTeam.Player1)).ToString(), Text("Coins"));
            Assert.Equal("1", Text("Kills"));
            Assert.Equal(PlayerGameDataManager.I.GetPlayerLevel(PlayerTeam.Player1).ToString(), Text("Level"));
            PlayerGameDataManager data = PlayerGameDataManager.I;
            float xp = data.GetPlayerExperience(PlayerTeam.Player1), required = data.GetRequiredExperienceForLevel(data.GetPlayerLevel(PlayerTeam.Player1));
            // The fill is xp / required and the label shows the remainder; for example, 1 xp
            // toward a requirement of 10 gives a fill of 0.1 and the text "9".
            Assert.Equal((xp / required, (required - xp).ToString()), (GameObject.Find("XpFill").GetComponent<UnityEngine.UI.Image>().fillAmount, Text("XpToNext")));
            Transform rows = GameObject.Find("StatsPanel").transform.Find("Rows");
            // The stats panel builds 27 rows.
            Assert.Equal(27, rows.childCount);
            // No frame passes between adding this modifier and reading the row, so the row value
            // must update as soon as the modifier is added.
            hero.GetComponent<StatsModule>().AddStatModifier(StatType.Armor, new StatModifier(7f, StatModType.Flat));
            Transform armor = rows.Cast<Transform>().Single(r => r.Find("Name").GetComponent<TMP_Text>().text == "Armor");
            // The "0.##" format drops trailing zeros, so 7 shows as "7" and 7.5 as "7.5".
            Assert.Equal((hero.GetComponent<StatsModule>().Armor.ToString("0.##"), "Icon_Armor"),
                (armor.Find("Value").GetComponent<TMP_Text>().text, armor.Find("Icon").GetComponent<UnityEngine.UI.Image>().sprite.name));
            Assert.Empty(Engine.Exceptions);
        }
    
        [Fact]
        public void TheHudShowsTheHealthMeterLowHealthVignetteClockAndBaseLevel()
        {
            Unit hero = MatchFixture.StartMatch(clients: 1)[0];
            hero.Damageable.TakeDirectDamage(hero.Damageable.MaxHealth * 0.9f, null);
            PlayerBaseManager.I.ServerIncreaseBaseLevel(PlayerTeam.Player1);
            // After 100 frames the elapsed and countdown clocks read 00:02 and 02:58, which
            // together make three minutes.
            Engine.RunFrames(100);

            // The health meter must match the health fraction to 2 decimal places.
            Assert.Equal(hero.Damageable.CurrentHealth / hero.Damageable.MaxHealth, Object.FindAnyObjectByType<UIHealthMeterValueDriver>().Health01, 2);
            // damageMaterial is read as a private field, and its _VignetteSize float must be above
            // zero while health is low.
            Assert.True(GameObject.Find("DamageVignette").GetComponent<ScreenDamageVignette>().Field<Material>("damageMaterial").GetFloat("_VignetteSize") > 0f);
            // This local Text shadows the static helper and resolves a child path under PlayerHud
            // instead of matching by name.
            string Text(string path) => GameObject.Find("PlayerHud").transform.Find(path).GetComponent<TMP_Text>().text;
            // One server increase moves the base level label to "2".
            Assert.Equal(("00:02", "02:58", "2"), (Text("Clock/Elapsed"), Text("Clock/Countdown"), Text("KeepBar/BaseLevel")));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void TheEnemiesAliveCounterFollowsTheSurvivalWaves()
        {
            MatchFixture.StartMatch(clients: 1, waves: true);
            // Runs frames until the global alive count reaches exactly 2, with 250 passed as the
            // bound.
            EnemiesTests.RunUntil(() => PlayerSurvivalSpawner.GlobalAliveCount == 2, 250);
            Assert.Equal("Neutral alive: 2", Text("EnemiesAliveText"));
            Assert.Empty(Engine.Exceptions);
        }

        /// <summary>
        /// Reads the player's private FMOD event instance and returns its playback state. The
        /// instance is also passed out so that callers can compare it across frames.
        /// </summary>
        static PLAYBACK_STATE Music(out EventInstance instance)
        {
            instance = Object.FindAnyObjectByType<FmodMusicPlayer>().Field<EventInstance>("instance");
            instance.getPlaybackState(out PLAYBACK_STATE state);
            return state;
        }

        [Fact]
        public void MatchMusicStartsAfterItsDelayAndIsMuffledNearAMuffler()
        {
            Unit hero = MatchFixture.StartMatch(clients: 1)[0];
            // By 60 frames the start delay has passed and the music is playing.
            Engine.RunFrames(60);
            Assert.Equal(PLAYBACK_STATE.PLAYING, Music(out EventInstance first));
            Engine.RunFrames(10);
            Assert.Equal(PLAYBACK_STATE.PLAYING, Music(out EventInstance same));
            // Ten frames later the same event instance is still playing, so the player has not
            // created a second one.
            Assert.Equal(first, same);

            // Moving the hero to z = 19 places it near a muffler, and the music bus volume must
            // then settle at 0.09 (to 2 places) within 60 frames.
            hero.GetComponent<KinematicCharacterController.KinematicCharacterMotor>().SetPosition(new Vector3(0f, 0f, 19f));
            Engine.RunFrames(60);
            RuntimeManager.GetBus("bus:/Music").getVolume(out float volume);
            Assert.Equal(0.09f, volume, 2);
            Assert.Empty(Engine.Exceptions);
        }
    
        [Fact]
        public void HomeTogglesTheMainGuiRightMouseTheCursorAGamepadSelectsAndPausesAreCounted()
        {
            MatchFixture.StartMatch(clients: 1);
            CanvasGroup gui = GameObject.Find("MainGUI").GetComponent<CanvasGroup>();
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

            // Home and a right mouse press are handled in the same step: Home hides the main GUI
            // through its CanvasGroup alpha, and the right button frees the cursor.
            Keyboard.current.Press(Key.Home);
            Mouse.current.rightButton.Press();
            Engine.Step();
            Assert.Equal(0f, gui.alpha);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);

            // A newly added gamepad's d-pad up selects the NavigationAnchor object, and its east
            // button clears the selection.
            Gamepad pad = InputSystem.AddDevice<Gamepad>();
            pad.dpad.up.Press();
            Engine.Step();
            Assert.Equal("NavigationAnchor", UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject?.name);
            pad.buttonEast.Press();
            Engine.Step();
            Assert.Null(UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject);

            // Pauses are counted. After two requests, one release still leaves time scale at 0 and
            // the session timer stopped, and only the second release resumes both and locks the
            // cursor again.
            UIManager.I.RequestSingleplayerPause();
            UIManager.I.RequestSingleplayerPause();
            UIManager.I.ReleaseSingleplayerPause();
            Assert.Equal((0f, false), (Time.timeScale, SessionTimerService.I.IsRunning));
            UIManager.I.ReleaseSingleplayerPause();
            Assert.Equal((1f, true), (Time.timeScale, SessionTimerService.I.IsRunning));
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

            // The last pause released with the escape menu open leaves the cursor free for the menu.
            UIManager.I.RequestSingleplayerPause();
            UIEscapeMenu.I.ShowMainPanel();
            UIManager.I.ReleaseSingleplayerPause();
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.Empty(Engine.Exceptions);
        }
    
        [Fact]
        public void AUnitWithALevelAddedDuringTheMatchGetsARomanLabelThatF1AndGameOverHide()
        {
            Unit hero = MatchFixture.StartMatch(clients: 1)[0];
            // Includes inactive labels (the true argument), so that a label hidden later is still
            // found.
            TMP_Text[] Labels() => WorldBarsMasterManager.I.sharedCanvas.GetComponentsInChildren<TMP_Text>(true).Where(t => t.name.StartsWith("LevelLabel")).ToArray();
            Engine.RunFrames(60);
            // Snapshotting the labels before the tower spawns lets Except isolate the one new
            // label.
            TMP_Text[] before = Labels();
            GameObject template = GameHost.GameAssets.Current.Mob;
            // The template is deactivated so that the clone is created inactive. LevelModule is
            // then added before the clone's Awake and OnEnable run, and the template is
            // reactivated right after.
            template.SetActive(false);
            GameObject tower = Object.Instantiate(template, new Vector3(0f, 0f, 8f), Quaternion.identity);
            template.SetActive(true);
            tower.AddComponent<LevelModule>();
            tower.SetActive(true);
            // Spawning the clone over Netcode makes it a live networked unit during the match.
            tower.GetComponent<Unity.Netcode.NetworkObject>().Spawn();
            Engine.RunFrames(60);

            // Single requires exactly one new label; zero or two would fail the test.
            TMP_Text label = Labels().Except(before).Single();
            // A level-1 unit shows the Roman numeral "I".
            Assert.Equal(("I", true), (label.text, label.gameObject.activeSelf));
            // F1 toggles the labels. The first press hides them, and after a release and a second
            // press, two frames later, they are shown again.
            Keyboard.current.Press(Key.F1);
            Engine.Step();
            Assert.False(label.gameObject.activeSelf);
            Keyboard.current.Release(Key.F1);
            Engine.Step();
            Keyboard.current.Press(Key.F1);
            Engine.RunFrames(2);
            Assert.True(label.gameObject.activeSelf);

            // Killing the hero ends the game, and game over hides the label as well.
            hero.Damageable.TakeDirectDamage(1e6f, null, true);
            Engine.Step();
            Assert.True(GameFlowManager.I.GameOverExecuted);
            Assert.False(label.gameObject.activeSelf);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void ATeammateGetsAPanelWithHealthNameLevelAndBuffsAndANameTagThatF6Hides()
        {
            // With two clients, index 1 is the teammate, and exactly one coop panel exists.
            Unit mate = MatchFixture.StartMatch(clients: 2)[1];
            UICoopPanel panel = Object.FindObjectsByType<UICoopPanel>(FindObjectsSortMode.None).Single();
            string Text(string name) => panel.transform.Find(name).GetComponent<TMP_Text>().text;
            GameObject Count(string slot) => panel.transform.Find("Buffs/" + slot + "/Count").gameObject;
            // The name set here is read back without a step, together with the starting level "1".
            PlayerGameDataManager.I.SetPlayerSteamName(PlayerTeam.Player2, "Mate");
            Assert.Equal(("Mate", "1"), (Text("Name"), Text("Level")));
            RecordsTests.SpawnMob().Damageable.TakeDamage(1e6f, new RecordsTests.Hit { SourceUnit = mate });
            Engine.Step();
            Assert.Equal("1", Text("Kills"));

            mate.Damageable.TakeDirectDamage(10f, null);
            TeamUnitBuffPresetService buffs = TeamUnitBuffPresetService.I;
            // The first two buff presets are used as the health and speed buffs.
            TeamUnitBuffPreset health = GameHost.GameAssets.Current.Buffs.presets[0], speed = GameHost.GameAssets.Current.Buffs.presets[1];
            buffs.ApplyPresetForTeamServerRpc(PlayerTeam.Player2, health.SystemId, TeamUnitBuffPreset.Rarity.Common, null);
            buffs.ApplyPresetForTeamServerRpc(PlayerTeam.Player2, speed.SystemId, TeamUnitBuffPreset.Rarity.Common, null);
            Engine.Step();
            Assert.True(panel.transform.Find("HpFill").GetComponent<UnityEngine.UI.Image>().fillAmount < 1f);
            // Each applied preset fills its own passive slot, and each slot shows its count
            // object.
            Assert.True(Count("buffPassive1").activeSelf && Count("buffPassive2").activeSelf);
            // Removing the speed buff hides the second slot's count at once, without a step.
            buffs.RemoveBuff(PlayerTeam.Player2, speed);
            Assert.False(Count("buffPassive2").activeSelf);

            PlayerNamePanel tag = Object.FindObjectsByType<PlayerNamePanel>(FindObjectsSortMode.None).Single();
            // F6 hides the teammate's name tag.
            Keyboard.current.Press(Key.F6);
            Engine.Step();
            Assert.False(tag.gameObject.activeSelf);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void AHeroLevelUpPlaysItsSoundAndFrequentHitSoundsAreRateLimited()
        {
            MatchFixture.StartMatch(clients: 1);
            // Granting exactly the experience required at level 1 raises the hero a level, and the
            // level-up one-shot is recorded.
            PlayerGameDataManager.I.AddExperience(PlayerTeam.Player1, PlayerGameDataManager.I.GetRequiredExperienceForLevel(1));
            Assert.Contains("event:/Hero/LevelUp", RuntimeManager.PlayedOneShots);

            bool Hit() => SoundEventService.I.Play(SoundEvent.SkeletonGetHit);
            // Eleven plays in one frame let 10 through. One step later plays are still refused,
            // and after 5 more frames they are allowed again.
            Assert.Equal(10, Enumerable.Range(0, 11).Count(_ => Hit()));
            Engine.Step();
            Assert.False(Hit());
            Engine.RunFrames(5);
            Assert.True(Hit());
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void TheLocalHeroSpeaksInTheSelectedLanguageWhenTheBaseGrowsThenWaitsOutItsCooldown()
        {
            Unit hero = MatchFixture.StartMatch(clients: 1)[0];
            // A play chance of 1 removes randomness from the voice lines, and the Russian locale
            // puts "ru" in each event path.
            hero.GetComponent<VoiceModule>().PlayChance = 1f;
            UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale =
                UnityEngine.Localization.Settings.LocalizationSettings.AvailableLocales.Locales.First(l => l.Identifier.Code == "ru");

            // Two base increases and the hero's death produce a single voice line, Build; the
            // other triggers play nothing.
            PlayerBaseManager.I.ServerIncreaseBaseLevel(PlayerTeam.Player1);
            PlayerBaseManager.I.ServerIncreaseBaseLevel(PlayerTeam.Player1);
            hero.Damageable.TakeDirectDamage(1e6f, null, true);
            Assert.Equal(new[] { "event:/VO/ru/Build" }, RuntimeManager.PlayedOneShots.Where(p => p.StartsWith("event:/VO/")));

            VoiceModule voice = hero.GetComponent<VoiceModule>();
            // Zeroing both cooldowns leaves only the one-play limit on Build in effect, so the
            // Rare item can still voice Artifact.
            voice.GlobalCooldownDuration = 0f;
            voice.TriggerCooldownDurationMinMax = Vector2.zero;
            PlayerBaseManager.I.ServerIncreaseBaseLevel(PlayerTeam.Player1); // Build has had its one play
            TeamUnitBuffPresetService.I.ApplyPresetForTeamServerRpc(PlayerTeam.Player1, "Item_Rare", TeamUnitBuffPreset.Rarity.Rare, "");
            Assert.Equal(new[] { "event:/VO/ru/Build", "event:/VO/ru/Artifact" }, RuntimeManager.PlayedOneShots.Where(p => p.StartsWith("event:/VO/")));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void LevelUpDeathAndTheTorchPlayTheirEffectsAndPooledEffectsAreCappedAndReused()
        {
            Unit hero = MatchFixture.StartMatch(clients: 1)[0];
            PlayerGameDataManager.I.AddExperience(PlayerTeam.Player1, PlayerGameDataManager.I.GetRequiredExperienceForLevel(1));
            // The level-up effect is already playing when the experience call returns.
            Assert.True(hero.GetComponentInChildren<HeroViewInternalVFXContainer>().levelUpVFX.IsPlaying);
            Unit mob = RecordsTests.SpawnMob();
            MoreMountains.Feedbacks.MMF_Player death = mob.GetComponentInChildren<UnitViewInternalVFXContainer>().deathVFX;
            // The mob's death effect is captured before the kill and must be playing straight
            // after it.
            mob.Damageable.TakeDamage(1e6f, new RecordsTests.Hit { SourceUnit = hero });
            Assert.True(death.IsPlaying);
            // Raising the final-boss event with null starts the torch activation effect.
            BossModule.OnFinalBossDefeated?.Invoke(null);
            Assert.True(Object.FindAnyObjectByType<SvetochViewInternalVFXContainer>().Field<MoreMountains.Feedbacks.MMF_Player>("svetochActivationVFX").IsPlaying);

            // Five spawns of one type return null for the fifth, so this pool holds at most four
            // live effects.
            GameObject[] spawned = Enumerable.Range(0, 5).Select(_ => VFXSpawner.I.SpawnVFX(VFXType.AlienMushrooms, Vector3.zero)).ToArray();
            Assert.Null(spawned[4]);
            // After one step the despawned effect is inactive, and the next spawn hands back that
            // same object.
            VFXSpawner.I.DespawnVFX(spawned[0]);
            Engine.Step();
            Assert.False(spawned[0].activeSelf);
            Assert.Same(spawned[0], VFXSpawner.I.SpawnVFX(VFXType.AlienMushrooms, Vector3.zero));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void ASoldierShowsItsFactionsViewAndClipsAndAFallenHeroIsAGhostUntilResurrected()
        {
            Unit mate = MatchFixture.StartMatch(clients: 2)[1];
            // A soldier is instantiated, spawned and given to Player1, and after 5 frames its
            // Animation child is ready.
            Unit soldier = Object.Instantiate(GameHost.GameAssets.Current.Soldier, new Vector3(0f, 0f, 5f), Quaternion.identity).GetComponent<Unit>();
            soldier.GetComponent<Unity.Netcode.NetworkObject>().Spawn();
            soldier.SetTeam(PlayerTeam.Player1);
            Engine.RunFrames(5);
            Animation view = soldier.GetComponentInChildren<Animation>();
            // The Player1 soldier uses the knight visual and starts in Idle.
            Assert.Equal(("SoldierVisual_knight", true), (view.name, view.IsPlaying("Idle")));
            // The PlayHitSound animation event is routed to the unit hit one-shot.
            view.GetComponent<AnimationEventRouter>().OnAnimEvent("PlayHitSound");
            Assert.Contains("event:/Units/Hit", RuntimeManager.PlayedOneShots);
            soldier.Damageable.TakeDirectDamage(1e6f, null, true);
            Engine.Step();
            Assert.True(view.IsPlaying("Death"));

            // The body renderer is captured first. The mate's death swaps its shader to Ghost, and
            // resurrection restores Hero with no frame in between.
            Renderer body = mate.ViewModule.Renderers[0];
            mate.Damageable.TakeDirectDamage(1e6f, null, true);
            Assert.Equal("Ghost", body.sharedMaterial.shader.name);
            mate.ResurrectPlayerUnitRPC();
            Assert.Equal("Hero", body.sharedMaterial.shader.name);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void ASoldiersAbilityClipReturnsItToIdleWhenTheClipEnds()
        {
            MatchFixture.StartMatch();
            Unit soldier = Object.Instantiate(GameHost.GameAssets.Current.Soldier, new Vector3(0f, 0f, 5f), Quaternion.identity).GetComponent<Unit>();
            soldier.GetComponent<Unity.Netcode.NetworkObject>().Spawn();
            soldier.SetTeam(PlayerTeam.Player1);
            Engine.RunFrames(5);
            Animation view = soldier.GetComponentInChildren<Animation>();
            // Triggering the ability starts the Ability clip on the next step; by 90 frames the
            // clip has ended and Idle plays again.
            soldier.GetComponent<LegacyAnimationUnitModule>().TriggerAbility();
            Engine.Step();
            Assert.True(view.IsPlaying("Ability"));
            Engine.RunFrames(90);
            Assert.True(view.IsPlaying("Idle"));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void AHoveredLevelUpCardLiftsAndSettlesBack()
        {
            MatchFixture.StartMatch(clients: 1);
            // Levelling up opens the buff card selection, and 60 frames let the cards appear.
            PlayerGameDataManager.I.AddExperience(PlayerTeam.Player1, PlayerGameDataManager.I.GetRequiredExperienceForLevel(1));
            Engine.RunFrames(60);
            UIRandBuffSelectionButton[] cards = Object.FindObjectsByType<UIRandBuffSelectionButton>(FindObjectsSortMode.None);
            RectTransform first = cards[0].GetComponent<RectTransform>(), second = cards[1].GetComponent<RectTransform>();
            float y = first.anchoredPosition.y;
            var pointer = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current);

            // Hovering the first card lifts it 20 units within 20 frames.
            first.GetComponent<UIHoverLift>().OnPointerEnter(pointer);
            Engine.RunFrames(20);
            Assert.Equal(y + 20f, first.anchoredPosition.y, 2);
            // No exit event is sent, yet hovering the second card brings the first back to its
            // start, so only one card stays lifted.
            second.GetComponent<UIHoverLift>().OnPointerEnter(pointer);
            Engine.RunFrames(20);
            Assert.Equal((y, y + 20f), (first.anchoredPosition.y, second.anchoredPosition.y));
            Assert.Empty(Engine.Exceptions);
        }
    

        [Fact]
        public void StatsTabsFollowTheGamepadWithAnAnimatedMarkerTheRightPanelFormsASemicircleAMarkerStaysOverTheTorchAndASiteShowsItsTooltip()
        {
            MatchFixture.StartMatch(clients: 1);
            Transform panel = GameObject.Find("StatsPanel").transform;
            GameObject stats = panel.Find("StatsPage").gameObject, buffs = panel.Find("BuffsPage").gameObject;
            // The stats page is open at start and the buffs page is closed.
            Assert.Equal((true, false), (stats.activeSelf, buffs.activeSelf));
            Gamepad pad = InputSystem.AddDevice<Gamepad>();
            // The right shoulder switches to the buffs tab and shows its Selected marker, which is
            // still nearly transparent on the first step.
            pad.rightShoulder.Press();
            Engine.Step();
            Transform marked = panel.Find("BuffsTab/Selected");
            Assert.Equal((false, true, true), (stats.activeSelf, buffs.activeSelf, marked.gameObject.activeSelf));
            Assert.True(marked.GetComponent<CanvasGroup>().alpha < 0.1f); // fading in
            Engine.RunFrames(25);
            // After 25 frames the marker is fully opaque and scaled above 1.05.
            Assert.Equal(1f, marked.GetComponent<CanvasGroup>().alpha, 2);
            Assert.True(marked.localScale.x > 1.05f);
            pad.rightShoulder.Release();
            // The north button goes back to the stats page.
            pad.buttonNorth.Press();
            Engine.RunFrames(2);
            Assert.Equal((true, false), (stats.activeSelf, buffs.activeSelf));

            Vector2 At(int i) => GameObject.Find("Icon" + i).GetComponent<RectTransform>().anchoredPosition;
            // Icons 0, 2 and 4 lie on a semicircle of radius 150 (left, top, right) and icon 5
            // sits at (0, 30), each compared after rounding to whole units.
            Assert.Equal(new[] { new Vector2(-150f, 0f), new Vector2(0f, 150f), new Vector2(150f, 0f), new Vector2(0f, 30f) }.Select(v => (Mathf.Round(v.x), Mathf.Round(v.y))),
                new[] { At(0), At(2), At(4), At(5) }.Select(v => (Mathf.Round(v.x), Mathf.Round(v.y))));

            // The torch marker moves when the torch moves two units and hides when the torch is
            // deactivated.
            RectTransform marker = GameObject.Find("TorchMarker").GetComponent<RectTransform>();
            Transform torch = Object.FindAnyObjectByType<Svetoch>().transform;
            Vector2 before = marker.anchoredPosition;
            torch.position += new Vector3(2f, 0f, 0f);
            Engine.Step();
            Assert.NotEqual(before, marker.anchoredPosition);
            torch.gameObject.SetActive(false);
            Engine.Step();
            Assert.False(marker.gameObject.activeSelf);

            // Showing the cost panel for Player1's large building site opens its tooltip with the
            // site's header and description.
            Object.FindObjectsByType<BuildingSpot>(FindObjectsSortMode.None).First(s => s.InitialTeam == PlayerTeam.Player1 && s.BuildingSize == BuildingSize.Large_building)
                .GetComponentInChildren<PlayerInteractable>().ShowCostPanelForLocal(true);
            Transform tip = Object.FindAnyObjectByType<UICostPanel>().transform.Find("Tooltip");
            Assert.Equal((true, "Large site", "Holds a barracks or a keep."), (tip.gameObject.activeSelf, tip.Find("Header").GetComponent<TextMeshProUGUI>().text, tip.Find("Content").GetComponent<TextMeshProUGUI>().text));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void MinimapIconsSitInProportionToTheirObjectsPlacesOnTheMap()
        {
            MatchFixture.StartMatch(clients: 1);
            // Reads the controller's private map from minimap entries to icon images; each key is
            // cast to Component to get its object name.
            var icons = MinimapController.I.Field<System.Collections.Generic.Dictionary<IMiniMapEntry, UnityEngine.UI.Image>>("_staticIcons");
            Vector2 At(string name) => icons.First(p => ((Component)p.Key).name == name).Value.rectTransform.anchoredPosition;
            // the 400 m ground on the 100 px map: a quarter pixel a metre from its centre (shrine at (-20, 20), bag at (-20, -20))
            Assert.Equal(new[] { (-5f, 5f), (-5f, -5f) }, new[] { At("GreedShrine"), At("AnkhoBag") }.Select(v => (Mathf.Round(v.x), Mathf.Round(v.y))));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void AUnitsAnimatorShowsItMovingWhileDrivenAndDeadOnceKilled()
        {
            // The local hero is made invulnerable, and the walker is found by name.
            MatchFixture.StartMatch()[0].Damageable.IsInvulnerable = true;
            Unit walker = GameObject.Find("TopDownWalker").GetComponent<Unit>();
            Animator animator = walker.GetComponent<Animator>();
            // Holding W drives the walker, so after 5 frames isMoving is set and isDead is not.
            Keyboard.current.Press(Key.W);
            Engine.RunFrames(5);
            Assert.Equal((true, false), (animator.GetBool("isMoving"), animator.GetBool("isDead")));
            // Killing the walker flips both animator flags within one step.
            walker.Damageable.TakeDirectDamage(1e6f, null);
            Engine.Step();
            Assert.Equal((false, true), (animator.GetBool("isMoving"), animator.GetBool("isDead")));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void TheFocusedBellIsDrawnOnTheOutlineLayerUntilTheHeroWalksOff()
        {
            Unit hero = MatchFixture.StartMatch()[0];
            Renderer bell = GameObject.Find("CursedBell").GetComponentInChildren<MeshRenderer>();
            int layer = bell.gameObject.layer;
            // Teleporting next to the bell focuses it, moving it to the Outline layer with
            // rendering layer mask 5.
            hero.GetComponent<FreeLookKinematicController>().Teleport(new Vector3(21.5f, 0f, 20f));
            Engine.RunFrames(5);
            Assert.Equal((LayerMask.NameToLayer("Outline"), 5u), (bell.gameObject.layer, bell.renderingLayerMask));
            // Walking back to the origin restores the bell's original layer.
            hero.GetComponent<FreeLookKinematicController>().Teleport(Vector3.zero);
            Engine.RunFrames(5);
            Assert.Equal(layer, bell.gameObject.layer);
            Assert.Empty(Engine.Exceptions);
        }
    }
}
