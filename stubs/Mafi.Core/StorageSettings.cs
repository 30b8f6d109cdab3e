// Stand-in for the host game's player settings of a storage (namespaces Mafi.Core.Buildings.Storages, Mafi.Core.Entities.Static): the product it keeps and its logistics switches.
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Products;

namespace Mafi.Core.Buildings.Storages
{
    public abstract partial class StorageBase
    {
        /// <summary>Set while the storage keeps the product the player picked: it then takes no other, even while empty.</summary>
        public bool IsProductPicked { get; private set; }

        /// <summary>The product the storage takes alone: the picked one, else the one it holds.</summary>
        private Option<ProductProto> KeptProduct => IsProductPicked ? Buffer.Value.Product : StoredProduct;

        /// <summary>The player picks the product the storage keeps; taken while it holds no other product. Its buffer starts empty.</summary>
        public bool SetProduct(ProductProto product)
        {
            if (!IsProductSupported(product) || (StoredProduct.HasValue && StoredProduct.Value != product)) return false;
            if (!Buffer.HasValue || Buffer.Value.Product != product) Buffer = new LogisticsBuffer(Capacity, product);
            IsProductPicked = true;
            return true;
        }

        /// <summary>The player clears the storage's product; taken once it holds none.</summary>
        public void ClearProduct()
        {
            if (StoredProduct.HasValue) return;
            Buffer = Option<LogisticsBuffer>.None;
            IsProductPicked = false;
        }
    }
}

namespace Mafi.Core.Entities.Static
{
    public partial interface IEntityWithSimpleLogisticsControl
    {
        LogisticsControl LogisticsInputControl { get; set; }
        LogisticsControl LogisticsOutputControl { get; set; }
    }
}
