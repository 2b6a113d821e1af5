using System.Collections.Generic;
using MoreMountains.Feedbacks;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace GameHost
{
    // Abilities area: ability slots and cooldowns, the active abilities, the drone aura, passives and the ability HUD.
    public sealed partial class GameAssets
    {
        public ConeSlashAbilityDefinition ConeSlash { get; private set; }
        public DashBleedAbilityDefinition DashBleed { get; private set; }
        /// <summary>The knight's primary ability (autocast at the start): a drone aura that seeks enemies.</summary>
        public DeployDroneAuraAbilityDefinition DroneAbility { get; private set; }
        public ToggleBuffsAbilityDefinition ToggleBuffs { get; private set; }
        /// <summary>The drone: NetworkObject, trigger SphereCollider, SeekingAuraObject (damage) and DroneAuraZone (ally buff, enemy slow).</summary>
        public GameObject Drone { get; private set; }
        /// <summary>The 14 passives by type name; the knight's is BerserkerPassive.</summary>
        public Dictionary<string, PassiveAbilityDefinition> Passives { get; } = new Dictionary<string, PassiveAbilityDefinition>();
        /// <summary>VFXSpawner entries: the drone's tornado (an MMF_Player) and the hero's cast effect.</summary>
        public List<VFXSpawner.VFXEntry> AbilityVfx { get; } = new List<VFXSpawner.VFXEntry>();

        partial void CreateAbilities()
        {
            Hero.AddComponent<AbilityModule>();
            if (Hero.GetComponent<AnimatorUnitModule>() == null) Hero.AddComponent<AnimatorUnitModule>();

            ConeSlash = Engine.CreateAsset<ConeSlashAbilityDefinition>("ConeSlash", a => { a.displayName = "ConeSlash"; a.damage = 20f; });
            DashBleed = Engine.CreateAsset<DashBleedAbilityDefinition>("DashBleed", a =>
            {
                a.displayName = "DashBleed";
                a.obstacleMask = 0; // this map has no obstacle layer the dash stops at
                a.bleedBuff = Engine.CreateAsset<BleedBuffDefinition>("Bleed", b => { b.durationSeconds = 3f; b.damagePerTick = 2f; });
                a.hitVFX = Prefab("DashHitVFX");
            });
            Drone = Prefab("DroneAura");
            Drone.AddComponent<NetworkObject>();
            Drone.AddComponent<SphereCollider>().isTrigger = true;
            Drone.AddComponent<Rigidbody>().isKinematic = true;
            Drone.AddComponent<SeekingAuraObject>();
            Drone.AddComponent<DroneAuraZone>();
            DroneAbility = Engine.CreateAsset<DeployDroneAuraAbilityDefinition>("DeployDroneAura", a =>
            {
                a.displayName = "DeployDroneAura";
                a.autocastOnStart = true;
                a.cooldownSeconds = 15f;
                a.ObjectPrefab = Drone.GetComponent<SeekingAuraObject>();
            });
            ToggleBuffs = Engine.CreateAsset<ToggleBuffsAbilityDefinition>("ToggleBuffs", a =>
            {
                a.displayName = "ToggleBuffs";
                a.cooldownSeconds = 1f;
                a.buffA = Engine.CreateAsset<BuffDefinition>("Stance_Attack", b => { b.durationSeconds = 0f; b.modifiers.Add(new StatModifierDefinition { stat = StatType.DamageModifier, type = StatModType.PercentAdd, value = 0.2f }); });
                a.buffB = Engine.CreateAsset<BuffDefinition>("Stance_Defense", b => { b.durationSeconds = 0f; b.modifiers.Add(new StatModifierDefinition { stat = StatType.Armor, type = StatModType.Flat, value = 10f }); });
            });

            foreach (System.Type type in new[] { typeof(AlienMushroomPassive), typeof(ArrogancePassive), typeof(BattleSensePassive), typeof(BayunAmuletPassive),
                typeof(BayunPassive), typeof(BerserkerPassive), typeof(DamageBuffOnHitPassive), typeof(DamageToGoldPassive), typeof(DifficultyPassive),
                typeof(HelmaPassive), typeof(KillDamagePassive), typeof(MechanismPassive), typeof(PinwheelPassive), typeof(SkullWithCrystalPassive) })
            {
                PassiveAbilityDefinition passive = (PassiveAbilityDefinition)ScriptableObject.CreateInstance(type);
                passive.name = passive.displayName = type.Name;
                Passives[type.Name] = passive;
            }

            GameObject tornado = Prefab("HelmaTornadoVFX");
            tornado.AddComponent<MMF_Player>();
            AbilityVfx.Add(new VFXSpawner.VFXEntry { type = VFXType.HelmaTornadoVFX, prefab = tornado, maxActiveCount = -1 });
            AbilityVfx.Add(new VFXSpawner.VFXEntry { type = VFXType.HelmaAbilityVFX, prefab = Prefab("HelmaAbilityVFX"), defaultLifeTime = 1f, maxActiveCount = -1 });

            // An artifact whose passive turns damage taken into gold.
            Items.presets.Add(HeroPreset<ItemBuffPreset>("Item_GoldenScale", RandBuffType.Passive, p =>
            {
                p.rarity = TeamUnitBuffPreset.Rarity.Rare;
                p.passiveAbilities = new[] { Passives[nameof(DamageToGoldPassive)] };
            }));

            // The knight's armor, which its passive (BerserkerPassive) raises by level.
            Hero.GetComponent<StatsModule>().SetField("baseArmor", 10f);
            Faction.primaryAbility = DroneAbility;
            Faction.passiveAbility = Passives[nameof(BerserkerPassive)];
        }
    }

    public static partial class MornfallScene
    {
        static partial void BuildAbilities(SceneContext ctx)
        {
            // The ability HUD: one slot with its icon and radial cooldown (AbilitiesManager sets up the scene's panel, not a clone).
            Transform ui = ctx.Find<Canvas>().transform;
            GameObject panel = ctx.Place("AbilitiesPanel", ui);
            GameObject slot = ctx.Place("AbilitySlot1", panel.transform);
            UIAbility ability = slot.AddComponent<UIAbility>()
                .SetField("hotkeySprite", ctx.Place("Hotkey", slot.transform).AddComponent<Image>())
                .SetField("hotkeys", new List<Sprite>())
                .SetField("abilitySprite", ctx.Place("Icon", slot.transform).AddComponent<Image>())
                .SetField("cooldownSprite", ctx.Place("Cooldown", slot.transform).AddComponent<Image>());
            UIAbilitiesPanel abilities = panel.AddComponent<UIAbilitiesPanel>().SetField("abilitySlot1", ability);

            ctx.Place<NetworkObject>("AbilitiesManager").gameObject.AddComponent<AbilitiesManager>().abilityUIPrefab = abilities;

            ((List<VFXSpawner.VFXEntry>)typeof(VFXSpawner).GetField("vfxEntries", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .GetValue(ctx.Find<VFXSpawner>())).AddRange(ctx.Assets.AbilityVfx);
        }
    }
}
