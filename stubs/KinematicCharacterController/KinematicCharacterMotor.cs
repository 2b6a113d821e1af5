// Stand-in for Kinematic Character Controller's KinematicCharacterMotor and ICharacterController: each fixed step asks the controller for rotation and velocity, moves the transform, flat ground at PhysicsWorld.GroundHeight (one-sided, as a terrain is: a character below it falls).
using UnityEngine;
using UnityEngine.StandIn;

namespace KinematicCharacterController
{
    public interface ICharacterController
    {
        void UpdateRotation(ref Quaternion currentRotation, float deltaTime);
        void UpdateVelocity(ref Vector3 currentVelocity, float deltaTime);
        void BeforeCharacterUpdate(float deltaTime);
        void PostGroundingUpdate(float deltaTime);
        void AfterCharacterUpdate(float deltaTime);
        bool IsColliderValidForCollisions(Collider coll);
        void OnGroundHit(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, ref HitStabilityReport hitStabilityReport);
        void OnMovementHit(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, ref HitStabilityReport hitStabilityReport);
        void ProcessHitStabilityReport(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, Vector3 atCharacterPosition, Quaternion atCharacterRotation, ref HitStabilityReport hitStabilityReport);
        void OnDiscreteCollisionDetected(Collider hitCollider);
    }

    public struct HitStabilityReport
    {
        public bool IsStable;
        public bool ValidStepDetected;
        public Collider SteppedCollider;
    }

    public struct CharacterGroundingReport
    {
        public bool FoundAnyGround;
        public bool IsStableOnGround;
        public Vector3 GroundNormal;
    }

    [RequireComponent(typeof(CapsuleCollider))]
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public LayerMask StableGroundLayers = -1;
        public ICharacterController CharacterController;
        public CharacterGroundingReport GroundingStatus;
        private Vector3 baseVelocity;
        private float mustUngroundTime;

        public Transform Transform => transform;
        public Vector3 Velocity => baseVelocity;
        public Vector3 CharacterUp => transform.up;
        public Vector3 CharacterForward => transform.forward;

        /// <summary>
        /// bypassInterpolation is ignored and the transform moves at once.
        /// </summary>
        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;
        public void ForceUnground(float time = 0.1f) => mustUngroundTime = time;

        public Vector3 GetDirectionTangentToSurface(Vector3 direction, Vector3 surfaceNormal) =>
            Vector3.Cross(surfaceNormal, Vector3.Cross(direction, CharacterUp)).normalized;

        // KCC order: BeforeCharacterUpdate, ground probe, PostGroundingUpdate, UpdateRotation, UpdateVelocity, move, AfterCharacterUpdate.
        private void FixedUpdate()
        {
            if (CharacterController == null) return;
            float dt = Time.fixedDeltaTime;
            CharacterController.BeforeCharacterUpdate(dt);

            Vector3 pos = transform.position;
            float ground = PhysicsWorld.GroundHeight;
            bool underMap = pos.y < ground - 1e-3f;
            bool snap = GroundingStatus.IsStableOnGround && pos.y - ground <= 0.05f;
            bool onGround = !underMap && mustUngroundTime <= 0f && (pos.y <= ground + 1e-4f || snap);
            mustUngroundTime -= dt;
            if (onGround && pos.y != ground) transform.position = new Vector3(pos.x, ground, pos.z);
            GroundingStatus = new CharacterGroundingReport
            {
                FoundAnyGround = onGround, IsStableOnGround = onGround,
                GroundNormal = onGround ? Vector3.up : CharacterUp,
            };
            if (onGround) baseVelocity = Vector3.ProjectOnPlane(baseVelocity, Vector3.up);
            CharacterController.PostGroundingUpdate(dt);

            Quaternion rotation = transform.rotation;
            CharacterController.UpdateRotation(ref rotation, dt);
            transform.rotation = rotation;
            Vector3 velocity = baseVelocity;
            CharacterController.UpdateVelocity(ref velocity, dt);
            baseVelocity = velocity;

            pos = transform.position + baseVelocity * dt;
            if (pos.y < ground && !underMap)
            {
                pos.y = ground;
                if (baseVelocity.y < 0f) baseVelocity.y = 0f;
            }
            transform.position = pos;
            CharacterController.AfterCharacterUpdate(dt);
        }
    }
}
