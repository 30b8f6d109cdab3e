/*
 * Resizes the game's per-clearance dirty-chunk bit buffer after a save loads, so that its size
 * matches the provider's chunk count times the capability count. Apply looks up four private
 * fields by reflection and keeps them in static fields. It registers the postfix only when every
 * lookup succeeds. The postfix then reads those cached fields on each initAfterLoad call. Any
 * exception in either method is swallowed, so the game keeps running unpatched or unchanged.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GameplayPP
{
    /// <summary>
    /// Postfix on VehiclesConnectivityManager.initAfterLoad() that makes sure the per-clearance
    /// dirty-chunk BitMap is large enough. It computes the required size from the pathability
    /// provider's own chunk data array times the vehicle clearance capability count. If the
    /// existing buffer's size differs, it replaces the buffer with a new one of the needed size
    /// when the save is loaded.
    /// </summary>
    public static class VehiclesConnectivityCompatPatch
    {
        /// <summary>
        /// Apply sets these once, and the postfix reads them. Because the postfix is registered
        /// only after all four are non-null, it uses them without null checks.
        /// </summary>
        private static FieldInfo s_capCountField;
        private static FieldInfo s_providerField;
        private static FieldInfo s_dirtyChunksField;
        private static FieldInfo s_chunksDataField;

        public static void Apply(Harmony harmony)
        {
            // A failure at any step here leaves initAfterLoad unpatched.
            try
            {
                var connMgrType = Type.GetType("Mafi.Core.PathFinding.VehiclesConnectivityManager, Mafi.Core");
                if (connMgrType == null) return;

                var initAfterLoad = connMgrType.GetMethod("initAfterLoad",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                if (initAfterLoad == null) return;

                s_capCountField = connMgrType.GetField("m_capabilityCount",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                s_providerField = connMgrType.GetField("m_pathabilityProvider",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                s_dirtyChunksField = connMgrType.GetField("m_dirtyChunks",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                if (s_capCountField == null || s_providerField == null || s_dirtyChunksField == null)
                    return;

                var providerType = Type.GetType("Mafi.Core.PathFinding.ClearancePathabilityProvider, Mafi.Core");
                if (providerType != null)
                    s_chunksDataField = providerType.GetField("m_data",
                        BindingFlags.NonPublic | BindingFlags.Instance);
                // This field is also left null when the provider type is not found, and that case
                // stops patching as well.
                if (s_chunksDataField == null) return;

                harmony.Patch(initAfterLoad, postfix: new HarmonyMethod(
                    typeof(VehiclesConnectivityCompatPatch).GetMethod(nameof(InitAfterLoad_Postfix))));
            }
            catch (Exception) { }
        }

        public static void InitAfterLoad_Postfix(object __instance)
        {
            try
            {
                if (__instance == null) return;
                // An unboxing failure here, if the field is not an int, is caught below and skips
                // the resize.
                int capCount = (int)s_capCountField.GetValue(__instance);
                object provider = s_providerField.GetValue(__instance);
                object dirtyChunks = s_dirtyChunksField.GetValue(__instance);
                if (provider == null || dirtyChunks == null || capCount <= 0) return;

                var bits = (Mafi.Collections.BitMap)dirtyChunks;
                // The as cast gives null when m_data is not an array, and the method then exits.
                var chunks = s_chunksDataField.GetValue(provider) as Array;
                if (chunks == null) return;
                // For example, 400 chunks times 3 capabilities gives 1200 bits. An empty chunk
                // array gives 0, which the next check rejects.
                int needed = chunks.Length * capCount;
                // The buffer is replaced on any mismatch, whether it is larger or smaller, not
                // only when it is too small.
                if (needed <= 0 || bits.Size == needed) return;

                Debug.Log("[GP++] Vehicle connectivity dirty-chunk buffer was sized for " + bits.Size
                    + " but needs " + needed + " (chunks=" + chunks.Length + ", vehicle clearance types="
                    + capCount + "). Resizing on load to prevent the pathfinding log flood while mining.");
                // This installs a fresh map, so bits set in the old map are not carried over.
                s_dirtyChunksField.SetValue(__instance, new Mafi.Collections.BitMap(needed));
            }
            catch (Exception) { }
        }
    }
}
