// Stand-in for the host game's product kinds, product quantities and product stats (namespace Mafi.Core.Products).
using System;
using System.Collections.Generic;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Products
{
    public readonly partial struct ProductQuantity
    {
        public readonly ProductProto Product;
        public readonly Quantity Quantity;
        public ProductQuantity(ProductProto product, Quantity quantity) { Product = product; Quantity = quantity; }
        public override string ToString() => $"{Quantity.Value} {Product?.Id.Value}";
    }

    /// <summary>The kind of a product (loose, fluid, molten, ...), named after its proto class.</summary>
    public readonly partial struct ProductType : IEquatable<ProductType>
    {
        public readonly string Name;
        public ProductType(string name) { Name = name; }
        public bool Equals(ProductType o) => Name == o.Name;
        public override bool Equals(object obj) => obj is ProductType t && Equals(t);
        public override int GetHashCode() => Name?.GetHashCode() ?? 0;
        public override string ToString() => Name;
    }

    public partial class ProductProto
    {
        public bool IsStorable { get; set; } = true;
    }

    public partial class LooseProductProto : ProductProto
    {
        public static readonly ProductType ProductType = new ProductType(nameof(LooseProductProto));
        public LooseProductProto(Proto.ID id, Str strings) : base(id, strings) { }
    }

    public partial class FluidProductProto : ProductProto
    {
        public static readonly ProductType ProductType = new ProductType(nameof(FluidProductProto));
        public FluidProductProto(Proto.ID id, Str strings) : base(id, strings) { }
    }

    public partial class MoltenProductProto : ProductProto
    {
        public static readonly ProductType ProductType = new ProductType(nameof(MoltenProductProto));
        public MoltenProductProto(Proto.ID id, Str strings) : base(id, strings) { }
    }

    public partial interface IProductsManager
    {
        ProductStats GetStatsFor(ProductProto product);
    }

    /// <summary>Per-product totals that buildings report their stored quantities to.</summary>
    public partial class ProductStats
    {
        public ProductStats(ProductProto product) { Product = product; }
        public ProductProto Product { get; }
        public Quantity StoredAvailableQuantity { get; private set; }

        public void StoredAvailableQuantityChange(Quantity diff, bool isFromNewEntity)
        {
            StoredAvailableQuantity = StoredAvailableQuantity + diff;
        }
    }

    public partial class ProductsManager : IProductsManager
    {
        private readonly Dictionary<ProductProto, ProductStats> m_stats = new Dictionary<ProductProto, ProductStats>();

        public ProductStats GetStatsFor(ProductProto product)
        {
            if (!m_stats.TryGetValue(product, out ProductStats s)) m_stats[product] = s = new ProductStats(product);
            return s;
        }
    }
}
