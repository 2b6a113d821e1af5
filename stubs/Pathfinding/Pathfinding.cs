// Stand-in for the A* Pathfinding Project (Pathfinding, Pathfinding.RVO, Pathfinding.ECS): a flat walkable world; FollowerEntity walks straight to its destination,
// moved each frame by the AIMovementSystemGroup (its entity carries the FollowerEntity as a component object).
using Unity.Entities;
using UnityEngine;
using UnityEngine.StandIn;

namespace Pathfinding
{
    public class Path { }

    public interface IAstarAI
    {
        Vector3 position { get; }
        void Teleport(Vector3 newPosition, bool clearPath = true);
    }

    public class FollowerEntity : MonoBehaviour, IAstarAI
    {
        public float maxSpeed = 5f;
        public bool isStopped;
        private bool hasPath;
        private Vector3 target = Vector3.positiveInfinity;

        public Vector3 position => transform.position;
        public Vector3 velocity { get; private set; }
        public World world { get; private set; }
        public Entity entity { get; private set; }
        public bool entityExists => isActiveAndEnabled && world != null && world.EntityManager.Exists(entity);
        public Vector3 destination
        {
            get => target;
            set { target = value; hasPath = !float.IsPositiveInfinity(value.x); }
        }

        public void Teleport(Vector3 newPosition, bool clearPath = true)
        {
            transform.position = newPosition;
            if (clearPath) SetPath(null);
        }
        public void Move(Vector3 deltaPosition) => transform.position += deltaPosition;
        // Only clearing (null) is supported: the agent stops until a new destination is set.
        public void SetPath(Path path) { hasPath = false; velocity = Vector3.zero; }

        // The entity counts while the component is enabled.
        private void OnEnable()
        {
            World w = World.DefaultGameObjectInjectionWorld;
            if (w != world || !w.EntityManager.Exists(entity)) { world = w; entity = w.EntityManager.CreateEntity(); w.EntityManager.AddComponentObject(entity, this); }
        }

        // One movement step, run by the AIMovementSystemGroup after the behaviours' Update (as A*'s ECS simulation runs).
        internal void Simulate()
        {
            if (!isActiveAndEnabled) return;
            float dt = Time.deltaTime, left = hasPath ? Vector3.Distance(transform.position, target) : 0f;
            if (!hasPath || isStopped || left < 1e-4f || dt <= 0f) { velocity = Vector3.zero; return; }
            Vector3 dir = (target - transform.position) / left;
            float step = Mathf.Min(maxSpeed * dt, left);
            transform.position += dir * step;
            velocity = dir * (step / dt);
            Vector3 flat = new Vector3(dir.x, 0f, dir.z);
            if (flat.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(flat);
        }
    }

    public sealed class NearestNodeConstraint
    {
        public static readonly NearestNodeConstraint Walkable = new NearestNodeConstraint();
    }

    public class GraphNode
    {
        internal static readonly GraphNode Flat = new GraphNode();
    }

    public struct NNInfo
    {
        public GraphNode node;
        public Vector3 position;
    }

    public class AstarData
    {
        // Graph data is not modelled: the world is flat and walkable everywhere.
        public void DeserializeGraphs(byte[] bytes) { }
    }

    public class NavmeshUpdates
    {
        public void ForceUpdate() { }
    }

    public class NavmeshCut : MonoBehaviour
    {
        public Vector3 center;
        public Vector2 rectangleSize = new Vector2(1f, 1f);
        public float height = 1f;
    }
}

// A* keeps AstarPath in the global namespace.
public class AstarPath : MonoBehaviour
{
    public static AstarPath active;
    public Pathfinding.AstarData data = new Pathfinding.AstarData();
    public Pathfinding.NavmeshUpdates navmeshUpdates = new Pathfinding.NavmeshUpdates();

    static AstarPath() => Engine.Resetting += () => active = null;

    private void Awake() => active = this;
    private void OnDestroy() { if (active == this) active = null; }

    public Pathfinding.NNInfo GetNearest(Vector3 position, Pathfinding.NearestNodeConstraint constraint) => new Pathfinding.NNInfo { node = Pathfinding.GraphNode.Flat, position = position };
    public void FlushGraphUpdates() { }
}

namespace Pathfinding.RVO
{
    public class RVOController : MonoBehaviour { }
}

namespace Pathfinding.ECS
{
    // The FollowerEntity movement group; its RateManager.Timestep is plain state (agents here move once per frame).
    public class AIMovementSystemGroup : ComponentSystemGroup
    {
        protected override void OnUpdate()
        {
            using Unity.Collections.NativeArray<Entity> entities = EntityManager.GetAllEntities();
            for (int i = 0; i < entities.Length; i++)
                if (EntityManager.HasComponent<FollowerEntity>(entities[i]))
                {
                    FollowerEntity follower = EntityManager.GetComponentObject<FollowerEntity>(entities[i]);
                    if (follower != null) follower.Simulate();
                }
        }
    }
}
