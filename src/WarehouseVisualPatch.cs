/*
 * Gives the Warehouse building a recoloured look in two ways. Apply hooks the game's storage view
 * factory by reflection, so each created view whose entity prototype matches the Warehouse ID gets
 * a WarehouseTinter component. TryGetIcon builds an orange-tinted sprite once from the Storage
 * Unit's icon and returns it in place of the normal lookup. SetProtosDb must run before the first
 * TryGetIcon call: without the prototype database, that single attempt falls back to the original
 * and is never retried.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Mafi;
using Mafi.Base;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Prototypes;
using Mafi.Unity;
using Mafi.Unity.Entities;

namespace GameplayPP
{
    // Supplies an orange-tinted version of the Storage Unit icon for the Warehouse building.
    // Patches StorageMbFactory.Create to add WarehouseTinter component.
    public static class WarehouseVisualPatch
    {
        public const string WarehouseIconPath = "GameplayPP/Icons/Warehouse.png";

        private static Sprite s_iconSprite;
        /// <summary>
        /// Set on the first attempt, so a failed or impossible build is not repeated and later
        /// lookups run the original.
        /// </summary>
        private static bool s_triedCreating;
        /// <summary>
        /// True only around the inner GetSharedSprite call, so any call to this prefix during that
        /// load returns true at once instead of building again.
        /// </summary>
        private static bool s_tinting;
        private static Mafi.Core.Prototypes.ProtosDb s_protosDb;

        /// <summary>
        /// Stores the database that TryGetIcon reads the Storage Unit prototype from.
        /// </summary>
        public static void SetProtosDb(Mafi.Core.Prototypes.ProtosDb protosDb)
        {
            s_protosDb = protosDb;
        }

        public static void Apply(Harmony harmony)
        {
            var factoryType = typeof(EntityMb).Assembly.GetType(
                "Mafi.Unity.Entities.Static.StorageMbFactory");
            // A missing type or method leaves the game unpatched without error.
            if (factoryType == null) return;

            var createMethod = factoryType.GetMethod("Create",
                BindingFlags.Public | BindingFlags.Instance);
            if (createMethod != null)
            {
                harmony.Patch(createMethod,
                    postfix: new HarmonyMethod(typeof(WarehouseVisualPatch)
                        .GetMethod(nameof(StorageCreatePostfix))));
            }
        }

        // Harmony postfix: attach WarehouseTinter to Warehouse building GameObjects.
        // The postfix returns void and doesn't need to return __result.

        public static void StorageCreatePostfix(object __0, EntityMb __result)
        {
            // __0 is the factory method's first argument. Anything that isn't an IStaticEntity
            // with the Warehouse prototype ID is left alone, and the component is added at most
            // once per GameObject. All exceptions are swallowed so view creation continues.
            if (__0 == null || __result == null) return;
            try
            {
                var entity = __0 as Mafi.Core.Entities.Static.IStaticEntity;
                if (entity == null || entity.Prototype.Id != WarehouseData.WarehouseId) return;
                var go = __result.gameObject;
                if (go == null) return;
                if (go.GetComponent<WarehouseTinter>() == null)
                    go.AddComponent<WarehouseTinter>();
            }
            catch (Exception) { }
        }

        // Harmony prefix for icon lookup.
        // Returns false to use cached result; true to run original.

        public static bool TryGetIcon(AssetsDb assetsDb, ref Sprite result)
        {
            if (s_tinting) return true; // let engine's own icon load work

            if (s_iconSprite != null)
            {
                result = s_iconSprite;
                return false;
            }

            if (s_triedCreating) return true;
            s_triedCreating = true;

            try
            {
                // Get Storage Unit icon using the ProtosDb captured during Mod loading.
                string iconPath = null;
                if (s_protosDb != null)
                {
                    // If GetOrThrow fails, the catch returns true to run the original; if
                    // reflection finds no Graphics field or IconPath property, the empty-path
                    // check does the same.
                    var storageProto = s_protosDb.GetOrThrow<LayoutEntityProto>(
                        Mafi.Base.Ids.Buildings.StorageUnit);
                    var graphicsField = typeof(LayoutEntityProto)
                        .GetField("Graphics", BindingFlags.Public | BindingFlags.Instance);
                    if (graphicsField != null)
                    {
                        var g = graphicsField.GetValue(storageProto);
                        if (g != null)
                        {
                            var pathProp = g.GetType().GetProperty("IconPath",
                                BindingFlags.Public | BindingFlags.Instance);
                            if (pathProp != null)
                                iconPath = pathProp.GetValue(g) as string;
                        }
                    }
                }
                if (string.IsNullOrEmpty(iconPath)) return true;

                // Load using the game's own icon cache
                s_tinting = true;
                var src = assetsDb.GetSharedSprite(iconPath);
                // Reset right after the call; if the call throws, the catch resets it instead.
                s_tinting = false;
                if (src == null || src.texture == null) return true;

                var tex = src.texture;

                // Use RenderTexture to read pixels
                var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0);
                Graphics.Blit(tex, rt);
                var prev = RenderTexture.active;
                RenderTexture.active = rt;
                var copy = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
                copy.ReadPixels(new UnityEngine.Rect(0, 0, tex.width, tex.height), 0, 0);
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                var pixels = copy.GetPixels();

                for (int i = 0; i < pixels.Length; i++)
                {
                    var c = pixels[i];
                    if (c.a < 0.01f) continue;

                    // Same recolour as WarehouseTinter.TintTexture: lum 0.6 gives (0.47, 0.30,
                    // 0.16), while pixels with lum at most 0.08 or alpha under 0.01 keep their
                    // colour.
                    float lum = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
                    // Middle/bright surfaces → orange
                    if (lum > 0.5f)
                    {
                        pixels[i] = new UnityEngine.Color(
                            lum * 0.7f + 0.05f,
                            lum * 0.45f + 0.03f,
                            lum * 0.25f + 0.01f, c.a);
                    }
                    // Dark lines → slightly dark gray
                    else if (lum > 0.08f)
                    {
                        pixels[i] = new UnityEngine.Color(
                            lum * 0.6f, lum * 0.6f, lum * 0.65f, c.a);
                    }
                }

                copy.SetPixels(pixels);
                copy.Apply();
                // Both the texture and the sprite are kept across scene loads, because
                // s_iconSprite keeps returning them for the rest of the session.
                UnityEngine.Object.DontDestroyOnLoad(copy);

                // The sprite spans the whole texture with a centred pivot.
                s_iconSprite = UnityEngine.Sprite.Create(
                    copy,
                    new UnityEngine.Rect(0, 0, copy.width, copy.height),
                    new UnityEngine.Vector2(0.5f, 0.5f));
                UnityEngine.Object.DontDestroyOnLoad(s_iconSprite);

                result = s_iconSprite;
                return false; // return cached — avoids rebuild
            }
            catch (Exception)
            {
                s_tinting = false;
                return true; // fall back to original
            }
        }
    }
}
