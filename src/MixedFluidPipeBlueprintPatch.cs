using HarmonyLib;
using Mafi.Collections;
using Mafi.Core.Entities;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Ports.Io;

namespace GameplayPP
{
    // Prevents Dict.Add crashes when multiple transport types share the same IoPortShape.
    public static class MixedFluidPipeBlueprintPatch
    {
        public static void Apply(Harmony harmony)
        {
            try
            {
                var dictType = typeof(Dict<IoPortShapeProto, TransportProto>);
                var addMethod = dictType.GetMethod("Add",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                    null,
                    new System.Type[] { typeof(IoPortShapeProto), typeof(TransportProto) },
                    null);
                if (addMethod == null) return;

                harmony.Patch(addMethod,
                    prefix: new HarmonyMethod(typeof(MixedFluidPipeBlueprintPatch), nameof(DictAddPrefix)));
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Returning false skips Add. The first transport registered for a shape stays mapped, and
        /// a later one sharing that shape is left out instead of throwing. Every map of reference
        /// types shares the patched code, so only the shape-to-transport map is touched.
        /// </summary>
        static bool DictAddPrefix(object __instance, object key)
        {
            // Skip if key already exists (happens when two transport types share IoPortShapeProto)
            return !(__instance is Dict<IoPortShapeProto, TransportProto> map && map.ContainsKey((IoPortShapeProto)key));
        }
    }
}
