/*
 * Scene tests for the lobby's hero, skin, map and modifier choices, and for the match-start cards,
 * driven through the same clicks, key presses and server RPCs a player would cause. They reuse
 * LobbyTests' static helpers: Obj, Click and Payload, and PassTitle for the title gate. Most tests
 * open the faction grid, then check three things together: the host's replicated
 * LobbyPlayerFactionData (client 0), the LocalFactionPrefs saves and the scene's UI objects. The
 * card tests first start a match through MatchFixture, then apply cards by server RPC. Most tests
 * end by requiring Engine.Exceptions to be empty, so any exception raised during the stepped
 * frames fails them.
 */
using System.Collections.Generic;
using System.Linq;
using GameHost;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using static Game.Tests.LobbyTests;

namespace Game.Tests
{
    /// <summary>
    /// The static using of LobbyTests supplies the Obj, Click, Payload and PassTitle helpers, so
    /// both test classes locate and press objects the same way.
    /// </summary>
    public class LobbyChoicesTests : SceneTest
    {
        /// <summary>
        /// Each test instance boots from the game's assembly, so static state starts fresh for
        /// every test; the ember test repeats Reset and Boot to start a second run over the same
        /// saves.
        /// </summary>
        public LobbyChoicesTests() => Engine.Boot(typeof(ServiceLocator).Assembly);

        /// <summary>
        /// Clicking Play and then running two frames gives the grid time to build its buttons. The
        /// returned array follows child order, which the tests index as 0 knight, 1 ranger and 2
        /// ember.
        /// </summary>
        private static LobbyHeroItemUI[] OpenHeroGrid()
        {
            PassTitle();
            Click("Play");
            Engine.RunFrames(2);
            return Obj("FactionGrid").GetComponentsInChildren<LobbyHeroItemUI>();
        }

        /// <summary>
        /// The host is the entry with ClientId 0; First throws rather than returning a default when
        /// that entry is absent, so a missing host fails the test loudly.
        /// </summary>
        private static LobbyPlayerFactionData Host() => LobbyFactionManager.I.PlayerFactions.First(p => p.ClientId == 0);
        /// <summary>
        /// Find returns null for a child that does not exist, so a misspelt mark name throws here
        /// instead of reading as false.
        /// </summary>
        private static bool Mark(LobbyHeroItemUI button, string mark) => button.transform.Find(mark).gameObject.activeSelf;

