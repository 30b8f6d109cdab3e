// Stand-in for the host game's zippers (namespace Mafi.Core.Factory.Zippers): buildings that merge and split flows through their ports.
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Factory.Zippers
{
    public partial class ZipperProto : LayoutEntityProto
    {
        public ZipperProto(ID id, Str strings, EntityLayout layout, EntityCosts costs, Gfx graphics) : base(id, strings, layout, costs, graphics) { }
    }

    public partial class Zipper : StaticEntity
    {
        public Zipper(EntityId id, ZipperProto proto) : base(id, proto) { }
        public new ZipperProto Prototype => (ZipperProto)base.Prototype;
    }
}

namespace Mafi.Core.Factory.Zippers
{
    using System.Runtime.CompilerServices;
    using Mafi.Collections.ImmutableCollections;
    using Mafi.Core.Ports;
    using Mafi.Core.Ports.Io;

    /// <summary>A zipper placed in the world: what comes in through one port leaves through the others in turn.</summary>
    public partial class Zipper : IEntityWithPorts
    {
        private int m_nextPort;

        public Zipper(EntityId id, ZipperProto proto, Tile3i centerTile, Direction90 rotation = default) : this(id, proto)
        {
            Ports = PlaceLayout(proto, centerTile, this, rotation);
        }

        public ImmutableArray<IoPort> Ports { get; } = ImmutableArray<IoPort>.Empty;

        /// <summary>Offers the product to the other connected ports, starting after the last one used; returns what none took.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Quantity ReceiveAsMuchAsFromPort(ProductQuantity pq, IoPortData sourcePort)
        {
            Quantity left = pq.Quantity;
            for (int i = 0; i < Ports.Length && left.IsPositive; i++)
            {
                IoPort port = Ports[(m_nextPort + i) % Ports.Length];
                if (port.Data == sourcePort || !port.IsConnectedAsOutput) continue;
                left = port.Data.SendAsMuchAs(new ProductQuantity(pq.Product, left));
                if (left < pq.Quantity) m_nextPort = (m_nextPort + i + 1) % Ports.Length;
            }
            return left;
        }
    }
}

namespace Mafi.Core.Ports.Io
{
    public partial class IoPort
    {
        /// <summary>The tile where the port that connects to this one sits: one step out of the building.</summary>
        public Tile3i ExpectedConnectedPortCoord => Position + Direction.ToTileDirection();
    }
}
