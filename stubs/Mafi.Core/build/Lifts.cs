// Stand-in for the host game's lifts at work (Mafi.Core.Factory.Lifts): what comes in at the input port's height leaves at once through the output port at the other height.
using System.Linq;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Ports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;

namespace Mafi.Core.Factory.Lifts
{
    public partial class Lift : StaticEntity, IEntityWithPorts
    {
        public Lift(EntityId id, LiftProto proto, Tile3i centerTile, Direction90 rotation = default) : base(id, proto)
        {
            Ports = PlaceLayout(proto, centerTile, this, rotation);
        }

        public new LiftProto Prototype => (LiftProto)base.Prototype;
        public ImmutableArray<IoPort> Ports { get; }

        /// <summary>Passes what comes in at the input port on through the output port; returns what was not taken.</summary>
        public Quantity ReceiveAsMuchAsFromPort(ProductQuantity pq, IoPortData sourcePort)
        {
            if (!IsEnabled || !pq.Product.Type.Equals(Prototype.PortsShape.AllowedProductType)) return pq.Quantity;
            if (!Ports.Any(p => p.Data == sourcePort && p.Type == IoPortType.Input)) return pq.Quantity;
            IoPort output = Ports.FirstOrDefault(p => p.Type == IoPortType.Output && p.IsConnectedAsOutput);
            return output == null ? pq.Quantity : output.Data.SendAsMuchAs(pq);
        }
    }
}
