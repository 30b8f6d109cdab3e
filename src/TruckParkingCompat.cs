using System;
using Mafi;
using Mafi.Core.Vehicles;

namespace GameplayPP;

/// <summary>
/// Bridge to an optional third-party parking mod. Such a mod registers an implementation of
/// <see cref="ISlotProvider"/> in the game's dependency resolver; without one, no vehicle counts
/// as parked in a third-party slot and the HQs pull trucks as usual.
/// </summary>
public static class TruckParkingCompat
{
    /// <summary>What a third-party parking mod answers: whether the vehicle sits in one of its slots.</summary>
    public interface ISlotProvider
    {
        bool IsVehicleParkedInSlot(Vehicle vehicle);
    }

    private static DependencyResolver s_resolver;
    private static ISlotProvider s_provider;
    private static bool s_lookedUp;

    public static void SetDependencyResolver(DependencyResolver resolver)
    {
        // A new session gets a new resolver, so the provider is looked up again.
        s_resolver = resolver;
        s_provider = null;
        s_lookedUp = false;
    }

    public static bool IsVehicleParkedInThirdPartySlot(Vehicle vehicle)
    {
        if (vehicle == null)
        {
            return false;
        }
        try
        {
            if (!s_lookedUp && s_resolver != null)
            {
                s_lookedUp = true;
                s_provider = s_resolver.TryResolve<ISlotProvider>().ValueOrNull;
            }
            return s_provider != null && s_provider.IsVehicleParkedInSlot(vehicle);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
