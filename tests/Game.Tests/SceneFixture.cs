using System;
using System.IO;
using GameHost;
using UnityEngine;
using UnityEngine.StandIn;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    /// <summary>Each test starts from a fresh engine with host/'s scenes registered and its own save folder.</summary>
    public abstract class SceneTest : IDisposable
    {
        protected SceneTest()
        {
            // xUnit builds a new instance for every test, so each test begins here from an engine
            // emptied by Reset. Parallel runs are turned off above because this engine state is
            // static and shared.
            Engine.Reset();
            // The FMOD one-shot limiter keeps play times on the clock that Reset set back to zero: a fresh start forgets them.
            ((System.Collections.IDictionary)typeof(TorreTo.Audio.FmodOneShotRateLimiter).GetField("Entries", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
            // Each test gets its own GUID-named folder, so files saved by one test are never found
            // by another.
            Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
            Scenes.RegisterAll();
        }

        protected static void Load(string scene)
        {
            Engine.LoadNow(scene);
            // One step after the load lets the scene's objects run once before the test inspects
            // them.
            Engine.Step();
        }

        /// <summary>
        /// This resets again on the way out, so whatever this test built cannot reach the next test
        /// class.
        /// </summary>
        public void Dispose() => Engine.Reset();
    }
}
