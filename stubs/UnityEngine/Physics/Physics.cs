// Stand-in for Unity's Physics queries (Raycast, OverlapBox, CheckSphere), RaycastHit, Collision, LayerMask and QueryTriggerInteraction.
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public class Collision
    {
        public Collider collider { get; internal set; }
        public GameObject gameObject => collider != null ? collider.gameObject : null;
    }

    [System.Serializable]
    public struct LayerMask
    {
        private int mask;
        public int value { get => mask; set => mask = value; }
        public static implicit operator int(LayerMask m) => m.mask;
        public static implicit operator LayerMask(int i) => new LayerMask { mask = i };
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? PhysicsWorld.layerNames[layer] ?? "" : "";
        public static int NameToLayer(string layerName) => System.Array.IndexOf(PhysicsWorld.layerNames, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4, DefaultRaycastLayers = -5, AllLayers = -1;

        /// <summary>
        /// Does nothing here. In Unity it pushes pending Transform changes to the physics engine
        /// before a query.
        /// </summary>
        public static void SyncTransforms() { }

        /// <summary>
        /// UseGlobal is treated like Collide here, so triggers are hit unless Ignore is passed.
        /// Unity instead follows Physics.queriesHitTriggers for UseGlobal, which is true by
        /// default, so the two differ only when that setting is turned off.
        /// </summary>
        internal static IEnumerable<Collider> Query(int layerMask, QueryTriggerInteraction q)
        {
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
                if (c.Live && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore)) yield return c;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            if (direction.sqrMagnitude < 1e-12f) return false;
            direction = direction.normalized;
            bool found = false;
            foreach (Collider c in Query(layerMask, queryTriggerInteraction))
            {
                if (!Geo.Ray(c.Shape, origin, direction, out float t, out Vector3 n) || t > maxDistance || (found && t >= hitInfo.distance)) continue;
                hitInfo = new RaycastHit { point = origin + direction * t, normal = n, distance = t, collider = c };
                found = true;
            }
            return found;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Geo.Shape box = Geo.Box(center, halfExtents, orientation);
            List<Collider> found = new List<Collider>();
            foreach (Collider c in Query(layerMask, queryTriggerInteraction)) if (Geo.Overlap(c.Shape, box)) found.Add(c);
            return found.ToArray();
        }
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Collider[] found = OverlapBox(center, halfExtents, orientation, layerMask, queryTriggerInteraction);
            int n = Mathf.Min(found.Length, results.Length);
            System.Array.Copy(found, results, n);
            return n;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Geo.Shape sphere = Geo.Capsule(position, position, radius);
            foreach (Collider c in Query(layerMask, queryTriggerInteraction)) if (Geo.Overlap(c.Shape, sphere)) return true;
            return false;
        }
    }
}
