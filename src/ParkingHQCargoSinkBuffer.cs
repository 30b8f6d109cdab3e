using Mafi;
using Mafi.Core.Entities.Static;
using Mafi.Core.Products;

namespace GameplayPP;

/// <summary>
/// Input buffer of one product at a Truck HQ that takes the cargo of stranded trucks. It stores
/// like any product buffer; ParkingHQManager drains it into the shipyard every tick, so it is
/// normally empty between deliveries.
/// </summary>
public sealed class ParkingHQCargoSinkBuffer : ProductBuffer
{
    public ParkingHQCargoSinkBuffer(Quantity capacity, ProductProto product) : base(capacity, product)
    {
    }
}
