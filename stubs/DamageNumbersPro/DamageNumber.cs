// Stand-in for Damage Numbers Pro: Spawn clones the template at a position with its number; it despawns after its lifetime.
using System;
using UnityEngine;

namespace DamageNumbersPro
{
    public class DamageNumber : MonoBehaviour
    {
        public float number;
        public float lifetime = 2f;
        public string spamGroup = "";
        public Transform followedTarget;
        private float age;
        public event Action OnDespawn;

        public DamageNumber Spawn(Vector3 newPosition)
        {
            DamageNumber spawned = Instantiate(this, newPosition, Quaternion.identity);
            spawned.age = 0f;
            return spawned;
        }
        public DamageNumber Spawn(Vector3 newPosition, float newNumber)
        {
            DamageNumber spawned = Spawn(newPosition);
            spawned.number = newNumber;
            return spawned;
        }
        public void SetFollowedTarget(Transform target) => followedTarget = target;

        /// <summary>
        /// Only counts age and destroys the object at lifetime. Damage Numbers Pro also animates
        /// the number, which this stub does not.
        /// </summary>
        private void Update()
        {
            age += Time.deltaTime;
            if (age < lifetime) return;
            OnDespawn?.Invoke();
            OnDespawn = null;
            Destroy(gameObject);
        }
    }
}
