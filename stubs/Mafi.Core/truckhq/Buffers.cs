// Stand-in for the host game's product buffers and the registry that hands them to vehicles (namespaces Mafi.Core.Entities.Static, Mafi.Core.Vehicles).
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Core.Entities.Static;
using Mafi.Core.Products;

namespace Mafi.Core.Entities.Static
{
    /// <summary>A store of one product with a capacity.</summary>
    public partial interface IProductBuffer
    {
        ProductProto Product { get; }
        Quantity Capacity { get; }
        Quantity Quantity { get; }
        /// <summary>Stores what fits; returns what did not.</summary>
        Quantity StoreAsMuchAs(Quantity quantity);
        /// <summary>Removes up to the quantity; returns what was removed.</summary>
        Quantity RemoveAsMuchAs(Quantity quantity);
    }

    public partial class ProductBuffer : IProductBuffer
    {
        public ProductBuffer(Quantity capacity, ProductProto product)
        {
            Capacity = capacity;
            Product = product;
        }

        public ProductProto Product { get; }
        public Quantity Capacity { get; private set; }
        public Quantity Quantity { get; private set; }
        public bool IsEmpty => Quantity.IsNotPositive;

        public Quantity StoreAsMuchAs(Quantity quantity)
        {
            Quantity stored = quantity.Min(Capacity - Quantity).Max(Quantity.Zero);
            Quantity += stored;
            return quantity - stored;
        }

        public Quantity RemoveAsMuchAs(Quantity quantity)
        {
            Quantity removed = quantity.Min(Quantity).Max(Quantity.Zero);
            Quantity -= removed;
            return removed;
        }

        public void RemoveExactly(Quantity quantity)
        {
            if (quantity > Quantity) throw new InvalidOperationException($"Cannot remove {quantity} of {Product}, only {Quantity} stored.");
            Quantity -= quantity;
        }
    }

    /// <summary>An entity whose logistics input and output the player can switch off.</summary>
    public partial interface IEntityWithSimpleLogisticsControl : IEntity
    {
        bool IsLogisticsInputDisabled { get; }
    }
}

namespace Mafi.Core.Vehicles
{
    /// <summary>How eagerly vehicles serve a buffer: a priority (lower first) and the quantity it asks for.</summary>
    public readonly partial struct BufferStrategy
    {
        public readonly int Priority;
        /// <summary>None: as much as the buffer takes.</summary>
        public readonly Quantity? Quantity;
        public readonly bool IsIgnored;

        public BufferStrategy(int priority, Quantity? quantity)
        {
            Priority = priority;
            Quantity = quantity;
            IsIgnored = false;
        }

        private BufferStrategy(bool ignored)
        {
            Priority = int.MaxValue;
            Quantity = Mafi.Quantity.Zero;
            IsIgnored = ignored;
        }

        /// <summary>Vehicles do not serve the buffer.</summary>
        public static readonly BufferStrategy Ignore = new BufferStrategy(true);
    }

    public partial interface IInputBufferPriorityProvider
    {
        BufferStrategy GetInputPriority(IProductBuffer buffer, Quantity pendingQuantity);
    }

    /// <summary>The same strategy for every buffer.</summary>
    public partial class StaticPriorityProvider : IInputBufferPriorityProvider
    {
        private readonly BufferStrategy m_strategy;
        public StaticPriorityProvider(BufferStrategy strategy) { m_strategy = strategy; }

        public BufferStrategy GetInputPriority(IProductBuffer buffer, Quantity pendingQuantity) => m_strategy;
    }

    /// <summary>Vehicle logistics zones: a bit mask per entity; the default zone is bit 0.</summary>
    public static partial class LogisticsZone
    {
        public const ulong DEFAULT_ZONE_MASK = 1UL;
    }

    /// <summary>A buffer of an entity that vehicles serve, with what decides how eagerly.</summary>
    public abstract partial class RegisteredBuffer<TProvider>
    {
        protected RegisteredBuffer(IStaticEntity entity, IProductBuffer buffer, TProvider priorityProvider)
        {
            Entity = entity;
            Buffer = buffer;
            PriorityProvider = priorityProvider;
        }

        public IStaticEntity Entity { get; }
        public IProductBuffer Buffer { get; }
        public TProvider PriorityProvider { get; }
    }

    public partial class RegisteredInputBuffer : RegisteredBuffer<IInputBufferPriorityProvider>
    {
        public RegisteredInputBuffer(IStaticEntity entity, IProductBuffer buffer, IInputBufferPriorityProvider priorityProvider)
            : base(entity, buffer, priorityProvider) { }

        /// <summary>Deliveries on their way to the buffer.</summary>
        public List<Jobs.CargoDeliveryJob> PendingDeliveries { get; } = new List<Jobs.CargoDeliveryJob>();
        public BufferStrategy GetPriority(Quantity pendingQuantity) => PriorityProvider.GetInputPriority(Buffer, pendingQuantity);
    }

    /// <summary>What a vehicle asks a buffer it would take products from.</summary>
    public readonly partial struct OutputPriorityRequest
    {
        public readonly IProductBuffer Buffer;
        public readonly Quantity PendingQuantity;

        public OutputPriorityRequest(IProductBuffer buffer, Quantity pendingQuantity)
        {
            Buffer = buffer;
            PendingQuantity = pendingQuantity;
        }
    }

