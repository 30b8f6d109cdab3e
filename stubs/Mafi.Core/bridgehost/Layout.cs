// Stand-in for the host game's layout of built entities (namespaces Mafi.Core.Entities.Static*): occupied tiles, centre tile, ports and add requests.
using System;
using System.Linq;
using Mafi.Collections.ImmutableCollections;
using Mafi.Collections.ReadonlyCollections;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Ports.Io;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Entities.Static.Layout
{
    /// <summary>A tile an entity covers, relative to its centre tile.</summary>
    public readonly partial struct OccupiedTileRelative
    {
        public readonly RelTile2i RelCoord;
        public OccupiedTileRelative(RelTile2i relCoord) { RelCoord = relCoord; }
    }

    public partial interface ILayoutEntityProto : IProto { }

    /// <summary>A request to place a layout entity: its proto, origin tile and the tiles it would cover.</summary>
    public partial class LayoutEntityAddRequest
    {
        public LayoutEntityAddRequest(ILayoutEntityProto proto, Tile3i origin, ReadOnlyArray<OccupiedTileRelative> occupiedTiles)
        {
            Proto = proto;
            Origin = origin;
            OccupiedTiles = occupiedTiles;
        }

        public ILayoutEntityProto Proto { get; }
        public Tile3i Origin { get; }
        public ReadOnlyArray<OccupiedTileRelative> OccupiedTiles { get; }
    }
}

namespace Mafi.Core.Entities.Static
{
    public partial interface IStaticEntity
    {
        Tile3i CenterTile { get; }
        ImmutableArray<OccupiedTileRelative> OccupiedTiles { get; }
        bool IsConstructed { get; }
    }

    public abstract partial class StaticEntity
    {
        public Tile3i CenterTile { get; set; }
        public ImmutableArray<OccupiedTileRelative> OccupiedTiles { get; set; } = ImmutableArray<OccupiedTileRelative>.Empty;
        public bool IsConstructed { get; set; }
    }

    /// <summary>A static entity with a layout: it carries the ports its layout declares, placed around its centre tile.</summary>
    public abstract partial class LayoutEntity : StaticEntity
    {
        protected LayoutEntity(EntityId id, StaticEntityProto proto) : base(id, proto) { }

        public ImmutableArray<IoPort> Ports { get; private set; } = ImmutableArray<IoPort>.Empty;

        /// <summary>Adds a port at the given offset from the centre tile; ports keep their order of addition.</summary>
        public IoPort AddPort(char name, IoPortType type, IoPortShapeProto shape, RelTile3i relPosition, Direction90 direction)
        {
            if (Ports.Any(p => p.Name == name)) throw new InvalidOperationException($"Port '{name}' already exists.");
            var port = new IoPort((Ports.IEntityWithPorts)this, name, type, shape, CenterTile + relPosition, direction);
            Ports = Ports.Add(port);
            return port;
        }
    }
}

namespace Mafi.Core.Entities
{
    using Mafi.Core.Entities.Static;

    public partial interface IEntitiesManager
    {
        IEvent<IStaticEntity> StaticEntityAdded { get; }
        IEvent<IStaticEntity> StaticEntityRemoved { get; }
    }

    public partial class EntitiesManager
    {
        private readonly Event<IStaticEntity> m_staticEntityAdded = new Event<IStaticEntity>();
        private readonly Event<IStaticEntity> m_staticEntityRemoved = new Event<IStaticEntity>();
        public IEvent<IStaticEntity> StaticEntityAdded => m_staticEntityAdded;
        public IEvent<IStaticEntity> StaticEntityRemoved => m_staticEntityRemoved;

        partial void OnAdded(Entity entity)
        {
            if (entity is IStaticEntity se) m_staticEntityAdded.Invoke(se);
        }

        partial void OnRemoved(Entity entity)
        {
            if (entity is IStaticEntity se) m_staticEntityRemoved.Invoke(se);
        }
    }
}

namespace Mafi
{
    /// <summary>One of the four horizontal directions, counter-clockwise from +X.</summary>
    public readonly partial struct Direction90 : IEquatable<Direction90>
    {
        private readonly int m_index;
        private Direction90(int index) { m_index = ((index % 4) + 4) % 4; }
        public static readonly Direction90 PlusX = new Direction90(0);
        public static readonly Direction90 PlusY = new Direction90(1);
        public static readonly Direction90 MinusX = new Direction90(2);
        public static readonly Direction90 MinusY = new Direction90(3);

        public RelTile3i ToTileDirection() => m_index switch
        {
            0 => new RelTile3i(1, 0, 0),
            1 => new RelTile3i(0, 1, 0),
            2 => new RelTile3i(-1, 0, 0),
            _ => new RelTile3i(0, -1, 0),
        };

        public bool Equals(Direction90 o) => m_index == o.m_index;
        public override bool Equals(object obj) => obj is Direction90 d && Equals(d);
        public override int GetHashCode() => m_index;
    }
}
