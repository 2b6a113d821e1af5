using UnityEngine;

namespace GameHost
{
    /// <summary>The "Lobby" scene: the objects and serialized values its scene file holds, as far as the jobs need them.</summary>
    public static class LobbyScene
    {
        public static void Build()
        {
            GameObject services = new GameObject("Services");
            ServiceLocator locator = services.AddComponent<ServiceLocator>();
            locator.initialServices = new System.Collections.Generic.List<MonoBehaviour>();
        }
    }
}
