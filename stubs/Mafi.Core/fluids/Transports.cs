// Stand-in for the host game's ports and transports (namespaces Mafi.Core.Ports*, Mafi.Core.Factory.Transports): port shapes, port links, transport protos and transports moving cargo along a trajectory.
using System;
using System.Runtime.CompilerServices;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Ports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Terrain;

namespace Mafi.Collections
{
    public partial class Dict<TKey, TValue>
    {
        /// <summary>The map's own Add (the mod patches it): throws when the key is there already.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public new void Add(TKey key, TValue value) => base.Add(key, value);
    }
}

namespace Mafi.Core.Ports
{
    /// <summary>An entity that takes products in through its ports.</summary>
    public partial interface IEntityWithPorts : IEntity
    {
        /// <summary>Takes as much of <paramref name="pq"/> as it can; returns the quantity not taken.</summary>
        Quantity ReceiveAsMuchAsFromPort(ProductQuantity pq, IoPortData sourcePort);
    }
}

namespace Mafi.Core.Ports.Io
{
    public partial class IoPortShapeProto
    {
        public IoPortShapeProto(ID id, Str strings, char layoutChar, ProductType allowedProductType) : this(id, strings, layoutChar)
        {
            AllowedProductType = allowedProductType;
        }

        /// <summary>The kind of products the ports of this shape pass.</summary>
        public ProductType AllowedProductType { get; }
    }

    /// <summary>A port of a built entity; linked to at most one port of another entity.</summary>
    public partial class IoPortData
    {
        public IoPortData(IEntityWithPorts owner) { Owner = owner; }

        public IEntityWithPorts Owner { get; }
        public IoPortData ConnectedPort { get; private set; }
        public bool IsConnected => ConnectedPort != null;

        public void ConnectTo(IoPortData other)
        {
            ConnectedPort = other;
            other.ConnectedPort = this;
        }

        public void Disconnect()
        {
            ConnectedPort.ConnectedPort = null;
            ConnectedPort = null;
        }

        /// <summary>Offers <paramref name="pq"/> to the linked entity; returns the quantity it did not take.</summary>
        public Quantity SendAsMuchAs(ProductQuantity pq) =>
            IsConnected ? ConnectedPort.Owner.ReceiveAsMuchAsFromPort(pq, ConnectedPort) : pq.Quantity;
    }
}

namespace Mafi.Core.Factory.Transports
{
    public partial class TransportProto : StaticEntityProto
    {
        public TransportProto(StaticEntityProto.ID id, Str strings, ThicknessTilesF surfaceRelativeHeight,
            Quantity maxQuantityPerTransportedProduct, RelTile1f transportedProductsSpacing, RelTile1f speedPerTick,
            RelTile1i zStepLength, bool needsPillarsAtGround, bool canBeBuried, Option<TerrainTileSurfaceProto> tileSurfaceWhenOnGround,
            ThicknessTilesI maxPillarSupportRadius, IoPortShapeProto portsShape, Electricity baseElectricityCost,
            Percent cornersSharpnessPercent, bool allowMixedProducts, bool isBuildable, EntityCosts costs,
            Duration constructionDuration, Gfx graphics)
            : base(id, strings)
        {
            SurfaceRelativeHeight = surfaceRelativeHeight;
            MaxQuantityPerTransportedProduct = maxQuantityPerTransportedProduct;
            TransportedProductsSpacing = transportedProductsSpacing;
            SpeedPerTick = speedPerTick;
            ZStepLength = zStepLength;
            NeedsPillarsAtGround = needsPillarsAtGround;
            CanBeBuried = canBeBuried;
            TileSurfaceWhenOnGround = tileSurfaceWhenOnGround;
            MaxPillarSupportRadius = maxPillarSupportRadius;
            PortsShape = portsShape;
            BaseElectricityCost = baseElectricityCost;
            CornersSharpnessPercent = cornersSharpnessPercent;
            AllowMixedProducts = allowMixedProducts;
            IsBuildable = isBuildable;
            Costs = costs;
            ConstructionDuration = constructionDuration;
            Graphics = graphics;
        }

