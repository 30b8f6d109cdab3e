using System;
using System.Linq;
using System.Reflection;
using Mafi;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;

namespace GameplayPP
{
    /// <summary>
    /// Resolves the Shipyard entity by type name and its StoreProduct method via reflection.
    /// Caches the result so we don't walk the entity tree every call.
    /// </summary>
    public static class ShipyardResolver
    {
        /// <summary>
        /// Zero means nothing is cached. The id and the method are always set and cleared together.
        /// </summary>
        private static int s_shipyardId;
        private static MethodInfo s_storeMethod;

        /// <summary>Clears the cached shipyard so the next lookup resolves it again.</summary>
        public static void Reset()
        {
            s_shipyardId = 0;
            s_storeMethod = null;
        }

        /// <summary>
        /// Returns the first static entity whose runtime type name is exactly "Shipyard" and that
        /// has a public instance StoreProduct method. Returns false when the manager is null, when
        /// no entity matches, or when the search throws.
        /// </summary>
        public static bool TryGet(IEntitiesManager entitiesManager, out object shipyard, out MethodInfo storeMethod)
        {
            shipyard = null;
            storeMethod = null;
            if (entitiesManager == null) return false;

            // Try cached entity first
            if (s_shipyardId != 0 && s_storeMethod != null)
            {
                try
                {
                    Option<IEntity> entity = entitiesManager.GetEntity(new EntityId(s_shipyardId));
                    // The cached id is rechecked by type name before reuse. A failed or throwing
                    // lookup falls through and clears the cache.
                    if (entity.HasValue && entity.Value.GetType().Name == "Shipyard")
                    {
                        shipyard = entity.Value;
                        storeMethod = s_storeMethod;
                        return true;
                    }
                }
                catch (Exception) { /* entity no longer exists */ }

                // Cache is stale -- force re-resolve
                s_shipyardId = 0;
                s_storeMethod = null;
            }

            // Search all static entities for Shipyard by type name
            try
            {
                // ToList takes a snapshot before the loop runs.
                System.Collections.Generic.List<IStaticEntity> all =
                    entitiesManager.GetAllEntitiesOfType<IStaticEntity>().ToList();
                foreach (IStaticEntity entity in all)
                {
                    // Only the simple type name is compared, so a class named Shipyard in any
                    // namespace matches.
                    if (entity.GetType().Name != "Shipyard") continue;
                    MethodInfo store = entity.GetType().GetMethod("StoreProduct",
                        BindingFlags.Public | BindingFlags.Instance);
                    if (store == null) continue;

                    s_shipyardId = entity.Id.Value;
                    s_storeMethod = store;
                    shipyard = entity;
                    storeMethod = store;
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }
    }
}
