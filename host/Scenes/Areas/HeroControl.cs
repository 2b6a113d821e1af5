using System.Collections.Generic;
using System.Reflection;
using KinematicCharacterController;
using Pathfinding;
using TorreTo.Audio;
using Unity.Cinemachine;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using UnityEngine.StandIn;

namespace GameHost
{
    // Hero control area: the hero's movement and input, the top-down controllers, the cameras and the jump pads.
    public sealed partial class GameAssets
    {
        /// <summary>The player's Jump action (Space / gamepad south) of PlayerControls, referenced by the hero's PlayerInputModule.</summary>
        public InputAction JumpAction { get; private set; }
        /// <summary>VFXSpawner's HeroLanding effect.</summary>
        public GameObject LandingVfx { get; private set; }

        partial void CreateHeroControl()
        {
            PhysicsWorld.SetLayerName(8, "Terrain");

            // The hero's body: a kinematic rigidbody (its trigger contacts), the capsule standing on its feet, the motor
            // standing on the terrain; controls not inverted for the camera behind it; two jumps.
            Hero.AddComponent<Rigidbody>().isKinematic = true;
            Hero.GetComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);
            Hero.GetComponent<KinematicCharacterMotor>().StableGroundLayers = LayerMask.GetMask("Terrain");
            Hero.GetComponent<KinematicPlayer>().SetField("invertControls", true);
            Hero.GetComponent<StatsModule>().SetField("baseJumpsCount", 2f).SetField("baseJumpHeight", 12);
            if (Hero.GetComponent<AnimatorUnitModule>() == null) Hero.AddComponent<AnimatorHeroModule>();

            // The hero's input reads the settings' rebindable player controls (saved bindings re-applied on enable).
            PlayerInputModule input = Hero.GetComponent<PlayerInputModule>();
            input.move = InputActionReference.Create(PlayerControls.FindAction("Player/Move"));
            input.slide = InputActionReference.Create(PlayerControls.FindAction("Player/Slide"));
            input.interact = InputActionReference.Create(PlayerControls.FindAction("Player/Interact"));
            JumpAction = PlayerControls.FindAction("Player/Jump");
            input.jump = InputActionReference.Create(JumpAction);

