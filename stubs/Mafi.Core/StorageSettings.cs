// Stand-in for the host game's player settings of a storage (namespaces Mafi.Core.Buildings.Storages, Mafi.Core.Entities.Static): the product it keeps and its logistics switches.
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Products;

namespace Mafi.Core.Buildings.Storages
{
    public abstract partial class StorageBase
    {
        /// <summary>The player picks the product the storage keeps; taken while it holds no other product. Its buffer starts empty.</summary>
        public bool SetProduct(ProductProto product)
        {
            if (!IsProductSupported(product) || (StoredProduct.HasValue && StoredProduct.Value != product)) return false;
            if (!Buffer.HasValue || Buffer.Value.Product != product) Buffer = new LogisticsBuffer(Capacity, product);
            return true;
        }

        /// <summary>The player clears the storage's product; taken once it holds none.</summary>
        public void ClearProduct()
        {
            if (!StoredProduct.HasValue) Buffer = Option<LogisticsBuffer>.None;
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
