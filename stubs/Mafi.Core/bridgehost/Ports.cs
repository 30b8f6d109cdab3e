// Stand-in for the host game's entity ports (namespaces Mafi.Core.Ports*): ports of layout entities, their shapes and the transfer through a connection.
using Mafi.Collections.ImmutableCollections;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;

namespace Mafi.Core.Ports
{
    public partial interface IEntityWithPorts : IEntity
    {
        ImmutableArray<IoPort> Ports { get; }
        /// <summary>Takes what it can of pq arriving through sourcePort; returns what did not fit.</summary>
        Quantity ReceiveAsMuchAs(ProductQuantity pq, IoPort sourcePort);
    }

    /// <summary>A receiver that can say early, before a transfer, that it takes nothing.</summary>
    public partial interface IEntityWithPortsEarlyExit
    {
        bool CouldReceive(ProductProto product);
    }
}

namespace Mafi.Core.Ports.Io
{
    public partial class IoPortShapeProto
    {
        /// <summary>The kind of product the shape carries.</summary>
        public ProductType AllowedProductType { get; set; }
    }

    public sealed partial class IoPort
    {
        public IoPort(IEntityWithPorts ownerEntity, char name, IoPortType type, IoPortShapeProto shapePrototype, Tile3i position, Direction90 direction)
        {
            OwnerEntity = ownerEntity;
            Name = name;
            Type = type;
            ShapePrototype = shapePrototype;
            Position = position;
            Direction = direction;
        }

        public IEntityWithPorts OwnerEntity { get; }
        public char Name { get; }
        public IoPortType Type { get; }
        public IoPortShapeProto ShapePrototype { get; }
        public Tile3i Position { get; }
        public Direction90 Direction { get; }
        public Option<IoPort> ConnectedPort { get; private set; }

        public bool IsConnected => ConnectedPort.HasValue;
        public bool IsConnectedAsOutput => IsConnected && Type != IoPortType.Input && ConnectedPort.Value.Type != IoPortType.Output;

        /// <summary>Connects both ports to each other, dropping any earlier connection of either.</summary>
        public void ConnectTo(IoPort other)
        {
            Disconnect();
            other.Disconnect();
            ConnectedPort = other;
            other.ConnectedPort = this;
        }

        public void Disconnect()
        {
            if (!ConnectedPort.HasValue) return;
            IoPort other = ConnectedPort.Value;
            ConnectedPort = Option<IoPort>.None;
            other.ConnectedPort = Option<IoPort>.None;
        }
    }

    /// <summary>Sends through a port to whatever its connected port belongs to.</summary>
    public readonly partial struct IoPortData
    {
        public readonly IoPort Port;
        public IoPortData(IoPort port) { Port = port; }

        /// <summary>Hands pq to the connected entity; returns the quantity that was not sent.</summary>
        public Quantity SendAsMuchAs(ProductQuantity pq)
        {
            if (!Port.IsConnectedAsOutput) return pq.Quantity;
            IoPort target = Port.ConnectedPort.Value;
            if (target.OwnerEntity is IEntityWithPortsEarlyExit early && !early.CouldReceive(pq.Product)) return pq.Quantity;
            return target.OwnerEntity.ReceiveAsMuchAs(pq, target);
        }
    }
}
