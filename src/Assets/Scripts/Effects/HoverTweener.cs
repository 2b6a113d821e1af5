/*
 * Bobs a transform's position and sways its rotation around a resting local pose, for idle hover
 * motion. OnEnable records that pose and seeds two phase timers. Each Update advances a timer by
 * elapsed time divided by its duration and maps it into 0..1 with the chosen loop mode. It then
 * shapes that value with an animation curve and adds the scaled result to the resting position or
 * angles. Play, Pause, Stop and Restart only toggle the playing flag, reset the timers or snap the
 * transform back to the resting pose.
 */
using UnityEngine;

namespace TorreTo.Effects
{
    public class HoverTweener : MonoBehaviour
    {
        public enum LoopType
        {
            Loop,
            PingPong,
            Once,
        }

        [Header("Playback")]
        public bool playOnEnable = true;

        public bool resetOnDisable = true;
        /// <summary>
        /// When set, the motion keeps running while the time scale is zero.
        /// </summary>
        public bool unscaledTime = false;

        [Header("Position Bob")]
        public bool positionEnabled = true;

        [Tooltip("Амплитуда смещения по осям в локальном пространстве")]
        public Vector3 positionAmplitude = new Vector3(0f, 0.2f, 0f);

        [Min(0.01f)] public float positionDuration = 2f;
        public AnimationCurve positionCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);
        public LoopType positionLoop = LoopType.PingPong;

        [Tooltip("Фаза 0..1 для начала анимации смещения по осям")]
        public Vector3 positionPhase = Vector3.zero;

        /// <summary>
        /// When set, each enable overwrites positionPhase with random values, replacing any value
        /// set in the inspector.
        /// </summary>
        public bool randomizePositionPhaseOnStart = true;

        [Header("Rotation Sway (deg)")]
        public bool rotationEnabled = true;

        [Tooltip("Максимальный угол отклонения по осям (градусы)")]
        public Vector3 rotationDegrees = new Vector3(0f, 15f, 0f);

