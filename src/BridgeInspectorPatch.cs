/*
 * Adds four transit-content panels to the game's bridge inspector by patching its constructors at
 * runtime. Apply finds the inspector type, its AddPanelWithHeader method and its Entity property
 * by reflection, then attaches CtorPostfix to every constructor; if any lookup fails, nothing is
 * patched. CtorPostfix builds one PanelSet per inspector instance and schedules UpdatePanels to
 * repeat at an interval of 100. UpdatePanels reads the inspected entity's transit state from the
 * manager given to SetManager and fills each panel with per-product totals from Aggregate.
 */
using Mafi;
using Mafi.Collections;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Products;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Localization;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace GameplayPP
{
    public static class BridgeInspectorPatch
    {
        private class PanelSet
        {
            public BufferWithMultipleProductsUi BeltForward;
            public BufferWithMultipleProductsUi BeltReverse;
            public BufferWithMultipleProductsUi PipeForward;
            public BufferWithMultipleProductsUi PipeReverse;
        }
        /// <summary>
        /// One PanelSet per inspector object. If constructor chaining makes more than one patched
        /// constructor run on the same instance, this lookup stops the panels from being added
        /// twice.
        /// </summary>
        private static readonly Dictionary<object, PanelSet> s_panels =
            new Dictionary<object, PanelSet>();

        private static Type s_inspectorType;
        private static MethodInfo s_addPanelMethod;
        private static PropertyInfo s_entityProp;
        /// <summary>
        /// Stays null until SetManager is called. Until then UpdatePanels returns early and the
        /// panels keep whatever they last showed.
        /// </summary>
        private static BridgeTransportManager s_manager;

        public static void SetManager(BridgeTransportManager mgr) { s_manager = mgr; }

        public static void Apply(Harmony harmony)
        {
            try
            {
                // Find inspector by name scanning (avoids referencing inspector type directly)
                Assembly uiAssembly = typeof(PanelWithHeader).Assembly;
                Type inspectorType = null;
                // Matches on the simple type name only, and the first match wins.
                foreach (var t in uiAssembly.GetTypes())
                {
                    if (t.Name == "BridgeInspector") { inspectorType = t; break; }
                }
                if (inspectorType == null) return;
                s_inspectorType = inspectorType;

                // Find AddPanelWithHeader in the inspector's type hierarchy
                Type baseType = inspectorType;
                // Walks up the hierarchy because GetMethod with these flags does not return
                // private methods declared on base classes. The single parameter must be exactly
                // UiComponent[].
                while (baseType != null && s_addPanelMethod == null)
                {
                    s_addPanelMethod = baseType.GetMethod(
                        "AddPanelWithHeader",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                        null, new Type[] { typeof(UiComponent[]) }, null);
                    baseType = baseType.BaseType;
                }

                // Find Entity property
                baseType = inspectorType;
                while (baseType != null && s_entityProp == null)
                {
                    s_entityProp = baseType.GetProperty("Entity",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    baseType = baseType.BaseType;
                }

                // Both members are needed by the postfix and the update loop, so a partial lookup
                // patches nothing.
                if (s_addPanelMethod == null || s_entityProp == null) return;

                // Patch the constructors
                var ctors = inspectorType.GetConstructors(
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                // With no constructors there is nothing to attach the postfix to.
                if (ctors.Length == 0) return;

                foreach (var ctor in ctors)
                {
                    try
                    {
                        // Each constructor is patched in its own try block, so one failure does
                        // not stop the others from being patched.
                        harmony.Patch(ctor,
                            postfix: new HarmonyMethod(typeof(BridgeInspectorPatch),
                                nameof(CtorPostfix)));
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Postfix on the inspector constructor. Creates BufferWithMultipleProductsUi panels
        /// for bridge transit data and registers an update schedule.
        /// </summary>
        public static void CtorPostfix(object __instance)
        {
            try
            {
                if (__instance == null || s_addPanelMethod == null) return;
                // Guards against a second postfix call on the same instance.
                if (s_panels.ContainsKey(__instance)) return;

                var set = new PanelSet
                {
                    BeltForward = new BufferWithMultipleProductsUi(false),
                    BeltReverse = new BufferWithMultipleProductsUi(false),
                    PipeForward = new BufferWithMultipleProductsUi(false),
                    PipeReverse = new BufferWithMultipleProductsUi(false),
                };
                s_panels[__instance] = set;

                // The call order sets the on-screen order: belt forward, belt reverse, pipe
                // forward, pipe reverse. Each argument list wraps the UiComponent[] in an object[]
                // because Invoke takes the parameters as an array.
                object belt1Panel = s_addPanelMethod.Invoke(__instance,
                    new object[] { new UiComponent[] { set.BeltForward } });
                object belt2Panel = s_addPanelMethod.Invoke(__instance,
                    new object[] { new UiComponent[] { set.BeltReverse } });
                object pipe1Panel = s_addPanelMethod.Invoke(__instance,
                    new object[] { new UiComponent[] { set.PipeForward } });
                object pipe2Panel = s_addPanelMethod.Invoke(__instance,
                    new object[] { new UiComponent[] { set.PipeReverse } });

                // A title is set only when the returned panel is a PanelWithHeader; otherwise the
                // panel stays untitled.
                if (belt1Panel is PanelWithHeader h1)
                    h1.Title(Loc("Bridge Belt (Loose) - Going to Exit Hub"));
                if (belt2Panel is PanelWithHeader h2)
                    h2.Title(Loc("Bridge Belt (Loose) - Going to Entrance Hub"));
                if (pipe1Panel is PanelWithHeader p1)
                    p1.Title(Loc("Bridge Pipe (Fluid) - Going to Exit Hub"));
                if (pipe2Panel is PanelWithHeader p2)
                    p2.Title(Loc("Bridge Pipe (Fluid) - Going to Entrance Hub"));

                // Start the update schedule
                object inspector = __instance;
                // The scheduler of BeltForward alone drives the refresh of all four panels. The
                // lambda captures this inspector and its set.
                set.BeltForward.Schedule.Execute(() => UpdatePanels(inspector, set)).Every(100);
            }
            catch (Exception) { }
        }

        private static void UpdatePanels(object inspector, PanelSet set)
        {
            try
            {
                if (s_manager == null) return;
                // The Entity property is read again on every refresh, so a change of the inspected
                // bridge shows up on the next run.
                var entity = s_entityProp.GetValue(inspector) as IEntity;
                if (entity == null) return;

                var state = s_manager.GetState(entity.Id.Value);
                // When the manager has no state for this entity, all four panels show no products,
                // each against the per-segment capacity.
                if (state == null)
                {
                    var empty = new Lyst<ProductQuantity>();
                    var cap = new Quantity(s_manager.CapacityPerSegment);
                    set.BeltForward.SetProducts(empty, cap);
                    set.BeltReverse.SetProducts(empty, cap);
                    set.PipeForward.SetProducts(empty, cap);
                    set.PipeReverse.SetProducts(empty, cap);
                    return;
                }

                // The same capacity is used for all four directions.
                var capQ = new Quantity(s_manager.CapacityPerSegment);
                set.BeltForward.SetProducts(Aggregate(state.BeltForward), capQ);
                set.BeltReverse.SetProducts(Aggregate(state.BeltReverse), capQ);
                set.PipeForward.SetProducts(Aggregate(state.PipeForward), capQ);
                set.PipeReverse.SetProducts(Aggregate(state.PipeReverse), capQ);
            }
            catch { }
        }

        /// <summary>
        /// Sums quantities per product across the transit items. For example, Coal 5, Iron 3 and
        /// Coal 2 produce Coal 7 and Iron 3. Items with a null product are skipped, and the output
        /// follows the dictionary's enumeration order.
        /// </summary>
        private static Lyst<ProductQuantity> Aggregate(List<BridgeTransportManager.TransitItem> items)
        {
            var dict = new Dictionary<ProductProto, int>();
            foreach (var item in items)
            {
                if (item.Product == null) continue;
                int prev;
                if (!dict.TryGetValue(item.Product, out prev)) prev = 0;
                dict[item.Product] = prev + item.Quantity.Value;
            }
            var result = new Lyst<ProductQuantity>();
            foreach (var kvp in dict)
                result.Add(new ProductQuantity(kvp.Key, new Quantity(kvp.Value)));
            return result;
        }

        private static LocStrFormatted Loc(string text)
        {
            // Translates first, then wraps the result as an already-localized string. Its id comes
            // from the translated text's hash in hex, so equal texts get equal ids.
            string str = ModTranslation.Get(text);
            return LocalizationManager.CreateAlreadyLocalizedStr(
                "GPP_BRG_" + str.GetHashCode().ToString("X"), str).AsFormatted;
        }
    }
}
