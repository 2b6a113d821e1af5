// Stand-in for Unity's animation API: Animator (parameters kept, states entered by a bool), legacy Animation (clips played over the frames), curves.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8, Clamp = 1 }
    public enum PlayMode { StopSameLayer = 0, StopAll = 4 }
    public enum AnimationCullingType { AlwaysAnimate, BasedOnRenderers }

    /// <summary>
    /// Empty here, so state machine behaviours always receive a blank value. Unity's version
    /// carries the state's hash, length and normalized time.
    /// </summary>
    public struct AnimatorStateInfo { }

    // Parameters are stored and read back; triggers stay set until reset. The only states are those added with AddState.
    public class Animator : Behaviour
    {
        private readonly Dictionary<int, object> parameters = new Dictionary<int, object>();
        private readonly List<(int parameter, StateMachineBehaviour[] behaviours)> states = new List<(int, StateMachineBehaviour[])>();
        private int current = -1;

        // Stand-in control (a state of the controller asset): entered while its bool parameter is true, its behaviours told on enter and exit.
        public void AddState(string boolParameter, params StateMachineBehaviour[] behaviours) => states.Add((StringToHash(boolParameter), behaviours));

        private void Transition(int id, bool on)
        {
            int index = states.FindIndex(x => x.parameter == id);
            if (index < 0 || (index == current) == on) return;
            if (current >= 0) foreach (StateMachineBehaviour b in states[current].behaviours) b.OnStateExit(this, default, 0);
            current = on ? index : -1;
            if (on) foreach (StateMachineBehaviour b in states[index].behaviours) b.OnStateEnter(this, default, 0);
        }
        [field: SerializeField] public AnimatorCullingMode cullingMode { get; set; }

        public static int StringToHash(string name)
        {
            uint h = 2166136261;
            foreach (char c in name ?? "") h = (h ^ c) * 16777619;
            return (int)h;
        }

        /// <summary>
        /// Any id is stored and read back here, whether or not a controller declares it. Unity
        /// warns when a parameter does not exist in the controller and ignores the set.
        /// </summary>
        private T Get<T>(int id) => parameters.TryGetValue(id, out object v) && v is T t ? t : default;
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) { parameters[id] = value; Transition(id, value); }
        public bool GetBool(string name) => Get<bool>(StringToHash(name));
        public bool GetBool(int id) => Get<bool>(id);
        public void SetFloat(string name, float value) => parameters[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => parameters[id] = value;
        public float GetFloat(string name) => Get<float>(StringToHash(name));
        public float GetFloat(int id) => Get<float>(id);
        public void SetInteger(string name, int value) => parameters[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => parameters[id] = value;
        public int GetInteger(string name) => Get<int>(StringToHash(name));
        public int GetInteger(int id) => Get<int>(id);
        public void SetTrigger(string name) => parameters[StringToHash(name)] = true;
        public void SetTrigger(int id) => parameters[id] = true;
        public void ResetTrigger(string name) => parameters[StringToHash(name)] = false;
        public void ResetTrigger(int id) => parameters[id] = false;
    }

    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }

    public class AnimationClip : Object
    {
        [field: SerializeField] public float length { get; set; }
    }

    public sealed class AnimationState
    {
        public AnimationClip clip { get; internal set; }
        public string name { get; set; }
        public WrapMode wrapMode { get; set; }
        public float speed { get; set; } = 1f;
        public float time { get; set; }
        public bool enabled { get; set; }
        public float length => clip != null ? clip.length : 0f;
    }

    // Legacy Animation: a playing state advances by deltaTime * speed each frame; Once/Default clips stop at their end,
    // Loop, PingPong and ClampForever keep playing until stopped.
    public class Animation : Behaviour, IEnumerable
    {
        private static readonly List<Animation> playing = new List<Animation>();
        static Animation()
        {
            Engine.UpdateDone += Advance;
            Engine.Resetting += playing.Clear;
        }

        [SerializeField] private List<AnimationClip> clipList = new List<AnimationClip>();
        [SerializeField] private List<string> clipNames = new List<string>();
        private List<AnimationState> states;
        [field: SerializeField] public AnimationClip clip { get; set; }
        [field: SerializeField] public AnimationCullingType cullingType { get; set; }

        private List<AnimationState> States
        {
            get
            {
                if (states == null)
                {
                    states = new List<AnimationState>();
                    for (int i = 0; i < clipList.Count; i++)
                        states.Add(new AnimationState { clip = clipList[i], name = clipNames[i] });
                }
                return states;
            }
        }

        public AnimationState this[string name] => States.Find(s => s.name == name);
        public IEnumerator GetEnumerator() => States.ToArray().GetEnumerator();

        public void AddClip(AnimationClip clip, string newName)
        {
            States.RemoveAll(s => s.name == newName);
            int i = clipNames.IndexOf(newName);
            if (i >= 0) { clipNames.RemoveAt(i); clipList.RemoveAt(i); }
            clipList.Add(clip); clipNames.Add(newName);
            States.Add(new AnimationState { clip = clip, name = newName });
        }

        public bool IsPlaying(string name) => this[name]?.enabled == true;

        public bool Play() => clip != null && Play(States.Find(s => s.clip == clip)?.name ?? "");
        public bool Play(string animation) => Play(animation, PlayMode.StopSameLayer);
        /// <summary>
        /// The mode is ignored here: every other state of this component is stopped and rewound,
        /// whatever the mode. Unity's StopSameLayer stops only states on the same layer.
        /// </summary>
        public bool Play(string animation, PlayMode mode)
        {
            AnimationState state = this[animation];
            if (state == null) return false;
            foreach (AnimationState s in States) if (s != state) { s.enabled = false; s.time = 0f; }
            if (!state.enabled) state.time = 0f;
            state.enabled = true;
            if (!playing.Contains(this)) playing.Add(this);
            return true;
        }
        /// <summary>
        /// The fade length is ignored here, so the switch is immediate, as with Play. Unity blends
        /// the two animations over fadeLength seconds.
        /// </summary>
        public void CrossFade(string animation, float fadeLength, PlayMode mode) => Play(animation, mode);

        public void Stop() { foreach (AnimationState s in States) { s.enabled = false; s.time = 0f; } }
        public void Stop(string name)
        {
            AnimationState s = this[name];
            if (s != null) { s.enabled = false; s.time = 0f; }
        }
        /// <summary>
        /// Empty here. Unity applies the current state of every enabled animation to the animated
        /// objects at once.
        /// </summary>
        public void Sample() { }

        /// <summary>
        /// Only the states' time and enabled flags change here. No clip is applied to any
        /// Transform.
        /// </summary>
        private static void Advance()
        {
            float dt = Time.deltaTime;
            foreach (Animation a in playing.ToArray())
            {
                if (a == null || !a.States.Exists(s => s.enabled)) { playing.Remove(a); continue; }
                if (!a.isActiveAndEnabled) continue;
                foreach (AnimationState s in a.States)
                {
                    if (!s.enabled) continue;
                    s.time += dt * s.speed;
                    if ((s.wrapMode == WrapMode.Once || s.wrapMode == WrapMode.Default) && s.time >= s.length) { s.enabled = false; s.time = 0f; }
                }
            }
        }
    }

    [Serializable]
    public struct Keyframe
    {
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    // Cubic Hermite between keys, clamped outside the key range.
    [Serializable]
    public class AnimationCurve
    {
        [SerializeField] private Keyframe[] m_Keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public Keyframe[] keys
        {
            get => (Keyframe[])m_Keys.Clone();
            set { m_Keys = (Keyframe[])(value ?? new Keyframe[0]).Clone(); Array.Sort(m_Keys, (a, b) => a.time.CompareTo(b.time)); }
        }
        public int length => m_Keys.Length;

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd == timeStart ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));

        public float Evaluate(float time)
        {
            Keyframe[] k = m_Keys;
            if (k.Length == 0) return 0f;
            if (time <= k[0].time) return k[0].value;
            if (time >= k[k.Length - 1].time) return k[k.Length - 1].value;
            int i = 0;
            while (time > k[i + 1].time) i++;
            Keyframe a = k[i], b = k[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * a.outTangent * dt
                 + (-2f * s3 + 3f * s2) * b.value + (s3 - s2) * b.inTangent * dt;
        }
    }
}