            LandingVfx = Prefab("HeroLandingVFX");
            ((List<SoundEventDatabase.Entry>)Sounds.Entries).Add(new SoundEventDatabase.Entry { eventType = SoundEvent.Jumppad, fmodEventPath = "event:/World/Jumppad" });
        }
    }

    public static partial class MornfallScene
    {
        static partial void BuildHeroControl(SceneContext ctx)
        {
            GameObject ground = ctx.Place("Ground");
            ground.layer = LayerMask.NameToLayer("Terrain");
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
            ctx.Place<AstarPath>("AStar");
            AddVfx(ctx, VFXType.HeroLanding, ctx.Assets.LandingVfx, 1f);

            // The main camera behind the heroes (what the Cinemachine brain shows) and the overlay camera following it.
            Camera main = ctx.Place<Camera>("Main Camera");
            main.tag = "MainCamera";
            main.transform.position = new Vector3(0f, 12f, -12f);
            main.transform.rotation = Quaternion.Euler(45f, 0f, 0f);
            ctx.Place<Camera>("OverlayCamera").gameObject.AddComponent<FollowCamera>().SetField("target", main);

            // The follow camera's orbit, zoomed by the mouse wheel.
            CinemachineCamera virtualCamera = ctx.Find<CinemachineCamera>();
            CinemachineOrbitalFollow orbit = virtualCamera.gameObject.AddComponent<CinemachineOrbitalFollow>();
            virtualCamera.gameObject.AddComponent<CinemachineZoomController>();
            virtualCamera.gameObject.AddComponent<CameraScrollZoom>();
            ctx.Find<CameraManager>().SetField("CinemachineOrbitalFollow", orbit);

            // A jump pad ahead of the spawn points and a spring mushroom behind them.
            GameObject pad = LaunchObject(ctx, "JumpPad", new Vector3(0f, 0f, 8f));
            pad.AddComponent<BoxCollider>().isTrigger = true;
            pad.AddComponent<JumpPad>().SetField("targetMask", (LayerMask)(1 << ctx.Assets.Hero.layer))
                .SetField("fmodSoundEventPlayer", pad.GetComponent<FmodSoundEventPlayer>());
            GameObject spring = LaunchObject(ctx, "SpringBouncer", new Vector3(0f, -1f, -8f));
            SphereCollider springZone = spring.AddComponent<SphereCollider>();
            springZone.isTrigger = true;
            springZone.radius = 1.5f;
            spring.AddComponent<SpringBouncer>().SetField("targetMask", (LayerMask)(1 << ctx.Assets.Hero.layer))
                .SetField("fmodSoundEventPlayer", spring.GetComponent<FmodSoundEventPlayer>());

            BuildTopDownUnits(ctx);
        }

        /// <summary>An entry of the scene's VFXSpawner (its serialized list).</summary>
        internal static void AddVfx(SceneContext ctx, VFXType type, GameObject prefab, float lifeTime)
        {
            VFXSpawner spawner = ctx.Find<VFXSpawner>();
            var entries = (List<VFXSpawner.VFXEntry>)typeof(VFXSpawner).GetField("vfxEntries", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(spawner);
            entries.Add(new VFXSpawner.VFXEntry { type = type, prefab = prefab, defaultLifeTime = lifeTime });
        }

        static GameObject LaunchObject(SceneContext ctx, string name, Vector3 position)
        {
            GameObject go = ctx.Place(name);
            go.transform.position = position;
            go.AddComponent<NetworkObject>();
            go.AddComponent<Rigidbody>().isKinematic = true;
            go.AddComponent<FmodSoundEventPlayer>().SetField("soundEvent", SoundEvent.Jumppad);
            return go;
        }

        // Two units driven by the owner's keys: an A* agent with TopDownController whose cast state locks it, and a
        // KCC character with TopDownKinematicController.
        static void BuildTopDownUnits(SceneContext ctx)
        {
            GameObject walker = TopDownUnit(ctx, "TopDownWalker", new Vector3(-20f, 0f, 0f));
            walker.AddComponent<FollowerEntity>();
            walker.AddComponent<DirectionalAbilityTelegraph>().SetField("_projector", ctx.Place("Telegraph", walker.transform).AddComponent<DecalProjector>());
            PlayerInputModule hero = ctx.Assets.Hero.GetComponent<PlayerInputModule>(), input = walker.AddComponent<PlayerInputModule>();
            input.move = hero.move; input.slide = hero.slide; input.interact = hero.interact; input.jump = hero.jump; // the player's controls
            walker.AddComponent<TopDownController>();
            walker.AddComponent<AnimatorUnitModule>();
            walker.AddComponent<Animator>().AddState("ability1", ScriptableObject.CreateInstance<PositionLockBehaviour>());
            walker.AddComponent<Unit>().SetField("unitName", "TopDownWalker");

            GameObject runner = TopDownUnit(ctx, "TopDownRunner", new Vector3(-30f, 0f, 0f));
            runner.AddComponent<KinematicCharacterMotor>().StableGroundLayers = LayerMask.GetMask("Terrain");
            runner.AddComponent<TopDownKinematicController>();
            runner.AddComponent<Unit>().SetField("unitName", "TopDownRunner");
        }

        static GameObject TopDownUnit(SceneContext ctx, string name, Vector3 position)
        {
            GameObject go = ctx.Place(name);
            go.transform.position = position;
            go.AddComponent<NetworkObject>();
            go.AddComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);
            go.AddComponent<StatsModule>();
            go.AddComponent<SimpleDamageable>();
            return go;
        }
    }
}
