/*
 * Gives the loose warehouse a dark red look on the reused vanilla model. Apply hooks the storage
 * visual factory's Create method, which WarehouseFluidVisualPatch also hooks. StorageCreatePostfix
 * adds a WarehouseLooseTinter only to entities whose prototype ID is
 * WarehouseLooseData.WarehouseLooseId. TryGetIcon builds a recoloured copy of the vanilla storage
 * unit icon once, using the ProtosDb stored by SetProtosDb. TintDarkRedPixels is shared by the
 * icon and the tinter.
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

public static class WarehouseLooseVisualPatch
{
    public const string IconPath = "GameplayPP/Icons/WarehouseLoose.png";

    /// <summary>
    /// Once set, the sprite is handed out for the rest of the session. s_triedCreating ensures
    /// creation is attempted only once.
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
    /// Recolours visible pixels by luminance: bright ones become dark red, darker
    /// ones a neutral grey so the building looks instantly distinctive.
    /// Used by TryGetIcon (icon) and WarehouseLooseTinter (renders).
    /// </summary>
    public static void TintDarkRedPixels(Color[] pixels)
    {
        for (int i = 0; i < pixels.Length; i++)
        {
            Color p = pixels[i];
            if (p.a < 0.01f)
            {
                continue;
            }

            // The weights are the Rec. 601 luma weights. White at lum 1.0 becomes (0.62, 0.14,
            // 0.14), and lum 0.3 becomes (0.18, 0.18, 0.195). Pixels at lum 0.08 or below keep
            // their colour, and alpha is never changed.
            float lum = p.r * 0.30f + p.g * 0.59f + p.b * 0.11f;
            if (lum > 0.5f)
            {
                // Bright pixel -> solid deep red/crimson.
                pixels[i] = new Color(lum * 0.58f + 0.04f, lum * 0.13f + 0.01f, lum * 0.13f + 0.01f, p.a);
            }
            else if (lum > 0.08f)
            {
                // Dark pixel (metal surfaces) -> neutral grey with a slight blue cast.
                float neutral = lum * 0.60f;
                pixels[i] = new Color(neutral, neutral, lum * 0.65f, p.a);
            }
        }
    }

    public static void Apply(Harmony harmony)
    {
        // The postfixes of the two patches coexist because each acts only on its own prototype ID.
        // If the type or method is missing, the textures simply stay vanilla.
        Type? factoryType = typeof(EntityMb).Assembly.GetType("Mafi.Unity.Entities.Static.StorageMbFactory");
        if (factoryType == null)
        {
            return;
        }

        MethodInfo? method = factoryType.GetMethod("Create", BindingFlags.Public | BindingFlags.Instance);
        if (method != null)
        {
            // The postfix is found by name and must stay public and static. Harmony binds __0 to
            // Create's first argument and __result to its return value.
            harmony.Patch(method, postfix: new HarmonyMethod(typeof(WarehouseLooseVisualPatch).GetMethod(nameof(StorageCreatePostfix))));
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
            if (__0 is not IStaticEntity entity || entity.Prototype.Id != WarehouseLooseData.WarehouseLooseId)
            {
                return;
            }

            GameObject? go = __result.gameObject;
            if (go == null)
            {
                return;
            }

            // The check stops a second tinter from being attached if the postfix runs again on the
            // same object.
            if (go.GetComponent<WarehouseLooseTinter>() == null)
            {
                go.AddComponent<WarehouseLooseTinter>();
            }
        }
        catch (Exception)
        {
            // Swallow — never crash the game.
        }
    }

    /// <summary>
    /// Returns false with result holding the red sprite, or true with result unchanged when no
    /// sprite can be supplied.
    /// </summary>
    public static bool TryGetIcon(AssetsDb assetsDb, ref Sprite? result)
    {
        // Re-entrancy guard: it is set only while GetSharedSprite runs, so a call that arrives
        // during it gets true and changes nothing.
        if (s_tinting) return true;
        if (s_iconSprite != null) { result = s_iconSprite; return false; }
        if (s_triedCreating) return true;
        // Set before the attempt, so after any failure every later call returns true from the line
        // above.
        s_triedCreating = true;
        try
        {
            string iconPath = null!;
            // The vanilla path is read via reflection, from the Graphics field and then the
            // IconPath property. SetProtosDb must be called beforehand, otherwise the single
            // attempt ends here with no icon.
            if (s_protosDb != null)
            {
                LayoutEntityProto storageProto = s_protosDb.GetOrThrow<LayoutEntityProto>(Ids.Buildings.StorageUnit);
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

            if (string.IsNullOrEmpty(iconPath)) return true;

            s_tinting = true;
            Sprite? graySprite = assetsDb.GetSharedSprite(iconPath);
            s_tinting = false;

            if (graySprite == null || graySprite.texture == null) return true;

            Texture2D gray = graySprite.texture;
            // ReadPixels copies from the active RenderTexture into the new readable texture, and
            // the previous active one is put back after the copy.
            RenderTexture rt = RenderTexture.GetTemporary(gray.width, gray.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(gray, rt);
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = rt;

            Texture2D red = new Texture2D(gray.width, gray.height, TextureFormat.RGBA32, false);
            red.ReadPixels(new Rect(0, 0, gray.width, gray.height), 0, 0);

            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);

            Color[] pixels = red.GetPixels();
            TintDarkRedPixels(pixels);
            red.SetPixels(pixels);
            red.Apply();

            // The texture and sprite survive scene loads, because the static sprite keeps
            // referencing them.
            UnityEngine.Object.DontDestroyOnLoad(red);

            s_iconSprite = Sprite.Create(red, new Rect(0, 0, red.width, red.height), new Vector2(0.5f, 0.5f));
            UnityEngine.Object.DontDestroyOnLoad(s_iconSprite);
            result = s_iconSprite;
            return false;
        }
        catch (Exception)
        {
            // Resets the guard if GetSharedSprite threw while it was set. The attempt flag is not
            // reset, so no retry follows.
            s_tinting = false;
            return true;
        }
    }
}
