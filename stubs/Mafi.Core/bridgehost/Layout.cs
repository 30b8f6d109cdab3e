// Stand-in for the host game's layout of built entities (namespaces Mafi.Core.Entities.Static*): centre tile, occupied tiles and ports of placed entities, and add requests.
using System;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core;
using Mafi.Collections.ReadonlyCollections;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Ports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;

namespace Mafi.Core.Entities.Static.Layout
{
    /// <summary>A request to place a layout entity: its proto, origin tile and the tiles it would cover, relative to the origin.</summary>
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

    public partial class EntityLayout
    {
        /// <summary>The occupied tiles relative to the centre tile: layout tile (w/2, h/2) is the centre.</summary>
        public ImmutableArray<OccupiedTileRelative> GetOccupiedTilesAroundCenter()
        {
            int hx = LayoutSize.X / 2, hy = LayoutSize.Y / 2;
            return OccupiedTiles.Map(t => new OccupiedTileRelative(new RelTile2i(t.RelCoord.X - hx, t.RelCoord.Y - hy),
                t.FromHeightRel, t.ToHeightRelExcl, t.VehicleSurfaceHeight, t.IsVehicleSurface));
        }
    }
}

namespace Mafi.Core.Entities.Static
{
    public partial interface IStaticEntity
    {
        Tile3i CenterTile { get; }
        /// <summary>Relative to the centre tile.</summary>
        ImmutableArray<OccupiedTileRelative> OccupiedTiles { get; }
    }

    public abstract partial class StaticEntity
    {
        public ImmutableArray<OccupiedTileRelative> OccupiedTiles { get; protected set; } = ImmutableArray<OccupiedTileRelative>.Empty;

        /// <summary>
        /// Lays the proto's layout around the centre tile (layout tile (w/2, h/2) is the centre), turned
        /// about that tile so that the layout's +X side faces <paramref name="rotation"/>:
        /// sets CenterTile, Rotation and OccupiedTiles and returns the layout's ports, owned by portsOwner.
        /// </summary>
        protected ImmutableArray<IoPort> PlaceLayout(LayoutEntityProto proto, Tile3i centerTile, IEntityWithPorts portsOwner, Direction90 rotation = default)
        {
            CenterTile = centerTile;
            Rotation = rotation;
            EntityLayout layout = proto.Layout;
            int hx = layout.LayoutSize.X / 2, hy = layout.LayoutSize.Y / 2;
            OccupiedTiles = layout.GetOccupiedTilesAroundCenter().Map(t => new OccupiedTileRelative(rotation.Rotate(t.RelCoord),
                t.FromHeightRel, t.ToHeightRelExcl, t.VehicleSurfaceHeight, t.IsVehicleSurface));
            return layout.Ports.Map(t =>
            {
                RelTile2i at = rotation.Rotate(new RelTile2i(t.RelativePosition.X - hx, t.RelativePosition.Y - hy));
                return new IoPort(portsOwner, t.Name, t.Type, t.Shape, centerTile + new RelTile3i(at.X, at.Y, t.RelativePosition.Z),
                    Direction90.FromStep(rotation.Rotate(t.Direction)));
            });
        }

        /// <summary>The direction the layout's +X side faces (PlusX: as drawn).</summary>
        public Direction90 Rotation { get; private set; }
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

        /// <summary>The step turned as +X is turned to this direction (counter-clockwise by a quarter turn per index).</summary>
        public RelTile2i Rotate(RelTile2i step) => m_index switch
        {
            0 => step,
            1 => new RelTile2i(-step.Y, step.X),
            2 => new RelTile2i(-step.X, -step.Y),
            _ => new RelTile2i(step.Y, -step.X),
        };

        /// <summary>The direction of a unit step along one axis.</summary>
        public static Direction90 FromStep(RelTile2i step) =>
            step.X > 0 ? PlusX : step.Y > 0 ? PlusY : step.X < 0 ? MinusX : step.Y < 0 ? MinusY
            : throw new ArgumentException("A zero step has no direction.");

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

    public readonly partial struct ColorRgba : IEquatable<ColorRgba>
    {
        public readonly byte R, G, B, A;
        public ColorRgba(byte r, byte g, byte b, byte a = 255) { R = r; G = g; B = b; A = a; }
        public static readonly ColorRgba Yellow = new ColorRgba(255, 255, 0);
        public bool Equals(ColorRgba o) => R == o.R && G == o.G && B == o.B && A == o.A;
        public override bool Equals(object obj) => obj is ColorRgba c && Equals(c);
        public override int GetHashCode() => (R << 24) | (G << 16) | (B << 8) | A;
        public override string ToString() => $"#{R:X2}{G:X2}{B:X2}{A:X2}";
    }
}
