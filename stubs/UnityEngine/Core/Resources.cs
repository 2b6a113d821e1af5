// Stand-in for UnityEngine.Resources: assets are the ones the host registers under their path.
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => (T)Engine.LoadResource(path, typeof(T));
        public static Object Load(string path) => Engine.LoadResource(path, typeof(Object));
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Engine.FindAll(typeof(T), true).Concat(Engine.AllResources.Where(r => r is T)).Distinct().Cast<T>().ToArray();
        /// <summary>
        /// Unloads nothing and returns an operation already complete.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            AsyncOperation op = new AsyncOperation();
            op.Complete();
            return op;
        }
    }
}
