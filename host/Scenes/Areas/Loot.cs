using MoreMountains.Feedbacks;
using SiegeOfSundown.Collectibles;
using TorreTo.Audio;
using Unity.Netcode;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace GameHost
{
    // Loot area: kill coins and their pickup, team gold, collectables, bags and chests.
    public sealed partial class GameAssets
    {
        /// <summary>The pooled coin (CoinDropService.coinPrefab): Coin, spinning visual.</summary>
        public GameObject Coin { get; private set; }
        /// <summary>GoldChestsManager.buffChestPrefab: a paid/free chest activated through its PlayerInteractable.</summary>
        public GameObject BuffChest { get; private set; }
        public BuffDefinition SwiftnessBuff { get; private set; }

        // A chest as its prefab is authored: interactable (paid or free) whose interaction activates it, its two looks and feedbacks.
        internal static GameObject ChestParts(GameObject go, System.Func<string, Transform, GameObject> child)
        {
            go.AddComponent<NetworkObject>();
            go.AddComponent<SphereCollider>().isTrigger = true;
            go.AddComponent<FmodSoundEventPlayer>();
            PlayerInteractable interactable = go.AddComponent<PlayerInteractable>();
            interactable.SetField("mode", PlayerInteractable.InteractionMode.PressToInteract); // paid: the cost is checked before use
            BuffChest chest = go.AddComponent<BuffChest>();
            chest.SetField("PaidChestVisuals", child("Paid", go.transform)).SetField("FreeChestVisuals", child("Free", go.transform))
                .SetField("activateFeedbackPaid", child("OpenPaid", go.transform).AddComponent<MMF_Player>())
                .SetField("activateFeedbackFree", child("OpenFree", go.transform).AddComponent<MMF_Player>());
            UnityEventTools.AddPersistentListener(interactable.onInteractTeam = new UnityEvent<PlayerTeam>(), chest.Activate);
            return go;
        }

        partial void CreateLoot()
        {
            Coin = Prefab("Coin");
            Coin.AddComponent<Coin>();
            Prefab("Visual", Coin.transform).AddComponent<CoinFloatSpin>();

            // Heroes pick up coins within their Magnet stat and collectables within reach (mobs carry a UnitDropModule).
            Hero.AddComponent<CoinPickupModule>();
            Hero.AddComponent<CollectablePickupModule>();
            Hero.GetComponent<StatsModule>().SetField("baseMagnet", 3f);

            BuffChest = ChestParts(Prefab("BuffChest"), Prefab);

            SwiftnessBuff = Engine.CreateAsset<BuffDefinition>("Buff_Swiftness", b =>
            {
                b.displayName = "Swiftness";
                b.durationSeconds = 10f;
                b.modifiers.Add(new StatModifierDefinition { stat = StatType.MovementSpeed, value = 0.5f, type = StatModType.PercentAdd });
            });
        }
    }

    public static partial class MornfallScene
    {
        static partial void BuildLoot(SceneContext ctx)
        {
            GameAssets assets = ctx.Assets;
            ctx.Find<GameObjectSpawner>().SurfaceLayers = LayerMask.GetMask("Terrain");
            ctx.Place<CoinDropService>().SetField("coinPrefab", assets.Coin);
            ctx.Place<CoinSpatialManager>();
            ctx.Place<CollectableSpatialManager>();
            ctx.Place<NetworkObject>("PlayerCoinCounter").gameObject.AddComponent<PlayerCoinCounter>();
            ctx.Place<NetworkObject>("GoldChestsManager").gameObject.AddComponent<GoldChestsManager>()
                .SetField("buffChestPrefab", assets.BuffChest);

            // The minimap the chests, bags and magnets put their icons on.
            MinimapController minimap = ctx.Place<MinimapController>("Minimap");
            RectTransform mapRect = ctx.Place("Map", minimap.transform).AddComponent<RectTransform>();
            minimap.SetField("mapRect", mapRect).SetField("iconPrefab", GameAssets.Prefab("MinimapIcon").AddComponent<Image>());

            // Collectables lying on the map, a bag and a chest.
            Collectable<CollectableItemBomb>(ctx, "Bomb", new Vector3(20f, 0f, -20f));
            Collectable<CollectableItemBuff>(ctx, "SwiftnessBuff", new Vector3(24f, 0f, -20f)).buffDefinition = assets.SwiftnessBuff;
            Collectable<CollectableItemHP>(ctx, "HealthPotion", new Vector3(28f, 0f, -20f));
            Collectable<CollectableItemMagnet>(ctx, "Magnet", new Vector3(32f, 0f, -20f));
            Collectable<CollectableItemBuilderUpgrade>(ctx, "BuilderUpgrade", new Vector3(36f, 0f, -20f));

            GameObject bag = ctx.Place("AnkhoBag");
            bag.transform.position = new Vector3(-20f, 0f, -20f);
            bag.AddComponent<NetworkObject>();
            bag.AddComponent<FmodSoundEventPlayer>();
            AnkhoBag ankhoBag = bag.AddComponent<AnkhoBag>();
            ankhoBag.SetField("openFeedback", ctx.Place("OpenFeedback", bag.transform).AddComponent<MMF_Player>());
            UnityEventTools.AddVoidPersistentListener(Interactable(ctx, bag.transform), ankhoBag.Interact);

            GameObject chest = GameAssets.ChestParts(ctx.Place("BuffChest"), (name, parent) => ctx.Place(name, parent));
            chest.transform.position = new Vector3(-24f, 0f, -20f);

            // Coins in the players' base at dawn (the obsolete emitter is still in the scene).
#pragma warning disable CS0618
            ctx.Place<MorningCoinEmitter>().transform.position = new Vector3(6f, 0f, -10f);
#pragma warning restore CS0618
        }

        private static T Collectable<T>(SceneContext ctx, string name, Vector3 position) where T : CollectibleItemBase
        {
            GameObject item = ctx.Place(name);
            item.transform.position = position;
            item.AddComponent<NetworkObject>();
            return item.AddComponent<T>();
        }

        // A PlayerInteractable child; its onInteractTeam (raised on the server) is wired by the caller.
        private static UnityEvent<PlayerTeam> Interactable(SceneContext ctx, Transform parent)
        {
            GameObject go = ctx.Place("Interactable", parent);
            go.AddComponent<SphereCollider>().isTrigger = true;
            return go.AddComponent<PlayerInteractable>().onInteractTeam = new UnityEvent<PlayerTeam>();
        }
    }
}