    public partial interface IOutputBufferPriorityProvider
    {
        BufferStrategy GetOutputPriority(OutputPriorityRequest request);
    }

    public partial class RegisteredOutputBuffer : RegisteredBuffer<IOutputBufferPriorityProvider>
    {
        public RegisteredOutputBuffer(IStaticEntity entity, IProductBuffer buffer, IOutputBufferPriorityProvider priorityProvider)
            : base(entity, buffer, priorityProvider) { }

        /// <summary>Trucks on their way to take products from the buffer.</summary>
        public List<Jobs.CargoDeliveryJob> PendingPickups { get; } = new List<Jobs.CargoDeliveryJob>();
        public BufferStrategy GetPriority(Quantity pendingQuantity) => PriorityProvider.GetOutputPriority(new OutputPriorityRequest(Buffer, pendingQuantity));
    }

    /// <summary>The buffers vehicles deliver to and take from: at most one of each per entity and product.</summary>
    public partial interface IVehicleBuffersRegistry
    {
        bool TryRegisterInputBuffer(IStaticEntity entity, IProductBuffer buffer, IInputBufferPriorityProvider priorityProvider,
            bool notRead4 = false, bool notRead5 = false, bool notRead6 = false, bool notRead7 = false);
        /// <summary>When <paramref name="cancelPendingDeliveries"/>, the deliveries on their way to the buffer are cancelled.</summary>
        bool TryUnregisterInputBuffer(IProductBuffer buffer, bool cancelPendingDeliveries = false);
        Option<RegisteredInputBuffer> TryGetInputBuffer(IStaticEntity entity, ProductProto product);
        bool TryRegisterOutputBuffer(IStaticEntity entity, IProductBuffer buffer, IOutputBufferPriorityProvider priorityProvider,
            bool notRead4 = false, bool notRead5 = false, bool notRead6 = false, bool notRead7 = false);
        bool TryUnregisterOutputBuffer(IProductBuffer buffer);
        Option<RegisteredOutputBuffer> TryGetOutputBuffer(IStaticEntity entity, ProductProto product);
    }

    public partial class VehicleBuffersRegistry : IVehicleBuffersRegistry
    {
        private readonly List<RegisteredInputBuffer> m_inputBuffers = new List<RegisteredInputBuffer>();
        private readonly List<RegisteredOutputBuffer> m_outputBuffers = new List<RegisteredOutputBuffer>();

        public IEnumerable<RegisteredInputBuffer> InputBuffers => m_inputBuffers;
        public IEnumerable<RegisteredOutputBuffer> OutputBuffers => m_outputBuffers;

        public bool TryRegisterInputBuffer(IStaticEntity entity, IProductBuffer buffer, IInputBufferPriorityProvider priorityProvider,
            bool notRead4 = false, bool notRead5 = false, bool notRead6 = false, bool notRead7 = false)
        {
            if (entity == null || buffer == null || priorityProvider == null) return false;
            if (m_inputBuffers.Any(r => r.Buffer == buffer || (r.Entity == entity && r.Buffer.Product == buffer.Product))) return false;
            m_inputBuffers.Add(new RegisteredInputBuffer(entity, buffer, priorityProvider));
            return true;
        }

        public bool TryUnregisterInputBuffer(IProductBuffer buffer, bool cancelPendingDeliveries = false)
        {
            RegisteredInputBuffer registered = m_inputBuffers.FirstOrDefault(r => r.Buffer == buffer);
            if (registered == null) return false;
            m_inputBuffers.Remove(registered);
            if (cancelPendingDeliveries)
                foreach (Jobs.CargoDeliveryJob job in registered.PendingDeliveries.ToList()) job.Vehicle.CancelJob(job);
            return true;
        }

        public Option<RegisteredInputBuffer> TryGetInputBuffer(IStaticEntity entity, ProductProto product) =>
            m_inputBuffers.FirstOrDefault(r => r.Entity == entity && r.Buffer.Product == product);

        public bool TryRegisterOutputBuffer(IStaticEntity entity, IProductBuffer buffer, IOutputBufferPriorityProvider priorityProvider,
            bool notRead4 = false, bool notRead5 = false, bool notRead6 = false, bool notRead7 = false)
        {
            if (entity == null || buffer == null || priorityProvider == null) return false;
            if (m_outputBuffers.Any(r => r.Buffer == buffer || (r.Entity == entity && r.Buffer.Product == buffer.Product))) return false;
            m_outputBuffers.Add(new RegisteredOutputBuffer(entity, buffer, priorityProvider));
            return true;
        }

        public bool TryUnregisterOutputBuffer(IProductBuffer buffer) => m_outputBuffers.RemoveAll(r => r.Buffer == buffer) > 0;

        public Option<RegisteredOutputBuffer> TryGetOutputBuffer(IStaticEntity entity, ProductProto product) =>
            m_outputBuffers.FirstOrDefault(r => r.Entity == entity && r.Buffer.Product == product);

        /// <summary>Forgets every buffer (the game does so on load).</summary>
        public void Clear()
        {
            m_inputBuffers.Clear();
            m_outputBuffers.Clear();
        }
    }
}
