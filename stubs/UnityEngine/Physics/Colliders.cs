// Stand-in for Unity's 3D physics components: Collider shapes (sphere, box, capsule), CharacterController and Rigidbody (simple world-space shapes).
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        static Collider() => PhysicsWorld.Ensure();

        public Rigidbody attachedRigidbody => gameObject.GetComponentInParent<Rigidbody>(true);
        public Bounds bounds { get { Geo.Shape s = Shape; return new Bounds((s.min + s.max) * 0.5f, s.max - s.min); } }
        public Vector3 ClosestPoint(Vector3 position) => Geo.Closest(Shape, position);

        internal bool Live => this && enabled && gameObject.activeInHierarchy;
        internal abstract Geo.Shape Shape { get; }

        // Capsule of the given local axis (0 X, 1 Y, 2 Z) in world space from this transform.
        internal Geo.Shape CapsuleShape(Vector3 center, float radius, float height, int axis)
        {
            Vector3 s = transform.lossyScale; s = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            Vector3 dir = transform.rotation * (axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward);
            float r = radius * (axis == 0 ? Mathf.Max(s.y, s.z) : axis == 1 ? Mathf.Max(s.x, s.z) : Mathf.Max(s.x, s.y));
            float half = Mathf.Max(height * s[axis] * 0.5f - r, 0f);
            Vector3 c = transform.TransformPoint(center);
            return Geo.Capsule(c - dir * half, c + dir * half, r);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override Geo.Shape Shape
        {
            get
            {
                Vector3 s = transform.lossyScale;
                Vector3 c = transform.TransformPoint(center);
                return Geo.Capsule(c, c, radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))));
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override Geo.Shape Shape
        {
            get
            {
                Vector3 s = transform.lossyScale;
                Vector3 h = new Vector3(Mathf.Abs(s.x * size.x), Mathf.Abs(s.y * size.y), Mathf.Abs(s.z * size.z)) * 0.5f;
                return Geo.Box(transform.TransformPoint(center), h, transform.rotation);
            }
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;
        internal override Geo.Shape Shape => CapsuleShape(center, radius, height, direction);
    }

    // Moves its transform without collision resolution except a flat ground at PhysicsWorld.GroundHeight under the capsule's bottom.
    public class CharacterController : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }
        internal override Geo.Shape Shape => CapsuleShape(center, radius, height, 1);

        public CollisionFlags Move(Vector3 motion)
        {
            Vector3 start = transform.position;
            float bottom = Shape.min.y + motion.y;
            isGrounded = bottom <= PhysicsWorld.GroundHeight + 1e-4f && motion.y <= 0f;
            if (isGrounded) motion.y += PhysicsWorld.GroundHeight - bottom;
            transform.position = start + motion;
            velocity = Time.deltaTime > 0f ? motion / Time.deltaTime : Vector3.zero;
            return isGrounded ? CollisionFlags.Below : CollisionFlags.None;
        }
    }

    // 2D physics is not simulated; src only switches these off.
    public class Collider2D : Behaviour { }

    public class Rigidbody : Component
    {
        public bool isKinematic;
    }
}
