using Mafi;
using Mafi.Core.Entities.Static;
using Mafi.Core.Vehicles;

namespace GameplayPP;

/// <summary>
/// Input buffer priority provider of the Truck HQ cargo-sink buffers, which take the cargo of
/// stranded trucks. Like the fuel provider, it is never written into a save.
/// </summary>
public sealed class ParkingHqStuckCargoPriorityProvider : IInputBufferPriorityProvider
{
    /// <summary>The provider holds no state, so one shared instance serves every sink buffer.</summary>
    public static readonly ParkingHqStuckCargoPriorityProvider Shared = new ParkingHqStuckCargoPriorityProvider();

    /// <summary>Same priority as the HQ fuel intake.</summary>
    private const int SINK_PRIORITY = 8;

    /// <summary>
    /// A registered sink buffer asks for the room it has left after the deliveries already on
    /// their way; a full one, or a buffer the HQ no longer owns, is ignored.
    /// </summary>
    public BufferStrategy GetInputPriority(IProductBuffer buffer, Quantity pendingQuantity)
    {
        if (buffer == null || !ParkingHQManager.IsRegisteredSinkBuffer(buffer))
        {
            return BufferStrategy.Ignore;
        }
        Quantity room = buffer.Capacity - buffer.Quantity - pendingQuantity;
        return room.IsPositive ? new BufferStrategy(SINK_PRIORITY, room) : BufferStrategy.Ignore;
    }
}
