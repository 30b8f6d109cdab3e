using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Jobs;
using Mafi.Core.Vehicles.Trucks;

namespace GameplayPP;

/// <summary>
/// Keeps trucks that a Truck HQ has reserved away from vanilla jobs. Every job a vehicle gets
/// passes through Vehicle.TryEnqueueJob; the prefix refuses true jobs (driving is allowed) for
/// trucks on their way into an HQ and for loaded stranded trucks the HQ is about to recall, and
/// the postfix tells the HQ when a parked truck takes a job and drives out.
/// </summary>
public static class ParkingHQFreezePatch
{
    /// <summary>
    /// Vehicle ids reserved for an HQ, from the slot reservation until the truck is finalized
    /// inside or released. Only ParkingHQManager changes it.
    /// </summary>
    public static readonly HashSet<int> LockedTrucks = new HashSet<int>();

    public static void Apply(Harmony harmony)
    {
        try
        {
            MethodInfo target = typeof(Vehicle).GetMethod("TryEnqueueJob", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (target == null)
            {
                return;
            }
            harmony.Patch(target,
                prefix: new HarmonyMethod(typeof(ParkingHQFreezePatch).GetMethod(nameof(TryEnqueueJob_Prefix), BindingFlags.NonPublic | BindingFlags.Static)),
                postfix: new HarmonyMethod(typeof(ParkingHQFreezePatch).GetMethod(nameof(TryEnqueueJob_Postfix), BindingFlags.NonPublic | BindingFlags.Static)));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>True when the job is handed to the truck; false refuses it.</summary>
    public static bool ShouldAllowJob(Truck truck, VehicleJob job)
    {
        try
        {
            // Driving is the HQ's own way to move its trucks, so only true jobs are held back.
            if (truck == null || job == null || !job.IsTrueJob)
            {
                return true;
            }
            if (ParkingHQManager.IsTruckCommittedToHq(truck))
            {
                return false;
            }
            // A loaded stranded truck is kept for the HQ recall, unless the job takes its cargo
            // into one of the HQ's own sink buffers.
            if (ParkingHQManager.ShouldReserveLoadedTruckForParking(truck))
            {
                return job is CargoDeliveryJob delivery && ParkingHQManager.IsRegisteredSinkBuffer(delivery.Target.Buffer);
            }
        }
        catch (Exception)
        {
        }
        return true;
    }

    private static bool TryEnqueueJob_Prefix(Vehicle __instance, VehicleJob job, ref bool __result)
    {
        if (__instance is Truck truck && !ShouldAllowJob(truck, job))
        {
            __result = false;
            return false;
        }
        return true;
    }

    private static void TryEnqueueJob_Postfix(Vehicle __instance, VehicleJob job, bool __result)
    {
        // A parked truck that accepted a true job is about to drive out: the HQ holds its exit door.
        if (__result && job != null && job.IsTrueJob && __instance is Truck truck)
        {
            ParkingHQManager.NotifyTruckLeavingHq(truck);
        }
    }
}
