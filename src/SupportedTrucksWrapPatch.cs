// Makes the "Supported trucks" row in prototype popups wrap onto further
// lines instead of clipping its icons, via a Harmony postfix on
// ProtoPopup.SetSupportedTrucks.
//
// Defensive: if ProtoPopup or its fields drift between game builds, the patch
// no-ops rather than breaking the popup.
using System;
using System.Reflection;
using HarmonyLib;
using Mafi.Unity.Ui.ProtoPopups;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;

namespace GameplayPP {

    internal static class SupportedTrucksWrapPatch {

        // Harmony owner id shared with other mods that carry the same patch,
        // so it is applied only once.
        const string SharedId = "com.moripp.supportedtruckswrap";

        /// <summary>
        /// Null if the field is missing or renamed, and Postfix then does nothing.
        /// </summary>
        static FieldInfo s_field;

        public static void Apply() {
            try {
                Type popupType = typeof(ProtoPopup);
                MethodInfo target = AccessTools.Method(popupType, "SetSupportedTrucks");
                if (target == null) return;

                // If a mod bundling the same patch under the same owner has
                // already applied it, skip re-applying rather than stacking postfixes.
                Patches info = Harmony.GetPatchInfo(target);
                if (info?.Postfixes != null) {
                    foreach (Patch patch in info.Postfixes) {
                        if (patch.owner == SharedId) return;
                    }
                }

                s_field = AccessTools.Field(popupType, "m_supportedTrucks");

                // The owner id must be SharedId so that the duplicate check above recognises this
                // patch in other copies.
                new Harmony(SharedId).Patch(
                    target,
                    postfix: new HarmonyMethod(
                        typeof(SupportedTrucksWrapPatch),
                        nameof(Postfix))
                );
            } catch (Exception) {
            }
        }

        // Runs after ProtoPopup.SetSupportedTrucks has filled the row; enabling
        // Wrap lets the icons flow onto further lines instead of clipping.
        public static void Postfix(object __instance) {
            try {
                // Harmony binds __instance by name. Any value that is not a Row, including null,
                // leaves the popup unchanged.
                if (!(s_field?.GetValue(__instance) is Row trucksRow)) return;
                trucksRow.Wrap(true);
            } catch (Exception) {
            }
        }
    }
}
