/*
 * Hooks the game's zipper inspector through Harmony so that, for the 8-way pipe balancer only, the
 * preview camera is re-aimed and widened to fit the balancer, and the port number panels are
 * re-placed on screen. ApplyPatches finds the non-public inspector type and its RenderUpdate
 * method, then installs a prefix and a postfix around that method. The prefix resets the camera
 * FOV to a baseline every frame. The postfix then recenters the camera on the ports' connection
 * points, widens the FOV to fit those points and the balancer mesh corners, and clamps each panel
 * to screen space. Reflection handles are resolved once from the first instance seen and cached in
 * static fields that both hooks share.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Factory.Zippers;
using Mafi.Core.Ports.Io;
using Mafi.Unity.Entities;
using Mafi.Unity.UiToolkit.Component;
using UnityEngine;

namespace GameplayPP
{
    /// <summary>
    /// Keeps the 8-way pipe balancer fully visible by adapting the inspector camera
    /// and port panel placement to the entity's footprint.
    /// </summary>
    public static class PipeBalancerInspectorPatch
    {
        /// <summary>
        /// BaseFov is both the per-frame reset value and the lower clamp, and MaxFov is the upper
        /// clamp.
        /// </summary>
        private const float BaseFov = 10f;
        private const float MaxFov = 45f;
        /// <summary>
        /// Scales the fitted FOV up by 8% so the outermost points are not on the screen edge.
        /// </summary>
        private const float FitMargin = 1.08f;
        /// <summary>
        /// Distance the camera is pulled back from the port centroid along its own forward axis.
        /// </summary>
        private const float CameraDistance = 55f;

        /// <summary>
        /// Each handle stays null if its member is not found, so each hook checks the handles it
        /// needs before using them.
        /// </summary>
        private static FieldInfo s_cameraField;
        private static FieldInfo s_panelsField;
        private static FieldInfo s_maxPosField;
        private static PropertyInfo s_entityProp;
        /// <summary>
        /// Set after the first lookup whether or not the members were found, so a failed lookup is
        /// never retried.
        /// </summary>
        private static bool s_reflectionResolved;

        public static void ApplyPatches(Harmony harmony)
        {
            try
            {
                // ZipperInspector is not public in Mafi.Unity.Ui.Inspectors, so it is looked up by name.
                Type entityMbType = typeof(EntityMb);
                Assembly asm = entityMbType.Assembly;
                // GetType returns null rather than throwing when the type is absent, in which case
                // nothing is patched.
                Type zipperInspectorType = asm.GetType("Mafi.Unity.Ui.Inspectors.ZipperInspector");
                if (zipperInspectorType == null)
                {
                    return;
                }

                MethodInfo method = zipperInspectorType.GetMethod(
                    "RenderUpdate",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (method == null)
                {
                    return;
                }

                // Both hooks take object __instance because the inspector type is not visible at
                // compile time.
                harmony.Patch(
                    method,
                    prefix: new HarmonyMethod(typeof(PipeBalancerInspectorPatch), nameof(RenderUpdatePrefix)),
                    postfix: new HarmonyMethod(typeof(PipeBalancerInspectorPatch), nameof(RenderUpdatePostfix)));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Lookups use the runtime type of the first instance passed in, and that result serves
        /// every later call.
        /// </summary>
        private static void ResolveReflection(object instance)
        {
            if (s_reflectionResolved) return;
            Type t = instance.GetType();
            s_cameraField = t.GetField("m_zipperViewCamera", BindingFlags.NonPublic | BindingFlags.Instance);
            s_panelsField = t.GetField("m_portNumberPanels", BindingFlags.NonPublic | BindingFlags.Instance);
            s_maxPosField = t.GetField("MAX_POS", BindingFlags.NonPublic | BindingFlags.Static);
            // 'Entity' may be declared on a base class; walk up to find it.
            for (Type cur = t; cur != null && s_entityProp == null; cur = cur.BaseType)
            {
                // DeclaredOnly together with the upward walk returns the most-derived declaration,
                // and the loop condition stops at the first match.
                s_entityProp = cur.GetProperty("Entity", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            }
            s_reflectionResolved = true;
        }

        // Reset FOV to baseline before vanilla RenderUpdate runs.
        public static void RenderUpdatePrefix(object __instance)
        {
            try
            {
                if (__instance == null) return;
                ResolveReflection(__instance);
                if (s_cameraField == null) return;
                Camera cam = s_cameraField.GetValue(__instance) as Camera;
                // Without this reset, the widened FOV from the postfix would carry into the next
                // frame's vanilla RenderUpdate.
                if (cam != null) cam.fieldOfView = BaseFov;
            }
            catch (Exception)
            {
            }
        }

        // Only adapt for the 8-way balancer; other inspectors are unchanged.
        public static void RenderUpdatePostfix(object __instance)
        {
            try
            {
                if (__instance == null) return;
                ResolveReflection(__instance);
                if (s_cameraField == null || s_entityProp == null || s_panelsField == null) return;

                Zipper zipper = s_entityProp.GetValue(__instance) as Zipper;
                if (zipper == null || zipper.Prototype == null) return;
                // Other zipper prototypes return here, and their camera keeps whatever the vanilla
                // method set.
                if (zipper.Prototype.Id.Value != PipeBalancerData.PipeBalancer8WayId.Value) return;

                Camera cam = s_cameraField.GetValue(__instance) as Camera;
                if (cam == null) return;

                Mafi.Collections.ImmutableCollections.ImmutableArray<IoPort> ports = zipper.Ports;
                int portCount = ports.Length;
                // This guard also prevents the division by zero at the centroid step.
                if (portCount <= 0) return;

                // 1) Re-center camera on the port cluster.
                Vector3 ringCenter = Vector3.zero;
                for (int i = 0; i < portCount; i++)
                {
                    ringCenter += Mafi.Unity.UnityExtensions.ToCenterVector3(ports[i].ExpectedConnectedPortCoord);
                }
                ringCenter /= portCount;
                // For example, a centroid at (10,0,5) with forward (0,0,1) gives a position of
                // (10,0,-50).
                cam.transform.localPosition = ringCenter - cam.transform.forward * CameraDistance;

                // 2) Fit port ring on-screen by growing FOV only.
                float maxHalfAngle = 0f;
                // This loop must run after the camera is moved, because Accumulate measures angles
                // from the current transform.
                for (int i = 0; i < portCount; i++)
                {
                    Vector3 pw = Mafi.Unity.UnityExtensions.ToCenterVector3(ports[i].ExpectedConnectedPortCoord);
                    Accumulate(cam, pw, ref maxHalfAngle);
                }

                // Also fit the actual large balancer mesh.
                if (PipeBalancerData.LargeBalancerGos.TryGetValue(zipper.Id.Value, out GameObject largeGo)
                    && largeGo != null
                    && TryGetWorldBounds(largeGo, out Bounds largeBounds))
                {
                    Vector3 min = largeBounds.min;
                    Vector3 max = largeBounds.max;
                    // These nested loops visit all 8 corners of the axis-aligned box.
                    for (int xi = 0; xi < 2; xi++)
                    {
                        for (int yi = 0; yi < 2; yi++)
                        {
                            for (int zi = 0; zi < 2; zi++)
                            {
                                Vector3 corner = new Vector3(
                                    xi == 0 ? min.x : max.x,
                                    yi == 0 ? min.y : max.y,
                                    zi == 0 ? min.z : max.z);
                                Accumulate(cam, corner, ref maxHalfAngle);
                            }
                        }
                    }
                }

                // Angles are in radians; Rad2Deg (57.29578) converts to degrees, and doubling turns the
                // half-angle into a full FOV. For example, a half-angle of 0.2 rad gives 2 × 0.2 ×
                // 57.29578 × 1.08 ≈ 24.75°, which is then clamped to 10–45.
                float fov = 2f * maxHalfAngle * Mathf.Rad2Deg * FitMargin;
                // For example, a fitted 5° becomes 10°, and 60° becomes 45°.
                if (fov < BaseFov) fov = BaseFov;
                if (fov > MaxFov) fov = MaxFov;
                cam.fieldOfView = fov;

                // 3) Screen-space clamp for port number panels.
                var maxPos = new Vector2(420f, 420f);
                if (s_maxPosField != null)
                {
                    object mp = s_maxPosField.GetValue(null);
                    if (mp is Vector2 v2) maxPos = v2;
                }
                // A field of a different type makes this cast throw, and the catch below absorbs
                // it.
                var panels = (Mafi.Collections.ImmutableCollections.ImmutableArray<UiComponent>)s_panelsField.GetValue(__instance);
                {
                    // Panels and ports are paired by index, and any extra entries on either side
                    // are left untouched.
                    int n = Mathf.Min(portCount, panels.Length);
                    for (int i = 0; i < n; i++)
                    {
                        Vector3 portWorld = ports[i].ExpectedConnectedPortCoord.ToCenterVector3();
                        // This projection uses the FOV just set, so the panels follow the widened
                        // view.
                        Vector3 screen = cam.WorldToScreenPoint(portWorld);
                        // The clamp to [0, maxPos] is applied per component, and z is dropped by
                        // the Vector2 conversion. For example, (500,-20) with a maxPos of
                        // (420,420) becomes (420,0).
                        Vector2 screenPos = Vector2.Max(Vector2.zero, Vector2.Min(screen, maxPos));
                        float py = Mathf.RoundToInt(screenPos.y);
                        float px = Mathf.RoundToInt(screenPos.x);
                        // The panel is anchored from the bottom-left, matching Unity's
                        // screen-space origin.
                        panels[i].AbsolutePosition(bottom: py.px(), left: px.px());
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Converts the point into camera space, where z is depth, and raises maxHalfAngle to the
        /// larger of atan(|x|/z) and atan(|y|/z). Points at or behind z 0.01 are ignored. For
        /// example, local (3,1,10) gives atan(0.3)≈0.291 and atan(0.1)≈0.100, so 0.291 wins.
        /// </summary>
        private static void Accumulate(Camera cam, Vector3 worldPoint, ref float maxHalfAngle)
        {
            Vector3 local = cam.transform.InverseTransformPoint(worldPoint);
            if (local.z <= 0.01f) return;
            float ha = UnityEngine.Mathf.Atan(UnityEngine.Mathf.Abs(local.x) / local.z);
            float va = UnityEngine.Mathf.Atan(UnityEngine.Mathf.Abs(local.y) / local.z);
            if (ha > maxHalfAngle) maxHalfAngle = ha;
            if (va > maxHalfAngle) maxHalfAngle = va;
        }

        /// <summary>
        /// Combined world bounds of all mesh renderers under the given GameObject.
        /// </summary>
        private static bool TryGetWorldBounds(GameObject go, out Bounds bounds)
        {
            // When no renderer is found, bounds stays default and the method returns false.
            bounds = default;
            bool found = false;
            // The true argument includes inactive children.
            foreach (var mr in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mr == null) continue;
                if (!found)
                {
                    // The union is seeded from the first renderer so that the default zero-size
                    // box at the origin is not folded in.
                    bounds = mr.bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(mr.bounds);
                }
            }
            return found;
        }
    }
}