        [Fact]
        public void FactionButtonAndSkinButtonChangeTheReplicatedChoiceThePrefsTheMarksAndTheHeroModel()
        {
            LobbyHeroItemUI[] buttons = OpenHeroGrid();
            // The payload gives the guest faction 1 and skin 0, so once the host picks ranger the
            // same button must show both the host's Local mark and the guest's Second mark.
            NetworkManager.Singleton.ConnectClient(Payload(76561198000000002UL, 1, 0));
            Assert.Equal(3, buttons.Length);

            // Invoking onClick skips the pointer pipeline and the interactable check; the single
            // Step afterwards lets replication and the hero visual catch up before the checks.
            buttons[1].SelectableButton.onClick.Invoke();
            Click("NextSkin");
            Engine.Step();
            Assert.Equal((1, 1), (Host().FactionIndex, Host().SkinIndex));
            // The prefs keep the faction's id alongside its index and skin, which is what lets a
            // saved choice be checked against locks on the next start.
            Assert.Equal(("ranger", 1, 1), (LocalFactionPrefs.LoadId(), LocalFactionPrefs.LoadIndex(), LocalFactionPrefs.LoadSkinIndex()));
            Assert.True(Mark(buttons[1], "Local") && Mark(buttons[1], "Second") && !Mark(buttons[0], "Local"));
            // The hero model is the spawned network object whose id the faction data carries;
            // HasVisual shows that a model was built for the new choice.
            GameObject hero = NetworkManager.Singleton.SpawnManager.SpawnedObjects[Host().NetworkObjectId].gameObject;
            Assert.True(hero.GetComponent<HeroVisualHandler>().HasVisual);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void TheEmberButtonIsLockedAndASavedEmberChoiceFallsBackUntilItsShardsUnlockIt()
        {
            // An ember choice is saved before the lobby opens. Because ember is still locked, the
            // host falls back to index 0 and the prefs are rewritten to knight.
            LocalFactionPrefs.Save("ember", 2);
            LobbyHeroItemUI[] buttons = OpenHeroGrid();
            Assert.False(buttons[2].SelectableButton.interactable);
            Assert.Equal((0, "knight"), (Host().FactionIndex, LocalFactionPrefs.LoadId()));

            // Five ember shards followed by an unlock request unlock the faction; the empty
            // callback discards the request's result.
            ShardService.I.GrantContentShards("ember", 5);
            Database.I.ContentRegistry.TryGetCondition("ember", out ShardUnlockCondition ember);
            ShardService.I.RequestUnlock(ember, _ => { });
            Engine.Reset(); // the program starts anew over the same saves
            // Scene registration and Boot follow Reset in the same order as the fixture's own
            // start; the saves and the unlock must survive them, which the now interactable button
            // proves.
            Scenes.RegisterAll();
            Engine.Boot(typeof(ServiceLocator).Assembly);
            buttons = OpenHeroGrid();
            Assert.True(buttons[2].SelectableButton.interactable);
            buttons[2].SelectableButton.onClick.Invoke();
            // Clicking the unlocked button both saves the ember id and moves the host's replicated
            // index to 2.
            Assert.Equal(("ember", 2), (LocalFactionPrefs.LoadId(), Host().FactionIndex));
            Assert.Empty(Engine.Exceptions);
        }

        [Theory]
        [InlineData(false, 1)]
        [InlineData(true, 0)]
        public void SkinCycleGivesTheDefaultSkinInDemo(bool demo, int expectedSkin)
        {
            // The demo flag is set before the Lobby loads, so the skin list is built with it
            // already in effect.
            GameAssets.Current.DemoConfig.isDemoMode = demo;
            Load(Scenes.Lobby);
            // CycleSkin(0, 1) steps client 0's skin forward by one. Outside demo mode 0 becomes 1;
            // in demo mode only the default skin is offered, so the step lands back on 0. The
            // prefs follow the replicated value either way.
            LobbyFactionManager.I.CycleSkin(0, 1);
            Assert.Equal(expectedSkin, Host().SkinIndex);
            Assert.Equal(expectedSkin, LocalFactionPrefs.LoadSkinIndex());
        }

        [Fact]
        public void AGuestsSkinAndFactionRpcsChangeItsOwnChoiceButNotAnotherPlayers()
        {
            Load(Scenes.Lobby);
            NetworkManager nm = NetworkManager.Singleton;
            // The guest joins with faction 1 and skin 1, so the RPCs below have a visible change
            // to make on its own entry.
            ulong guest = nm.ConnectClient(Payload(76561198000000002UL, 1, 1));
            Engine.Step();
            LobbyPlayerFactionData Guest() => LobbyFactionManager.I.PlayerFactions.First(p => p.ClientId == guest);

            // The first RPC argument names the client to change. Here the guest aims at 0UL, the
            // host, with value 1, and the host's choice must stay at (0, 0).
            nm.ReceiveServerRpc(guest, LobbyFactionManager.I, "SetSkinServerRpc", 0UL, 1);
            nm.ReceiveServerRpc(guest, LobbyFactionManager.I, "SetFactionServerRpc", 0UL, 1);
            Assert.Equal((0, 0), (Host().FactionIndex, Host().SkinIndex));
            // Aimed at its own id with value 0, the same RPCs move the guest from (1, 1) to (0,
            // 0); only the sender's own entry is accepted as a target.
            nm.ReceiveServerRpc(guest, LobbyFactionManager.I, "SetSkinServerRpc", guest, 0);
            nm.ReceiveServerRpc(guest, LobbyFactionManager.I, "SetFactionServerRpc", guest, 0);
            Assert.Equal((0, 0), (Guest().FactionIndex, Guest().SkinIndex));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void LobbyStartHandsTeamFactionSkinAndNameToTheMatchFactionManager()
        {
            OpenHeroGrid()[1].SelectableButton.onClick.Invoke();
            Click("NextSkin");
            // The guest's Steam user is registered under the name "Guest" before it connects, so
            // the name can be carried into the session data.
            Heathen.SteamworksIntegration.StandIn.SteamStandIn.User(76561198000000002UL, "Guest");
            NetworkManager.Singleton.ConnectClient(Payload(76561198000000002UL, 0, 0));
            Click("InstantStart");
            // The loop is capped at 200 steps so a scene that never loads ends in the Assert below
            // rather than hanging.
            for (int i = 0; i < 200 && SceneManager.GetActiveScene().name != Scenes.Mornfall; i++) Engine.Step();
            Assert.Equal(Scenes.Mornfall, SceneManager.GetActiveScene().name);

            // Session entries store ids rather than indices: the guest's faction 0 and skin 0
            // become "knight" and "knight", the default skin sharing its faction's id.
            LobbySessionData.PlayerEntry guest = GameAssets.Current.SessionData.GetByTeam(PlayerTeam.Player2);
            Assert.Equal(("knight", "knight", "Guest"), (guest.FactionId, guest.SkinId, guest.SteamName));
            // Team Player1 is the host, whose ranger with skin 1 resolves to the ranger_winter
            // skin in the match's FactionManager.
            Assert.Equal("ranger", FactionManager.I.GetTeamFaction(PlayerTeam.Player1).factionId);
            Assert.Equal("ranger_winter", FactionManager.I.GetTeamSkin(PlayerTeam.Player1).skinId);
            Assert.Equal("knight", FactionManager.I.GetTeamFaction(PlayerTeam.Player2).factionId);

            // the host's ranger starts with its faction's weapon, the bow, which kills a grunt beside it
            MatchFixture.ReportClientsReady();
            // ReportClientsReady has to come first, so the match spawns and registers the heroes
            // that Heroes() then lists, with the host's at index 0.
            MatchFixture.RunUntilRegistered();
            List<Unit> heroes = MatchFixture.Heroes();
            Assert.True(heroes[0].GetComponent<WeaponControlModule>().IsWeaponEnabled(WeaponType.Bow));
            // The grunt spawns three units to the hero's right, and RunUntil gives the bow up to
            // 300 frames to kill it.
            Unit grunt = EnemiesTests.Spawn(GameAssets.Current.Grunt, heroes[0].transform.position + new Vector3(3f, 0f, 0f));
            EnemiesTests.RunUntil(() => !grunt.Damageable.IsAlive, 300);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void MapSelectorSetsTheSelectedMapItsImageAndName()
        {
            OpenHeroGrid();
            // Clearing the selection first means a single NextMap press must land on Mornfall; the
            // map image's sprite and the name label follow the selected id.
            LobbySceneSelector.I.SetSelectedMap(null);
            Click("NextMap");
            Assert.Equal("Mornfall", LobbySceneSelector.I.SelectedMapId);
            Assert.Equal("Map_Mornfall", Obj("MapSelection").GetComponent<Image>().sprite.name);
            Assert.Equal("Mornfall", Obj("MapName").GetComponent<TextMeshProUGUI>().text);
        }

        [Fact]
        public void PointerOverAFactionButtonShowsTheHeroPanel()
        {
            // Calls the first (knight) button's hover handler directly, using a pointer event
            // built on the current EventSystem.
            OpenHeroGrid()[0].GetComponent<UIFactionHover>().OnPointerEnter(new PointerEventData(EventSystem.current));

            Assert.True(Obj("HeroInfoPanel").activeSelf);
            // Reads the text of a named child of the info panel; a missing child throws.
            string Text(string name) => Obj("HeroInfoPanel").transform.Find(name).GetComponent<TextMeshProUGUI>().text;
            Assert.Equal(("knight", "A sworn defender in heavy armour who holds the line.", "100", "4"),
                (Text("Name"), Text("Description"), Text("HP"), Text("Speed")));
            Assert.Equal("Icon_knight", Obj("HeroInfoPanel").GetComponent<Image>().sprite.name);
            // The first ability item shows the display name of the primary ability of
            // GameAssets.Current.Faction.
            Assert.Equal(GameAssets.Current.Faction.primaryAbility.displayName, Obj("Abilities").GetComponentInChildren<HeroAbilityItem>().GetComponent<TextMeshProUGUI>().text);
        }

        [Fact]
        public void ModifierClicksPickUpToTheLimitCountThemSendThemToTheLobbyAndHoverShowsTheInfo()
        {
            Load(Scenes.Lobby);
            // The player is authenticated and a two-seat coop lobby created first, because the
            // selection is written to the joined lobby's player data.
            LobbyManager.Instance.Authenticate("Player");
            LobbyManager.Instance.CreateLobby("Room", 2, false, LobbyManager.GameMode.Coop);
            // The limit is set to 1 by reflection before the window opens, so the grid builds with
            // it.
            Obj("ModificatorsGrid").GetComponent<LobbyModificatorsController>().SetField("maxSelected", 1);
            Obj("LobbyWindow").SetActive(true);
            Engine.Step();
            UILobbyModificator[] items = Obj("ModificatorsGrid").GetComponentsInChildren<UILobbyModificator>();
            Assert.Equal(new[] { "Sharpened Blades", "Iron Skin" }, items.Select(i => i.Label));

            items[0].GetComponent<Button>().onClick.Invoke();
            // The second click is refused because the one-item limit is already reached, which
            // leaves Iron Skin unselected.
            items[1].GetComponent<Button>().onClick.Invoke();
            Assert.True(items[0].Selected && !items[1].Selected);
            // The counter shows the selected count over the limit: 1 of 1.
            Assert.Equal("Выбрано: 1 / 1", Obj("Counter").GetComponent<TextMeshProUGUI>().text);
            // The chosen modifier's label is stored under the host player's SelectedMods key in
            // the joined lobby.
            Assert.Equal("Sharpened Blades", LobbyManager.Instance.GetJoinedLobby().Players[0].Data["SelectedMods"].Value);

            // Hovering fills the info panel even for an item that is not selected.
            items[1].OnPointerEnter(new PointerEventData(EventSystem.current));
            Assert.Equal("Iron Skin", Obj("ModificatorInfoPanel").transform.Find("Title").GetComponent<TextMeshProUGUI>().text);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void CustomModifierCardsChangeDifficultyLevelsBonusesWeaponsAndTheBarracks()
        {
            Unit hero = MatchFixture.StartMatch(clients: 1)[0];
            TeamUnitBuffPresetService presets = TeamUnitBuffPresetService.I;
            // Applies card "Card_" + card for team Player1 at Rare rarity, with an empty final
            // argument, straight through the server RPC.
            void Pick(string card) => presets.ApplyPresetForTeamServerRpc(PlayerTeam.Player1, "Card_" + card, TeamUnitBuffPreset.Rarity.Rare, "");
            // Difficulty and sword damage are read before any card is applied, so the later checks
            // measure only what the cards change.
            int difficulty = EnemyBuffService.I.TotalDifficultyModifier;
            float damage = hero.WeaponControl.GetWeaponStatsModule(WeaponType.Sword).Damage;
            Assert.Equal("Difficulty: +7", GameAssets.Current.ModifierCards[0].GetDescription(TeamUnitBuffPreset.Rarity.Rare)); // 5 × Rare 1.4

            Pick("Difficulty");
            Pick("HeroLevel");
            // Forty frames let the level change raise the buff panel, whose Reroll button stays
            // hidden until the Rerolls card is applied.
            Engine.RunFrames(40);
            Assert.False(UIManager.I.randBuffSelectionPanel.transform.Find("Reroll").gameObject.activeSelf);
            Pick("Rerolls");
            Pick("SlotDamage");
            // Difficulty at Rare is 5 × 1.4 = 7, matching the card's own description checked
            // above.
            Assert.Equal(difficulty + 7, EnemyBuffService.I.TotalDifficultyModifier);
            Assert.Equal(3, PlayerGameDataManager.I.GetPlayerLevel(PlayerTeam.Player1));
            Assert.True(UIManager.I.randBuffSelectionPanel.transform.Find("Reroll").gameObject.activeSelf);
            // SlotDamage adds a flat 5 to sword damage, compared to three decimal places because
            // the value is a float.
            Assert.Equal(damage + 5f, hero.WeaponControl.GetWeaponStatsModule(WeaponType.Sword).Damage, 3);
            Pick("RemoveWeapon");
            // RemoveWeapon takes the Unlock_Sword preset out of the team's selected buffs.
            Assert.DoesNotContain(presets.GetTeamSelectedBuffs(PlayerTeam.Player1), p => p.SystemId == "Unlock_Sword");

            // The barracks is spawned and given team Player1 before its cards are applied, so they
            // affect it.
            GameObject barracks = Object.Instantiate(GameAssets.Current.Barracks);
            barracks.GetComponent<NetworkObject>().Spawn();
            barracks.GetComponent<Unit>().SetTeam(PlayerTeam.Player1);
            foreach (string card in new[] { "MinRarity", "MaxUnits", "TrainingTime", "HeroStatsToUnits", "RandomArtifacts" }) Pick(card);
            UnitSpawner spawner = barracks.GetComponent<UnitSpawner>();
            Assert.Equal(TeamUnitBuffPreset.Rarity.Epic, barracks.GetComponent<PlayerBuilding>().MinRarity.Value);
            // Both values are floats, so they are rounded to three decimals before being compared
            // with 3.4 soldiers and a 3.6 training time.
            Assert.Equal((3.4, 3.6), (System.Math.Round(spawner.soldiersPerBarracks, 3), System.Math.Round(spawner.trainingTime, 3)));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void BarracksCardsMirrorTheHerosHealthToItsSoldiersAndOfferItsBuffs()
        {
            Unit hero = MatchFixture.StartMatch(clients: 2)[0]; // no pause for the barracks' own buff pick
            GameObject barracks = Object.Instantiate(GameAssets.Current.Barracks);
            barracks.GetComponent<NetworkObject>().Spawn();
            barracks.GetComponent<Unit>().SetTeam(PlayerTeam.Player1);
            Engine.Step();
            // Digit1 is held for 30 frames to answer the buff choice raised by the new barracks
            // before any card is applied.
            LevelUpTests.Press(UnityEngine.InputSystem.Key.Digit1, 30);
            void Pick(string card) => TeamUnitBuffPresetService.I.ApplyPresetForTeamServerRpc(PlayerTeam.Player1, "Card_" + card, TeamUnitBuffPreset.Rarity.Rare, "");
            // Reads the unit's current Health stat value, modifiers included.
            float Health(Unit unit) => unit.Stats.GetStat(StatType.Health).Value;

            Pick("HeroStatsToUnits");
            Engine.RunFrames(560); // two soldiers trained
            UnitSpawner spawner = barracks.GetComponent<UnitSpawner>();
            Assert.Equal(new[] { 120f, 120f }, spawner.MySoldiers.Select(Health)); // the soldier's 100 and a fifth of the hero's 100
            var bonus = new StatModifier(100f, StatModType.Flat);
            // A flat +100 raises the hero from 100 to 200 health; a fifth of that is 40, which on
            // top of the soldiers' 100 gives 140 once the mirror updates.
            hero.Stats.AddStatModifier(StatType.Health, bonus);
            Engine.RunFrames(30);
            Assert.Equal(new[] { 140f, 140f }, spawner.MySoldiers.Select(Health));
            hero.Stats.RemoveStatModifier(StatType.Health, bonus); // the hero's health goes down: so does the soldiers'
            Engine.RunFrames(30);
            Assert.Equal(new[] { 120f, 120f }, spawner.MySoldiers.Select(Health));

            // RandomArtifacts offers the building buffs as choice buttons. Their ids are sorted
            // because the InstanceID order of the buttons is not the order of the offer.
            Pick("RandomArtifacts");
            Engine.Step();
            Assert.Equal(new[] { "Building_Damage", "Building_Health" },
                Object.FindObjectsByType<UIRandBuffSelectionButton>(FindObjectsSortMode.InstanceID).Select(c => c.preset.SystemId).OrderBy(id => id));
            Assert.Empty(Engine.Exceptions);
        }
    }
}
