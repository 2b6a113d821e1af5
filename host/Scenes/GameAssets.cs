using UnityEngine.StandIn;

namespace GameHost
{
    /// <summary>The game's templates (prefabs) and data assets, made once per run and shared by every scene,
    /// as a Unity build's assets are. Each area adds its own in host/Scenes/Areas/.</summary>
    public sealed partial class GameAssets
    {
        public static GameAssets Current { get; private set; }

        private GameAssets() => CreateAreas();

        /// <summary>Makes the assets anew (the host once, each test for itself) and registers the Resources they stand for.</summary>
        public static GameAssets Create()
        {
            Current = new GameAssets();
            return Current;
        }

        /// <summary>Adds an area's string tables (host/Data/Localization/{area}.json, shipped beside the program).</summary>
        public static void LoadStrings(string area) =>
            UnityEngine.Localization.Settings.LocalizationSettings.LoadTables(System.IO.File.ReadAllText(
                System.IO.Path.Combine(System.AppContext.BaseDirectory, "Data", "Localization", area + ".json")));

        /// <summary>A template outside every scene, as a prefab asset is.</summary>
        public static UnityEngine.GameObject Prefab(string name) => Engine.CreatePrefab(name);
    }
}
