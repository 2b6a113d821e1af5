using UnityEngine;

namespace KinematicCharacterController
{
    /// <summary>
    /// This struct defines info about a rigidbody hit
    /// </summary>
    public struct RigidbodyProjectionHit
    {
        /// <summary>
        /// Rigidbody hit
        /// </summary>
        public Rigidbody Rigidbody;
        /// <summary>
        /// World hit point
        /// </summary>
        public Vector3 HitPoint;
        /// <summary>
        /// World normal
        /// </summary>
        public Vector3 EffectiveHitNormal;
        /// <summary>
        /// Effective velocity of the rigidbody's hit point at the moment of the hit
        /// </summary>
        public Vector3 HitVelocity;
        /// <summary>
        /// If the hit is stable
        /// </summary>
        public bool StableOnHit;
    }
}
