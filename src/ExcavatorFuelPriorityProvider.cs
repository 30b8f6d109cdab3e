using Mafi;
using Mafi.Core.Entities.Static;
using Mafi.Core.Vehicles;

namespace GameplayPP;

/// <summary>
/// Input buffer priority provider for Excavator HQ fuel deliveries that defers to the HQ manager.
/// The HQ buffers leave the vehicle registry before each save and come back after it, so the
/// provider is never written into a save.
/// </summary>
public sealed class ExcavatorFuelPriorityProvider : IInputBufferPriorityProvider
{
    /// <summary>
    /// The provider holds no state, so one shared instance serves every buffer and all priority
    /// decisions come from ExcavatorParkingManager.
    /// </summary>
    public static readonly ExcavatorFuelPriorityProvider Shared = new ExcavatorFuelPriorityProvider();

    public BufferStrategy GetInputPriority(IProductBuffer buffer, Quantity pendingQuantity)
    {
        return ExcavatorParkingManager.GetFuelInputPriority(buffer, pendingQuantity);
    }
}
