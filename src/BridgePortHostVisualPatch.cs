/*
 * Supplies the Bridge Port Host texture and hooks entity view creation so that host views get
 * their texturing and port-marker components. The texture is read once from the Assets folder
 * under the path given to SetModPath, so that path must be set before the first GetTexture call.
 * Apply patches the Create methods of two factory types found by name through reflection. Each
 * patch has its own try, so a missing type does not stop the other. CreatePostfix then filters for
 * the host prototype and adds the components.
 */
using System;
using System.IO;
using HarmonyLib;
using Mafi.Unity.Entities;
using UnityEngine;

namespace GameplayPP
{
    /// <summary>
    /// Runtime-only: loads HUBTexture and attaches the texturer and port markers
    /// to Bridge Port Host instances. Does NOT patch the StorageMb bake.
    /// </summary>
    public static class BridgePortHostVisualPatch
    {
        private static string s_modPath;
        private static Texture2D s_tex;
        /// <summary>
        /// Set on the first load attempt, so a missing or unreadable file is not retried and every
        /// later call returns null.
        /// </summary>
        private static bool s_tried;

        public static void SetModPath(string path) { s_modPath = path; }

        public static Texture2D GetTexture()
        {
            if (s_tex != null) return s_tex;
            if (s_tried) return null;
            s_tried = true;
            try
            {
                // If SetModPath was never called, Path.Combine throws on the null path. The catch
                // then returns null, and the load stays marked as tried.
                string p = Path.Combine(s_modPath, "Assets", "HUBTexture.png");
                if (!File.Exists(p)) return null;
                byte[] bytes = File.ReadAllBytes(p);
                // The 2x2 size is only a starting size, since LoadImage replaces it with the
                // image's own dimensions.
                Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                t.wrapMode = TextureWrapMode.Repeat;
                if (!t.LoadImage(bytes)) return null;
                UnityEngine.Object.DontDestroyOnLoad(t);
                s_tex = t;
                return s_tex;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Patches the instance Create methods of StorageMbFactory and LayoutEntityMbFactory
        /// to attach BridgePortHostTexturer and BridgeHubPortMarkers on BridgePortHost instantiation.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            try
            {
                var factType = typeof(EntityMb).Assembly.GetType("Mafi.Unity.Entities.Static.StorageMbFactory");
                var createMethod = factType?.GetMethod("Create", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (createMethod != null)
                    harmony.Patch(
                        createMethod,
                        postfix: new HarmonyMethod(typeof(BridgePortHostVisualPatch), nameof(CreatePostfix)));
            }
            catch (Exception) { }

            try
            {
                var factType = typeof(EntityMb).Assembly.GetType("Mafi.Unity.Entities.Static.LayoutEntityMbFactory");
                if (factType != null)
                {
                    var createMethod = factType.GetMethod("Create", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    if (createMethod != null)
                    {
                        harmony.Patch(
                            createMethod,
                            postfix: new HarmonyMethod(typeof(BridgePortHostVisualPatch), nameof(CreatePostfix)));
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Postfix for the factories' Create — only acts on BridgePortHost entities.
        /// __0 = the static entity, __result = EntityMb MonoBehaviour.
        /// </summary>
        public static void CreatePostfix(object __0, EntityMb __result)
        {
            // Harmony passes the factory's first argument as __0 and its return value as __result.
            // The argument arrives as object and is cast below.
            if (__0 == null || __result == null) return;
            try
            {
                var entity = __0 as Mafi.Core.Entities.Static.IStaticEntity;
                if (entity == null || entity.Prototype.Id != BridgePortHostData.BridgePortHostId) return;
                var go = __result.gameObject;
                if (go == null) return;
                // Each component is added only if it is absent, so a repeated Create on the same
                // GameObject does not stack duplicates. The markers get the entity only when they
                // are first added.
                if (go.GetComponent<BridgePortHostTexturer>() == null) go.AddComponent<BridgePortHostTexturer>();
                if (go.GetComponent<BridgeHubPortMarkers>() == null)
                {
                    var markers = go.AddComponent<BridgeHubPortMarkers>();
                    markers.Entity = entity;
                }
            }
            catch (Exception) { }
        }
    }
}