        public ThicknessTilesF SurfaceRelativeHeight { get; }
        public Quantity MaxQuantityPerTransportedProduct { get; }
        public RelTile1f TransportedProductsSpacing { get; }
        public RelTile1f SpeedPerTick { get; }
        public RelTile1i ZStepLength { get; }
        public bool NeedsPillarsAtGround { get; }
        public bool CanBeBuried { get; }
        public Option<TerrainTileSurfaceProto> TileSurfaceWhenOnGround { get; }
        public ThicknessTilesI MaxPillarSupportRadius { get; }
        public IoPortShapeProto PortsShape { get; }
        public Electricity BaseElectricityCost { get; }
        public Percent CornersSharpnessPercent { get; }
        public bool AllowMixedProducts { get; }
        public bool IsBuildable { get; }
        public EntityCosts Costs { get; }
        public Duration ConstructionDuration { get; }
        public Gfx Graphics { get; }

        /// <summary>Quantity per tick: one item of the product (capped by this transport) every spacing / speed ticks.</summary>
        public PartialQuantity GetMaxThroughputPerTickFor(ProductProto product)
        {
            if (TransportedProductsSpacing.Value.IsZero) return PartialQuantity.Zero;
            int perItem = product.MaxQuantityPerTransportedProduct.Min(MaxQuantityPerTransportedProduct).Value;
            return new PartialQuantity(SpeedPerTick.Value * perItem / TransportedProductsSpacing.Value);
        }

        public partial class Gfx
        {
            public Gfx(object crossSectionLods, bool renderProducts, string materialPath, float transportUvLength,
                bool renderTransportedProducts, string soundOnBuildPrefabPath, object flowIndicator,
                string verticalConnectorPrefabPath, object pillarAttachments, float uvShiftY, object instancedRenderingData,
                float crossSectionRadius, float crossSectionScale, bool usePerProductColoring, Option<string> iconPath,
                bool useInstancedRendering, int maxRenderedLod, ImmutableArray<ToolbarEntryData>? categories, bool useIconFromProto)
            {
                CrossSectionLods = crossSectionLods;
                RenderProducts = renderProducts;
                MaterialPath = materialPath;
                TransportUvLength = transportUvLength;
                RenderTransportedProducts = renderTransportedProducts;
                SoundOnBuildPrefabPath = soundOnBuildPrefabPath;
                FlowIndicator = flowIndicator;
                VerticalConnectorPrefabPath = verticalConnectorPrefabPath;
                PillarAttachments = pillarAttachments;
                UvShiftY = uvShiftY;
                InstancedRenderingData = instancedRenderingData;
                CrossSectionRadius = crossSectionRadius;
                CrossSectionScale = crossSectionScale;
                UsePerProductColoring = usePerProductColoring;
                IconPath = iconPath.ValueOrNull;
                UseInstancedRendering = useInstancedRendering;
                MaxRenderedLod = maxRenderedLod;
                Categories = categories ?? ImmutableArray<ToolbarEntryData>.Empty;
                UseIconFromProto = useIconFromProto;
            }

            public object CrossSectionLods { get; }
            public bool RenderProducts { get; }
            public string MaterialPath { get; }
            public float TransportUvLength { get; }
            public bool RenderTransportedProducts { get; }
            public string SoundOnBuildPrefabPath { get; }
            public object FlowIndicator { get; }
            public string VerticalConnectorPrefabPath { get; }
            public object PillarAttachments { get; }
            public float UvShiftY { get; }
            public object InstancedRenderingData { get; }
            public float CrossSectionRadius { get; }
            public float CrossSectionScale { get; }
            public bool UsePerProductColoring { get; }
            public string IconPath { get; }
            public bool UseInstancedRendering { get; }
            public int MaxRenderedLod { get; }
            public ImmutableArray<ToolbarEntryData> Categories { get; }
            public bool UseIconFromProto { get; }
        }
    }

    /// <summary>The path of a transport, one waypoint per tile.</summary>
    public partial class TransportTrajectory
    {
        public TransportTrajectory(ImmutableArray<Tile3f> waypoints) { Waypoints = waypoints; }
        public ImmutableArray<Tile3f> Waypoints { get; }
    }

    /// <summary>A cargo item on a transport. Its place on the trajectory is TrajectoryIndexRelative plus the transport's ProductsIndexBase.</summary>
    public partial struct TransportedProductMutable
    {
        public ProductSlimId SlimId;
        public short TrajectoryIndexRelative;
        public Quantity Quantity;
        public ushort StepsOnWaypoint;
        public int Flags;

        public TransportedProductMutable(ProductSlimId slimId, short trajectoryIndexRelative, Quantity quantity, ushort stepsOnWaypoint, int flags)
        {
            SlimId = slimId;
            TrajectoryIndexRelative = trajectoryIndexRelative;
            Quantity = quantity;
            StepsOnWaypoint = stepsOnWaypoint;
            Flags = flags;
        }
    }

