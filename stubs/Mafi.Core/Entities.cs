// Stand-in for the host game's entities and their manager (namespaces Mafi.Core.Entities*), and the proto classes they are built from.
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Core.Prototypes;

namespace Mafi.Core
{
    public readonly partial struct EntityId : IEquatable<EntityId>
    {
        /// <summary>
        /// EntitiesManager stores entities by id. An id of 0 or below is invalid. AddEntity gives
        /// such an entity the next number, or it raises the counter to a loaded id so that later
        /// ids follow it. It then calls OnAdded and fires EntityAdded, and a repeated id makes
        /// Dictionary.Add throw before either happens. RemoveAndDestroyEntity ignores an entity it
        /// doesn't hold. Otherwise it disconnects the entity's ports, calls OnDestroy, marks the
        /// entity destroyed and fires EntityRemoved. The ID structs of the static and dynamic
        /// protos compare by string and convert implicitly to Proto.ID.
        /// </summary>
        public readonly int Value;
        public EntityId(int value) { Value = value; }
        public static readonly EntityId Invalid = new EntityId(0);
        public bool IsValid => Value > 0;
        public static bool operator ==(EntityId a, EntityId b) => a.Value == b.Value;
        public static bool operator !=(EntityId a, EntityId b) => a.Value != b.Value;
        public bool Equals(EntityId o) => Value == o.Value;
        public override bool Equals(object obj) => obj is EntityId e && Equals(e);
        public override int GetHashCode() => Value;
        public override string ToString() => $"#{Value}";
    }
}

namespace Mafi.Core.Entities
{
    public partial interface IEntityProto : IProto { }

    public abstract partial class EntityProto : Proto, IEntityProto
    {
        protected EntityProto(ID id, Str strings) : base(id, strings) { }
    }

    public partial interface IEntity
    {
        EntityId Id { get; }
        EntityProto Prototype { get; }
        bool IsDestroyed { get; }
    }

    public abstract partial class Entity : IEntity
    {
        protected Entity(EntityId id, EntityProto proto)
        {
            Id = id;
            Prototype = proto;
        }

        public EntityId Id { get; internal set; }
        public EntityProto Prototype { get; protected set; }
        public bool IsDestroyed { get; internal set; }
        public bool IsEnabled { get; set; } = true;

        /// <summary>Called by the manager when the entity is added to the world.</summary>
        protected internal virtual void OnAdded() { }
        /// <summary>Called by the manager when the entity is removed from the world.</summary>
        protected internal virtual void OnDestroy() { }
        public override string ToString() => $"{Prototype?.Id.Value} {Id}";
    }

    public partial interface IEntitiesManager
    {
        IEvent<IEntity> EntityAdded { get; }
        IEvent<IEntity> EntityRemoved { get; }
        Option<IEntity> GetEntity(EntityId id);
        bool TryGetEntity<T>(EntityId id, out T entity) where T : class, IEntity;
        IEnumerable<T> GetAllEntitiesOfType<T>() where T : class, IEntity;
        int EntitiesCount { get; }
    }

    /// <summary>Keeps every entity in the world; ids are handed out in order from 1.</summary>
    public partial class EntitiesManager : IEntitiesManager
    {
        private readonly Dictionary<EntityId, Entity> m_entities = new Dictionary<EntityId, Entity>();
        private readonly Event<IEntity> m_entityAdded = new Event<IEntity>();
        private readonly Event<IEntity> m_entityRemoved = new Event<IEntity>();
        private int m_lastId;

        public IEvent<IEntity> EntityAdded => m_entityAdded;
        public IEvent<IEntity> EntityRemoved => m_entityRemoved;
        public int EntitiesCount => m_entities.Count;

        public EntityId NewId() => new EntityId(++m_lastId);

        public void AddEntity(Entity entity)
        {
            // A loaded entity keeps its saved id; new ones are numbered after it.
            if (!entity.Id.IsValid) entity.Id = NewId();
            else m_lastId = Math.Max(m_lastId, entity.Id.Value);
            m_entities.Add(entity.Id, entity);
            entity.OnAdded();
            m_entityAdded.Invoke(entity);
            OnAdded(entity);
        }

        public void RemoveAndDestroyEntity(Entity entity)
        {
            if (!m_entities.Remove(entity.Id)) return;
            // Its ports are unlinked from its neighbours' ports.
            if (entity is Mafi.Core.Ports.IEntityWithPorts withPorts) foreach (Mafi.Core.Ports.Io.IoPort port in withPorts.Ports) port.Disconnect();
            entity.OnDestroy();
            entity.IsDestroyed = true;
            m_entityRemoved.Invoke(entity);
            OnRemoved(entity);
        }

        partial void OnAdded(Entity entity);
        partial void OnRemoved(Entity entity);

        public Option<IEntity> GetEntity(EntityId id) => m_entities.TryGetValue(id, out Entity e) ? e : Option<IEntity>.None;

        public bool TryGetEntity<T>(EntityId id, out T entity) where T : class, IEntity
        {
            entity = m_entities.TryGetValue(id, out Entity e) ? e as T : null;
            return entity != null;
        }

        public IEnumerable<T> GetAllEntitiesOfType<T>() where T : class, IEntity => m_entities.Values.OfType<T>().ToList();
    }
}

namespace Mafi.Core.Entities.Static
{
    public partial interface IStaticEntity : IEntity
    {
        new StaticEntityProto Prototype { get; }
    }

    public partial class StaticEntityProto : EntityProto
    {
        public new readonly partial struct ID : IEquatable<ID>
        {
            public readonly string Value;
            public ID(string value) { Value = value; }
            public static implicit operator Proto.ID(ID id) => new Proto.ID(id.Value);
            public static bool operator ==(ID a, ID b) => a.Value == b.Value;
            public static bool operator !=(ID a, ID b) => a.Value != b.Value;
            public bool Equals(ID o) => Value == o.Value;
            public override bool Equals(object obj) => obj is ID id && Equals(id);
            public override int GetHashCode() => Value?.GetHashCode() ?? 0;
            public override string ToString() => Value;
        }

        public StaticEntityProto(Proto.ID id, Str strings) : base(id, strings) { }
    }

    public abstract partial class StaticEntity : Entity, IStaticEntity
    {
        protected StaticEntity(EntityId id, StaticEntityProto proto) : base(id, proto) { }
        public new StaticEntityProto Prototype => (StaticEntityProto)base.Prototype;
    }
}

namespace Mafi.Core.Entities.Dynamic
{
    public partial class DynamicEntityProto : EntityProto
    {
        public new readonly partial struct ID : IEquatable<ID>
        {
            public readonly string Value;
            public ID(string value) { Value = value; }
            public static implicit operator Proto.ID(ID id) => new Proto.ID(id.Value);
            public static bool operator ==(ID a, ID b) => a.Value == b.Value;
            public static bool operator !=(ID a, ID b) => a.Value != b.Value;
            public bool Equals(ID o) => Value == o.Value;
            public override bool Equals(object obj) => obj is ID id && Equals(id);
            public override int GetHashCode() => Value?.GetHashCode() ?? 0;
            public override string ToString() => Value;
        }

        public DynamicEntityProto(Proto.ID id, Str strings) : base(id, strings) { }
    }
}
