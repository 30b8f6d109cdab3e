/*
 * Installs a Harmony prefix on the buffer slider's mouse-enter handler that cancels the handler
 * when the slider lies outside an open floating column set to block new hover floaters. Apply
 * looks up the Root property by reflection and caches it for the prefix to reuse. If that property
 * or the target method cannot be found, nothing is patched, and any exception during setup is
 * swallowed.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.Ui.Library.Inspectors;

namespace GameplayPP
{
    public static class BufferSliderCompatPatch
    {
        private static PropertyInfo s_rootProp;

        public static void Apply(Harmony harmony)
        {
            try
            {
                s_rootProp = typeof(UiComponent).GetProperty("Root",
                    BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

                var m = AccessTools.Method(typeof(BufferSlider), "onMouseEnter");
                if (m == null || s_rootProp == null) return;

                harmony.Patch(m,
                    prefix: new HarmonyMethod(typeof(BufferSliderCompatPatch), nameof(MouseEnterPrefix)));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returning true lets the original onMouseEnter run; returning false skips it. Only an
        /// open, hover-blocking FloatingColumn that is not an ancestor of this slider produces
        /// false.
        /// </summary>
        public static bool MouseEnterPrefix(BufferSlider __instance)
        {
            try
            {
                var rootOpt = s_rootProp.GetValue(__instance);
                if (rootOpt == null) return true;
                // Root holds an Option<UiRoot>; ValueOrNull turns an empty option into null, which
                // lets the original handler run.
                var root = ((Mafi.Option<UiRoot>)rootOpt).ValueOrNull;
                if (root == null) return true;

                foreach (var c in root.AllFloaters)
                {
                    var fc = c as Mafi.Unity.UiToolkit.Library.FloatingPanel.FloatingColumn;
                    if (fc == null) continue;
                    if (!fc.IsOpen || !fc.BlocksNewFloatersShownOnHover) continue;
                    if (!__instance.TryGetClosestParent(
                        (UiComponent cc) => cc == fc,
                        out UiComponent _))
                    {
                        return false; // outside → block
                    }
                }
            }
            catch (Exception) { }
            // Reached when no floater blocks the slider or when any step threw, so failures fall
            // back to the game's normal behaviour.
            return true;
        }
    }
}
