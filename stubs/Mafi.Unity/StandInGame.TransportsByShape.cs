// Stand-in for the host game's map from port shapes to transports: made from the registered transports once every mod's protos are in, and used to pick the transport the player lays out of a port.
using Mafi;
using Mafi.Collections;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Ports.Io;

namespace StandIn
{
    public partial class StandInGame
    {
        private readonly Dict<IoPortShapeProto, TransportProto> m_transportsByShape = new Dict<IoPortShapeProto, TransportProto>();

        /// <summary>Maps each port shape to the transport registered for it, in the order the transports were registered.</summary>
        private void MapTransportsByShape()
        {
            foreach (TransportProto proto in ProtosDb.All<TransportProto>()) m_transportsByShape.Add(proto.PortsShape, proto);
        }

        /// <summary>The player lays a transport out of the free port that points at one tile to another without picking one: the game lays the transport of that port's shape.</summary>
        public Transport Build(Tile2i from, Tile2i to) => Build(m_transportsByShape[PortPointingAt(from).ShapePrototype], from, to);
    }
}
