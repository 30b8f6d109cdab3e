/*
 * Gives the fluid warehouse its own look on a reused vanilla model. Apply uses reflection to find
 * the game's storage visual factory by name and attaches StorageCreatePostfix to its Create
 * method. When the created entity's prototype ID is WarehouseFluidData.WarehouseFluidId, the
 * postfix adds a WarehouseFluidTinter to the new object. TryGetIcon separately builds a blue copy
 * of the vanilla storage unit icon once, using the ProtosDb stored by SetProtosDb, and then serves
 * it from a static field.
 */
using System;
using System.Reflection;
using Mafi;
using Mafi.Base;
using Mafi.Core;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Prototypes;
using Mafi.Unity;
using Mafi.Unity.Entities;
using Mafi.Unity.Entities.Static;
using HarmonyLib;
using UnityEngine;

namespace GameplayPP;

public static class WarehouseFluidVisualPatch
{
    public const string IconPath = "GameplayPP/Icons/WarehouseFluid.png";

    /// <summary>
    /// Once built, the sprite is returned on every later call. s_triedCreating limits building to a
    /// single attempt, whether it succeeds or not.
    /// </summary>
    private static Sprite? s_iconSprite;
    private static bool s_triedCreating;
    private static bool s_tinting; // re-entrancy guard for GetSharedSprite
    private static ProtosDb? s_protosDb;

    public static void SetProtosDb(ProtosDb protosDb)
    {
        s_protosDb = protosDb;
    }

    /// <summary>
    /// Shifts visible pixels towards blue by luminance so the building looks
    /// distinctive even though we reuse the vanilla Unit T4 model.
    /// Very dark and fully transparent pixels are left as they are.
    /// Used by TryGetIcon (icon) and WarehouseFluidTinter (renders).
    /// </summary>
    public static void TintBluePixels(Color[] pixels)
    {
        for (int i = 0; i < pixels.Length; i++)
        {
            Color p = pixels[i];
            if (p.a < 0.01f)
            {
                continue;
            }

            // The weights are the Rec. 601 luma weights. Opaque white gives lum 1.0 and becomes
            // (0.21, 0.43, 0.81). A pixel with lum 0.3 takes the second branch and becomes (0.15,
            // 0.165, 0.21). At lum 0.08 or below the colour is kept, and alpha is always carried
            // over unchanged.
            float lum = p.r * 0.30f + p.g * 0.59f + p.b * 0.11f;
            if (lum > 0.5f)
            {
                // Bright pixel -> solid deep blue.
                pixels[i] = new Color(lum * 0.20f + 0.01f, lum * 0.40f + 0.03f, lum * 0.75f + 0.06f, p.a);
            }
            else if (lum > 0.08f)
            {
                // Dark pixel (metal surfaces) -> blue-grey tint.
                pixels[i] = new Color(lum * 0.50f, lum * 0.55f, lum * 0.70f, p.a);
            }
        }
    }

    public static void Apply(Harmony harmony)
    {
        // If this type, or a public instance Create method on it, is not found, nothing is patched
        // and buildings keep their vanilla textures.
        Type? factoryType = typeof(EntityMb).Assembly.GetType("Mafi.Unity.Entities.Static.StorageMbFactory");
        if (factoryType == null)
        {
            return;
        }

        MethodInfo? method = factoryType.GetMethod("Create", BindingFlags.Public | BindingFlags.Instance);
        if (method != null)
        {
            // The postfix is looked up by name, so it must stay public and static. It must also
            // keep Harmony's parameter names: __0 for Create's first argument and __result for its
            // return value.
            harmony.Patch(method, postfix: new HarmonyMethod(typeof(WarehouseFluidVisualPatch).GetMethod(nameof(StorageCreatePostfix))));
        }
    }

