// Stand-in for UnityEngine.Time: advanced only by the engine's frames.
namespace UnityEngine
{
    public static class Time
    {
        private static float scale = 1f;
        public static double timeAsDouble { get; internal set; }
        public static double unscaledTimeAsDouble { get; internal set; }
        public static float time => (float)timeAsDouble;
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        /// <summary>
        /// Moves only with frames like unscaled time, not with the wall clock as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => (float)unscaledTimeAsDouble;
        public static double realtimeSinceStartupAsDouble => unscaledTimeAsDouble;
        public static float fixedTime => time;
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>
        /// Not smoothed as Unity's is.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float timeSinceLevelLoad { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get => scale; set => scale = value < 0f ? 0f : value; }
        public static float maximumDeltaTime { get; set; } = 0.3333333f;

        internal static void ResetClock()
        {
            timeAsDouble = unscaledTimeAsDouble = 0;
            deltaTime = unscaledDeltaTime = timeSinceLevelLoad = 0f;
            frameCount = 0;
            scale = 1f;
            fixedDeltaTime = 0.02f;
        }
    }
}
