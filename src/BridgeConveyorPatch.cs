/*
 * Uses Harmony to attach a postfix to the getter of Transport's MaintenanceCosts property. Any
 * transport whose prototype id equals the bridge belt id then reports the default MaintenanceCosts
 * value. Apply needs a Harmony instance, and other transports keep their normal costs.
 */
using System.Reflection;
using HarmonyLib;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Maintenance;
using UnityEngine;

namespace GameplayPP
{
    internal static class BridgeConveyorPatch
    {
        internal static void Apply(Harmony harmony)
        {
            // Both public and non-public instance members are searched, so the property is found
            // whatever its accessibility.
            BindingFlags allFlags = BindingFlags.Instance
                                                      | BindingFlags.NonPublic
                                                      | BindingFlags.Public;

            var property = typeof(Transport)
                .GetProperty("MaintenanceCosts", allFlags);

            // Without the property or its getter nothing is patched, and exceptions from Patch are
            // swallowed, so failure leaves costs unchanged.
            if (property?.GetMethod != null)
            {
                try
                {
                    harmony.Patch(
                        property.GetMethod,
                        postfix: new HarmonyMethod(typeof(BridgeConveyorPatch),
                            nameof(MaintenanceCostsPostfix)));
                }
                catch
                {
                }
            }
        }

        public static void MaintenanceCostsPostfix(
            Transport __instance,
            ref MaintenanceCosts __result)
        {
            try
            {
                // A null instance or prototype compares unequal here, leaving the original result.
                if (__instance?.Prototype?.Id.Value ==
                    BridgeBeltData.BridgeBeltId.Value)
                {
                    // Harmony passes __result by ref, so this assignment replaces what the
                    // original getter returned.
                    __result = default(MaintenanceCosts);
                }
            }
            catch
            {
            }
        }
    }
}
