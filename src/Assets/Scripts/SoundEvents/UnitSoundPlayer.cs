/*
 * Unit component that holds one configured sound event per unit action and plays each as a
 * one-shot at the unit's position when its Play method is called. A spawn sound plays on its own a
 * frame after every enable. Events left as SoundEvent.None play only if the database maps None to
 * a path.
 */
using System.Collections;
using UnityEngine;

namespace TorreTo.Audio
{
    /// <summary>
    /// Воспроизведение звуков юнита (зомби, человек) через SoundEventDatabase.
    /// Все события настраиваются в базе.
    /// </summary>
    public class UnitSoundPlayer : SoundEventPlayer
    {
        [Header("Unit Sound Events")]
        [SerializeField] private SoundEvent spawnEvent = SoundEvent.None;
        [SerializeField] private SoundEvent attackEvent = SoundEvent.None;
        [SerializeField] private SoundEvent hitEvent = SoundEvent.None;
        [SerializeField] private SoundEvent deathEvent = SoundEvent.None;
        [SerializeField] private SoundEvent footstepEvent = SoundEvent.None;
        [SerializeField] private SoundEvent runStepEvent = SoundEvent.None;
        [SerializeField] private SoundEvent levelUpEvent = SoundEvent.None;

        public SoundEvent SpawnEvent => spawnEvent;
        public SoundEvent AttackEvent => attackEvent;
        public SoundEvent HitEvent => hitEvent;
        public SoundEvent DeathEvent => deathEvent;
        public SoundEvent FootstepEvent => footstepEvent;
        public SoundEvent RunStepEvent => runStepEvent;

        public void OnEnable()
        {
            // Runs on every enable, so a unit that is disabled and enabled again plays its spawn
            // sound each time.
            StartCoroutine(PlaySpawnDeferred());
        }

        IEnumerator PlaySpawnDeferred()
        {
            // Waiting one frame means the one-shot takes the transform's position from the next
            // frame rather than from the moment of enabling.
            yield return null;
            PlaySpawn();
        }

        public void PlaySpawn() => Play(spawnEvent);
        public void PlayAttack() => Play(attackEvent);
        public void PlayHit() => Play(hitEvent);
        public void PlayDeath() => Play(deathEvent);
        public void PlayFootstep() => Play(footstepEvent);
        public void PlayRunStep() => Play(runStepEvent);
        public void PlayLevelUp() => Play(levelUpEvent);
    }
}
