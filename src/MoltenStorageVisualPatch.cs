/*
 * Hooks the game's storage view factory through Harmony so each view built for the molten storage
 * prototype gets a MoltenStorageGlowTinter, and builds a greyed copy of the fluid holding tank's
 * icon for reuse. Apply must run for the component to be attached. SetProtosDb must be called
 * before the first TryGetIcon, or no icon is built. TryGetIcon returns false after setting result
 * and true when it leaves result untouched, and it attempts to build the sprite only once.
 */
using HarmonyLib;
using Mafi.Base;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Prototypes;
using Mafi.Unity;
using Mafi.Unity.Entities;
using Mafi.Unity.Entities.Static;
using System;
using System.Reflection;
using UnityEngine;

namespace GameplayPP;

public static class MoltenStorageVisualPatch
{
    public const string MoltenStorageIconPath = "GameplayPP/Icons/MoltenStorage.png";

    private static Sprite s_iconSprite;
    /// <summary>
    /// Set before the first build attempt, so a failed attempt is never repeated.
    /// </summary>
    private static bool s_triedCreating;
    /// <summary>
    /// Held while the tank's own sprite is fetched; any TryGetIcon call during that fetch returns
    /// true at once and does not start another build.
    /// </summary>
    private static bool s_tinting;
    private static Mafi.Core.Prototypes.ProtosDb s_protosDb;

    public static void Apply(HarmonyLib.Harmony harmony)
    {
        Type storageMbFactory = GameplayReflection.GetTypeOrWarn(
            "Mafi.Unity.Entities.Static.StorageMbFactory, Mafi.Unity",
            "Gameplay++ MoltenStorage visual postfix");
        if (storageMbFactory == null)
        {
            return;
        }

        MethodInfo create = GameplayReflection.GetMethodOrWarn(storageMbFactory,
                                                                "Create",
                                                                BindingFlags.Instance | BindingFlags.Public,
                                                                "Gameplay++ MoltenStorage visual postfix");
        if (create != null)
        {
            harmony.Patch(create,
                          postfix: new HarmonyMethod(typeof(MoltenStorageVisualPatch).GetMethod(nameof(StorageCreatePostfix))));
        }
    }

    /// <summary>
    /// __0 is the first argument passed to Create. Only views of the molten storage prototype are
    /// changed, and the component is added at most once per object.
    /// </summary>
    public static void StorageCreatePostfix(object __0, EntityMb __result)
    {
        if (__0 == null || __result == null) { return; }
        try
        {
            var entity = __0 as IStaticEntity;
            if (entity == null || entity.Prototype.Id != MoltenStorageT2Data.MoltenStorageT2Id)
            {
                return;
            }

            GameObject go = __result.gameObject;
            if (go == null) { return; }
            if (go.GetComponent<MoltenStorageGlowTinter>() == null)
            {
                go.AddComponent<MoltenStorageGlowTinter>();
            }
        }
        catch (Exception)
        {
        }
    }

    public static void SetProtosDb(ProtosDb protosDb)
    {
        s_protosDb = protosDb;
    }

    public static bool TryGetIcon(AssetsDb assetsDb, ref Sprite result)
    {
        if (s_tinting)
        {
            return true;
        }

        if (s_iconSprite != null)
        {
            result = s_iconSprite;
            return false;
        }

        if (s_triedCreating)
        {
            return true;
        }
        s_triedCreating = true;

        try
        {
            string iconPath = null;

            if (s_protosDb != null)
            {
                // GetOrThrow throws when the prototype is missing; the catch below turns that into
                // a plain true.
                var holdingTank = s_protosDb.GetOrThrow<LayoutEntityProto>(Ids.Buildings.StorageFluidT2);
                // Graphics and IconPath are read through reflection; a missing member leaves
                // iconPath null, and no sprite is built.
                var graphics = typeof(LayoutEntityProto).GetField("Graphics", BindingFlags.Instance | BindingFlags.Public)?.GetValue(holdingTank);
                var iconPathProp = graphics?.GetType().GetProperty("IconPath", BindingFlags.Instance | BindingFlags.Public);
                iconPath = iconPathProp?.GetValue(graphics) as string;
            }

            if (string.IsNullOrEmpty(iconPath))
            {
                return true;
            }

            s_tinting = true;
            var original = assetsDb.GetSharedSprite(iconPath);
            s_tinting = false;

            if (original == null || original.texture == null)
            {
                return true;
            }

            var tex = original.texture;
            // Copies the texture through a temporary render target so its pixels can be read back
            // with ReadPixels.
            var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(tex, rt);

            var oldRt = RenderTexture.active;
            RenderTexture.active = rt;

            var readable = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
            readable.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
            // Restores the previously active render target before releasing the temporary one.
            RenderTexture.active = oldRt;
            RenderTexture.ReleaseTemporary(rt);

            var pixels = readable.GetPixels();
            for (int i = 0; i < pixels.Length; i++)
            {
                var p = pixels[i];
                // Nearly transparent pixels are left unchanged.
                if (p.a < 0.01f) { continue; }
                // Weighted luminance is compressed into a dark grey: white gives 1 × 0.42 + 0.06 =
                // 0.48 and black gives 0.06.
                float gray = Mathf.Clamp01((p.r * 0.3f + p.g * 0.59f + p.b * 0.11f) * 0.42f + 0.06f);
                pixels[i] = new Color(gray, gray, gray, p.a);
            }

            readable.SetPixels(pixels);
            readable.Apply();
            // The texture and sprite are kept across scene loads, so the cached s_iconSprite stays
            // valid.
            UnityEngine.Object.DontDestroyOnLoad(readable);

            s_iconSprite = Sprite.Create(readable, new Rect(0, 0, readable.width, readable.height), new Vector2(0.5f, 0.5f));
            UnityEngine.Object.DontDestroyOnLoad(s_iconSprite);

            result = s_iconSprite;
            return false;
        }
        catch (Exception)
        {
            // Clears the guard if the fetch threw; s_triedCreating stays set, so no retry follows.
            s_tinting = false;
            return true;
        }
    }
}
