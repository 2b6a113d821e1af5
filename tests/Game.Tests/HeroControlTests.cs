/*
 * Tests how player input drives the hero and other characters, and how the camera reacts.
 * Keyboard, mouse and gamepad state is set, frames are stepped, and then the kinematic motor's
 * velocity, the positions, the animator flags and the PlayerInputModule values are read. The tests
 * cover camera-relative walking, the control lock, rebinding and repeated jumps, sliding,
 * knockback, recovery from below the map, the top-down walker and runner, input blocking by UI
 * focus, press, hold and release frames, zoom limits, the overlay camera and jump pads. The
 * assertions rely on 50 frames being one second of game time, as the walker and stamina checks
 * show.
 */
using FMODUnity;
using KinematicCharacterController;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace Game.Tests
{
    public class HeroControlTests : SceneTest
    {
        /// <summary>
        /// The hero is made invulnerable so that damage dealt in the scene cannot change the
        /// movement checks.
        /// </summary>
        static Unit StartHero()
        {
            Unit hero = MatchFixture.StartMatch()[0];
            hero.Damageable.IsInvulnerable = true;
            return hero;
        }

        /// <summary>
        /// The key is held for exactly one Step. The release only takes effect on the next Step,
        /// which callers run themselves after Tap.
        /// </summary>
        static void Tap(Key key)
        {
            Keyboard.current.Press(key);
            Engine.Step();
            Keyboard.current.Release(key);
        }

        [Fact]
        public void TheHeroWalksCameraRelativeAtItsMovementSpeedUntilItsControlsAreLocked()
        {
            Unit hero = StartHero();
            // A yaw of 90° points the camera along +x, so W must move the hero along x and leave z
            // near 0.
            Camera.main.transform.rotation = Quaternion.Euler(45f, 90f, 0f);

            Keyboard.current.Press(Key.W);
            Engine.RunFrames(50);
            Vector3 walked = hero.transform.position;
            Assert.True(walked.x > 3f && Mathf.Abs(walked.z) < 0.01f, walked.ToString());
            Assert.Equal(hero.Stats.MovementSpeed, hero.GetComponent<FreeLookKinematicController>().CurrentSpeed, 1);
            Assert.True(hero.GetComponentInChildren<Animator>().GetBool("isMoving"));

            Keyboard.current.Release(Key.W);
            // The keyboard is released before the gamepad stick is pushed, so the second stretch
            // of movement comes from the stick alone.
            InputSystem.AddDevice<Gamepad>().leftStick.Set(Vector2.up);
            Engine.RunFrames(50);
            Assert.True(hero.transform.position.x - walked.x > 3f, hero.transform.position.ToString());

            // The first 20 frames after locking let the hero come to rest; during the next 20 it
            // must move less than 0.01.
            hero.GetComponent<KinematicPlayer>().SetLockState(true);
            Engine.RunFrames(20);
            Vector3 stopped = hero.transform.position;
            Engine.RunFrames(20);
            Assert.True((hero.transform.position - stopped).magnitude < 0.01f);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void TheHeroJumpsWithTheSavedJumpKey()
        {
            // The saved binding is written before the match starts, so it is in place when the
            // hero's input is set up; afterwards Space must not jump and F must.
            PlayerPrefs.SetString("settings_control_binding_control_jump", "<Keyboard>/f");
            Unit hero = StartHero();
            KinematicCharacterMotor motor = hero.GetComponent<KinematicCharacterMotor>();
            Tap(Key.Space);
            Engine.Step();
            Assert.True(motor.Velocity.y <= 0f);
            Tap(Key.F);
            Engine.Step();
            // Precision 0 compares the values rounded to whole numbers.
            Assert.Equal(hero.Stats.JumpHeight, motor.Velocity.y, 0);
        }

        [Fact]
        public void TheHeroJumpsAsOftenAsItsJumpsCountAndLandsWithDust()
        {
            Unit hero = StartHero();
            KinematicCharacterMotor motor = hero.GetComponent<KinematicCharacterMotor>();
            Animator animator = hero.GetComponentInChildren<Animator>();

            Tap(Key.Space);
            Engine.Step();
            Assert.Equal(hero.Stats.JumpHeight, motor.Velocity.y, 0);
            Engine.RunFrames(10);
            Assert.True(animator.GetBool("isJumping"));
            Tap(Key.Space);
            Engine.Step();
            // The second press starts another full jump, but the third must not add upward speed,
            // so the jumps count is two.
            Assert.Equal(hero.Stats.JumpHeight, motor.Velocity.y, 0);
            Engine.RunFrames(10);
            float falling = motor.Velocity.y;
            Tap(Key.Space);
            Engine.Step();
            Assert.True(motor.Velocity.y < falling);

            // Steps until the motor reports stable ground, up to a limit of 200 frames.
            for (int i = 0; i < 200 && !motor.GroundingStatus.IsStableOnGround; i++) Engine.Step();
            Assert.Equal(0f, hero.transform.position.y);
            Assert.False(animator.GetBool("isJumping"));
            // A landing leaves an instance of the landing effect prefab in the scene.
            Assert.NotNull(GameObject.Find("HeroLandingVFX(Clone)"));
        }

        [Fact]
        public void HoldingSlideWhileRunningSlidesFasterThanWalking()
        {
            Unit hero = StartHero();
            FreeLookKinematicController controller = hero.GetComponent<FreeLookKinematicController>();
            Keyboard.current.Press(Key.W);
            Engine.RunFrames(30);

            // After 30 frames of walking the slide starts within 2 frames and goes faster than 1.5
            // times the walking speed.
            Keyboard.current.Press(Key.LeftCtrl);
            Engine.RunFrames(2);
            Assert.True(controller.IsSliding);
            Assert.True(hero.GetComponent<KinematicCharacterMotor>().Velocity.z > hero.Stats.MovementSpeed * 1.5f);
            Assert.True(hero.GetComponentInChildren<Animator>().GetBool("isSliding"));

            Keyboard.current.Release(Key.LeftCtrl);
            Engine.RunFrames(2);
            Assert.False(controller.IsSliding);
        }

        [Fact]
        public void ASlideHeldUntilItSlowsDownEndsAndTheHeroWalksOn()
        {
            Unit hero = StartHero();
            FreeLookKinematicController controller = hero.GetComponent<FreeLookKinematicController>();
            Keyboard.current.Press(Key.W);
            Engine.RunFrames(30);

            Keyboard.current.Press(Key.LeftCtrl);
            // If the slide key is held for 300 frames, the slide must end by itself and the hero
            // go back to exactly its movement speed.
            Engine.RunFrames(300);
            Assert.False(controller.IsSliding);
            Assert.Equal(hero.Stats.MovementSpeed, controller.CurrentSpeed, 1);
        }

        [Fact]
        public void KnockbackPushesTheHeroAndAHeroUnderTheMapIsPutBackOnIt()
        {
            Unit hero = StartHero();
            hero.Movement.ApplyKnockback(Vector3.right, 10f);
            Engine.RunFrames(60);
            Assert.True(hero.transform.position.x > 1f);

            Vector3 below = new Vector3(0f, -5f, 3f);
            // From 5 units below ground, a single Step must put the hero back at y 0 without
            // changing its x or z.
            hero.GetComponent<KinematicCharacterMotor>().SetPosition(below);
            Engine.Step();
            Assert.Equal(new Vector3(0f, 0f, 3f), hero.transform.position);
        }

        [Fact]
        public void TheWalkerStepsItsAgentUnlessItsCastStateLocksItAndTheRunnerIsPutBackOnTheGround()
        {
            StartHero();
            Unit walker = GameObject.Find("TopDownWalker").GetComponent<Unit>();
            Keyboard.current.Press(Key.W);
            Engine.RunFrames(50);
            float sprint = walker.Stats.MovementSpeed * walker.GetComponent<TopDownController>().sprintSpeedMultiplier;
            // 50 frames of sprinting cover exactly one second's sprint distance along z.
            Assert.Equal(sprint, walker.transform.position.z, 1);

            // While the "ability1" animator flag is set the walker must not move, and after it is
            // cleared 50 more frames double the distance covered.
            walker.animatorUnitModule.SetBoolClientRPC("ability1", true);
            Engine.RunFrames(20);
            Assert.Equal(sprint, walker.transform.position.z, 1);
            walker.animatorUnitModule.SetBoolClientRPC("ability1", false);
            Engine.RunFrames(50);
            Assert.Equal(2f * sprint, walker.transform.position.z, 1);

            TopDownKinematicController runner = GameObject.Find("TopDownRunner").GetComponent<TopDownKinematicController>();
            runner.Teleport(new Vector3(-30f, -3f, 5f));
            Engine.Step();
            Assert.Equal(new Vector3(-30f, 0f, 5f), runner.transform.position);

            var sprintForward = new PlayerCharacterInputs { MoveAxisForward = 1f, SprintHeld = true }; // nothing feeds it in the game (moves by orders only)
            runner.SetInputs(ref sprintForward);
            Engine.RunFrames(50);
            Assert.True(runner.IsSprinting && runner.transform.position.z > 6f);
            // One second of sprinting drains exactly one second's worth of stamina.
            Assert.Equal(runner.MaxStamina - runner.staminaDrainPerSecond, runner.CurrentStamina, 1);
            runner.GetComponent<Unit>().OrderStop();
            Engine.RunFrames(25);
            // The first 25 frames after the stop let the runner settle. Over the next 25 frames
            // (0.5 s) it must stay in place and regain half a second's worth of stamina.
            float z = runner.transform.position.z, stamina = runner.CurrentStamina;
            Engine.RunFrames(25);
            Assert.False(runner.IsSprinting);
            Assert.Equal(z, runner.transform.position.z, 2);
            Assert.Equal(stamina + 0.5f * runner.staminaRegenPerSecond, runner.CurrentStamina, 2);
            Assert.Empty(Engine.Exceptions);
        }

        /// <summary>
        /// Which kind of UI focus or block each MovementInputIsZero row sets up.
        /// </summary>
        public enum Focus { None, Blocked, TextField, SelectedWithGamepad }

        [Theory]
        [InlineData(Focus.None, false, 1f)]
        [InlineData(Focus.Blocked, false, 0f)]
        [InlineData(Focus.TextField, false, 0f)]
        [InlineData(Focus.SelectedWithGamepad, false, 1f)]
        [InlineData(Focus.SelectedWithGamepad, true, 0f)]
        public void MovementInputIsZeroWhileBlockedOrAFieldHasFocus(Focus focus, bool stick, float expected)
        {
            Unit hero = StartHero();
            PlayerInputModule input = hero.GetComponent<PlayerInputModule>();
            GameObject selected = new GameObject("Selected");
            if (focus == Focus.TextField) selected.AddComponent<TMP_InputField>();
            if (focus == Focus.SelectedWithGamepad) InputSystem.AddDevice<Gamepad>();
            if (focus == Focus.TextField || focus == Focus.SelectedWithGamepad) EventSystem.current.SetSelectedGameObject(selected);
            PlayerInputModule.IsFullyBlocked = focus == Focus.Blocked;
            // This Step applies the focus and block state before any input is given.
            Engine.Step();

            if (stick) Gamepad.current.leftStick.Set(Vector2.up);
            else Keyboard.current.Press(Key.W);
            Engine.Step();

            Assert.Equal(expected, input.Move.y);
        }

        [Fact]
        public void InteractAndJumpReportPressHoldAndReleaseFramesAndTheDpadNavigates()
        {
            Unit hero = StartHero();
            PlayerInputModule input = hero.GetComponent<PlayerInputModule>();
            var seen = new System.Collections.Generic.List<string>();
            System.Action sample = () => seen.Add($"{input.InteractPressedThisFrame}{input.InteractHeld}{input.InteractReleasedThisFrame} "
                + $"{input.JumpPressedThisFrame}{input.JumpHeld}{input.JumpReleasedThisFrame}");
            // The sample is taken after each update, so the three strings are the press frame, the
            // hold frame and the release frame for E and Space.
            Engine.UpdateDone += sample;
            Keyboard.current.Press(Key.E);
            Keyboard.current.Press(Key.Space);
            Engine.RunFrames(2);
            Keyboard.current.Release(Key.E);
            Keyboard.current.Release(Key.Space);
            Engine.Step();
            Engine.UpdateDone -= sample;
            Assert.Equal(new[] { "TrueTrueFalse TrueTrueFalse", "FalseTrueFalse FalseTrueFalse", "FalseFalseTrue FalseFalseTrue" }, seen);

            InputSystem.AddDevice<Gamepad>().dpad.left.Press();
            Engine.Step();
            Assert.Equal(Vector2.left, input.UINavigate);
        }

        [Fact]
        public void TheWheelZoomsTheCameraWithinItsBoundsAndTheOverlayCameraFollowsTheMainOne()
        {
            StartHero();
            CinemachineCamera camera = Object.FindAnyObjectByType<CinemachineCamera>();
            CinemachineOrbitalFollow orbit = camera.GetComponent<CinemachineOrbitalFollow>();
            CinemachineZoomController zoom = camera.GetComponent<CinemachineZoomController>();
            float radius = orbit.Radius, level = zoom.GetZoomLevel();

            // A scroll of 120 counts as one notch in; it must shrink the orbit radius and raise
            // the zoom level.
            Mouse.current.scroll.Set(new Vector2(0f, 120f));
            Engine.Step();
            Assert.True(orbit.Radius < radius && zoom.GetZoomLevel() > level);
            for (int i = 0; i < 100; i++)
            {
                Mouse.current.scroll.Set(new Vector2(0f, 120f));
                Engine.Step();
            }
            // After 100 more notches the zoom must stop at a radius of 2 and a level of 1.
            Assert.Equal(2f, orbit.Radius, 3);
            Assert.Equal(1f, zoom.GetZoomLevel(), 3);

            PlayerInputModule.IsFullyBlocked = true;
            Mouse.current.scroll.Set(new Vector2(0f, -120f));
            Engine.Step();
            // While input is fully blocked, a notch out must leave the zoom level unchanged.
            Assert.Equal(1f, zoom.GetZoomLevel(), 3);
            GameObject window = new GameObject("Window"); // a lobby window that lets the camera turn
            window.SetActive(false);
            // The flag is set while the window is inactive, so it is already in place when the
            // window is activated on the next line. With that window active, zooming must work
            // even while input is blocked.
            GameHost.Serialized.SetField(window.AddComponent<UILobbyWindow>(), "allowCameraRotationWhileActive", true);
            window.SetActive(true);
            Mouse.current.scroll.Set(new Vector2(0f, -120f));
            Engine.Step();
            Assert.True(PlayerInputModule.IsFullyBlocked && zoom.GetZoomLevel() < 1f);
            window.SetActive(false);

            Camera.main.transform.position = new Vector3(3f, 9f, -4f);
            Camera.main.fieldOfView = 50f;
            Engine.Step();
            Camera overlay = GameObject.Find("OverlayCamera").GetComponent<Camera>();
            // After one Step the overlay camera must have copied the main camera's position and
            // field of view.
            Assert.Equal(Camera.main.transform.position, overlay.transform.position);
            Assert.Equal(50f, overlay.fieldOfView);
        }

        [Fact]
        public void OneWheelNotchOutMovesTheCameraOneStepBack()
        {
            StartHero();
            CinemachineOrbitalFollow orbit = Object.FindAnyObjectByType<CinemachineCamera>().GetComponent<CinemachineOrbitalFollow>();
            float radius = orbit.Radius;
            Mouse.current.scroll.Set(new Vector2(0f, -120f));
            Engine.Step();
            // One notch out must push the orbit radius back by between 1 and 15 units.
            Assert.InRange(orbit.Radius, radius + 1f, radius + 15f);
        }

        [Fact]
        public void APadLaunchesTheHeroOncePerContactWithItsSoundAndTheSpringBouncesItBack()
        {
            Unit hero = StartHero();
            KinematicCharacterMotor motor = hero.GetComponent<KinematicCharacterMotor>();
            Keyboard.current.Press(Key.W);
            float launchedUp = 0f;
            // The hero walks forward until the first frame with upward velocity, which is the pad
            // launching it, with a limit of 120 frames.
            for (int i = 0; i < 120 && launchedUp <= 0f; i++)
            {
                Engine.Step();
                launchedUp = motor.Velocity.y;
            }
            Assert.True(launchedUp > 8f && motor.Velocity.z > 10f);
            // Only one pad sound may play for that contact.
            Assert.Single(RuntimeManager.PlayedOneShots.FindAll(p => p == "event:/World/Jumppad"));
            Keyboard.current.Release(Key.W);
            Engine.RunFrames(100);
            Assert.True(hero.transform.position.z > 12f);

            // The hero is moved behind the start and walks backward onto the spring, which must
            // throw it forward again along +z.
            hero.GetComponent<FreeLookKinematicController>().Teleport(new Vector3(0f, 0f, -4f));
            Keyboard.current.Press(Key.S);
            launchedUp = 0f;
            for (int i = 0; i < 120 && launchedUp <= 0f; i++)
            {
                Engine.Step();
                launchedUp = motor.Velocity.y;
            }
            Assert.True(launchedUp > 5f && motor.Velocity.z > 0f);
            // The second contact adds exactly one sound, for a total of two.
            Assert.Equal(2, RuntimeManager.PlayedOneShots.FindAll(p => p == "event:/World/Jumppad").Count);
        }
    }
}
