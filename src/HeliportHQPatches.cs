/*
 * Installs Harmony patches that make one depot prototype, the HQ, behave differently from other
 * vehicle depots. Apply finds each target by name, patches those it finds, and logs warnings for
 * some that are missing; a single catch around the whole body logs any exception and stops, and
 * patches already installed stay in place. Each patch lets the original behaviour through unless
 * it concerns the HQ. Prefixes that return false skip the original method, and the postfixes
 * either turn a true result into false or replace the reported product list with Diesel.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Mafi;
using Mafi.Core;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities.Static;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Trucks;

namespace GameplayPP;

/// <summary>
/// Harmony patches for the Helicopter HQ:
///  - build block: the HQ never queues, quick-builds, upgrades or finalizes vehicles
///  - port receive: deliveries at the HQ are handled by the HQ manager instead of the depot
///  - blocked helicopters are never migrated into the HQ
///  - port products: the HQ asks for Diesel
/// </summary>
public static class HeliportHQPatches
{
    public static void Apply(Harmony harmony)
    {
        try
        {
            Type depotType = typeof(VehicleDepotBase);
            BindingFlags any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            // One HarmonyMethod serves all three build targets; BlockBuildPrefix takes ref bool
            // __result, so it fits targets that return bool.
            HarmonyMethod blockPrefix = new HarmonyMethod(typeof(HeliportHQPatches).GetMethod(nameof(BlockBuildPrefix), BindingFlags.NonPublic | BindingFlags.Static));

            // Build queue / replace queue / manual quick-build: never queue a helipad
            MethodInfo add = depotType.GetMethod("AddVehicleToBuildQueue", any);
            if (add != null)
            {
                harmony.Patch(add, prefix: blockPrefix);
            }
            else
            {
                Log.Warning("[GP++] HeliportHQ: AddVehicleToBuildQueue not found");
            }
            // Unlike AddVehicleToBuildQueue, a missing replace or quick-build method is skipped
            // without a warning.
            MethodInfo replace = depotType.GetMethod("TryAddVehicleToReplaceQueue", any);
            if (replace != null)
            {
                harmony.Patch(replace, prefix: blockPrefix);
            }
            MethodInfo quickBuild = depotType.GetMethod("TryQuickBuildCurrentVehicle", any);
            if (quickBuild != null)
            {
                harmony.Patch(quickBuild, prefix: blockPrefix);
            }

            // The HQ never accepts vehicles for upgrade
            MethodInfo canUpgrade = depotType.GetMethod("CanAcceptForUpgrade", any);
            if (canUpgrade != null)
            {
                // A postfix rather than a prefix: the original still runs for every depot, and
                // only its true result is overridden for the HQ.
                harmony.Patch(canUpgrade, postfix: new HarmonyMethod(typeof(HeliportHQPatches).GetMethod(
                    nameof(CanAcceptForUpgradePostfix), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            else
            {
                Log.Warning("[GP++] HeliportHQ: CanAcceptForUpgrade not found - upgrades may stall on the HQ");
            }

            // The HQ never finalizes a vehicle build
            MethodInfo canFinalize = depotType.GetMethod("CanFinalizeVehicleBuildAndAddToWorld", any);
            if (canFinalize != null)
            {
                harmony.Patch(canFinalize, postfix: new HarmonyMethod(typeof(HeliportHQPatches).GetMethod(
                    nameof(CanFinalizePostfix), BindingFlags.NonPublic | BindingFlags.Static)));
            }

            // Truck deliveries: handled by the HQ before the depot receives them
            MethodInfo receive = null;
            // The receive method is found through the interface map, which gives the depot's
            // implementing method whether it is implemented publicly or explicitly.
            Type[] ifaces = depotType.GetInterfaces();
            Type portIface = null;
            foreach (Type iface in ifaces)
            {
                // The interface is matched by its simple name only, not by its full type name.
                if (iface.Name == "IEntityWithPorts")
                {
                    portIface = iface;
                    break;
                }
            }
            if (portIface != null)
            {
                InterfaceMapping map = depotType.GetInterfaceMap(portIface);
                for (int i = 0; i < map.InterfaceMethods.Length; i++)
                {
                    // Matching on the end of the name picks the first interface method whose name
                    // ends this way.
                    if (map.InterfaceMethods[i].Name.EndsWith("ReceiveAsMuchAsFromPort"))
                    {
                        receive = map.TargetMethods[i];
                        break;
                    }
                }
            }
            if (receive != null)
            {
                harmony.Patch(receive, prefix: new HarmonyMethod(typeof(HeliportHQPatches).GetMethod(
                    nameof(ReceiveFromPortPrefix), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            else
            {
                Log.Warning("[GP++] HeliportHQ: depot port receive method not found");
            }

            // Never migrate a blocked helicopter into the HQ
            Type dispatch = AccessTools.TypeByName("CargoHelicopter.Heliport.HeliportDispatch");
            if (dispatch != null)
            {
                // The prefix's currentHome parameter binds by name to the target's parameter of
                // the same name.
                MethodInfo migrate = AccessTools.Method(dispatch, "TryMigrateBlockedHeli");
                if (migrate != null)
                {
                    harmony.Patch(migrate, prefix: new HarmonyMethod(typeof(HeliportHQPatches).GetMethod(
                        nameof(BlockedHeliMigratePrefix), BindingFlags.NonPublic | BindingFlags.Static)));
                }
            }

            // Port products of the HQ: report Diesel
            foreach (MethodInfo mi in typeof(PortProductsResolver).GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (mi.Name != "GetPortProducts") continue;
                ParameterInfo[] pa = mi.GetParameters();
                if (pa.Length >= 1 && pa[0].ParameterType == typeof(IoPort))
                {
                    harmony.Patch(mi, postfix: new HarmonyMethod(typeof(HeliportHQPatches).GetMethod(nameof(PortCuePostfix),
                        BindingFlags.NonPublic | BindingFlags.Static)));
                }
                else if (pa.Length == 2 && typeof(IStaticEntityProto).IsAssignableFrom(pa[0].ParameterType))
                {
                    harmony.Patch(mi, postfix: new HarmonyMethod(typeof(HeliportHQPatches).GetMethod(nameof(ProtoCuePostfix),
                        BindingFlags.NonPublic | BindingFlags.Static)));
                }
            }
        }
        catch (Exception e)
        {
            Log.Warning("[GP++] HeliportHQ patches failed: " + e.Message);
        }
    }

    private static bool IsHeliportHQ(VehicleDepotBase depot)
    {
        try
        {
            // Prototypes are compared by Id.Value; an exception reads as not the HQ, so the
            // patches pass through.
            return depot != null && depot.Prototype != null && depot.Prototype.Id.Value == HeliportHQData.HeliportHQId.Value;
        }
        catch (Exception) { return false; }
    }

    private static bool BlockBuildPrefix(VehicleDepotBase __instance, ref bool __result)
    {
        if (!IsHeliportHQ(__instance)) return true;
        // Setting the result and returning false skips the original, so on the HQ these methods
        // report false and nothing is queued or built.
        __result = false;
        return false;
    }

    private static void CanFinalizePostfix(VehicleDepotBase __instance, ref bool __result)
    {
        // The result is checked first, so IsHeliportHQ runs only when the result could change.
        if (__result && IsHeliportHQ(__instance))
        {
            __result = false;
        }
    }

    private static void CanAcceptForUpgradePostfix(VehicleDepotBase __instance, ref bool __result)
    {
        if (__result && IsHeliportHQ(__instance))
        {
            __result = false;
        }
    }

    private static bool BlockedHeliMigratePrefix(int currentHome)
    {
        try
        {
            // Returning false skips the migration when the current home is an HQ; if the check
            // throws, the migration proceeds.
            return !HeliportHQManager.IsOurHq(currentHome);
        }
        catch (Exception) { return true; }
    }

    private static bool ReceiveFromPortPrefix(VehicleDepotBase __instance, ProductQuantity pq, ref Quantity __result)
    {
        if (!IsHeliportHQ(__instance)) return true;
        // The manager decides whether the depot's own receive runs: its return value is the prefix
        // result, and it can set the received quantity directly.
        return HeliportHQManager.HandleDepotPortReceive(__instance, pq, ref __result);
    }

    /// <summary>At port A, the HQ asks for Diesel instead of its own products.</summary>
    private static void PortCuePostfix(IoPort port, ref Mafi.Collections.ImmutableCollections.ImmutableArray<ProductProto> __result)
    {
        try
        {
            // Only port 'A' of an HQ depot is changed; other ports and depots keep the original
            // product list.
            if (!(port?.OwnerEntity is VehicleDepotBase d) || !IsHeliportHQ(d) || port.Name != 'A') return;
            ProductProto diesel = HeliportHQManager.GetDieselProto();
            // If no Diesel proto is available, the original products are kept.
            if (diesel != null)
            {
                __result = Mafi.Collections.ImmutableCollections.ImmutableArray.Create(diesel);
            }
        }
        catch (Exception) { }
    }

    /// <summary>For the HQ prototype, report Diesel instead of its products.</summary>
    private static void ProtoCuePostfix(IStaticEntityProto proto, ref Mafi.Collections.ImmutableCollections.ImmutableArray<ProductProto> __result)
    {
        try
        {
            // Only the HQ prototype is matched; any other prototype returns with its original
            // result.
            if (proto == null || proto.Id.Value != HeliportHQData.HeliportHQId.Value) return;
            ProductProto diesel = HeliportHQManager.GetDieselProto();
            if (diesel != null)
            {
                __result = Mafi.Collections.ImmutableCollections.ImmutableArray.Create(diesel);
            }
        }
        catch (Exception) { }
    }
}
