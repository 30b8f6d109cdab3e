using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Prototypes;
using Mafi.Core.Products;
using Mafi.Core.Vehicles;
using HarmonyLib;
using System;
using System.Reflection;

namespace GameplayPP
{
    /// <summary>
    /// Keeps the Vehicle Logistics system away from our hub logistics buffers.
    /// 
    /// Harmony prefixes are placed on the registry's methods:
    ///   - TryRegisterInputBuffer
    ///   - TryRegisterOutputBuffer
    /// For hub entities whose buffer is a LogisticsBuffer, the original method is skipped
    /// and reports that no buffer was registered.
    /// </summary>
    public static class BridgeHubVehicleAccess
    {
        /// <summary>
        /// Resolved by name in ApplyPatches. While it is null the prefix always lets the original
        /// run.
        /// </summary>
        private static Type s_logisticsBufferType;
        private static IEntitiesManager s_entitiesManager;
        private static IVehicleBuffersRegistry s_registry;
        private static bool s_cleanupPending;

        public static void ApplyPatches(Harmony harmony)
        {
            try
            {
                var registryType = typeof(IVehicleBuffersRegistry).Assembly
                    .GetType("Mafi.Core.Vehicles.VehicleBuffersRegistry");
                // If either type can't be found, nothing is patched and vehicle registration stays
                // unchanged for all entities.
                if (registryType == null) return;

                s_logisticsBufferType = typeof(IVehicleBuffersRegistry).Assembly
                    .GetType("Mafi.Core.Buildings.Storages.LogisticsBuffer");
                if (s_logisticsBufferType == null) return;

                // One prefix serves both methods. Harmony binds prefix parameters by name, so both
                // originals must take parameters named entity and buffer and return bool.
                var prefix = new HarmonyMethod(
                    typeof(BridgeHubVehicleAccess), nameof(RegisterBufferPrefix));

                var inputMethod = AccessTools.Method(registryType, "TryRegisterInputBuffer");
                if (inputMethod != null)
                    harmony.Patch(inputMethod, prefix: prefix);

                var outputMethod = AccessTools.Method(registryType, "TryRegisterOutputBuffer");
                if (outputMethod != null)
                    harmony.Patch(outputMethod, prefix: prefix);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Prefix: if the entity is our hub and the buffer is a LogisticsBuffer (hub internal),
        /// skip the original method and make it return false.
        /// For non-hub entities, let the original proceed normally.
        /// </summary>
        public static bool RegisterBufferPrefix(IStaticEntity entity,
            object buffer, ref bool __result)
        {
            try
            {
                if (entity?.Prototype == null) return true;
                if (entity.Prototype.Id.Value != BridgePortHostData.BridgePortHostId.Value)
                    return true;

                if (s_logisticsBufferType == null || buffer == null)
                    return true;

                if (!s_logisticsBufferType.IsInstanceOfType(buffer))
                    return true;

                // Skip the original — return false
                __result = false;
                return false;
            }
            catch (Exception)
            {
                // Any failure here lets the hub register with vehicles as usual.
                return true; // Fallback to original
            }
        }

        /// <summary>
        /// Call this from BridgeTransportManager.Initialize to store references.
        /// </summary>
        public static void Initialize(IEntitiesManager entitiesManager, IVehicleBuffersRegistry registry)
        {
            s_entitiesManager = entitiesManager;
            s_registry = registry;
            // Hub buildings may still have stale buffer registrations in the
            // VehicleBuffersRegistry; SimUpdate() will clean these up on the first tick.
            s_cleanupPending = entitiesManager != null && registry != null;
        }

        /// <summary>
        /// Called each sim tick from BridgeTransportManager.SimUpdate (does its work once only).
        /// Cleans up any stale buffer registrations for all constructed hub buildings.
        /// 
        /// ClearAndCancelAllJobs: removes stale vehicle jobs targeting our hub.
        /// UnregisterAllBuffers: removes stale buffer registrations from the registry.
        /// </summary>
        public static void SimUpdate()
        {
            // This is only true when Initialize got both references, so the calls below never run
            // against a null manager or registry.
            if (!s_cleanupPending) return;
            // Cleared before the work so that a pass that throws is not repeated every tick.
            s_cleanupPending = false;

            try
            {
                var entities = s_entitiesManager.GetAllEntitiesOfType<IStaticEntity>();
                foreach (var entity in entities)
                {
                    if (entity?.Prototype == null) continue;
                    if (entity.Prototype.Id.Value != BridgePortHostData.BridgePortHostId.Value)
                        continue;

                    // Hubs still under construction are skipped, and since this runs once, they
                    // are not revisited later.
                    if (!entity.IsConstructed) continue;

                    try
                    {
                        s_registry.ClearAndCancelAllJobs(entity);
                    }
                    catch (Exception) { }

                    // Kept in a separate try so that a failed job cancel still lets the buffers be
                    // unregistered.
                    try
                    {
                        s_registry.UnregisterAllBuffers(entity);
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
        }
    }
}
