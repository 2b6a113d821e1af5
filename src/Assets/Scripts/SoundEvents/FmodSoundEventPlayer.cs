/*
 * Plays an FMOD sound chosen by SoundEvent at a configurable moment: a Unity lifecycle callback, a
 * collision or trigger entry, or a manual call from an Animation Event or UnityEvent. Every
 * trigger path leads to TryPlay, which plays a one-shot, or to TryPlayManaged, which starts a
 * stoppable instance held by the base SoundEventPlayer. Both check the shared played flag for
 * playOnce and can wait out an optional delay in a coroutine. In WhileEnabled mode a managed
 * instance starts in OnEnable and stops in OnDisable.
 */
using System.Collections;
using UnityEngine;

namespace TorreTo.Audio
{
    /// <summary>
    /// Компонент для воспроизведения звуков FMOD на объектах (зомби, люди).
    /// Воспроизводит событие из SoundEventDatabase по enum SoundEvent.
    /// Добавьте на любой GameObject для привязки звука к событию.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Audio/FMOD Sound Event Player (Enum Trigger)")]
    public class FmodSoundEventPlayer : SoundEventPlayer
    {
        [Header("Sound")]
        [SerializeField] private SoundEvent soundEvent;
        /// <summary>
        /// Only the handler that matches this value acts. Every other lifecycle and physics handler
        /// returns without playing.
        /// </summary>
        [SerializeField] private PlaybackTrigger trigger = PlaybackTrigger.Manual;
        /// <summary>
        /// Zero or a negative value plays at once. A positive value delays playback through a
        /// coroutine started on this component.
        /// </summary>
        [SerializeField] private float delaySeconds = 0f;
        [Tooltip("Если true — звук проигрывается только один раз, повторные события игнорируются.")]
        [SerializeField] private bool playOnce = false;

        public enum PlaybackTrigger
        {
            Manual,
            Awake,
            OnEnable,
            Start,
            OnDisable,
            OnDestroy,
            CollisionEnter,
            TriggerEnter,
            WhileEnabled
        }

        /// <summary>
        /// TryPlay and TryPlayManaged share this flag, so with playOnce a one-shot and a managed
        /// start count as a single play. It is set when playback is requested, before any delay has
        /// passed, and nothing here resets it.
        /// </summary>
        private bool played;

        // --- Unity lifecycle triggers ---

        private void Awake()
        {
            if (trigger == PlaybackTrigger.Awake)
                TryPlay();
        }

        private void OnEnable()
        {
            if (trigger == PlaybackTrigger.OnEnable)
                TryPlay();
            // With playOnce set, a second enable starts no new managed instance, because played is
            // already true.
            if (trigger == PlaybackTrigger.WhileEnabled)
                TryPlayManaged();
        }

        private void Start()
        {
            if (trigger == PlaybackTrigger.Start)
                TryPlay();
        }

        protected override void OnDisable()
        {
            if (trigger == PlaybackTrigger.OnDisable)
                TryPlay();
            // This stops with fadeout and clears the handle before base.OnDisable runs, so the
            // base's immediate stop finds no valid instance and does nothing.
            if (trigger == PlaybackTrigger.WhileEnabled)
                StopManual();
            base.OnDisable();
        }

        private void OnDestroy()
        {
            if (trigger == PlaybackTrigger.OnDestroy)
                TryPlay();
        }

        // --- Physics triggers ---

        private void OnCollisionEnter(Collision collision)
        {
            if (trigger != PlaybackTrigger.CollisionEnter) return;
            if (!PassesOtherObjectFilters(collision.gameObject)) return;
            TryPlay();
        }

        private void OnTriggerEnter(Collider other)
        {
            if (trigger != PlaybackTrigger.TriggerEnter) return;
            if (!PassesOtherObjectFilters(other.gameObject)) return;
            TryPlay();
        }

        bool PassesOtherObjectFilters(GameObject other)
        {
            // Every object passes, so any collision or trigger entry on this object plays the
            // sound.
            return true;
        }

        #region Manual triggers

        /// <summary>
        /// Вызов из Animation Event или UnityEvent.
        /// </summary>
        public void PlayManual()
        {
            TryPlay();
        }

        public void PlayManualWithEvent(SoundEvent evt)
        {
            // Plays the given event directly, ignoring playOnce, delaySeconds and the played flag.
            Play(evt);
        }
        
        public void PlayManagedManualWithEvent(SoundEvent evt)
        {
            // Replaces any managed instance already playing, and ignores playOnce and
            // delaySeconds.
            PlayManaged(evt);
        }
        
        /// <summary>
        /// Вызов из Animation Event или UnityEvent.
        /// </summary>
        public void PlayManagedManual()
        {
            TryPlayManaged();
        }

        /// <summary>
        /// Вызов из Animation Event или UnityEvent для остановки.
        /// </summary>
        public void StopManual(bool allowFadeout = true)
        {
            Stop(allowFadeout);
        }

        #endregion

        #region Core

        private void TryPlay()
        {
            // A call that is skipped here starts no coroutine and leaves the state unchanged.
            if (playOnce && played) return;

            if (delaySeconds > 0f)
                StartCoroutine(PlayDelayed());
            else
                Play(soundEvent);

            played = true;
        }
        
        private void TryPlayManaged()
        {
            if (playOnce && played) return;

            if (delaySeconds > 0f)
                StartCoroutine(PlayManagedDelayed());
            else
                PlayManaged(soundEvent);

            played = true;
        }

        private IEnumerator PlayDelayed()
        {
            yield return new WaitForSeconds(delaySeconds);
            // delaySeconds and soundEvent are read again when the coroutine runs, so a
            // SetSoundEvent call during the wait changes what plays.
            Play(soundEvent);
        }
        
        private IEnumerator PlayManagedDelayed()
        {
            yield return new WaitForSeconds(delaySeconds);
            PlayManaged(soundEvent);
        }

        #region SoundAPI

        /// <summary>
        /// Установить событие вручную (например, при смене Zombie/Human).
        /// </summary>
        public void SetSoundEvent(SoundEvent newEvent, bool autoPlay = false)
        {
            // A managed instance that is already playing keeps its old event. autoPlay plays a
            // one-shot directly and ignores playOnce and the delay.
            soundEvent = newEvent;
            if (autoPlay)
                Play(soundEvent);
        }

        #endregion

        #endregion
    }
}
