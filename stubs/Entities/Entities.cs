// Stand-in for Unity.Entities (World and managed systems, no ECS simulation) and UnityEngine.Scripting.Preserve.
using System;
using System.Collections.Generic;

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
            var e = new Entity { Index = ++nextIndex, Version = 1 };
            entities[e] = new List<object>();
            return e;
        }
        public bool Exists(Entity entity) => entities.ContainsKey(entity);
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
    }
    public abstract class SystemBase : ComponentSystemBase { }

    public abstract class ComponentSystemGroup : SystemBase
    {
        private sealed class SimpleRate : IRateManager { public float Timestep { get; set; } }
        public IRateManager RateManager { get; set; } = new SimpleRate();
    }

    // The host may create a world and its systems; src only looks them up.
    public class World
    {
        private readonly List<ComponentSystemBase> systems = new List<ComponentSystemBase>();
        public static World DefaultGameObjectInjectionWorld { get; set; }
        static World() { UnityEngine.StandIn.Engine.Resetting += () => DefaultGameObjectInjectionWorld = null; }
        public string Name { get; }
        public EntityManager EntityManager { get; } = new EntityManager();
        public World(string name) { Name = name; }

        public T GetExistingSystemManaged<T>() where T : ComponentSystemBase => (T)systems.Find(s => s is T);
        public T GetOrCreateSystemManaged<T>() where T : ComponentSystemBase, new()
        {
            T s = GetExistingSystemManaged<T>();
            if (s == null) systems.Add(s = new T { World = this });
            return s;
        }
    }
}

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public class PreserveAttribute : Attribute { }
}
