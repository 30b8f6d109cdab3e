// Stand-in for the host game's product stats (namespace Mafi.Core.Products).
using System.Collections.Generic;

namespace Mafi.Core.Products
{
    public partial interface IProductsManager
    {
        ProductStats GetStatsFor(ProductProto product);
    }

    /// <summary>Per-product totals that buildings report their stored quantities to.</summary>
    public partial class ProductStats
    {
        public ProductStats(ProductProto product) { Product = product; }
        public ProductProto Product { get; }
        public QuantityLarge StoredAvailableQuantity { get; private set; }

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
