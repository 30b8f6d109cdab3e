// Stand-in for the host game's product totals and global asset pool (namespaces Mafi.Core.Products, Mafi.Core.Economy): per-product stored, created and cleared totals, and the buffers the pool may take from or put into.
using System.Collections.Generic;
using System.Linq;
using Mafi.Core.Economy;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Prototypes;

namespace Mafi
{
    /// <summary>A quantity too large for an int, e.g. a product's total over the whole map.</summary>
    public readonly partial struct QuantityLarge
    {
        public readonly long Value;
        public QuantityLarge(long value) { Value = value; }
        /// <summary>None when the value does not fit in a Quantity.</summary>
        public Quantity? ToQuantity() => Value >= int.MinValue && Value <= int.MaxValue ? new Quantity((int)Value) : (Quantity?)null;
        public static QuantityLarge operator +(QuantityLarge a, Quantity b) => new QuantityLarge(a.Value + b.Value);
        public static implicit operator QuantityLarge(Quantity q) => new QuantityLarge(q.Value);
        public override string ToString() => Value.ToString();
    }
}

namespace Mafi.Core.Products
{
    public enum CreateReason { General, Produced, Mined, CheatCreation }

    public partial interface IProductsManager
    {
        IAssetTransactionManager AssetManager { get; }
        IEnumerable<ProductStats> ProductStats { get; }
        void ProductCreated(IProto creator, ProductProto product, Quantity quantity, CreateReason reason);
        /// <summary>Products that left the game (destroyed or emptied out), counted without checks.</summary>
        void ProductClearedNoChecks(ProductProto product, Quantity quantity);
    }

    public partial class ProductStats
    {
        public QuantityLarge CreatedQuantity { get; private set; }
        public QuantityLarge ClearedQuantity { get; private set; }

        internal void Created(Quantity quantity) => CreatedQuantity += quantity;
        internal void Cleared(Quantity quantity) => ClearedQuantity += quantity;
    }

    public partial class ProductsManager
    {
        public IAssetTransactionManager AssetManager { get; } = new AssetTransactionManager();
        public IEnumerable<ProductStats> ProductStats => m_stats.Values.ToList();

        public void ProductCreated(IProto creator, ProductProto product, Quantity quantity, CreateReason reason) => GetStatsFor(product).Created(quantity);
        public void ProductClearedNoChecks(ProductProto product, Quantity quantity) => GetStatsFor(product).Cleared(quantity);
    }
}

namespace Mafi.Core.Economy
{
    /// <summary>The buffers the game may take products from (outputs) or put them into (inputs) for its own needs, by priority.</summary>
    public partial interface IAssetTransactionManager
    {
        void AddGlobalOutput(IProductBuffer buffer, int priority, Option<IEntity> owner);
        void AddGlobalInput(IProductBuffer buffer, int priority, Option<IEntity> owner);
        void RemoveGlobalOutput(IProductBuffer buffer);
        void RemoveGlobalInput(IProductBuffer buffer);
    }

    public partial class AssetTransactionManager : IAssetTransactionManager
    {
        private readonly List<(IProductBuffer Buffer, int Priority, Option<IEntity> Owner)> m_outputs = new List<(IProductBuffer, int, Option<IEntity>)>();
        private readonly List<(IProductBuffer Buffer, int Priority, Option<IEntity> Owner)> m_inputs = new List<(IProductBuffer, int, Option<IEntity>)>();

        public IEnumerable<IProductBuffer> GlobalOutputs => m_outputs.Select(o => o.Buffer);
        public IEnumerable<IProductBuffer> GlobalInputs => m_inputs.Select(i => i.Buffer);

        public void AddGlobalOutput(IProductBuffer buffer, int priority, Option<IEntity> owner) => m_outputs.Add((buffer, priority, owner));
        public void AddGlobalInput(IProductBuffer buffer, int priority, Option<IEntity> owner) => m_inputs.Add((buffer, priority, owner));
        public void RemoveGlobalOutput(IProductBuffer buffer) => m_outputs.RemoveAll(o => o.Buffer == buffer);
        public void RemoveGlobalInput(IProductBuffer buffer) => m_inputs.RemoveAll(i => i.Buffer == buffer);
    }
}
