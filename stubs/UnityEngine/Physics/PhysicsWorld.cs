// Stand-in control for Unity's physics: layer names, ground height, and the contact pass sending OnTrigger*/OnCollision* after each fixed step.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.StandIn
{
    public static class PhysicsWorld
    {
        internal static readonly string[] layerNames = new string[32];
        // Height of the flat ground used by CharacterController and KinematicCharacterMotor.
        public static float GroundHeight;
        static Dictionary<(Collider, Collider), bool> pairs = new Dictionary<(Collider, Collider), bool>();

        public static void SetLayerName(int layer, string name) => layerNames[layer] = name;

        static PhysicsWorld()
        {
            Clear();
            Engine.FixedStepDone += ContactPass;
            Engine.Resetting += Clear;
        }
        internal static void Ensure() { }

        static void Clear()
        {
            System.Array.Clear(layerNames, 0, 32);
            layerNames[0] = "Default"; layerNames[1] = "TransparentFX"; layerNames[2] = "Ignore Raycast"; layerNames[4] = "Water"; layerNames[5] = "UI";
            GroundHeight = 0f;
            pairs.Clear();
        }

        static bool HasBody(Collider c) => c.attachedRigidbody != null || c.GetComponent<CharacterController>() != null;
        static bool HasDynamicBody(Collider c) { Rigidbody rb = c.attachedRigidbody; return rb != null && !rb.isKinematic; }

        // Touching pairs of live colliders (sweep over x of their bounds); trigger pairs need a Rigidbody or CharacterController on one side,
        // collision pairs a non-kinematic Rigidbody. Pairs whose collider went away end silently, as in Unity.
        internal static void ContactPass()
        {
            var cols = Object.FindObjectsByType<Collider>(FindObjectsSortMode.InstanceID).Where(c => c.Live)
                .Select(c => (c, s: c.Shape, rb: c.attachedRigidbody, body: HasBody(c), dynamic: HasDynamicBody(c))).OrderBy(x => x.s.min.x).ToArray();
            var now = new Dictionary<(Collider, Collider), bool>();
            for (int i = 0; i < cols.Length; i++)
                for (int j = i + 1; j < cols.Length && cols[j].s.min.x <= cols[i].s.max.x; j++)
                {
                    Collider a = cols[i].c, b = cols[j].c;
                    if (a.gameObject == b.gameObject || (cols[i].rb != null && cols[i].rb == cols[j].rb)) continue;
                    bool trigger = a.isTrigger || b.isTrigger;
                    if (trigger ? !cols[i].body && !cols[j].body : !cols[i].dynamic && !cols[j].dynamic) continue;
                    if (!Geo.Overlap(cols[i].s, cols[j].s)) continue;
                    now[a.GetInstanceID() < b.GetInstanceID() ? (a, b) : (b, a)] = trigger;
                }
            var old = pairs;
            pairs = now;
            foreach (var p in old)
                if (!now.ContainsKey(p.Key) && p.Key.Item1.Live && p.Key.Item2.Live) Send(p.Key.Item1, p.Key.Item2, p.Value, "Exit");
            foreach (var p in now) Send(p.Key.Item1, p.Key.Item2, p.Value, old.ContainsKey(p.Key) ? "Stay" : "Enter");
        }

        static void Send(Collider a, Collider b, bool trigger, string phase)
        {
            Notify(a, b, trigger, phase);
            Notify(b, a, trigger, phase);
        }

        // Message to the collider's object and, when elsewhere, to its Rigidbody's object.
        static void Notify(Collider self, Collider other, bool trigger, string phase)
        {
            if (!self || !other) return;
            string method = (trigger ? "OnTrigger" : "OnCollision") + phase;
            object arg = trigger ? other : new Collision { collider = other };
            GameObject go = self.gameObject;
            Rigidbody rb = self.attachedRigidbody;
            go.SendMessage(method, arg, SendMessageOptions.DontRequireReceiver);
            if (rb != null && rb.gameObject != go) rb.gameObject.SendMessage(method, arg, SendMessageOptions.DontRequireReceiver);
        }
    }
}
