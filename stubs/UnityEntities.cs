// Stand-in for Unity's ECS in the early version TABS ships (Unity.Entities), with
// Unity.Mathematics: a world of managers, entities with their component data, groups
// and systems that the player loop updates. Not the real package.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Unity.Mathematics
{
    public struct float3
    {
        public float x, y, z;

        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static float3 operator -(float3 a, float3 b) { return new float3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static implicit operator float3(UnityEngine.Vector3 v) { return new float3(v.x, v.y, v.z); }
        public static implicit operator UnityEngine.Vector3(float3 v) { return new UnityEngine.Vector3(v.x, v.y, v.z); }
    }

    public static class math
    {
        public static float length(float3 v) { return (float)Math.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z); }
    }
}

namespace Unity.Entities
{
    public interface IComponentData { }
    public interface ISharedComponentData { }

    public struct Entity : IEquatable<Entity>
    {
        /// <summary>
        /// Entities here carry only an Index, and CreateEntity never reuses one; real entities also
        /// carry a Version, and equality compares both.
        /// </summary>
        public int Index;

        public static Entity Null { get { return new Entity(); } }

        public bool Equals(Entity other) { return Index == other.Index; }
        public override bool Equals(object other) { return other is Entity e && Equals(e); }
        public override int GetHashCode() { return Index; }
        public static bool operator ==(Entity a, Entity b) { return a.Index == b.Index; }
        public static bool operator !=(Entity a, Entity b) { return a.Index != b.Index; }
    }

    public struct ComponentType
    {
        internal Type Type;
        internal bool Excluded;

        public static ComponentType Subtractive<T>() { return new ComponentType { Type = typeof(T), Excluded = true }; }
        public static implicit operator ComponentType(Type type) { return new ComponentType { Type = type }; }
    }

    public class World
    {
        readonly List<ScriptBehaviourManager> _managers = new List<ScriptBehaviourManager>();

        public World(string name) { }

        public static World Active { get; set; }

        public T GetOrCreateManager<T>() where T : ScriptBehaviourManager, new()
        {
            var existing = _managers.OfType<T>().FirstOrDefault();
            if (existing != null) return existing;
            var manager = new T();
            _managers.Add(manager);
            manager.Create(this);
            return manager;
        }

        // The game's player loop updates the systems of the world every frame.
        internal void Update()
        {
            foreach (var system in _managers.OfType<ComponentSystem>().ToArray()) system.Update();
        }
    }

    public abstract class ScriptBehaviourManager
    {
        internal World world;

        internal void Create(World owner)
        {
            world = owner;
            OnCreateManager();
        }

        protected virtual void OnCreateManager() { }
    }

    public class EntityManager : ScriptBehaviourManager
    {
        readonly Dictionary<Entity, Dictionary<Type, object>> _entities = new Dictionary<Entity, Dictionary<Type, object>>();
        int _lastIndex;

        public Entity CreateEntity()
        {
            var entity = new Entity { Index = ++_lastIndex };
            _entities[entity] = new Dictionary<Type, object>();
            return entity;
        }

        public void DestroyEntity(Entity entity) { _entities.Remove(entity); }

        public bool HasComponent<T>(Entity entity)
        {
            return _entities.TryGetValue(entity, out var data) && data.ContainsKey(typeof(T));
        }

        public void AddComponentData<T>(Entity entity, T component) where T : struct, IComponentData { _entities[entity][typeof(T)] = component; }
        public void SetComponentData<T>(Entity entity, T component) where T : struct, IComponentData { _entities[entity][typeof(T)] = component; }
        public T GetComponentData<T>(Entity entity) where T : struct, IComponentData { return (T)_entities[entity][typeof(T)]; }
        public void AddSharedComponentData<T>(Entity entity, T component) where T : struct, ISharedComponentData { _entities[entity][typeof(T)] = component; }
        public T GetSharedComponentData<T>(Entity entity) where T : struct, ISharedComponentData { return (T)_entities[entity][typeof(T)]; }

        internal Entity[] Query(ComponentType[] types)
        {
            return _entities.Where(e => types.All(t => e.Value.ContainsKey(t.Type) != t.Excluded)).Select(e => e.Key).ToArray();
        }
    }

    public class ComponentGroup
    {
        readonly EntityManager _manager;
        readonly ComponentType[] _types;

        internal ComponentGroup(EntityManager manager, ComponentType[] types) { _manager = manager; _types = types; }

        public Entity[] GetEntityArray() { return _manager.Query(_types); }
    }

    public abstract class ComponentSystem : ScriptBehaviourManager
    {
        EntityManager _entityManager;

        public EntityManager EntityManager { get { return _entityManager ?? (_entityManager = world.GetOrCreateManager<EntityManager>()); } }

        protected ComponentGroup GetComponentGroup(params ComponentType[] componentTypes)
        {
            return new ComponentGroup(EntityManager, componentTypes);
        }

        /// <summary>
        /// OnUpdate runs every frame here; in the real package, a system that has component groups
        /// skips its update while all of them are empty.
        /// </summary>
        internal void Update() { OnUpdate(); }

        protected abstract void OnUpdate();
    }
}