        [Min(0.01f)] public float rotationDuration = 3f;
        public AnimationCurve rotationCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);
        public LoopType rotationLoop = LoopType.PingPong;
        public Vector3 rotationPhase = Vector3.zero;
        public bool randomizeRotationPhaseOnStart = true;

        /// <summary>
        /// Resting pose from the last enable. Each frame writes this pose plus an offset instead of
        /// adding to the current transform, so offsets never build up.
        /// </summary>
        private Vector3 _baseLocalPos;
        private Vector3 _baseLocalEuler;
        /// <summary>
        /// Progress measured in durations: 1.0 means one positionDuration has elapsed.
        /// </summary>
        private float _tPos;
        private float _tRot;
        private bool _isPlaying;

        #region Unity Lifecycle

        private void OnEnable()
        {
            // If resetOnDisable is off, the displaced pose left at disable becomes the new resting
            // pose here.
            CacheBase();

            if (randomizePositionPhaseOnStart)
                positionPhase = new Vector3(Random.value, Random.value, Random.value);

            if (randomizeRotationPhaseOnStart)
                rotationPhase = new Vector3(Random.value, Random.value, Random.value);

            // Only the x component of the position phase and the y component of the rotation phase
            // seed the timers.
            _tPos = positionPhase.x;
            _tRot = rotationPhase.y;

            if (playOnEnable)
                Play();
        }

        private void OnDisable()
        {
            if (resetOnDisable) ResetToBase();
            _isPlaying = false;
        }

        private void Update()
        {
            if (!CanTick()) return;

            float dt = unscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;

            if (positionEnabled)
            {
                // The Max guard keeps the division finite even if the duration is set to zero
                // directly on the field, which bypasses the Min attribute and the setters.
                _tPos += dt / Mathf.Max(0.0001f, positionDuration);
                float pos01 = Loop01(_tPos, positionLoop);
                float posCurved = positionCurve != null ? positionCurve.Evaluate(pos01) : pos01;
                // PingPong output is remapped from 0..1 to -1..1 so the motion is symmetric about
                // the rest pose. With amplitude y 0.2, a curve value of 0 gives -0.2, 0.5 gives 0
                // and 1 gives +0.2. Loop and Once stay in 0..1 and move only to the positive side.
                float posWave = (positionLoop == LoopType.PingPong) ? (posCurved * 2f - 1f) : posCurved;

                Vector3 offset = new Vector3(
                    positionAmplitude.x * posWave,
                    positionAmplitude.y * posWave,
                    positionAmplitude.z * posWave
                );

                transform.localPosition = _baseLocalPos + offset;
            }

            if (rotationEnabled)
            {
                _tRot += dt / Mathf.Max(0.0001f, rotationDuration);
                float rot01 = Loop01(_tRot, rotationLoop);
                float rotCurved = rotationCurve != null ? rotationCurve.Evaluate(rot01) : rot01;
                float rotWave = (rotationLoop == LoopType.PingPong) ? (rotCurved * 2f - 1f) : rotCurved;

                Vector3 rotOffset = new Vector3(
                    rotationDegrees.x * rotWave,
                    rotationDegrees.y * rotWave,
                    rotationDegrees.z * rotWave
                );

                // Angles are added per axis to the cached Euler angles, which Unity reports in the
                // 0..360 range.
                transform.localEulerAngles = _baseLocalEuler + rotOffset;
            }
        }

        #endregion

        #region Private Methods

        private bool CanTick()
        {
            return _isPlaying;
        }

        /// <summary>
        /// Example with t = 2.3: Loop returns 0.3. PingPong also returns 0.3, rising for the second
        /// time, since one full up-and-down takes two durations. Once returns 1 and holds the end
        /// pose.
        /// </summary>
        private static float Loop01(float t, LoopType loop)
        {
            switch (loop)
            {
                case LoopType.Loop:
                    t -= Mathf.Floor(t);
                    return Mathf.Clamp01(t);
                case LoopType.PingPong:
                    return Mathf.PingPong(t, 1f);
                case LoopType.Once:
                default:
                    return Mathf.Clamp01(t);
            }
        }

        private void CacheBase()
        {
            _baseLocalPos = transform.localPosition;
            _baseLocalEuler = transform.localEulerAngles;
        }

        #endregion

        #region Public Methods

        public void ResetToBase()
        {
            transform.localPosition = _baseLocalPos;
            transform.localEulerAngles = _baseLocalEuler;
        }

        public void Play() => _isPlaying = true;
        /// <summary>
        /// Pause keeps both timers and the current displaced pose.
        /// </summary>
        public void Pause() => _isPlaying = false;

        public void Stop(bool reset = true)
        {
            _isPlaying = false;
            if (reset) ResetToBase();
        }

        /// <summary>
        /// Without keepPhase, the timers restart at 0, not at the stored phase values.
        /// </summary>
        public void Restart(bool keepPhase = false)
        {
            if (!keepPhase)
            {
                _tPos = 0f;
                _tRot = 0f;
            }

            ResetToBase();
            Play();
        }

        // Публичные настройки в рантайме:
        public void SetPositionEnabled(bool value) => positionEnabled = value;
        public void SetPositionAmplitude(Vector3 value) => positionAmplitude = value;

        /// <summary>
        /// Values below 0.01 are raised to 0.01, matching the Min attribute on the field.
        /// </summary>
        public void SetPositionDuration(float value) =>
            positionDuration = Mathf.Max(0.01f, value);

        public void SetPositionCurve(AnimationCurve value) => positionCurve = value;
        public void SetPositionLoop(LoopType value) => positionLoop = value;

        public void SetRotationEnabled(bool value) => rotationEnabled = value;
        public void SetRotationDegrees(Vector3 value) => rotationDegrees = value;

        public void SetRotationDuration(float value) =>
            rotationDuration = Mathf.Max(0.01f, value);

        public void SetRotationCurve(AnimationCurve value) => rotationCurve = value;
        public void SetRotationLoop(LoopType value) => rotationLoop = value;

        #endregion
    }
}
