/*
 * Sets the starting collapsed state of the panels the mine tower inspector builds in its
 * constructor. The panel holding the vehicle assigner starts expanded, and every other panel added
 * through AddPanelWithHeader starts collapsed. Apply finds the inspector and its BaseInspector
 * ancestor by name, then patches each inspector constructor and both AddPanelWithHeader overloads.
 * The constructor prefix opens a capture window, the header postfixes sort each returned panel
 * into one of two shared static lists, and the constructor postfix applies the states and closes
 * the window.
 */
using HarmonyLib;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace GameplayPP
{
    public static class MineTowerPanelCollapsePatch
    {
        /// <summary>
        /// Both lists only hold panels between a constructor prefix and its postfix. They are
        /// cleared at each end, so panels from an earlier inspector never carry over.
        /// </summary>
        private static readonly List<PanelWithHeader> s_expandedPanels = new List<PanelWithHeader>();
        private static readonly List<PanelWithHeader> s_collapsedPanels = new List<PanelWithHeader>();
        private static MethodInfo s_collapsedMethod;
        /// <summary>
        /// True only while an inspector constructor runs. The header patches sit on the shared base
        /// class, so this flag is what limits them to panels built by the mine tower inspector.
        /// </summary>
        private static bool s_capturing;

        public static void Apply(Harmony harmony)
        {
            try
            {
                s_collapsedMethod = typeof(PanelWithHeader).GetMethod(
                    nameof(PanelWithHeader.Collapsed),
                    BindingFlags.Public | BindingFlags.Instance,
                    null,
                    new Type[] { typeof(bool) },
                    null);
                // Without the Collapsed(bool) setter no state could be applied, so Apply stops
                // before patching anything.
                if (s_collapsedMethod == null)
                    return;

                Type mineTowerInspectorType = null;
                foreach (Type type in typeof(PanelWithHeader).Assembly.GetTypes())
                {
                    if (type.Name == "MineTowerInspector")
                    {
                        mineTowerInspectorType = type;
                        break;
                    }
                }
                if (mineTowerInspectorType == null)
                    return;

                Type baseType = mineTowerInspectorType.BaseType;
                // Climbs the inheritance chain to the first type whose name starts with
                // BaseInspector, which also matches a generic name carrying a suffix.
                while (baseType != null && !baseType.Name.StartsWith("BaseInspector"))
                    baseType = baseType.BaseType;
                if (baseType == null)
                    return;

                MethodInfo addPlainHeaderMethod = null;
                MethodInfo addStyledHeaderMethod = null;
                MethodInfo observeCollapsedMethod = null;
                foreach (MethodInfo method in baseType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (method.Name == "AddPanelWithHeader")
                    {
                        ParameterInfo[] parameters = method.GetParameters();
                        // The two overloads are told apart only by parameter count: one parameter
                        // for the plain form, two for the form that also takes children.
                        if (parameters.Length == 1)
                            addPlainHeaderMethod = method;
                        else if (parameters.Length == 2)
                            addStyledHeaderMethod = method;
                    }
                    else if (method.Name == "ObservePanelCollapsed")
                    {
                        observeCollapsedMethod = method;
                    }
                }
                // Both overloads are required, while ObservePanelCollapsed is optional and is only
                // patched when found.
                if (addPlainHeaderMethod == null || addStyledHeaderMethod == null)
                    return;

                ConstructorInfo[] constructors = mineTowerInspectorType.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (constructors.Length == 0)
                    return;

                // Every constructor gets the prefix and postfix pair, so the capture window opens
                // whichever constructor builds the inspector.
                foreach (ConstructorInfo constructor in constructors)
                {
                    harmony.Patch(
                        constructor,
                        prefix: new HarmonyMethod(
                            typeof(MineTowerPanelCollapsePatch),
                            nameof(CtorPrefix)),
                        postfix: new HarmonyMethod(
                            typeof(MineTowerPanelCollapsePatch),
                            nameof(CtorPostfix)));
                }

                harmony.Patch(
                    addPlainHeaderMethod,
                    postfix: new HarmonyMethod(
                        typeof(MineTowerPanelCollapsePatch),
                        nameof(AddPlainPostfix)));
                harmony.Patch(
                    addStyledHeaderMethod,
                    postfix: new HarmonyMethod(
                        typeof(MineTowerPanelCollapsePatch),
                        nameof(AddStyledPostfix)));
                if (observeCollapsedMethod != null)
                {
                    harmony.Patch(
                        observeCollapsedMethod,
                        prefix: new HarmonyMethod(
                            typeof(MineTowerPanelCollapsePatch),
                            nameof(ObserveCollapsedPrefix)));
                }
            }
            catch (Exception)
            {
            }
        }

        public static void CtorPrefix()
        {
            s_capturing = true;
            s_expandedPanels.Clear();
            s_collapsedPanels.Clear();
        }

        public static void AddPlainPostfix(PanelWithHeader __result)
        {
            if (!s_capturing || __result == null)
                return;
            s_collapsedPanels.Add(__result);
        }

        public static void AddStyledPostfix(PanelWithHeader __result, UiComponent[] children)
        {
            if (!s_capturing || __result == null)
                return;
            // A styled panel whose children include the vehicle assigner is kept open, and any
            // other styled panel is queued to collapse, like every plain one.
            if (IsVehicleAssigner(children))
                s_expandedPanels.Add(__result);
            else
                s_collapsedPanels.Add(__result);
        }

        // Skips the inspector's collapse observers while its constructor is building panels.
        public static bool ObserveCollapsedPrefix()
        {
            return !s_capturing;
        }

        public static void CtorPostfix()
        {
            try
            {
                foreach (PanelWithHeader panel in s_expandedPanels)
                {
                    // Expanded panels are set first and collapsed ones second, so a panel found in
                    // both lists would end collapsed.
                    SetCollapsed(panel, false);
                }
                foreach (PanelWithHeader panel in s_collapsedPanels)
                {
                    SetCollapsed(panel, true);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Resetting in finally closes the window even if applying a state throws, so later
                // callers of the header methods are not captured.
                s_capturing = false;
                s_expandedPanels.Clear();
                s_collapsedPanels.Clear();
            }
        }

        private static bool IsVehicleAssigner(UiComponent[] children)
        {
            if (children == null)
                return false;
            foreach (UiComponent child in children)
            {
                // Matches on the runtime type name, so a component type with any other name does
                // not count.
                if (child != null && child.GetType().Name == "VehicleAssignerUi")
                    return true;
            }
            return false;
        }

        private static void SetCollapsed(PanelWithHeader panel, bool isCollapsed)
        {
            try
            {
                // Each call swallows its own failure, so one panel that cannot be set does not
                // stop the rest.
                s_collapsedMethod.Invoke(panel, new object[] { isCollapsed });
            }
            catch (Exception)
            {
            }
        }
    }
}
