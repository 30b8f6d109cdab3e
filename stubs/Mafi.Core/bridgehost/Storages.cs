// Stand-in for the host game's storages (namespace Mafi.Core.Buildings.Storages): one-product storage entities that take and send through their ports.
using System;
using System.Runtime.CompilerServices;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Ports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Entities
{
    /// <summary>The services an entity reaches through its context.</summary>
    public partial class EntityContext
    {
        public EntityContext(ProtosDb protosDb) { ProtosDb = protosDb; }
        public ProtosDb ProtosDb { get; }
    }
}

namespace Mafi.Core.Buildings.Storages
{
    public enum LogisticsControl { Disabled, Enabled }

    /// <summary>
    /// Holds one product up to the proto's capacity in its Buffer; takes it in through its layout's
    /// ports and, each step, sends it out through connected output ports unless its fill is at or
    /// below TransportFromPercent.
    /// </summary>
    public abstract partial class StorageBase : StaticEntity, IEntityWithPorts, IEntityWithPortsEarlyExit
    {
        protected StorageBase(EntityId id, StorageProto proto, Tile3i centerTile, EntityContext context, Direction90 rotation = default) : base(id, proto)
        {
            Context = context;
            Ports = PlaceLayout(proto, centerTile, this, rotation);
        }

        public ImmutableArray<IoPort> Ports { get; } = ImmutableArray<IoPort>.Empty;
        /// <summary>The buffer of the stored product; none until a product first comes in.</summary>
        public Option<LogisticsBuffer> Buffer { get; private set; }
        public Option<ProductProto> StoredProduct => Buffer.HasValue && Buffer.Value.Quantity.IsPositive ? Buffer.Value.Product : Option<ProductProto>.None;
        public Quantity CurrentQuantity => Buffer.HasValue ? Buffer.Value.Quantity : Quantity.Zero;
        public Quantity Capacity => Prototype.Capacity;
        /// <summary>The fill at or below which nothing is sent out through the ports (zero: always send).</summary>
        public Percent TransportFromPercent { get; set; }

        public bool IsProductSupported(ProductProto product) => Prototype.IsProductSupported(product);

        /// <summary>Stores what fits of pq (the storage then keeps that product); returns what did not fit.</summary>
        public Quantity StoreAsMuchAs(ProductQuantity pq)
        {
            if (!IsProductSupported(pq.Product)) return pq.Quantity;
            if (KeptProduct.HasValue && KeptProduct.Value != pq.Product) return pq.Quantity;
            if (!Buffer.HasValue || Buffer.Value.Product != pq.Product) Buffer = new LogisticsBuffer(Capacity, pq.Product);
            return Buffer.Value.StoreAsMuchAs(pq.Quantity);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        Quantity IEntityWithPorts.ReceiveAsMuchAsFromPort(ProductQuantity pq, IoPortData sourcePort) => StoreAsMuchAs(pq);

        [MethodImpl(MethodImplOptions.NoInlining)]
        bool IEntityWithPortsEarlyExit.CouldReceive(ProductProto product)
        {
            return Prototype.IsProductSupported(product)
                && (!KeptProduct.HasValue || KeptProduct.Value == product)
                && CurrentQuantity < Capacity;
        }

        /// <summary>Takes out up to max of the stored product; returns the quantity taken.</summary>
        public Quantity RemoveAsMuchAs(Quantity max) => Buffer.HasValue ? Buffer.Value.RemoveAsMuchAs(max) : Quantity.Zero;

        /// <summary>One simulation step.</summary>
        public void SimUpdate() => SimUpdateStep();

        protected virtual void SimUpdateStep() => SendAllOutputsIfCan();

        /// <summary>Returns the quantity sent.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected Quantity SendAllOutputsIfCan()
        {
            Quantity sentTotal = Quantity.Zero;
            if (TransportFromPercent.IsPositive && Percent.FromRatio(CurrentQuantity.Value, Capacity.Value) <= TransportFromPercent) return sentTotal;
            foreach (IoPort port in Ports)
            {
                if (!port.IsConnectedAsOutput || !StoredProduct.HasValue) continue;
                if (port.ConnectedPort.Value.OwnerEntity is IEntityWithPortsEarlyExit target && !target.CouldReceive(StoredProduct.Value)) continue;
                Quantity notSent = new IoPortData(port).SendAsMuchAs(new ProductQuantity(StoredProduct.Value, CurrentQuantity));
                sentTotal += RemoveAsMuchAs(CurrentQuantity - notSent);
            }
            return sentTotal;
        }
    }

    public partial class Storage : StorageBase
    {
        private LogisticsControl m_logisticsInputControl = LogisticsControl.Enabled;
        private LogisticsControl m_logisticsOutputControl = LogisticsControl.Enabled;

        public Storage(EntityId id, StorageProto proto, Tile3i centerTile, EntityContext context, Direction90 rotation = default) : base(id, proto, centerTile, context, rotation) { }

        /// <summary>Whether vehicles may bring products to this storage.</summary>
        public LogisticsControl LogisticsInputControl
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get => m_logisticsInputControl;
            set => m_logisticsInputControl = value;
        }

        /// <summary>Whether vehicles may take products from this storage.</summary>
        public LogisticsControl LogisticsOutputControl
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get => m_logisticsOutputControl;
            set => m_logisticsOutputControl = value;
        }

        /// <summary>Tells which products a storage's port offers: the stored one.</summary>
        public sealed partial class StoragePortProductResolver
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public ImmutableArray<ProductProto> GetPortProduct(IEntity entity, IoPort port)
            {
                var storage = entity as StorageBase;
                return storage != null && storage.StoredProduct.HasValue
                    ? ImmutableArray.Create(storage.StoredProduct.Value)
                    : ImmutableArray<ProductProto>.Empty;
            }
        }
    }
}
