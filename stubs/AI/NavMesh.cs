// Stand-in for Unity's AI navigation (UnityEngine.AI): a flat walkable world; NavMeshAgent walks straight to its destination each frame.
using UnityEngine.StandIn;

namespace UnityEngine.AI
{
    public enum ObstacleAvoidanceType { NoObstacleAvoidance, LowQualityObstacleAvoidance, MedQualityObstacleAvoidance, GoodQualityObstacleAvoidance, HighQualityObstacleAvoidance }
    public enum NavMeshObstacleShape { Capsule, Box }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // Every point is on the flat navmesh: the sample is the point itself.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // Ignores maxDistance and areaMask and always succeeds at the source point, whereas
            // Unity returns false when no navmesh lies within maxDistance.
            hit = new NavMeshHit { position = sourcePosition, normal = Vector3.up, distance = 0f, hit = true };
            return true;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f, stoppingDistance, radius = 0.5f;
        public int avoidancePriority = 50;
        public bool updateRotation = true, isStopped;
        public ObstacleAvoidanceType obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        public Vector3 velocity { get; set; }
        public bool hasPath { get; private set; }
        /// <summary>
        /// Here this is just isActiveAndEnabled. Unity also requires the agent to be placed on a
        /// baked navmesh.
        /// </summary>
        public bool isOnNavMesh => isActiveAndEnabled;
        /// <summary>
        /// Straight-line distance to the target here, while Unity measures along the computed path.
        /// </summary>
        public float remainingDistance => hasPath ? Vector3.Distance(transform.position, destination) : 0f;
        private Vector3 target;
        public Vector3 destination { get => hasPath ? target : transform.position; set => SetDestination(value); }

        static NavMeshAgent() => Engine.UpdateDone += () =>
        {
            foreach (NavMeshAgent a in Object.FindObjectsByType<NavMeshAgent>(FindObjectsSortMode.InstanceID)) if (a.isActiveAndEnabled) a.Walk(Time.deltaTime);
        };

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) { Debug.LogError("\"SetDestination\" can only be called on an active agent that has been placed on a NavMesh."); return false; }
            this.target = target;
            hasPath = true;
            return true;
        }

        public void ResetPath() { hasPath = false; velocity = Vector3.zero; }

        // Straight line at speed; stops at stoppingDistance; the path ends when the destination is reached.
        void Walk(float dt)
        {
            float left = remainingDistance;
            if (!hasPath || isStopped || left <= stoppingDistance || dt <= 0f) { velocity = Vector3.zero; return; }
            Vector3 dir = (target - transform.position) / left;
            float step = Mathf.Min(speed * dt, left - stoppingDistance);
            transform.position += dir * step;
            velocity = dir * (step / dt);
            Vector3 flat = new Vector3(dir.x, 0f, dir.z);
            if (updateRotation && flat.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(flat);
            if (stoppingDistance <= 0f && remainingDistance < 1e-4f) hasPath = false;
        }
    }

    public class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape = NavMeshObstacleShape.Box;
        public Vector3 center, size = Vector3.one;
        public bool carving;
    }
}
