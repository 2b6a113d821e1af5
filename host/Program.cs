using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace GameHost
{
    /// <summary>Plays Unity's part: registers the scenes, loads the first one ("Lobby") and runs frames
    /// until Application.Quit or the frame count given on the command line.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int frames = args.Length > 0 && int.TryParse(args[0], out int n) ? n : 600;
            Application.persistentDataPath = Path.Combine(AppContext.BaseDirectory, "PersistentData");
            Scenes.RegisterAll();
            Engine.Boot(typeof(ServiceLocator).Assembly);
            SceneManager.LoadScene(Scenes.Lobby);
            Engine.RunFrames(frames);
            Debug.Log($"Host stopped after {Time.frameCount} frames ({Time.unscaledTime:0.00} s){(Engine.QuitRequested ? ", quit requested" : "")}.");
            return 0;
        }
    }
}
