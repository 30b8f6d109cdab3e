/*
 * Supplies a recoloured copy of the VehiclesDepotT3 icon in place of the normal sprite lookup.
 * SetProtosDb must run before the first TryGetIcon call, which reads the depot's icon path from
 * its proto and loads that sprite through the AssetsDb. It then copies the sprite's pixels,
 * mapping bright pixels to amber and mid-tones to slate. The result is cached in static fields and
 * kept alive across scene loads. Creation is attempted only once, so a failed or too-early attempt
 * leaves every later call on the normal lookup.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Base;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Prototypes;
using Mafi.Unity;
using UnityEngine;

namespace GameplayPP;

public static class ExcavatorParkingVisualPatch
{
    public const string ExcavatorParkingIconPath = "GameplayPP/Icons/ExcavatorParking.png";

    private static Sprite s_iconSprite;
    private static bool s_triedCreating;
    private static bool s_tinting;
    private static ProtosDb s_protosDb;

    public static void SetProtosDb(ProtosDb protosDb)
    {
        s_protosDb = protosDb;
    }

    /// <summary>
    /// Returns a retinted duplicate of the vanilla Garage (VehiclesDepotT3) icon, created once and
    /// cached. Returns true to let the vanilla lookup run when no duplicate could be made.
    /// </summary>
    public static bool TryGetIcon(AssetsDb assetsDb, ref Sprite result)
    {
        // Set only around the GetSharedSprite call below, so any call arriving during that fetch
        // gets the normal lookup instead of recursing.
        if (s_tinting)
            return true;

        if (s_iconSprite != null)
        {
            result = s_iconSprite;
            return false; // suppress vanilla
        }

        if (s_triedCreating)
            return true;

        s_triedCreating = true;

        try
        {
            string iconPath = null;
            if (s_protosDb != null)
            {
                LayoutEntityProto original = s_protosDb.GetOrThrow<LayoutEntityProto>(Ids.Buildings.VehiclesDepotT3);
                // Graphics and IconPath are read by reflection; if either is missing, the icon
                // path stays null and the method gives up.
                FieldInfo graphicsField = typeof(LayoutEntityProto).GetField("Graphics", BindingFlags.Public | BindingFlags.Instance);
                if (graphicsField != null)
                {
                    object graphics = graphicsField.GetValue(original);
                    if (graphics != null)
                    {
                        PropertyInfo p = graphics.GetType().GetProperty("IconPath", BindingFlags.Public | BindingFlags.Instance);
                        if (p != null)
                            iconPath = p.GetValue(graphics) as string;
                    }
                }
            }

            if (string.IsNullOrEmpty(iconPath))
                return true;

            s_tinting = true;
            var vanillaSprite = assetsDb.GetSharedSprite(iconPath, null);
            s_tinting = false;

            if (vanillaSprite == null || vanillaSprite.texture == null)
                return true;

            var srcTex = vanillaSprite.texture;
            // The source texture is copied through a temporary render target so ReadPixels can
            // produce a CPU-readable copy; the previously active target is restored before the
            // temporary is released.
            var rt = RenderTexture.GetTemporary(srcTex.width, srcTex.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(srcTex, rt);
            var oldRt = RenderTexture.active;
            RenderTexture.active = rt;

            var tinted = new Texture2D(srcTex.width, srcTex.height, TextureFormat.RGBA32, false);
            tinted.ReadPixels(new Rect(0, 0, srcTex.width, srcTex.height), 0, 0);
            RenderTexture.active = oldRt;
            RenderTexture.ReleaseTemporary(rt);

            Color[] pixels = tinted.GetPixels();
            for (int i = 0; i < pixels.Length; i++)
            {
                Color c = pixels[i];
                if (c.a < 0.01f)
                    continue;

                // Weighted luminance. Example: lum 0.8 becomes amber (0.61, 0.39, 0.21) and lum
                // 0.3 becomes slate (0.18, 0.18, 0.195); pixels with lum at or below 0.08, and
                // nearly transparent ones, keep their colour.
                float lum = c.r * 0.30f + c.g * 0.59f + c.b * 0.11f;
                if (lum > 0.5f)
                {
                    pixels[i] = new Color(lum * 0.70f + 0.05f, lum * 0.45f + 0.03f, lum * 0.25f + 0.01f, c.a);
                }
                else if (lum > 0.08f)
                {
                    pixels[i] = new Color(lum * 0.60f, lum * 0.60f, lum * 0.65f, c.a);
                }
            }
            tinted.SetPixels(pixels);
            tinted.Apply();
            UnityEngine.Object.DontDestroyOnLoad(tinted);

            s_iconSprite = Sprite.Create(tinted,
                new Rect(0, 0, tinted.width, tinted.height),
                new Vector2(0.5f, 0.5f));
            UnityEngine.Object.DontDestroyOnLoad(s_iconSprite);
            result = s_iconSprite;
            return false; // suppress vanilla
        }
        catch (Exception)
        {
            // Clears the guard in case the exception came from inside GetSharedSprite;
            // s_triedCreating stays set, so no retry follows.
            s_tinting = false;
            return true;
        }
    }
}
