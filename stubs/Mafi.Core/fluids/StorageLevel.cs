// Stand-in for whether a storage (namespace Mafi.Core.Buildings.Storages) holds anything.
namespace Mafi.Core.Buildings.Storages
{
    public abstract partial class StorageBase
    {
        public bool IsNotEmpty => CurrentQuantity.IsPositive;
    }
}
