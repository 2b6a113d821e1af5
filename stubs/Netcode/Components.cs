// Stand-in for Unity's Netcode for GameObjects: NetworkTransform and NetworkAnimator (one world: nothing to replicate).
using UnityEngine;

namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour
    {
        protected virtual bool OnIsServerAuthoritative() => true;
        public bool CanCommitToTransform => OnIsServerAuthoritative() ? IsServer : IsOwner;

        public void Teleport(Vector3 newPosition, Quaternion newRotation, Vector3 newScale)
        {
            if (!CanCommitToTransform) throw new System.Exception("Teleporting on non-authoritative side is not allowed!");
            // Sets the transform only; NGO's Teleport also sends the new state to the other peers.
            transform.position = newPosition;
            transform.rotation = newRotation;
            transform.localScale = newScale;
        }
    }

    public class NetworkAnimator : NetworkBehaviour
    {
        [SerializeField] private Animator m_Animator;
        public Animator Animator { get => m_Animator; set => m_Animator = value; }
        protected virtual bool OnIsServerAuthoritative() => true;
        protected virtual void Awake() { }
    }
}