    public static void StorageCreatePostfix(object __0, EntityMb __result)
    {
        if (__0 == null || __result == null)
        {
            return;
        }

        try
        {
            // The postfix runs for every storage visual the factory creates, so this check is what
            // limits the tinter to this building.
            if (__0 is not IStaticEntity entity || entity.Prototype.Id != WarehouseFluidData.WarehouseFluidId)
            {
                return;
            }

            GameObject? go = __result.gameObject;
            if (go == null)
            {
                return;
            }

            // Prevents a second tinter on the same object. WarehouseLooseVisualPatch hooks the
            // same method but adds only its own tinter type.
            if (go.GetComponent<WarehouseFluidTinter>() == null)
            {
                go.AddComponent<WarehouseFluidTinter>();
            }
        }
        catch (Exception)
        {
            // Swallow — never crash the game.
        }
    }

    /// <summary>
    /// On success it returns false and puts the tinted sprite in result. In every other case it
    /// returns true and leaves result untouched.
    /// </summary>
    public static bool TryGetIcon(AssetsDb assetsDb, ref Sprite? result)
    {
        // Re-entrancy guard while GetSharedSprite is running.
        if (s_tinting)
        {
            // The flag is set only around GetSharedSprite below, so a nested call made while that
            // runs returns here at once.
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

        // Set before any work, so a failed attempt is not retried; every later call returns true
        // at the check above.
        s_triedCreating = true;

        try
        {
            // Read the icon path of the vanilla storage unit.
            string iconPath = null!;
            // SetProtosDb must run before the first call. Without a database iconPath stays null,
            // and because the attempt flag is already set, the icon is never built.
            if (s_protosDb != null)
            {
                LayoutEntityProto storageProto = s_protosDb.GetOrThrow<LayoutEntityProto>(Ids.Buildings.StorageUnit);
                // The vanilla icon path is read through reflection: the public Graphics field of
                // the storage unit prototype, then its public IconPath property. If any step is
                // missing, iconPath stays null.
                FieldInfo? gfxField = typeof(LayoutEntityProto).GetField("Graphics", BindingFlags.Public | BindingFlags.Instance);
                if (gfxField != null)
                {
                    object? gfx = gfxField.GetValue(storageProto);
                    if (gfx != null)
                    {
                        PropertyInfo? iconProp = gfx.GetType().GetProperty("IconPath", BindingFlags.Public | BindingFlags.Instance);
                        if (iconProp != null)
                        {
                            iconPath = iconProp.GetValue(gfx) as string;
                        }
                    }
                }
            }

            if (string.IsNullOrEmpty(iconPath))
            {
                return true;
            }

            s_tinting = true;
            Sprite? graySprite = assetsDb.GetSharedSprite(iconPath);
            s_tinting = false;

            if (graySprite == null || graySprite.texture == null)
            {
                return true;
            }

            Texture2D gray = graySprite.texture;
            // Blitting into a temporary RenderTexture and reading back with ReadPixels gives a
            // CPU-readable copy of the sprite texture. ReadPixels reads from the active
            // RenderTexture, so the previous one is saved here and restored afterwards.
            RenderTexture rt = RenderTexture.GetTemporary(gray.width, gray.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(gray, rt);
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = rt;

            Texture2D blue = new Texture2D(gray.width, gray.height, TextureFormat.RGBA32, false);
            blue.ReadPixels(new Rect(0, 0, gray.width, gray.height), 0, 0);

            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);

            Color[] pixels = blue.GetPixels();
            TintBluePixels(pixels);
            blue.SetPixels(pixels);
            blue.Apply();

            // The texture and the sprite are kept across scene loads, because s_iconSprite goes on
            // referring to them for the rest of the session.
            UnityEngine.Object.DontDestroyOnLoad(blue);

            s_iconSprite = Sprite.Create(
                blue,
                new Rect(0, 0, blue.width, blue.height),
                new Vector2(0.5f, 0.5f));

            UnityEngine.Object.DontDestroyOnLoad(s_iconSprite);

            result = s_iconSprite;
            return false;
        }
        catch (Exception)
        {
            // Clears the guard in case GetSharedSprite threw while it was set. The attempt flag
            // stays set, so no retry follows.
            s_tinting = false;
            return true;
        }
    }
}
