/*
 * Plays FMOD events either as fire-and-forget one-shots or as one stoppable managed instance per
 * component. SoundEvent values are turned into event paths through a SoundEventDatabase that all
 * instances share and that is loaded from Resources on first use. One-shots pass through
 * FmodOneShotRateLimiter and can't be stopped. Each PlayManaged replaces the managed instance,
 * Stop ends it, and disabling the component stops it at once.
 */
using FMODUnity;
using UnityEngine;

namespace TorreTo.Audio
{
    /// <summary>
    /// Базовый компонент для воспроизведения звуков FMOD и управления 3D позиционированием.
    /// </summary>
    public class SoundEventPlayer : MonoBehaviour
    {
        /// <summary>
        /// Loaded on first use. If the load fails the field stays null, and every later call tries
        /// the load again.
        /// </summary>
        private static SoundEventDatabase s_Database;
        private FMOD.Studio.EventInstance _managedInstance;

        private void Awake()
        {
            EnsureDatabase();
        }

        public bool Play(SoundEvent evt, Vector3? position = null)
        {
            if (!EnsureDatabase()) return false;

            var path = s_Database.GetPath(evt);
            if (string.IsNullOrEmpty(path)) return false;

            // A refused event returns false and makes no sound. This check runs only after the
            // path has resolved.
            if (!FmodOneShotRateLimiter.Allow(evt))
                return false;

            // The position is read when the call is made, and the one-shot does not follow the
            // object afterwards.
            RuntimeManager.PlayOneShot(path, position ?? transform.position);
            return true;
        }

        public bool Play(string path, Vector3? position = null)
        {
            if (string.IsNullOrEmpty(path)) return false;

            // This overload rate-limits by path rather than by SoundEvent, and it needs no
            // database.
            if (!FmodOneShotRateLimiter.Allow(path))
                return false;

            RuntimeManager.PlayOneShot(path, position ?? transform.position);
            return true;
        }

        public bool PlayManaged(SoundEvent evt)
        {
            if (!EnsureDatabase()) return false;

            var path = s_Database.GetPath(evt);
            if (string.IsNullOrEmpty(path)) return false;

            // Only one managed instance is kept, so the previous one is faded out and released
            // first.
            Stop();

            _managedInstance = RuntimeManager.CreateInstance(path);
            if (!_managedInstance.isValid()) return false;

            // The 3D position is set once, at start. A moving object must call
            // UpdateManaged3DAttributes to keep it current.
            _managedInstance.set3DAttributes(RuntimeUtils.To3DAttributes(gameObject));
            _managedInstance.start();
            return true;
        }

        public bool Stop(bool allowFadeout = true)
        {
            if (!_managedInstance.isValid()) return false;

            FMOD.Studio.STOP_MODE stopMode = allowFadeout
                ? FMOD.Studio.STOP_MODE.ALLOWFADEOUT
                : FMOD.Studio.STOP_MODE.IMMEDIATE;

            _managedInstance.stop(stopMode);
            // Releasing after stop lets FMOD free the instance once any fadeout ends. clearHandle
            // makes isValid false, so later Stop calls return false.
            _managedInstance.release();
            _managedInstance.clearHandle();
            return true;
        }

        public void UpdateManaged3DAttributes()
        {
            if (_managedInstance.isValid())
            {
                _managedInstance.set3DAttributes(RuntimeUtils.To3DAttributes(gameObject));
            }
        }

        protected virtual void OnDisable()
        {
            if (_managedInstance.isValid())
            {
                _managedInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
                _managedInstance.release();
                _managedInstance.clearHandle();
            }
        }
        
        public void PlayIfConfigured(SoundEvent evt)
        {
            Play(evt);
        }

        private static bool EnsureDatabase()
        {
            if (s_Database == null)
                s_Database = Resources.Load<SoundEventDatabase>("Audio/SoundEventDatabase");
            return s_Database != null;
        }
    }
}
