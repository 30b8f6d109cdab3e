// Stand-in for the host game's entity ports (namespaces Mafi.Core.Ports*): the named ports of layout entities, linked through their port data.
using Mafi.Collections.ImmutableCollections;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;

namespace Mafi.Core.Ports
{
    public partial interface IEntityWithPorts
    {
        /// <summary>The named ports of the entity's layout; an entity whose layout is not placed has none.</summary>
        ImmutableArray<IoPort> Ports => ImmutableArray<IoPort>.Empty;
    }

    /// <summary>A receiver that can say early, before a transfer, that it takes nothing.</summary>
    public partial interface IEntityWithPortsEarlyExit
    {
        bool CouldReceive(ProductProto product);
    }
}

namespace Mafi.Core.Ports.Io
{
    /// <summary>A named port of a layout entity, at a tile and facing out; Data is its link to another port.</summary>
    public partial class IoPort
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
        public IoPortType Type { get; }
        public IoPortShapeProto ShapePrototype { get; }
        public Tile3i Position { get; }
        public Direction90 Direction { get; }
        public IoPortData Data => m_data ??= new IoPortData(OwnerEntity);
        private IoPortData m_data;
        public Option<IoPort> ConnectedPort { get; private set; }

        public bool IsConnected => ConnectedPort.HasValue;
        public bool IsConnectedAsOutput => IsConnected && Type != IoPortType.Input && ConnectedPort.Value.Type != IoPortType.Output;

        /// <summary>Links both ports to each other.</summary>
        public void ConnectTo(IoPort other)
        {
            ConnectedPort = other;
            other.ConnectedPort = this;
            Data.ConnectTo(other.Data);
        }

        /// <summary>Unlinks the port and the one it is linked to.</summary>
        public void Disconnect()
        {
            if (!IsConnected) return;
            ConnectedPort.Value.ConnectedPort = Option<IoPort>.None;
            ConnectedPort = Option<IoPort>.None;
            Data.Disconnect();
        }
    }

    public partial class IoPortData
    {
        /// <summary>The port's link as it is now: sending through it reaches the connected port's entity.</summary>
        public IoPortData(IoPort port) : this(port.OwnerEntity)
        {
            if (port.IsConnected) ConnectedPort = port.ConnectedPort.Value.Data;
        }
    }
}
