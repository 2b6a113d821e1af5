// Stand-in for UnityEngine.Application and QualitySettings.
using System;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13 }
    public enum SystemLanguage { English = 10, Unknown = 43 }

    public static class Application
    {
        private static string dataFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "game-data");
        /// <summary>The save folder; it exists, as Unity's does.</summary>
        public static string persistentDataPath { get => System.IO.Directory.CreateDirectory(dataFolder).FullName; set => dataFolder = value; }
        public static string dataPath { get; set; } = AppContext.BaseDirectory;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isFocused => true;
        public static bool isBatchMode => false;
        public static bool runInBackground { get; set; }
        /// <summary>
        /// These are fixed values in this stub, whatever the host system is; Unity reports the real
        /// platform and language.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static string version { get; set; } = "1.0";
        public static string productName { get; set; } = "Game";
        public static int targetFrameRate { get; set; } = -1;
        public static string lastOpenedURL { get; private set; }
        public static event Func<bool> wantsToQuit;
        public static event Action quitting;

        /// <summary>
        /// Only records the address, unlike Unity, which opens it.
        /// </summary>
        public static void OpenURL(string url) => lastOpenedURL = url;
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null && !wantsToQuit.GetInvocationList().Cast<Func<bool>>().All(f => f())) return;
            foreach (MonoBehaviour b in Engine.FindAll(typeof(MonoBehaviour), true).Cast<MonoBehaviour>().ToArray())
                Engine.SendMessage(b, "OnApplicationQuit", null);
            quitting?.Invoke();
            Engine.QuitRequested = true;
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }
    }
}
