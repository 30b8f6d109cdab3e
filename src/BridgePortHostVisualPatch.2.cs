using System;
using System.IO;
using HarmonyLib;
using Mafi.Base;
using Mafi.Core.Entities.Static;
using Mafi.Unity.Entities;
using UnityEngine;

namespace GameplayPP
{
    public static class BridgePortHostVisualPatch
    {
        private static string s_modPath;
        private static Texture2D s_tex;
        private static bool s_tried;

        /// <summary>
        /// Must be called before the first GetTexture. A null path throws inside the try, and that
        /// uses up the single load attempt.
        /// </summary>
        public static void SetModPath(string path) { s_modPath = path; }

        public static Texture2D GetTexture()
        {
            if (s_tex != null) return s_tex;
            // Only one load is ever attempted, so a missing file, an unreadable image or an
            // exception makes every later call return null.
            if (s_tried) return null;
            s_tried = true;
            try
            {
                string p = Path.Combine(s_modPath, "Assets", "HUBTexture.png");
                if (!File.Exists(p)) return null;
                byte[] data = File.ReadAllBytes(p);
                // LoadImage replaces the 2x2 size with the image's own dimensions.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Repeat;
                if (!tex.LoadImage(data)) return null;
                UnityEngine.Object.DontDestroyOnLoad(tex);
                s_tex = tex;
                return s_tex;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Each factory is patched in its own try. A missing type or method for one still leaves
        /// the other patched, and failures are silent.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            try
            {
                var storageFactoryType = typeof(EntityMb).Assembly.GetType("Mafi.Unity.Entities.Static.StorageMbFactory");
                if (storageFactoryType == null) return;
                var createMethod = storageFactoryType.GetMethod("Create", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (createMethod == null) return;
                harmony.Patch(createMethod, postfix: new HarmonyMethod(typeof(BridgePortHostVisualPatch), "CreatePostfix"));
            }
            catch (Exception) { }

            try
            {
                var genericFactoryType = typeof(EntityMb).Assembly.GetType("Mafi.Unity.Entities.Static.LayoutEntityMbFactory");
                if (genericFactoryType != null)
                {
                    var createMethod = genericFactoryType.GetMethod("Create", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    if (createMethod != null)
                        harmony.Patch(createMethod, postfix: new HarmonyMethod(typeof(BridgePortHostVisualPatch), "CreatePostfix"));
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// __0 is the patched Create's first argument and __result its return value. The component
        /// check keeps a second texturer off an object that both factories handle.
        /// </summary>
        public static void CreatePostfix(object __0, EntityMb __result)
        {
            if (__0 == null || __result == null) return;
            try
            {
                var se = __0 as IStaticEntity;
                // A null prototype throws here, and the catch swallows it.
                if (se == null || se.Prototype.Id != BridgePortHostData.BridgePortHostId) return;
                var go = __result.gameObject;
                if (go == null) return;
                if (go.GetComponent<BridgePortHostTexturer>() == null)
                    go.AddComponent<BridgePortHostTexturer>();
            }
            catch (Exception) { }
        }
    }
}
