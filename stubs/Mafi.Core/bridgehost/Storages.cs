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

    /// <summary>Holds one product up to the proto's capacity; takes it in through its layout's ports and sends it out through connected output ports.</summary>
    public abstract partial class StorageBase : StaticEntity, IEntityWithPorts, IEntityWithPortsEarlyExit
    {
        protected StorageBase(EntityId id, StorageProto proto, Tile3i centerTile, EntityContext context) : base(id, proto)
        {
            Context = context;
            Ports = PlaceLayout(proto, centerTile, this);
        }

        public EntityContext Context { get; }
        public ImmutableArray<IoPort> Ports { get; } = ImmutableArray<IoPort>.Empty;
        public Option<ProductProto> StoredProduct { get; private set; }
        public Quantity CurrentQuantity { get; private set; }
        public Quantity Capacity => Prototype.Capacity;

        [MethodImpl(MethodImplOptions.NoInlining)]
        Quantity IEntityWithPorts.ReceiveAsMuchAsFromPort(ProductQuantity pq, IoPortData sourcePort)
        {
            if (!Prototype.IsProductSupported(pq.Product)) return pq.Quantity;
            if (StoredProduct.HasValue && StoredProduct.Value != pq.Product) return pq.Quantity;
            Quantity stored = pq.Quantity.Min(Capacity - CurrentQuantity).Max(Quantity.Zero);
            if (stored.IsPositive)
            {
                StoredProduct = pq.Product;
                CurrentQuantity += stored;
            }
            return pq.Quantity - stored;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        bool IEntityWithPortsEarlyExit.CouldReceive(ProductProto product)
        {
            return Prototype.IsProductSupported(product)
                && (!StoredProduct.HasValue || StoredProduct.Value == product)
                && CurrentQuantity < Capacity;
        }

        /// <summary>Takes out up to max of the stored product; returns the quantity taken.</summary>
        public Quantity RemoveAsMuchAs(Quantity max)
        {
            Quantity removed = max.Min(CurrentQuantity).Max(Quantity.Zero);
            CurrentQuantity -= removed;
            if (CurrentQuantity.IsZero) StoredProduct = Option<ProductProto>.None;
            return removed;
        }

        /// <summary>One simulation step: pushes the stored product out through the connected output ports.</summary>
        public void SimUpdate() => SendAllOutputsIfCan();

        /// <summary>Returns the quantity sent.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected Quantity SendAllOutputsIfCan()
        {
            Quantity sentTotal = Quantity.Zero;
            foreach (IoPort port in Ports)
            {
                if (!port.IsConnectedAsOutput || !StoredProduct.HasValue || !CurrentQuantity.IsPositive) continue;
                if (port.ConnectedPort.Value.OwnerEntity is IEntityWithPortsEarlyExit target && !target.CouldReceive(StoredProduct.Value)) continue;
                Quantity notSent = new IoPortData(port).SendAsMuchAs(new ProductQuantity(StoredProduct.Value, CurrentQuantity));
                Quantity sent = CurrentQuantity - notSent;
                CurrentQuantity -= sent;
                sentTotal += sent;
            }
            if (CurrentQuantity.IsZero) StoredProduct = Option<ProductProto>.None;
            return sentTotal;
        }
    }

    public partial class Storage : StorageBase
    {
        private LogisticsControl m_logisticsInputControl = LogisticsControl.Enabled;
        private LogisticsControl m_logisticsOutputControl = LogisticsControl.Enabled;

        public Storage(EntityId id, StorageProto proto, Tile3i centerTile, EntityContext context) : base(id, proto, centerTile, context) { }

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

    /// <summary>A one-product buffer that vehicles fill or empty for a building.</summary>
    public partial class LogisticsBuffer : ProductBuffer
    {
        public LogisticsBuffer(Quantity capacity, ProductProto product) : base(capacity, product) { }
    }
}
