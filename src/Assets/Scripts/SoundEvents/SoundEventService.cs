/*
 * Scene-wide audio service, reached through ServiceLocator, that plays sound events by enum
 * without a source object and keeps ambient events running, keyed by event. One-shots use the same
 * Resources database lookup and FmodOneShotRateLimiter as SoundEventPlayer, but this class holds
 * its own static database reference. Ambient instances stay in a dictionary until StopAmbient,
 * StopAllAmbient or OnDestroy stops and releases them.
 */
using System.Collections.Generic;
using FMODUnity;
using UnityEngine;

namespace TorreTo.Audio
{
    [DisallowMultipleComponent]
    public class SoundEventService : MonoBehaviour, IService
    {
        private static SoundEventDatabase s_Database;
        /// <summary>
        /// One instance per event, so a given event can run only once at a time as an ambient.
        /// </summary>
        private readonly Dictionary<SoundEvent, FMOD.Studio.EventInstance> ambientInstances = new Dictionary<SoundEvent, FMOD.Studio.EventInstance>();
        
        public static SoundEventService I => ServiceLocator.I.GetService<SoundEventService>();

        private void Awake()
        {
            EnsureDatabase();
        }

        public bool Play(SoundEvent evt)
        {
            if (!EnsureDatabase()) return false;

            var path = s_Database.GetPath(evt);
            if (string.IsNullOrEmpty(path)) return false;

            if (!FmodOneShotRateLimiter.Allow(evt))
                return false;

            // No position is passed, so the library's default position is used.
            RuntimeManager.PlayOneShot(path);
            return true;
        }

        public bool PlayAt(SoundEvent evt, Vector3 position)
        {
            if (!EnsureDatabase()) return false;

            var path = s_Database.GetPath(evt);
            if (string.IsNullOrEmpty(path)) return false;

            if (!FmodOneShotRateLimiter.Allow(evt))
                return false;

            RuntimeManager.PlayOneShot(path, position);
            return true;
        }

        public bool StartAmbient(SoundEvent evt)
        {
            // A second start of the same event reports success and leaves the running instance
            // untouched; ambient starts are not rate limited.
            if (ambientInstances.ContainsKey(evt)) return true;

            if (!EnsureDatabase()) return false;
            var path = s_Database.GetPath(evt);
            if (string.IsNullOrEmpty(path)) return false;

            var instance = RuntimeManager.CreateInstance(path);
            instance.start();
            ambientInstances.Add(evt, instance);
            return true;
        }

        public void StopAmbient(SoundEvent evt, bool fadeOut = true)
        {
            if (!ambientInstances.TryGetValue(evt, out var instance)) return;

            instance.stop(fadeOut ? FMOD.Studio.STOP_MODE.ALLOWFADEOUT : FMOD.Studio.STOP_MODE.IMMEDIATE);
            // Released after stop so FMOD frees it once any fade-out ends; removing the key lets
            // the event be started again.
            instance.release();
            ambientInstances.Remove(evt);
        }

        public void StopAllAmbient(bool fadeOut = true)
        {
            var mode = fadeOut ? FMOD.Studio.STOP_MODE.ALLOWFADEOUT : FMOD.Studio.STOP_MODE.IMMEDIATE;
            foreach (var kv in ambientInstances)
            {
                kv.Value.stop(mode);
                kv.Value.release();
            }
            // Cleared only after the loop, because a dictionary cannot be changed while it is
            // being enumerated.
            ambientInstances.Clear();
        }

        private void OnDestroy()
        {
            // On destruction every ambient stops at once, with no fade-out.
            foreach (var kv in ambientInstances)
            {
                kv.Value.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
                kv.Value.release();
            }
            ambientInstances.Clear();
        }

        private static bool EnsureDatabase()
        {
            if (s_Database == null)
                s_Database = Resources.Load<SoundEventDatabase>("Audio/SoundEventDatabase");
            return s_Database != null;
        }
    }
}
