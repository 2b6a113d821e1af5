using System.Collections.Generic;
using UnityEngine;

namespace GameHost
{
    /// <summary>What a scene builder works with: the game's assets and the objects placed so far.</summary>
    public sealed class SceneContext
    {
        private readonly List<GameObject> placed = new List<GameObject>();

        public SceneContext(GameAssets assets)
        {
            Assets = assets;
            Services = Place("Services");
            Locator = Services.AddComponent<ServiceLocator>();
            Locator.initialServices = new List<MonoBehaviour>();
        }

        public GameAssets Assets { get; }
        /// <summary>The first object of the scene, holding the ServiceLocator that registers the scene's services on Awake.</summary>
        public GameObject Services { get; }
        public ServiceLocator Locator { get; }

        /// <summary>A new object of the scene, at the root or under a parent.</summary>
        public GameObject Place(string name, Transform parent = null)
        {
            GameObject go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            else placed.Add(go);
            return go;
        }

        /// <summary>A new root object carrying one component, as a scene's service object would.</summary>
        public T Place<T>(string name = null) where T : Component => Place(name ?? typeof(T).Name).AddComponent<T>();

        /// <summary>A component already placed in this scene (searched like FindAnyObjectByType, before the scene is live).</summary>
        public T Find<T>() where T : class
        {
            foreach (GameObject go in placed)
            {
                T found = go.GetComponentInChildren<T>(true);
                if (found != null) return found;
            }
            return null;
        }
    }
}
