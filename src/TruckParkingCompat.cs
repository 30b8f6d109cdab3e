using Mafi;
using Mafi.Core.Vehicles;

namespace GameplayPP;

/// <summary>
/// Bridge to an optional third-party parking mod. No such mod is known to this one, so no vehicle
/// counts as parked in a third-party slot and the HQs pull trucks as usual.
/// </summary>
public static class TruckParkingCompat
{
    /// <summary>Called once per session; there is nothing to look up without a known parking mod.</summary>
    public static void SetDependencyResolver(DependencyResolver resolver)
    {
    }

    public static bool IsVehicleParkedInThirdPartySlot(Vehicle vehicle)
    {
        return false;
    }
}