    /// <summary>
    /// A belt or pipe: takes items in at the first waypoint and moves them all one waypoint a step (by raising
    /// ProductsIndexBase) until the head reaches the last waypoint, where it is offered to the end output port.
    /// </summary>
    public partial class Transport : StaticEntity, IEntityWithPorts
    {
        private readonly Queueue<TransportedProductMutable> m_products = new Queueue<TransportedProductMutable>();
        private readonly IoPortData m_endOutputPortFast;
        private readonly IProductsManager m_productsManager;

        public Transport(EntityId id, TransportProto proto, TransportTrajectory trajectory, IProductsManager productsManager)
            : base(id, proto)
        {
            Trajectory = trajectory;
            m_productsManager = productsManager;
            Ports = ImmutableArray.Create(EndPort(IoPortType.Input, 0, 1, Direction90.MinusX), EndPort(IoPortType.Output, trajectory.Waypoints.Length - 1, -1, Direction90.PlusX));
            m_endOutputPortFast = Ports[1].Data;
        }

        /// <summary>Its two ends: 'A' takes products in at the first waypoint, 'B' sends them out at the last; each faces out along the path.</summary>
        public ImmutableArray<IoPort> Ports { get; }

        private IoPort EndPort(IoPortType type, int index, int inward, Direction90 alone)
        {
            Tile3f at = Trajectory.Waypoints[index];
            var tile = new Tile3i(at.X.ToIntRounded(), at.Y.ToIntRounded(), at.Z.ToIntRounded());
            Direction90 outward = alone;
            if (Trajectory.Waypoints.Length > 1)
            {
                Tile3f next = Trajectory.Waypoints[index + inward];
                outward = Direction90.FromStep(new RelTile2i((at.X - next.X).ToIntRounded(), (at.Y - next.Y).ToIntRounded()));
            }
            return new IoPort(this, type == IoPortType.Input ? 'A' : 'B', type, Prototype.PortsShape, tile, outward);
        }

        public new TransportProto Prototype => (TransportProto)base.Prototype;
        public TransportTrajectory Trajectory { get; }
        public int ProductsIndexBase { get; private set; }
        public bool CanReceiveProducts => IsEnabled && !IsDestroyed;

        /// <summary>One simulation step.</summary>
        public void SimUpdate() => tryMoveProducts();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void tryMoveProducts()
        {
            if (m_products.IsEmpty) return;
            int last = Trajectory.Waypoints.Length - 1;
            TransportedProductMutable head = m_products[0];
            if (head.TrajectoryIndexRelative + ProductsIndexBase < last)
            {
                ProductsIndexBase++;
                return;
            }
            ProductProto product = m_productsManager.SlimIdManager.ResolveOrPhantom(head.SlimId);
            Quantity notSent = m_endOutputPortFast.SendAsMuchAs(product.WithQuantity(head.Quantity));
            if (notSent.IsNotPositive)
            {
                m_products.Dequeue();
                return;
            }
            head.Quantity = notSent;
            m_products[0] = head;
        }

        /// <summary>Puts one item (up to the per-item maximum) on the first waypoint when it is free and, unless the proto allows mixed products, the transport carries no other product; returns what was not taken.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Quantity ReceiveAsMuchAsFromPort(ProductQuantity pq, IoPortData sourcePort)
        {
            if (pq.IsEmpty || !CanReceiveProducts || !pq.Product.Type.Equals(Prototype.PortsShape.AllowedProductType)) return pq.Quantity;
            if (m_products.IsNotEmpty && m_products.PeekLast().TrajectoryIndexRelative + ProductsIndexBase <= 0) return pq.Quantity;
            // A transport that does not mix products carries one product at a time.
            if (!Prototype.AllowMixedProducts && m_products.IsNotEmpty && !m_products[0].SlimId.Equals(pq.Product.SlimId)) return pq.Quantity;
            Quantity taken = pq.Quantity.Min(pq.Product.MaxQuantityPerTransportedProduct.Min(Prototype.MaxQuantityPerTransportedProduct));
            if (taken.IsNotPositive) return pq.Quantity;
            m_products.Enqueue(new TransportedProductMutable(pq.Product.SlimId, (short)-ProductsIndexBase, taken, 0, 0));
            return pq.Quantity - taken;
        }
    }

    public partial class TransportPillarProto
    {
        public static readonly ThicknessTilesI MAX_PILLAR_HEIGHT = new ThicknessTilesI(25);
    }
}
