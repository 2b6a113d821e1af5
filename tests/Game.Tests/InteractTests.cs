/*
 * Drives a scene match frame by frame through simulated input, teleports and server RPCs, then
 * checks the interactable sites, the respawn timer and the resurrection totem. Heroes come from
 * MatchFixture, and time passes only through Engine.Step and Engine.RunFrames, so frame counts
 * stand in for seconds. Static QuestEventBus handlers are added and removed inside one test, so
 * that test's counts are not carried into the others. The RPC tests use ReceiveServerRpc with
 * sender id 1 to act as the guest client, so the team argument can be checked against the sender's
 * own team.
 */
using System.Collections.Generic;
using System.Linq;
using FMODUnity;
using MoreMountains.Feedbacks;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class InteractTests : SceneTest
    {
        /// <summary>
        /// GameObject.Find returns null for a missing name, so a renamed scene object fails here
        /// with a NullReferenceException rather than at the assertion.
        /// </summary>
        static PlayerInteractable Site(string name) => GameObject.Find(name).GetComponent<PlayerInteractable>();

        /// <summary>
        /// Teleport on the kinematic controller places the hero at once, so the next frame's focus
        /// search already sees the new position.
        /// </summary>
        static void MoveTo(Unit hero, Vector3 position) => hero.GetComponent<FreeLookKinematicController>().Teleport(position);

        /// <summary>
        /// Holds the key down across one frame and then up across the next, so the input system
        /// sees both the press and the release.
        /// </summary>
        static void PressInteract()
        {
            Keyboard.current.Press(Key.E);
            Engine.Step();
            Keyboard.current.Release(Key.E);
            Engine.Step();
        }

        /// <summary>
        /// Counts the children of the scene's Map object; the tests compare this count before and
        /// after an activation to see icons added or removed.
        /// </summary>
        static int MinimapIcons => GameObject.Find("Map").transform.childCount;

        [Fact]
        public void StandingByTheBellFocusesItFillsBothHoldsAndRingsTheBellOnce()
        {
            Unit hero = MatchFixture.StartMatch()[0];
            // Setting the chance to 1 makes the ringer's voice line play every time, so the
            // one-shot assertion below does not depend on a random roll.
            hero.GetComponent<VoiceModule>().PlayChance = 1f;
            PlayerInteractable bell = Site("CursedBell"), shrine = Site("BuffShrine");
            // The handler counts OnBellRung events; it is removed right after the frames run,
            // before any assertion can throw, so no handler is left behind for other tests.
            int rung = 0;
            System.Action ring = () => rung++;
            QuestEventBus.OnBellRung += ring;

            // This point is in range of both the bell and the buff shrine, so both holds fill
            // together but only the bell gets focus and a highlight.
            MoveTo(hero, new Vector3(21.5f, 0f, 20f));
            Engine.RunFrames(26);
            Assert.Same(bell, hero.PlayerInteract.CurrentInteractable);
            Assert.True(bell.GetComponent<ObjectHighlighter>().IsHighlighted);
            // After 26 frames the bell is halfway and the shrine a quarter of the way, so the
            // shrine's hold runs at half the bell's rate; 27 more frames finish the bell.
            Assert.Equal(0.5f, bell.holdProgress01, 2);
            Assert.Equal(0.25f, shrine.holdProgress01, 2);
            Engine.RunFrames(27);
            QuestEventBus.OnBellRung -= ring;

            Assert.Equal(1, rung);
            Assert.False(bell.isEnabled);
            Assert.True(GameObject.Find("RingFeedback").GetComponent<MMF_Player>().IsPlaying);
            Assert.Contains("event:/World/DifficultyBell", RuntimeManager.PlayedOneShots);
            Assert.Contains("event:/VO/en/BellUsage", RuntimeManager.PlayedOneShots); // the ringer's voice line
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void ABellLockedByAnotherPlayerIsLeftToItUntilItLetsGo()
        {
            List<Unit> heroes = MatchFixture.StartMatch(2);
            PlayerInteractable bell = Site("CursedBell");
            // The lock is taken directly through TryLock, so the teammate holds it without
            // standing at the bell.
            Assert.True(bell.TryLock(heroes[1].PlayerInteract));   // the teammate's hold began first
            MoveTo(heroes[0], new Vector3(21.5f, 0f, 20f));
            Engine.RunFrames(26);
            Assert.NotSame(bell, heroes[0].PlayerInteract.CurrentInteractable);
            // While another player holds the lock, the hero neither focuses the bell nor adds
            // progress, so the progress stays at exactly zero.
            Assert.Equal(0f, bell.holdProgress01);

            bell.Unlock(heroes[1].PlayerInteract);
            Engine.RunFrames(26);
            // Once unlocked, the hero's own hold takes the lock, and the next 26 frames bring it
            // to half, the same rate as in the first test.
            Assert.Same(heroes[0].PlayerInteract, bell.LockOwner);   // now held by the hero standing there
            Assert.Equal(0.5f, bell.holdProgress01, 1);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void FocusShowsTheSpotsCostPanelThenTheBellsHoldInItsProductionPanel()
        {
            Unit hero = MatchFixture.StartMatch()[0];
            MoveTo(hero, new Vector3(0f, 0f, 20f)); // the team's large building spot
            Engine.RunFrames(2);
            UICostPanel cost = Object.FindAnyObjectByType<UICostPanel>();
            // The cost panel text for the building spot is read two frames after the teleport, one
            // frame for focus and one for the UI to refresh.
            Assert.Equal("10", cost.transform.Find("Cost").GetComponent<TextMeshProUGUI>().text);

            MoveTo(hero, new Vector3(21.5f, 0f, 20f));
            Engine.RunFrames(26);
            // Either a destroyed panel or an inactive one passes, since Unity's overloaded ==
            // treats a destroyed object as null.
            Assert.True(cost == null || !cost.gameObject.activeSelf);
            Image fill = Object.FindAnyObjectByType<UIProductionPanel>().transform.Find("Fill").GetComponent<Image>();
            // The production panel shows the bell's hold, so after the same 26 frames its fill is
            // about half.
            Assert.Equal(0.5f, fill.fillAmount, 1);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void TheBuffShrinesHoldSoundFollowsTheHoldAndItsActivationLoopsAndDropsTheIcon()
        {
            Unit hero = MatchFixture.StartMatch()[0];
            int icons = MinimapIcons;
            MoveTo(hero, new Vector3(26f, 0f, 20f));
            Engine.RunFrames(10);
            // The fill sound plays only while the hold advances; stepping out to z = 30 stops it
            // within two frames.
            Assert.True(RuntimeManager.IsPlaying("event:/World/ShrineFill"));

            MoveTo(hero, new Vector3(26f, 0f, 30f));
            Engine.RunFrames(2);
            Assert.False(RuntimeManager.IsPlaying("event:/World/ShrineFill"));

            MoveTo(hero, new Vector3(26f, 0f, 20f));
            // Coming back starts the hold again, and 105 frames are enough to complete the
            // activation.
            Engine.RunFrames(105);
            Assert.True(RuntimeManager.IsPlaying("event:/World/ShrineLoop"));
            Assert.True(GameObject.Find("Feel_Activate_VFX").GetComponent<MMF_Player>().IsPlaying);
            // Activation removes the shrine's own minimap icon, one fewer than the count taken at
            // the start.
            Assert.Equal(icons - 1, MinimapIcons);
        }

        [Fact]
        public void TheGreedShrineTakesRisingGoldUntilBothChestsAreGranted()
        {
            Unit hero = MatchFixture.StartMatch(2)[0];
            PlayerInteractable greed = Site("GreedShrine");
            MoveTo(hero, new Vector3(-20f, 0f, 18f));
            Engine.RunFrames(2);
            // Two frames let the hero focus the greed shrine before the host presses Interact.
            float coins = PlayerCoinCounter.I.GetCoins(hero.Team);
            PressInteract();
            Assert.Equal(30, greed.cost);
            // Player1's press neither spends coins nor raises the cost, which stays at its
            // starting 30.
            Assert.Equal(coins, PlayerCoinCounter.I.GetCoins(hero.Team));

            // The second player, rich, presses Interact there: its client sends the request.
            PlayerCoinCounter.I.AddCoins(PlayerTeam.Player2, 1000f);
            float richCoins = PlayerCoinCounter.I.GetCoins(PlayerTeam.Player2);
            int grants = 0, paid = 0, uses = 0, icons = MinimapIcons;
            System.Action fox = () => grants++;
            QuestEventBus.OnFoxUsed += fox;
            // Each accepted request charges the current cost and raises it to the ceiling of four
            // thirds: 30, 40, 54, 72, 96 and so on. The loop stops when the shrine disables itself
            // or after 30 requests.
            for (int i = 0; i < 30 && greed.isEnabled; i++)
            {
                int cost = greed.cost;
                NetworkManager.Singleton.ReceiveServerRpc(1, greed, "RequestInteractRpc", PlayerTeam.Player2);
                paid += cost;
                uses++;
                Assert.Equal(Mathf.CeilToInt(cost * 4f / 3f), greed.cost);
            }
            QuestEventBus.OnFoxUsed -= fox;

            // Only two requests grant a chest, while every request pays; the loop's paid sum must
            // match the coins that left Player2 exactly.
            Assert.Equal(2, grants);
            Assert.Equal(richCoins - paid, PlayerCoinCounter.I.GetCoins(PlayerTeam.Player2));
            Engine.Step();
            // One frame after the last request, the two chests' icons are in the count and the
            // shrine's is gone.
            Assert.Equal(icons + 2 - 1, MinimapIcons);   // the two chests' icons in, the shrine's out
            Assert.Equal(2, RuntimeManager.PlayedOneShots.Count(e => e == "event:/World/GreedShrineSuccess"));
            // Each request that grants no chest plays the fail sound, so fails are all uses but
            // the two grants.
            Assert.Equal(uses - 2, RuntimeManager.PlayedOneShots.Count(e => e == "event:/World/GreedShrineFail"));
            NetworkObject[] spawned = Object.FindObjectsByType<NetworkObject>(FindObjectsSortMode.None);
            // Exactly one network object sits on each of the two chest spawn points, so no chest
            // spawns twice.
            foreach (Vector3 point in new[] { new Vector3(-23f, 0f, 20f), new Vector3(-17f, 0f, 20f) })
                Assert.Single(spawned, n => n.transform.position == point);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void AGuestsInteractRequestSpendsOnlyItsOwnTeamsGoldAndNoneOnceTheShrineIsDisabled()
        {
            MatchFixture.StartMatch(2);
            PlayerInteractable greed = Site("GreedShrine");
            PlayerCoinCounter.I.AddCoins(PlayerTeam.Player1, 100f);
            PlayerCoinCounter.I.AddCoins(PlayerTeam.Player2, 100f);
            float hostCoins = PlayerCoinCounter.I.GetCoins(PlayerTeam.Player1), guestCoins = PlayerCoinCounter.I.GetCoins(PlayerTeam.Player2);

            // Client 1 asking on behalf of Player1 is turned away: no coins move and the cost is
            // still 30.
            NetworkManager.Singleton.ReceiveServerRpc(1, greed, "RequestInteractRpc", PlayerTeam.Player1);
            Assert.Equal(hostCoins, PlayerCoinCounter.I.GetCoins(PlayerTeam.Player1));
            Assert.Equal(30, greed.cost);

            greed.SetEnabled(false);
            // A disabled shrine refuses even the sender's own team, so the guest keeps its coins
            // and the cost does not rise.
            NetworkManager.Singleton.ReceiveServerRpc(1, greed, "RequestInteractRpc", PlayerTeam.Player2);
            Assert.Equal(guestCoins, PlayerCoinCounter.I.GetCoins(PlayerTeam.Player2));
            Assert.Equal(30, greed.cost);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void AGuestActivatesTheBuffShrineOnlyForItsOwnTeam()
        {
            MatchFixture.StartMatch(2);
            BuffShrine shrine = Object.FindAnyObjectByType<BuffShrine>();
            NetworkManager.Singleton.ReceiveServerRpc(1, shrine, "RequestActivateRpc", PlayerTeam.Player1);
            // The private network variables are read by reflection: a request for the other team
            // leaves the shrine unactivated, a request for the sender's own team activates it.
            Assert.False(shrine.Field<NetworkVariable<bool>>("_isActivated").Value);

            NetworkManager.Singleton.ReceiveServerRpc(1, shrine, "RequestActivateRpc", PlayerTeam.Player2);
            Assert.True(shrine.Field<NetworkVariable<bool>>("_isActivated").Value);
            Assert.Equal(PlayerTeam.Player2, shrine.Field<NetworkVariable<PlayerTeam>>("_activatedTeam").Value);
            Assert.Empty(Engine.Exceptions);
        }

        [Theory]
        [InlineData(false, 10f)]
        [InlineData(true, 3f)]
        public void ADeadHeroComesBackAfterItsRespawnTimeShownInTheWindowThenIsInvulnerableForAWhile(bool secondChance, float seconds)
        {
            List<Unit> heroes = MatchFixture.StartMatch(2);
            Unit hero = heroes[0];
            // The teammate is made invulnerable so the match goes on and no game over stops the
            // respawn.
            heroes[1].Damageable.IsInvulnerable = true;
            if (secondChance) PlayerRespawnManager.I.AddSecondChance(hero.Team, 1);
            hero.Damageable.TakeDirectDamage(10000f, null);
            // At 50 frames per second the run stops 5 frames short of the respawn time: 495 frames
            // for 10 s, or 145 frames for the 3 s a second chance gives.
            Engine.RunFrames(Mathf.RoundToInt(seconds * 50f) - 5);

            Assert.True(hero.IsDead);
            TextMeshProUGUI countdown = GameObject.Find("RespawnWindow").transform.Find("Countdown").GetComponent<TextMeshProUGUI>();
            // With 0.1 s left, the countdown shows one second rather than zero.
            Assert.Equal("Respawn in 00:01", countdown.text);
            Assert.True(GameObject.Find("DeathVolume").activeSelf);

            // Ten more frames pass the respawn time; the hero is alive, invulnerable, and the
            // window is destroyed.
            Engine.RunFrames(10);
            Assert.False(hero.IsDead);
            Assert.True(hero.Damageable.IsInvulnerable);
            Assert.Null(GameObject.Find("RespawnWindow"));
            // 110 frames, 2.2 s, are enough for the invulnerability after a respawn to end.
            Engine.RunFrames(110);
            Assert.False(hero.Damageable.IsInvulnerable);
        }

        [Fact]
        public void EachTeamDeathAddsFiveSecondsAndGameOverCancelsTheRespawn()
        {
            List<Unit> heroes = MatchFixture.StartMatch(2);
            heroes[0].Damageable.TakeDirectDamage(10000f, null);
            // The team's first death gives a 10 s respawn time; 620 frames (12.4 s) bring the hero
            // back before it dies a second time, which raises the time to 15 s.
            Assert.Equal(10f, PlayerRespawnManager.I.GetRespawnTime(heroes[0].Team));
            Engine.RunFrames(620);
            heroes[0].Damageable.TakeDirectDamage(10000f, null);
            Assert.Equal(15f, PlayerRespawnManager.I.GetRespawnTime(heroes[0].Team));

            heroes[1].Damageable.TakeDirectDamage(10000f, null);
            // With both heroes dead, 800 frames (16 s) are more than the 15 s respawn, yet the
            // hero stays dead because the game over came first.
            Engine.RunFrames(800);
            Assert.True(GameFlowManager.I.GameOverExecuted);
            Assert.True(heroes[0].IsDead);
        }

        [Fact]
        public void ATeammatePressingInteractAtTheTotemResurrectsItsOwnerAtOnce()
        {
            List<Unit> heroes = MatchFixture.StartMatch(2);
            Unit dead = heroes[1];
            dead.Damageable.TakeDirectDamage(10000f, null);
            Engine.Step();
            InteractableResurrection totem = Object.FindAnyObjectByType<InteractableResurrection>();
            // The totem appears one frame after the death, where the dead hero fell.
            Assert.Equal(dead.transform.position, totem.transform.position);

            // One unit away puts the living teammate in range of the totem for the Interact press.
            MoveTo(heroes[0], totem.transform.position + Vector3.forward);
            Engine.Step();
            PressInteract();

            // A single press brings the owner back at once and hides the totem without any hold
            // time.
            Assert.False(dead.IsDead);
            Assert.False(totem.gameObject.activeSelf);
            Assert.NotNull(GameObject.Find("ResurrectionVFX(Clone)"));
        }

        [Fact]
        public void TheTotemVanishesWhenItsOwnerRespawns()
        {
            List<Unit> heroes = MatchFixture.StartMatch(2);
            // The host cannot die, so only the second hero's ordinary respawn is tested.
            heroes[0].Damageable.IsInvulnerable = true;
            heroes[1].Damageable.TakeDirectDamage(10000f, null);
            Engine.Step();
            InteractableResurrection totem = Object.FindAnyObjectByType<InteractableResurrection>();
            // 505 frames are just over the 10 s respawn at 50 frames per second; the totem is
            // hidden once its owner is back.
            Engine.RunFrames(505);
            Assert.False(heroes[1].IsDead);
            Assert.False(totem.gameObject.activeSelf);
        }
    }
}
