/*
 * Builds the world's interaction points. GameAssets.CreateInteract prepares the hero's
 * resurrection totem prefab, the resurrection effect prefab, the world sound events and the
 * strings. MornfallScene.BuildInteract places the cursed bell, the greed shrine and the buff
 * shrine, and registers that resurrection effect. Every interactable comes from Interactable,
 * which gives it fresh team events. Each behaviour's entry point is bound to onInteractTeam
 * through UnityEventTools persistent listeners, so the binding is stored on the event itself.
 * BuildInteract reads ctx.Assets.ResurrectionVfx, so it needs the effect prefab that
 * CreateInteract stores.
 */
using System.Collections.Generic;
using MoreMountains.Feedbacks;
using TorreTo.Audio;
using Unity.Netcode;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace GameHost
{
    // Interact area: the hero's interaction with the world, the cursed bell, greed and buff shrines, respawn and the
    // resurrection totem.
    public sealed partial class GameAssets
    {
        /// <summary>ResurrectionModule.InteractableResurrectionPrefab: a totem a teammate presses Interact at.</summary>
        public GameObject ResurrectionTotem { get; private set; }
        /// <summary>VFXSpawner's Resurrection effect (the totem going away).</summary>
        public GameObject ResurrectionVfx { get; private set; }

        partial void CreateInteract()
        {
            PhysicsWorld.SetLayerName(12, "Outline");

            // Altar/shrine holds last holdSeconds / AltarChargeSpeed.
            Hero.GetComponent<StatsModule>().SetField("baseAltarChargeSpeed", 1);

            ResurrectionTotem = Prefab("ResurrectionTotem");
            ResurrectionTotem.AddComponent<NetworkObject>();
            ResurrectionTotem.AddComponent<SphereCollider>().isTrigger = true;
            ResurrectionTotem.GetComponent<SphereCollider>().radius = 2f;
            // Uses the defaults of Interactable, a one-second hold and oneShot true, though press
            // mode may not use the hold time.
            PlayerInteractable totemInteractable = Interactable(ResurrectionTotem, PlayerInteractable.InteractionMode.PressToInteract);
            InteractableResurrection totem = ResurrectionTotem.AddComponent<InteractableResurrection>();
            // A void persistent listener calls the totem's parameterless OnInteractTeam and drops
            // the PlayerTeam the event carries.
            UnityEventTools.AddVoidPersistentListener(totemInteractable.onInteractTeam, totem.OnInteractTeam);

            ResurrectionModule resurrection = Hero.AddComponent<ResurrectionModule>();
            // Ties the module to the hero's Unit and to the totem prefab it spawns.
            resurrection.Owner = Hero.GetComponent<Unit>();
            resurrection.InteractableResurrectionPrefab = ResurrectionTotem;

            ResurrectionVfx = Prefab("ResurrectionVFX");

            // This cast throws InvalidCastException unless Entries is really a List of entries.
            List<SoundEventDatabase.Entry> sounds = (List<SoundEventDatabase.Entry>)Sounds.Entries;
            // Each path comes from the enum name, so ShrineFill maps to "event:/World/ShrineFill".
            foreach (SoundEvent e in new[] { SoundEvent.DifficultyBell, SoundEvent.GreedShrineSuccess, SoundEvent.GreedShrineFail, SoundEvent.ShrineFill, SoundEvent.ShrineLoop })
                sounds.Add(new SoundEventDatabase.Entry { eventType = e, fmodEventPath = "event:/World/" + e });

            LoadStrings("interact");
        }

        /// <summary>A PlayerInteractable as the prefabs and scene set it up (its events ready for persistent calls).</summary>
        internal static PlayerInteractable Interactable(GameObject go, PlayerInteractable.InteractionMode mode, float holdSeconds = 1f, bool oneShot = true)
        {
            PlayerInteractable interactable = go.AddComponent<PlayerInteractable>()
                .SetField("mode", mode).SetField("holdSeconds", holdSeconds).SetField("oneShot", oneShot);
            // The persistent listeners that callers add later need these event instances to exist
            // first.
            interactable.onInteractTeam = new UnityEvent<PlayerTeam>();
            interactable.onInteractLocalTeam = new UnityEvent<PlayerTeam>();
            interactable.onHoldStartTeam = new UnityEvent<PlayerTeam>();
            interactable.onHoldEndTeam = new UnityEvent<PlayerTeam>();
            interactable.onHoldCanceledTeam = new UnityEvent<PlayerTeam>();
            return interactable;
        }
    }

    public static partial class MornfallScene
    {
        static partial void BuildInteract(SceneContext ctx)
        {
            AddVfx(ctx, VFXType.Resurrection, ctx.Assets.ResurrectionVfx, 1f);

            // The cursed bell: hold in range to ring it.
            GameObject bell = Site(ctx, "CursedBell", new Vector3(20f, 0f, 20f), SoundEvent.DifficultyBell);
            // With the hero's base charge speed of 1, the bell's hold lasts 1 / 1 = 1 second, and
            // the buff shrine's lasts 2 / 1 = 2 seconds.
            PlayerInteractable bellInteractable = GameAssets.Interactable(bell, PlayerInteractable.InteractionMode.HoldInRange, holdSeconds: 1f);
            bellInteractable.ShowProductionPanel = true; // the hold's fill over the bell
            CursedBell cursedBell = bell.AddComponent<CursedBell>()
                .SetField("activateFeedback", Feedback(ctx, "RingFeedback", bell.transform))
                .SetField("interactable", bellInteractable);
            // Here the listener keeps its argument, so Activate receives the interacting team.
            UnityEventTools.AddPersistentListener(bellInteractable.onInteractTeam, cursedBell.Activate);

            // The greed shrine: pay gold (Interact key) for a chance at a free chest, twice.
            GameObject greed = Site(ctx, "GreedShrine", new Vector3(-20f, 0f, 20f), SoundEvent.GreedShrineSuccess);
            // With oneShot false, the interactable stays usable after a payment, and each press
            // costs initialCost, which is 30.
            PlayerInteractable greedInteractable = GameAssets.Interactable(greed, PlayerInteractable.InteractionMode.PressToInteract, oneShot: false);
            greedInteractable.initialCost = 30;
            GreedShrine greedShrine = greed.AddComponent<GreedShrine>()
                .SetField("activateFeedback", Feedback(ctx, "DoneFeedback", greed.transform))
                .SetField("interactable", greedInteractable);
            // The two chest points sit 3 units to either side of the shrine on its local x axis.
            greedShrine.SetField("chestSpawnPosition1", Point(ctx, greed.transform, new Vector3(-3f, 0f, 0f)))
                .SetField("chestSpawnPosition2", Point(ctx, greed.transform, new Vector3(3f, 0f, 0f)));
            UnityEventTools.AddPersistentListener(greedInteractable.onInteractTeam, greedShrine.ActivateShrine);

            // The buff shrine beside the bell: hold in range (hold sound while held), activated once.
            GameObject buff = Site(ctx, "BuffShrine", new Vector3(24f, 0f, 20f), SoundEvent.ShrineFill);
            PlayerInteractable buffInteractable = GameAssets.Interactable(buff, PlayerInteractable.InteractionMode.HoldInRange, holdSeconds: 2f);
            Feedback(ctx, "Feel_Activate_VFX", buff.transform);
            // This second player loops ShrineLoop, separate from the site's own player, which
            // plays ShrineFill.
            FmodSoundEventPlayer loop = ctx.Place("LoopSound", buff.transform).AddComponent<FmodSoundEventPlayer>().SetField("soundEvent", SoundEvent.ShrineLoop);
            BuffShrine buffShrine = buff.AddComponent<BuffShrine>().SetField("soundPlayerLoop", loop);
            UnityEventTools.AddPersistentListener(buffInteractable.onInteractTeam, buffShrine.ActivateShrine);
        }

        // A networked site with its interaction zone, sound and outlined visual.
        static GameObject Site(SceneContext ctx, string name, Vector3 position, SoundEvent sound)
        {
            GameObject go = ctx.Place(name);
            go.transform.position = position;
            // The NetworkObject gives each site a network identity, and the 2.5-radius trigger
            // sphere marks the range that hold and press checks use.
            go.AddComponent<NetworkObject>();
            go.AddComponent<SphereCollider>().isTrigger = true;
            go.GetComponent<SphereCollider>().radius = 2.5f;
            go.AddComponent<FmodSoundEventPlayer>().SetField("soundEvent", sound);
            go.AddComponent<ObjectHighlighter>();
            ctx.Place("Visual", go.transform).AddComponent<MeshRenderer>();
            return go;
        }

        /// <summary>
        /// Unlike GameAssets.Feedback, this version assigns the player to no field, so callers
        /// store it themselves through SetField.
        /// </summary>
        static MMF_Player Feedback(SceneContext ctx, string name, Transform parent)
        {
            MMF_Player feedback = ctx.Place(name, parent).AddComponent<MMF_Player>();
            feedback.TotalDuration = 1f;
            return feedback;
        }

        static Transform Point(SceneContext ctx, Transform parent, Vector3 localPosition)
        {
            // Every point is named "ChestPoint" and differs only by its local position.
            Transform point = ctx.Place("ChestPoint", parent).transform;
            point.localPosition = localPosition;
            return point;
        }
    }
}
