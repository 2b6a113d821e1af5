// Stand-in for FMOD for Unity (FMOD, FMOD.Studio, FMODUnity): no audio device; events and buses keep their state
// (playback, parameters, volume, pause). Events play until stopped; one-shots are only recorded (PlayedOneShots).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FMOD
{
    public enum RESULT { OK, ERR_INVALID_HANDLE, ERR_EVENT_NOTFOUND }

    public static class Error
    {
        /// <summary>
        /// Gives the enum name for a failure, whereas FMOD gives a descriptive sentence.
        /// </summary>
        public static string String(RESULT errcode) => errcode == RESULT.OK ? "No errors." : errcode.ToString();
    }

    public struct VECTOR { public float x, y, z; }

    public struct ATTRIBUTES_3D { public VECTOR position, velocity, forward, up; }
}

namespace FMOD.Studio
{
    public enum PLAYBACK_STATE { PLAYING, SUSTAINING, STOPPED, STARTING, STOPPING }
    public enum STOP_MODE { ALLOWFADEOUT, IMMEDIATE }

    internal sealed class EventState
    {
        public string path;
        public PLAYBACK_STATE state = PLAYBACK_STATE.STOPPED;
        public bool released;
        public ATTRIBUTES_3D attributes;
        public readonly Dictionary<string, float> parameters = new Dictionary<string, float>();
    }

    public struct EventInstance
    {
        private EventState s;
        internal EventInstance(EventState state) { s = state; }
        // A released instance goes away once it is stopped, as in FMOD.
        public bool isValid() => s != null && !(s.released && s.state == PLAYBACK_STATE.STOPPED);
        private RESULT Do(Action<EventState> action)
        {
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            action(s);
            return RESULT.OK;
        }
        /// <summary>
        /// Start and stop change state at once, so STARTING and STOPPING never appear, and the stop
        /// mode is ignored; FMOD passes through those states and fades out under ALLOWFADEOUT.
        /// </summary>
        public RESULT start() => Do(e => e.state = PLAYBACK_STATE.PLAYING);
        public RESULT stop(STOP_MODE mode) => Do(e => e.state = PLAYBACK_STATE.STOPPED);
        public RESULT release() => Do(e => e.released = true);
        public void clearHandle() => s = null;
        public RESULT getPlaybackState(out PLAYBACK_STATE state)
        {
            state = isValid() ? s.state : PLAYBACK_STATE.STOPPED;
            return isValid() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }
        public RESULT setParameterByName(string name, float value, bool ignoreseekspeed = false) => Do(e => e.parameters[name] = value);
        public RESULT getParameterByName(string name, out float value)
        {
            value = 0f;
            // A parameter that was never set gives ERR_INVALID_HANDLE, and setParameterByName
            // accepts any name; FMOD rejects names the event does not define with
            // ERR_EVENT_NOTFOUND.
            return isValid() && s.parameters.TryGetValue(name, out value) ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }
        public RESULT set3DAttributes(ATTRIBUTES_3D attributes) => Do(e => e.attributes = attributes);
        public RESULT get3DAttributes(out ATTRIBUTES_3D attributes)
        {
            attributes = isValid() ? s.attributes : default;
            return isValid() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }
    }

    internal sealed class BusState
    {
        public float volume = 1f;
        public bool paused;
    }

    public struct Bus
    {
        private readonly BusState s;
        internal Bus(BusState state) { s = state; }
        public bool isValid() => s != null;
        public RESULT setVolume(float volume) { if (s == null) return RESULT.ERR_INVALID_HANDLE; s.volume = volume; return RESULT.OK; }
        public RESULT getVolume(out float volume) { volume = s?.volume ?? 0f; return s == null ? RESULT.ERR_INVALID_HANDLE : RESULT.OK; }
        public RESULT setPaused(bool paused) { if (s == null) return RESULT.ERR_INVALID_HANDLE; s.paused = paused; return RESULT.OK; }
        public RESULT getPaused(out bool paused) { paused = s?.paused ?? false; return s == null ? RESULT.ERR_INVALID_HANDLE : RESULT.OK; }
    }
}

namespace FMODUnity
{
    using FMOD;
    using FMOD.Studio;

    public class BusNotFoundException : Exception
    {
        public string path;
        public BusNotFoundException(string path) : base("[FMOD] Bus not found: " + path) { this.path = path; }
    }

    public static class RuntimeManager
    {
        private static readonly Dictionary<string, BusState> buses = new Dictionary<string, BusState>();
        private static readonly List<EventState> instances = new List<EventState>();
        static RuntimeManager() { UnityEngine.StandIn.Engine.Resetting += () => { buses.Clear(); instances.Clear(); PlayedOneShots.Clear(); }; }

        /// <summary>Stand-in record: the event paths of the one-shots played (attached ones too), oldest first.</summary>
        public static readonly List<string> PlayedOneShots = new List<string>();
        // Stand-in control: whether an instance of a path is playing.
        public static bool IsPlaying(string path) => instances.Exists(e => e.path == path && e.state == PLAYBACK_STATE.PLAYING);

        // Any "bus:/..." path names a bus (there are no banks to look in).
        public static Bus GetBus(string path)
        {
            if (path == null || !path.StartsWith("bus:/")) throw new BusNotFoundException(path);
            if (!buses.TryGetValue(path, out BusState s)) buses[path] = s = new BusState();
            return new Bus(s);
        }

        public static EventInstance CreateInstance(string path)
        {
            // An empty path gives an invalid handle and any other path gives a working event,
            // whereas FMOD for Unity throws EventNotFoundException for a path no loaded bank
            // defines.
            if (string.IsNullOrEmpty(path)) return default;
            EventState state = new EventState { path = path };
            instances.Add(state);
            return new EventInstance(state);
        }

        public static void PlayOneShot(string path, Vector3 position = default) => PlayedOneShots.Add(path);
        public static void PlayOneShotAttached(string path, GameObject gameObject) => PlayedOneShots.Add(path);
    }

    public static class RuntimeUtils
    {
        public static VECTOR ToFMODVector(this Vector3 v) => new VECTOR { x = v.x, y = v.y, z = v.z };
        public static ATTRIBUTES_3D To3DAttributes(GameObject go)
        {
            Transform t = go.transform;
            return new ATTRIBUTES_3D { position = t.position.ToFMODVector(), forward = t.forward.ToFMODVector(), up = t.up.ToFMODVector() };
        }
    }
}
