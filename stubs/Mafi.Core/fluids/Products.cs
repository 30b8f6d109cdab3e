// Stand-in for the host game's products (namespaces Mafi.Core.Products, Mafi.Core.Economy, Mafi.Core): slim ids, per-item quantities, countable product graphics, splitting quantities.
using System;
using System.Collections.Generic;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Products
{
    /// <summary>Small number standing for a product while it moves; 0 is the phantom (no product).</summary>
    public readonly partial struct ProductSlimId : IEquatable<ProductSlimId>
    {
        public readonly ushort Value;
        public ProductSlimId(ushort value) { Value = value; }
        public bool IsPhantom => Value == 0;
        public bool Equals(ProductSlimId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is ProductSlimId s && Equals(s);
        public override int GetHashCode() => Value;
    }

    public partial class ProductProto
    {
        /// <summary>Stands for no product: what an unknown slim id resolves to.</summary>
        public static readonly ProductProto Phantom = new ProductProto(new Proto.ID("__PhantomProduct"), Str.Empty) { IsPhantom = true };

        /// <summary>The most of the product one cargo item on a transport holds.</summary>
        public Quantity MaxQuantityPerTransportedProduct { get; init; } = Quantity.One;
        public bool IsPhantom { get; private init; }
        /// <summary>Given by the ProductsSlimIdManager that registers the product.</summary>
        public ProductSlimId SlimId { get; internal set; }

        public ProductQuantity WithQuantity(Quantity quantity) => new ProductQuantity(this, quantity);
        public ProductQuantity WithQuantity(int quantity) => new ProductQuantity(this, new Quantity(quantity));
    }

    public partial class CountableProductProto
    {
        public CountableProductProto(ID id, Str strings, Gfx graphics, Quantity maxQuantityPerTransportedProduct, bool isStorable)
            : this(id, strings)
        {
            Graphics = graphics;
            MaxQuantityPerTransportedProduct = maxQuantityPerTransportedProduct;
            IsStorable = isStorable;
        }

        public Gfx Graphics { get; }

        public partial class Gfx
        {
            public Gfx(string prefabPath, Option<string> iconPath, CountableProductStackingMode packingMode)
            {
                PrefabPath = prefabPath;
                IconPath = iconPath;
                PackingMode = packingMode;
            }

            public string PrefabPath { get; }
            public Option<string> IconPath { get; }
            public CountableProductStackingMode PackingMode { get; }
        }
    }

    public enum CountableProductStackingMode { None, Auto, Manual }

    public partial class LooseProductProto
    {
        /// <summary>Number of the product among loose products only; given with its SlimId.</summary>
        public ProductSlimId LooseSlimId { get; internal set; }
    }

    /// <summary>Numbers the products in order from 1 and resolves numbers back to products.</summary>
    public partial class ProductsSlimIdManager
    {
        private readonly List<ProductProto> m_products = new List<ProductProto>();
        private int m_looseCount;

        public ProductsSlimIdManager(IEnumerable<ProductProto> products)
        {
            foreach (ProductProto p in products) Register(p);
        }

        public void Register(ProductProto product)
        {
            if (product.IsPhantom || m_products.Contains(product)) return;
            m_products.Add(product);
            product.SlimId = new ProductSlimId((ushort)m_products.Count);
            if (product is LooseProductProto loose) loose.LooseSlimId = new ProductSlimId((ushort)++m_looseCount);
        }

        public ProductProto ResolveOrPhantom(ProductSlimId id) =>
            id.Value >= 1 && id.Value <= m_products.Count ? m_products[id.Value - 1] : ProductProto.Phantom;
    }

    public partial interface IProductsManager
    {
        ProductsSlimIdManager SlimIdManager { get; }
    }

    public partial class ProductsManager : IProductsManager
    {
        /// <summary>Every product has its stats from the start.</summary>
        public ProductsManager(ProtosDb protosDb)
        {
            SlimIdManager = new ProductsSlimIdManager(protosDb.All<ProductProto>());
            foreach (ProductProto product in protosDb.All<ProductProto>()) GetStatsFor(product);
        }
        public ProductsSlimIdManager SlimIdManager { get; }
    }
}

namespace Mafi.Core
{
    public readonly partial struct ProductQuantity
    {
        /// <summary>Splits off up to <paramref name="quantity"/>; returns that part and puts what stays in <paramref name="rest"/>.</summary>
        public ProductQuantity Remove(Quantity quantity, ref ProductQuantity rest)
        {
            Quantity taken = quantity.Max(Quantity.Zero).Min(Quantity);
            rest = new ProductQuantity(Product, Quantity - taken);
            return new ProductQuantity(Product, taken);
        }
    }
}

namespace Mafi.Core.Economy
{
    using Mafi.Core;

    public readonly partial struct AssetValue
    {
        public AssetValue(params ProductQuantity[] products) : this(ImmutableArray.Create(products)) { }
    }
}

namespace Mafi
{
    /// <summary>A quantity with a fraction, e.g. a flow per tick.</summary>
    public readonly partial struct PartialQuantity
    {
        public readonly Fix32 Value;
        public PartialQuantity(Fix32 value) { Value = value; }
        public static readonly PartialQuantity Zero = new PartialQuantity(Fix32.Zero);
        public static readonly PartialQuantity One = new PartialQuantity(Fix32.One);
        public PartialQuantity Max(PartialQuantity other) => Value >= other.Value ? this : other;
        public override string ToString() => Value.ToString();
    }
}
