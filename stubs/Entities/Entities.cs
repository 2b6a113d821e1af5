// Stand-in for Unity.Entities (World and managed systems updated once per frame, entities with managed component objects) and UnityEngine.Scripting.Preserve.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;

namespace Unity.Entities
{
    public interface IComponentData { }
    public class TypeRegistry { }

    public struct Entity : IEquatable<Entity>
    {
        public int Index, Version;
        public bool Equals(Entity o) => Index == o.Index && Version == o.Version;
        public override bool Equals(object o) => o is Entity e && Equals(e);
        public override int GetHashCode() => HashCode.Combine(Index, Version);
        public static bool operator ==(Entity a, Entity b) => a.Equals(b);
        public static bool operator !=(Entity a, Entity b) => !a.Equals(b);
    }

    // Entities with managed component objects only; no queries or chunk storage.
    public class EntityManager
    {
        private readonly Dictionary<Entity, List<object>> entities = new Dictionary<Entity, List<object>>();
        private int nextIndex;
        public Entity CreateEntity()
        {
            // Indices only grow and every entity has Version 1, whereas Unity reuses the indices
            // of destroyed entities and raises their Version.
            var e = new Entity { Index = ++nextIndex, Version = 1 };
            entities[e] = new List<object>();
            return e;
        }
        public bool Exists(Entity entity) => entities.ContainsKey(entity);
        public bool HasComponent<T>(Entity entity) => entities.TryGetValue(entity, out List<object> list) && list.Exists(c => c is T);
        public NativeArray<Entity> GetAllEntities(Allocator allocator = Allocator.Temp)
        {
            var all = new NativeArray<Entity>(entities.Count, allocator);
            int i = 0;
            foreach (Entity e in entities.Keys) all[i++] = e;
            return all;
        }
        public void AddComponentObject(Entity entity, object componentData)
        {
            if (!entities.TryGetValue(entity, out List<object> list)) throw new ArgumentException("The entity does not exist.");
            list.RemoveAll(c => c.GetType() == componentData.GetType());
            list.Add(componentData);
        }
        public T GetComponentObject<T>(Entity entity) =>
            entities.TryGetValue(entity, out List<object> list) && list.Find(c => c is T) is T t ? t : throw new ArgumentException("The entity has no " + typeof(T).Name);
    }

    public interface IRateManager
    {
        float Timestep { get; set; }
    }

    public abstract class ComponentSystemBase
    {
        public World World { get; internal set; }
        public EntityManager EntityManager => World.EntityManager;
        public bool Enabled { get; set; } = true;
        public abstract void Update();
    }
    public abstract class SystemBase : ComponentSystemBase
    {
        public override void Update() { if (Enabled) OnUpdate(); }
        protected abstract void OnUpdate();
    }

    public abstract class ComponentSystemGroup : SystemBase
    {
        private sealed class SimpleRate : IRateManager { public float Timestep { get; set; } }
        public IRateManager RateManager { get; set; } = new SimpleRate();
        /// <summary>
        /// Updates no member systems, unlike Unity's ComponentSystemGroup, which updates the
        /// systems added to it; here the world updates each system in its own list.
        /// </summary>
        protected override void OnUpdate() { }
    }

    // The default world runs its systems once per frame, after the behaviours' Update (Unity's SimulationSystemGroup ends the Update phase).
    public class World
    {
        private readonly List<ComponentSystemBase> systems = new List<ComponentSystemBase>();
        private static World defaultWorld;
        // Made on first use, as Unity's bootstrap makes it at startup.
        public static World DefaultGameObjectInjectionWorld
        {
            get => defaultWorld ?? DefaultWorldInitialization.Initialize("Default World");
            set => defaultWorld = value;
        }
        static World()
        {
            UnityEngine.StandIn.Engine.Resetting += () => defaultWorld = null;
            UnityEngine.StandIn.Engine.UpdateDone += () => defaultWorld?.Update();
        }
        public void Update() { foreach (ComponentSystemBase s in systems.ToArray()) s.Update(); }
        public string Name { get; }
        public EntityManager EntityManager { get; } = new EntityManager();
        public World(string name) { Name = name; }

        internal void AddSystem(ComponentSystemBase system) => systems.Add(system);
        public T GetExistingSystemManaged<T>() where T : ComponentSystemBase => (T)systems.Find(s => s is T);
        public T GetOrCreateSystemManaged<T>() where T : ComponentSystemBase, new()
        {
            T s = GetExistingSystemManaged<T>();
            if (s == null) systems.Add(s = new T { World = this });
            return s;
        }
    }

    // Makes the default world with every concrete system of the loaded assemblies, as Unity's bootstrap does.
    public static class DefaultWorldInitialization
    {
        public static World Initialize(string defaultWorldName, bool editorWorld = false)
        {
            var world = new World(defaultWorldName);
            string stubs = typeof(SystemBase).Assembly.GetName().Name;
            // Every concrete SystemBase subclass is made, with no check for DisableAutoCreation,
            // which Unity's bootstrap honours by skipping such systems.
            foreach (Type t in AppDomain.CurrentDomain.GetAssemblies()
                         .Where(a => a == typeof(SystemBase).Assembly || a.GetReferencedAssemblies().Any(n => n.Name == stubs))
                         .SelectMany(a => a.GetTypes()).Where(t => t.IsSubclassOf(typeof(SystemBase)) && !t.IsAbstract))
            {
                var system = (ComponentSystemBase)Activator.CreateInstance(t);
                system.World = world;
                world.AddSystem(system);
            }
            return World.DefaultGameObjectInjectionWorld = world;
        }
    }
}

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public class PreserveAttribute : Attribute { }
}
