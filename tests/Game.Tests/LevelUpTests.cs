/*
 * Tests team levels, buff presets, the level-up card panel and the chest spinner through the
 * TeamUnitBuffPresetService and PlayerGameDataManager singletons, on a match started by
 * MatchFixture. Server-side state is changed by calling the RPC methods directly or by
 * ReceiveServerRpc with a guest's client id, and the UI is driven with simulated keys, a gamepad
 * and button clicks. Frame counts let panel animations finish before their state is read. A
 * preset's index in a team's list lines up with its rarity and its encoded weapon mods, which the
 * removal test checks.
 */
using System.Collections.Generic;
using System.Linq;
using GameHost;
using TorreTo;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace Game.Tests
{
    public class LevelUpTests : SceneTest
    {
        static TeamUnitBuffPresetService Presets => TeamUnitBuffPresetService.I;
        /// <summary>
        /// Lists the SystemId of each preset the team holds, in the order it was taken.
        /// </summary>
        static List<string> Ids(PlayerTeam team) => Presets.GetTeamSelectedBuffs(team).Select(p => p.SystemId).ToList();
        /// <summary>
        /// Sorting by instance id gives the same card order on every call, so an index means the
        /// same card in each assertion.
        /// </summary>
        static UIRandBuffSelectionButton[] Cards() => Object.FindObjectsByType<UIRandBuffSelectionButton>(FindObjectsSortMode.InstanceID);

        /// <summary>
        /// Holds the key down for one frame, lets it go, then runs the given frames so the panel
        /// can animate before the next check.
        /// </summary>
        internal static void Press(Key key, int frames = 1)
        {
            Keyboard.current.Press(key);
            Engine.Step();
            Keyboard.current.Release(key);
            Engine.RunFrames(frames);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void ExperienceRaisesTheTeamsLevelAtSevenTimesTheLevel(int clients)
        {
            MatchFixture.StartMatch(clients);
            // With one client the local hero is Player1, with two the guest's team Player2 is
            // tested, and the other team must stay at level 1.
            PlayerTeam team = clients == 1 ? PlayerTeam.Player1 : PlayerTeam.Player2;
            var levels = new List<int>();
            PlayerGameDataManager data = PlayerGameDataManager.I;
            data.OnLevelUp += (t, level) => { if (t == team) levels.Add(level); };
            var changes = new List<(int, float)>();
            data.OnExperienceChanged += (t, level, xp) => { if (t == team) changes.Add((level, xp)); };

            // Each level needs seven times the current level: 26 xp covers 7 for level 2 and 14
            // for level 3, leaving 5 at level 3. AddLevel then moves to level 4 and keeps those 5
            // xp.
            data.AddExperience(team, 7 + 14 + 5);
            data.AddLevel(team);

            Assert.Equal(new[] { 2, 3, 4 }, levels);
            Assert.Equal(new[] { (3, 5f), (4, 5f) }, changes); // once per grant, after its levels
            Assert.Equal(4, data.GetPlayerLevel(team));
            Assert.Equal(5f, data.GetPlayerExperience(team));
            Assert.Equal(1, data.GetPlayerLevel(clients == 1 ? PlayerTeam.Player2 : PlayerTeam.Player1));
        }

        [Fact]
        public void APresetIsSyncedAndAppliedToTheTeamsHeroesAlsoWhenTheyJoinLater()
        {
            var heroes = MatchFixture.StartMatch(clients: 1);
            var changes = new List<PlayerTeam>();
            // The handler is static, so the finally block removes it even when an assertion fails.
            System.Action<PlayerTeam, IReadOnlyList<TeamUnitBuffPreset>> onChange = (t, _) => changes.Add(t);
            TeamUnitBuffPresetService.OnTeamBuffsChanged += onChange;
            try
            {
                Assert.Equal(new[] { "Unlock_Sword" }, Ids(PlayerTeam.Player1)); // the faction's starting weapon
                float health = heroes[0].Stats.MaxHealth;

                Presets.ApplyPresetForTeamServerRpc(PlayerTeam.Player1, "Buff_Health", TeamUnitBuffPreset.Rarity.Rare, "");
                // Player2's Legendary preset is applied before its hero exists; it must be applied
                // when that hero joins.
                Presets.ApplyPresetForTeamServerRpc(PlayerTeam.Player2, "Buff_Health", TeamUnitBuffPreset.Rarity.Legendary, "");
                Assert.Equal(health + 14f, heroes[0].Stats.MaxHealth, 3); // 10 × Rare 1.4
                Assert.Equal(TeamUnitBuffPreset.Rarity.Rare, Presets.GetTeamSelectedBuffsSnapshot(PlayerTeam.Player1)[1].rarity);
                // One change event per call, in call order, for both teams.
                Assert.Equal(new[] { PlayerTeam.Player1, PlayerTeam.Player2 }, changes);

                Unity.Netcode.NetworkManager.Singleton.ConnectClient();
                Engine.RunFrames(5);
                // After the second client joins, its hero gets the Legendary bonus of 20 health,
                // twice the base 10.
                Assert.Equal(health + 20f, PlayerGameDataManager.I.GetTeamHeroUnit(PlayerTeam.Player2).Stats.MaxHealth, 3);
                Assert.Empty(Engine.Exceptions);
            }
            finally { TeamUnitBuffPresetService.OnTeamBuffsChanged -= onChange; }
        }

        [Fact]
        public void AGuestsPresetAndBonusSlotRpcsCountOnlyForItsOwnTeam()
        {
            MatchFixture.StartMatch(clients: 2);
            Unity.Netcode.NetworkManager nm = Unity.Netcode.NetworkManager.Singleton;
            // The guest is the first connected client that is not the server.
            ulong guest = nm.ConnectedClientsIds.First(id => id != Unity.Netcode.NetworkManager.ServerClientId);
            List<string> hosts = Ids(PlayerTeam.Player1);

            foreach (PlayerTeam team in new[] { PlayerTeam.Player1, PlayerTeam.Player2 })
            {
                // The guest sends a preset and bonus flags for both teams; only the requests for
                // its own Player2 take effect.
                nm.ReceiveServerRpc(guest, Presets, "ApplyPresetForTeamServerRpc", team, "Buff_Health", TeamUnitBuffPreset.Rarity.Legendary, "");
                nm.ReceiveServerRpc(guest, Presets, "RegisterBonusFlagsServerRpc", team, (byte)2, (byte)2);
            }

            Assert.Equal(hosts, Ids(PlayerTeam.Player1));
            // Player1's list and slot count are unchanged, which shows the guest's request for the
            // host's team was dropped.
            Assert.Equal(0, Presets.GetWeaponBonusSlotCount(PlayerTeam.Player1));
            Assert.Contains("Buff_Health", Ids(PlayerTeam.Player2));
            Assert.Equal(2, Presets.GetWeaponBonusSlotCount(PlayerTeam.Player2));
        }

        [Fact]
        public void CardsLeaveOutBannedPresetsAndWeaponsTheTeamAlreadyHas()
        {
            MatchFixture.StartMatch(clients: 1);
            Presets.AddSessionBan("Buff_Health");
            Presets.AddSessionBan("Buff_Speed");

            // The draw is random, so it is repeated ten times. With two presets banned and the
            // team's sword excluded, each draw gives two or three cards from the remaining set.
            for (int i = 0; i < 10; i++)
            {
                var cards = Presets.GenerateRandomPresetsForTeam(PlayerTeam.Player1, 3).Select(s => s.preset.SystemId).ToList();
                Assert.InRange(cards.Count, 2, 3);
                Assert.Subset(new HashSet<string> { "Buff_Armor", "Buff_Luck", "WeaponStats_Sword" }, cards.ToHashSet());
            }
            // The starting weapon is refused for Player1, which already holds it, and allowed for
            // Player2.
            Assert.False(Presets.IsBuffCanBeApplied(PlayerTeam.Player1, GameAssets.Current.StartingWeapon));
            Assert.True(Presets.IsBuffCanBeApplied(PlayerTeam.Player2, GameAssets.Current.StartingWeapon));
        }

        [Fact]
        public void TheHerosLuckMakesTheCardsRarer()
        {
            var hero = MatchFixture.StartMatch(clients: 1)[0];
            // Taking each buff once at Common makes the later cards for them roll a rarity.
            foreach (string id in new[] { "Buff_Health", "Buff_Speed", "Buff_Armor", "Buff_Luck" }) // taken once: later cards roll a rarity
                Presets.ApplyPresetForTeamServerRpc(PlayerTeam.Player1, id, TeamUnitBuffPreset.Rarity.Common, "");
            // Averages the share of Epic and Legendary over 600 cards, 200 draws of three.
            double RareShare() => Enumerable.Range(0, 200).SelectMany(_ => Presets.GenerateRandomPresetsForTeam(PlayerTeam.Player1, 3))
                .Average(c => c.rarity == TeamUnitBuffPreset.Rarity.Epic || c.rarity == TeamUnitBuffPreset.Rarity.Legendary ? 1.0 : 0.0);

            Assert.InRange(RareShare(), 0.0, 0.15); // Epic and Legendary weigh 8 of 100
            hero.Stats.AddStatModifier(StatType.Luck, new StatModifier(1000f, StatModType.Flat));
            // A flat 1000 luck moves the weights so that the rare share rises to a range well
            // above the first one.
            Assert.InRange(RareShare(), 0.25, 0.5); // with luck 18 of 51.6
        }

        [Fact]
        public void RemovingAPresetKeepsTheLaterRaritiesInStep()
        {
            MatchFixture.StartMatch(clients: 1);
            Presets.ApplyPresetForTeamServerRpc(PlayerTeam.Player1, "Buff_Armor", TeamUnitBuffPreset.Rarity.Epic, "");
            Presets.ApplyPresetForTeamServerRpc(PlayerTeam.Player1, "Buff_Luck", TeamUnitBuffPreset.Rarity.Legendary, "");
            WeaponStatsModule sword = MatchFixture.Heroes()[0].GetComponent<WeaponControlModule>().GetWeaponStatsModule(WeaponType.Sword);
            float damage = sword.Damage;
            // The last argument carries the card's encoded weapon mods, kept with the preset in
            // the snapshot.
            Presets.ApplyPresetForTeamServerRpc(PlayerTeam.Player1, "WeaponStats_Sword", TeamUnitBuffPreset.Rarity.Rare, "1:3"); // the card's rolled mods: +3 damage
            Assert.Equal(damage + 3f, sword.Damage, 3);

            // Removing the first entry shifts the rest of the list; the checks below show each
            // later preset keeps its own rarity and mods.
            Presets.RemoveBuff(PlayerTeam.Player1, GameAssets.Current.StartingWeapon);

            var snapshot = Presets.GetTeamSelectedBuffsSnapshot(PlayerTeam.Player1);
            Assert.Equal(new[] { "Buff_Armor", "Buff_Luck", "WeaponStats_Sword" }, snapshot.Select(s => s.preset.SystemId));
            Assert.Equal(new[] { TeamUnitBuffPreset.Rarity.Epic, TeamUnitBuffPreset.Rarity.Legendary, TeamUnitBuffPreset.Rarity.Rare }, snapshot.Select(s => s.rarity));
            Assert.Equal(new[] { "", "", "1:3" }, snapshot.Select(s => s.encodedWeaponMods));
        }

        [Fact]
        public void ALevelUpShowsThreeCardsAndKeyOnePicksTheFirst()
        {
            MatchFixture.StartMatch(clients: 1);
            // Seven experience is exactly one level, so one set of cards comes up; 40 frames let
            // the panel open.
            PlayerGameDataManager.I.AddExperience(PlayerTeam.Player1, 7);
            Engine.RunFrames(40);

            var cards = Cards();
            Assert.True(UIRandBuffSelectionPanel.IsBuffPanelActive);
            Assert.Equal(3, cards.Length);
            Assert.Equal(0f, Time.timeScale); // single player: paused while choosing
            Assert.Contains(cards, c => c.GetComponentsInChildren<UIRanBuffCardDescription>().Any()); // current → projected values

            Gamepad pad = InputSystem.AddDevice<Gamepad>(); // a pad selects the first card, its bumpers walk through them
            // The pad first selects the first card; one right bumper press moves the selection to
            // the second.
            pad.rightShoulder.Press();
            Engine.Step();
            pad.rightShoulder.Release();
            Assert.Same(cards[1].gameObject, UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject);

            string first = cards[0].preset.SystemId;
            // Key 1 takes the first card whatever is selected; 30 frames let the panel close and
            // time resume.
            Press(Key.Digit1, 30);

            Assert.Contains(first, Ids(PlayerTeam.Player1));
            Assert.False(UIRandBuffSelectionPanel.IsBuffPanelActive);
            Assert.Equal(1f, Time.timeScale);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void BonusRpcsOfTheLocalTeamAddRerollsSkipsAndBansThatTabAndKeysFourAndFiveSpend()
        {
            MatchFixture.StartMatch(clients: 1);
            UIRandBuffSelectionPanel panel = UIManager.I.randBuffSelectionPanel;
            GameObject reroll = panel.transform.Find("Reroll").gameObject, skip = panel.transform.Find("Skip").gameObject, ban = panel.transform.Find("Ban").gameObject;
            // 42 xp is three levels (7 + 14 + 21), so three sets of cards are waiting in line.
            PlayerGameDataManager.I.AddExperience(PlayerTeam.Player1, 7 + 14 + 21);
            Engine.RunFrames(40);
            Assert.False(reroll.activeSelf || skip.activeSelf || ban.activeSelf); // no bonus levels bought

            // Bonuses sent for another team are ignored: the 5 rerolls for Player2 do not add to
            // the local count.
            panel.AddRerollClientRpc(PlayerTeam.Player2, 5); // another team's bonus
            panel.AddRerollClientRpc(PlayerTeam.Player1, 1);
            panel.AddSkipClientRpc(PlayerTeam.Player1, 1);
            panel.AddBanClientRpc(PlayerTeam.Player1, 1);
            Assert.True(reroll.activeSelf && skip.activeSelf && ban.activeSelf);

            Press(Key.Tab);
            // Tab spends the one reroll and hides its button; had Player2's five counted, it would
            // still show. The rerolled panel again has three cards.
            Assert.False(reroll.activeSelf);
            Assert.Equal(3, Cards().Length);

            // Key 4 skips this level without taking a card, and the next level's three cards
            // appear.
            Press(Key.Digit4, 30); // skip this level's cards
            Assert.Equal(new[] { "Unlock_Sword" }, Ids(PlayerTeam.Player1));
            Assert.Equal(3, Cards().Length);

            // Key 5 turns on ban mode, so the next key bans that card for the session instead of
            // taking it, and spends the one ban.
            Press(Key.Digit5); // ban mode, then the first card is banned for the session instead of taken
            string banned = Cards()[0].preset.SystemId;
            Press(Key.Digit1, 30);
            Assert.True(Presets.IsSessionBanned(banned));
            Assert.Equal(new[] { "Unlock_Sword" }, Ids(PlayerTeam.Player1));
            Assert.False(ban.activeSelf);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void BoughtBonusesGiveTheCardsRerollsAndTheTeamAWeaponSlotAndAClickedCardIsTaken()
        {
            MatchFixture.Host();
            // The bonus levels are set before the map loads, so the match reads them when it
            // starts.
            LocalBonusRepository.I.SetLevel("Bonus_Reroll", 1);
            LocalBonusRepository.I.SetLevel("Bonus_WeaponSlot", 1);
            MatchFixture.LoadMornfall();
            MatchFixture.RunUntilRegistered();

            // weapon unlocks: the sword and two more fill the 2 + 1 slots, a fourth is left out
            var unlocks = new[] { WeaponType.Bow, WeaponType.Dagger, WeaponType.Trident }.Select(w => Engine.CreateAsset<TeamUnitWeaponUnlockPreset>("Unlock_" + w,
                p => { p.SetField("systemId", "Unlock_" + w).SetField("_isHeroicBuff", true); p.weaponToUnlock = w;
                    p.passiveAbilities = new PassiveAbilityDefinition[0]; p.onHitEffects = new WeaponOnHitEffect[0]; })).ToList();
            GameAssets.Current.Buffs.presets.AddRange(unlocks);
            Presets.ApplyPresetForTeamServerRpc(PlayerTeam.Player1, "Unlock_Bow", TeamUnitBuffPreset.Rarity.Common, "");
            // The sword and Bow fill two of the three slots, so Dagger can still be added; after
            // Dagger, Trident cannot.
            Assert.True(Presets.IsBuffCanBeApplied(PlayerTeam.Player1, unlocks[1]));
            Presets.ApplyPresetForTeamServerRpc(PlayerTeam.Player1, "Unlock_Dagger", TeamUnitBuffPreset.Rarity.Common, "");
            Assert.False(Presets.IsBuffCanBeApplied(PlayerTeam.Player1, unlocks[2]));
            // The test assets are taken out of the buff list so they cannot show up on the cards
            // rolled below.
            GameAssets.Current.Buffs.presets.RemoveAll(unlocks.Contains);

            UIRandBuffSelectionPanel panel = UIManager.I.randBuffSelectionPanel;
            GameObject reroll = panel.transform.Find("Reroll").gameObject;
            PlayerGameDataManager.I.AddExperience(PlayerTeam.Player1, 7);
            Engine.RunFrames(40);
            // The bought reroll shows its button, and with no skip bought the skip button stays
            // hidden.
            Assert.True(reroll.activeSelf && !panel.transform.Find("Skip").gameObject.activeSelf);
            reroll.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Assert.False(reroll.activeSelf); // the one bought reroll is spent
            Engine.RunFrames(40);

            // The second card is clicked through its Button's onClick, as a mouse click would.
            UIRandBuffSelectionButton card = Cards()[1];
            card.GetComponent<UnityEngine.UI.Button>().onClick.Invoke(); // a mouse click
            Engine.RunFrames(30);
            Assert.Contains(card.preset.SystemId, Ids(PlayerTeam.Player1));
            Assert.False(UIRandBuffSelectionPanel.IsBuffPanelActive);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void AChestOfTheLocalTeamSpinsAnUnlockedItemAndAppliesItWhileTheClockWaits()
        {
            MatchFixture.StartMatch(clients: 1);
            // A chest for another team does nothing on the local client.
            BuffChest.ChestActivated(PlayerTeam.Player2);
            Assert.False(RandomItemPanel.IsSpinnerActive);

            BuffChest.ChestActivated(PlayerTeam.Player1);
            Assert.True(RandomItemPanel.IsSpinnerActive);
            // While the spinner runs, the session timer stops and time is paused.
            Assert.False(SessionTimerService.I.IsRunning);
            Assert.Equal(0f, Time.timeScale);
            Engine.Step();
            CanvasGroup[] cards = Object.FindAnyObjectByType<SiegeOfSundown.UI.SlotSpinner>().GetComponentsInChildren<CanvasGroup>();
            Assert.NotEmpty(cards);
            Assert.All(cards, card => Assert.Equal(1f, card.alpha)); // the spin is seen from its first frame
            // 249 more frames let the spin end, apply its item and restart the timer.
            Engine.RunFrames(249);

            Assert.False(RandomItemPanel.IsSpinnerActive);
            Assert.True(SessionTimerService.I.IsRunning);
            // Exactly one item preset was added to the team.
            Assert.Single(Presets.GetTeamSelectedBuffs(PlayerTeam.Player1).OfType<ItemBuffPreset>());
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void TheItemsHudShowsEachItemOnceWithItsCountAndRarityColour()
        {
            MatchFixture.StartMatch(clients: 1);
            // The same uncommon item taken twice is shown as one icon with a count.
            foreach (string id in new[] { "Item_Uncommon", "Item_Legendary", "Item_Uncommon" })
                Presets.ApplyPresetForTeamServerRpc(PlayerTeam.Player1, id, TeamUnitBuffPreset.Rarity.Common, "");
            Engine.Step();

            var icons = Object.FindAnyObjectByType<UIItemsPanel>().GetComponentsInChildren<UIItemIcon>();
            Assert.Equal(2, icons.Length);
            // Icons follow the order of first pickup, so the uncommon item comes first with "x2",
            // coloured gray, and the legendary comes second, coloured yellow.
            Assert.Equal("x2", icons[0].GetComponentsInChildren<TMPro.TextMeshProUGUI>()[0].text);
            Assert.Equal(Color.gray, icons[0].transform.Find("Background").GetComponent<UnityEngine.UI.Image>().color);
            Assert.Equal(Color.yellow, icons[1].transform.Find("Background").GetComponent<UnityEngine.UI.Image>().color);
        }
    }
}
