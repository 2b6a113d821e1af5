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
    public class LobbyChoicesTests : SceneTest
    {
        public LobbyChoicesTests() => Engine.Boot(typeof(ServiceLocator).Assembly);

        private static LobbyHeroItemUI[] OpenHeroGrid()
        {
            PassTitle();
            Click("Play");
            Engine.RunFrames(2);
            return Obj("FactionGrid").GetComponentsInChildren<LobbyHeroItemUI>();
        }

        private static LobbyPlayerFactionData Host() => LobbyFactionManager.I.PlayerFactions.First(p => p.ClientId == 0);
        private static bool Mark(LobbyHeroItemUI button, string mark) => button.transform.Find(mark).gameObject.activeSelf;

        [Fact]
        public void FactionButtonAndSkinButtonChangeTheReplicatedChoiceThePrefsTheMarksAndTheHeroModel()
        {
            LobbyHeroItemUI[] buttons = OpenHeroGrid();
            NetworkManager.Singleton.ConnectClient(Payload(76561198000000002UL, 1, 0));
            Assert.Equal(2, buttons.Length);

            buttons[1].SelectableButton.onClick.Invoke();
            Click("NextSkin");
            Engine.Step();
            Assert.Equal((1, 1), (Host().FactionIndex, Host().SkinIndex));
            Assert.Equal(("ranger", 1, 1), (LocalFactionPrefs.LoadId(), LocalFactionPrefs.LoadIndex(), LocalFactionPrefs.LoadSkinIndex()));
            Assert.True(Mark(buttons[1], "Local") && Mark(buttons[1], "Second") && !Mark(buttons[0], "Local"));
            GameObject hero = NetworkManager.Singleton.SpawnManager.SpawnedObjects[Host().NetworkObjectId].gameObject;
            Assert.True(hero.GetComponent<HeroVisualHandler>().HasVisual);
            Assert.Empty(Engine.Exceptions);
        }

        [Theory]
        [InlineData(false, 1)]
        [InlineData(true, 0)]
        public void SkinCycleGivesTheDefaultSkinInDemo(bool demo, int expectedSkin)
        {
            GameAssets.Current.DemoConfig.isDemoMode = demo;
            Load(Scenes.Lobby);
            LobbyFactionManager.I.CycleSkin(0, 1);
            Assert.Equal(expectedSkin, Host().SkinIndex);
            Assert.Equal(expectedSkin, LocalFactionPrefs.LoadSkinIndex());
        }

        [Fact]
        public void LobbyStartHandsTeamFactionSkinAndNameToTheMatchFactionManager()
        {
            OpenHeroGrid()[1].SelectableButton.onClick.Invoke();
            Click("NextSkin");
            Heathen.SteamworksIntegration.StandIn.SteamStandIn.User(76561198000000002UL, "Guest");
            NetworkManager.Singleton.ConnectClient(Payload(76561198000000002UL, 0, 0));
            Click("InstantStart");
            for (int i = 0; i < 200 && SceneManager.GetActiveScene().name != Scenes.Mornfall; i++) Engine.Step();
            Assert.Equal(Scenes.Mornfall, SceneManager.GetActiveScene().name);

            LobbySessionData.PlayerEntry guest = GameAssets.Current.SessionData.GetByTeam(PlayerTeam.Player2);
            Assert.Equal(("knight", "knight", "Guest"), (guest.FactionId, guest.SkinId, guest.SteamName));
            Assert.Equal("ranger", FactionManager.I.GetTeamFaction(PlayerTeam.Player1).factionId);
            Assert.Equal("ranger_winter", FactionManager.I.GetTeamSkin(PlayerTeam.Player1).skinId);
            Assert.Equal("knight", FactionManager.I.GetTeamFaction(PlayerTeam.Player2).factionId);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void MapSelectorSetsTheSelectedMapItsImageAndName()
        {
            OpenHeroGrid();
            LobbySceneSelector.I.SetSelectedMap(null);
            Click("NextMap");
            Assert.Equal("Mornfall", LobbySceneSelector.I.SelectedMapId);
            Assert.Equal("Map_Mornfall", Obj("MapSelection").GetComponent<Image>().sprite.name);
            Assert.Equal("Mornfall", Obj("MapName").GetComponent<TextMeshProUGUI>().text);
        }

        [Fact]
        public void PointerOverAFactionButtonShowsTheHeroPanel()
        {
            OpenHeroGrid()[0].GetComponent<UIFactionHover>().OnPointerEnter(new PointerEventData(EventSystem.current));

            Assert.True(Obj("HeroInfoPanel").activeSelf);
            string Text(string name) => Obj("HeroInfoPanel").transform.Find(name).GetComponent<TextMeshProUGUI>().text;
            Assert.Equal(("knight", "A sworn defender in heavy armour who holds the line.", "100", "4"),
                (Text("Name"), Text("Description"), Text("HP"), Text("Speed")));
            Assert.Equal("Icon_knight", Obj("HeroInfoPanel").GetComponent<Image>().sprite.name);
            Assert.Equal(GameAssets.Current.Faction.primaryAbility.displayName, Obj("Abilities").GetComponentInChildren<HeroAbilityItem>().GetComponent<TextMeshProUGUI>().text);
        }

        [Fact]
        public void ModifierClicksPickUpToTheLimitCountThemSendThemToTheLobbyAndHoverShowsTheInfo()
        {
            Load(Scenes.Lobby);
            LobbyManager.Instance.Authenticate("Player");
            LobbyManager.Instance.CreateLobby("Room", 2, false, LobbyManager.GameMode.Coop);
            Obj("ModificatorsGrid").GetComponent<LobbyModificatorsController>().SetField("maxSelected", 1);
            Obj("LobbyWindow").SetActive(true);
            Engine.Step();
            UILobbyModificator[] items = Obj("ModificatorsGrid").GetComponentsInChildren<UILobbyModificator>();
            Assert.Equal(new[] { "Sharpened Blades", "Iron Skin" }, items.Select(i => i.Label));

            items[0].GetComponent<Button>().onClick.Invoke();
            items[1].GetComponent<Button>().onClick.Invoke();
            Assert.True(items[0].Selected && !items[1].Selected);
            Assert.Equal("Выбрано: 1 / 1", Obj("Counter").GetComponent<TextMeshProUGUI>().text);
            Assert.Equal("Sharpened Blades", LobbyManager.Instance.GetJoinedLobby().Players[0].Data["SelectedMods"].Value);

            items[1].OnPointerEnter(new PointerEventData(EventSystem.current));
            Assert.Equal("Iron Skin", Obj("ModificatorInfoPanel").transform.Find("Title").GetComponent<TextMeshProUGUI>().text);
            Assert.Empty(Engine.Exceptions);
        }
    }
}
