/*
 * Intercepts the game's shared-sprite lookup so that a fixed set of mod icon paths resolve to
 * sprites built here instead of by the game's own lookup. GetSharedSpritePrefix matches each
 * requested path against known strings. Eight of them load image files from the Assets folder
 * under the root given to SetModPath. Three copy a game sprite's pixels and recolor them, and five
 * are handed to other visual patch classes. Built sprites are cached in static fields and survive
 * scene loads; Apply must run before any of this takes effect.
 */
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Mafi.Unity;
using UnityEngine;

namespace GameplayPP
{
  /// <summary>
  /// Patches AssetsDb.GetSharedSprite to serve custom building icons:
  /// 1. Icons loaded from image files in the mod's Assets folder (Mori reactor, HeaterGen, Parking HQ, etc.).
  /// 2. Recolored copies of game sprites for the pipe sorter, gas/liquid sorter and mixed fluid pipe.
  /// 3. Icons provided by the warehouse, molten storage and excavator parking visual patches.
  /// </summary>
  public static class BuildingIconPatch
  {
    /// <summary>
    /// Virtual asset paths used as lookup keys, matched by exact string equality in the prefix; the
    /// file each one loads from disk is named separately there.
    /// </summary>
    public const string MoriIconPath = "GameplayPP/Icons/MoriPP.png";
    public const string HeaterGenIconPath = "GameplayPP/Icons/HeaterGen.png";
    public const string PipeSorterIconPath = "GameplayPP/Icons/PipeSorter.png";
    public const string ParkingHQIconPath = "GameplayPP/Icons/ParkingHQ.png";
    public const string HeliportHQIconPath = "GameplayPP/Icons/HeliHQ.png";
    public const string PipeBalancer4WayIconPath = "GameplayPP/Icons/PipeBalancer4Way.png";
    public const string PipeBalancer8WayIconPath = "GameplayPP/Icons/PipeBalancer8Way.png";
    public const string HubIconPath = "GameplayPP/Icons/HubIcon.png";
    public const string SteamHeaterIconPath = "GameplayPP/Icons/SteamHeater.png";
    public const string GasLiquidSorterIconPath = "GameplayPP/Icons/GasLiquidSorter.png";

    /// <summary>
    /// Null or empty until SetModPath runs; while it is, every file-backed icon falls through to
    /// the game's own lookup.
    /// </summary>
    private static string? s_modRootPath;
    private static Sprite? s_moriSprite;
    private static Sprite? s_heaterSprite;
    private static Sprite? s_parkingHQSprite;
    private static Sprite? s_heliportHQSprite;
    private static Sprite? s_hubSprite;
    private static Sprite? s_pipeSorterSprite;
    /// <summary>
    /// Set before the first build attempt, so a build that fails or finds no base sprite is never
    /// tried again.
    /// </summary>
    private static bool s_pipeSorterTried;
    /// <summary>
    /// True only while the game is asked for the base sprite, so the nested call into this same
    /// prefix returns true instead of recursing.
    /// </summary>
    private static bool s_pipeSorterTinting;
    private static Sprite? s_mixedFluidPipeSprite;
    private static bool s_mixedFluidPipeTried;
    private static bool s_mixedFluidPipeTinting;
    private static Sprite? s_pipeBalancer4WaySprite;
    private static Sprite? s_pipeBalancer8WaySprite;
    private static Sprite? s_steamHeaterSprite;
    private static Sprite? s_gasLiquidSorterSprite;
    private static bool s_gasLiquidSorterTried;
    private static bool s_gasLiquidSorterTinting;

    /// <summary>
    /// Holds the first AssetsDb instance that reaches the prefix; null until any shared sprite has
    /// been requested.
    /// </summary>
    public static AssetsDb? CachedAssetsDb { get; private set; }

    public static void SetModPath(string rootPath) => s_modRootPath = rootPath;

    public static void Apply(Harmony harmony)
    {
      // If no public instance method of this name is found, nothing is patched and every path is
      // served by the game unchanged.
      var getSharedMethod = typeof(AssetsDb).GetMethod(
        nameof(AssetsDb.GetSharedSprite),
        BindingFlags.Public | BindingFlags.Instance);

      if (getSharedMethod is not null)
      {
        harmony.Patch(
          original: getSharedMethod,
          prefix: new HarmonyMethod(typeof(BuildingIconPatch).GetMethod(
            nameof(GetSharedSpritePrefix), BindingFlags.Static | BindingFlags.Public)));
      }
    }

    // Tint for mixed fluid pipe: dark low-saturation pixels become crimson, brighter ones near-black.
    public static void TintPipePixels(Color[] pixels)
    {
      for (int i = 0; i < pixels.Length; i++)
      {
        Color px = pixels[i];
        // Fully transparent pixels are skipped so the icon's outline and background stay
        // untouched.
        if (px.a < 0.01f) continue;

        // Weighted luminance: a neutral grey (g, g, g) gives lum = g, since the weights sum to 1.
        float lum = px.r * 0.3f + px.g * 0.59f + px.b * 0.11f;
        if (lum < 0.01f) continue; // near-black outline — leave as-is

        // The 0.001 floor keeps the divisor above zero for pure black pixels.
        float max = Mathf.Max(px.r, Mathf.Max(px.g, Mathf.Max(px.b, 0.001f)));
        float min = Mathf.Min(px.r, Mathf.Min(px.g, px.b));
        float sat = 1f - (min / max);
        if (sat > 0.3f) continue; // saturated → leave as-is

        // Example: grey (0.2, 0.2, 0.2) has lum 0.2 and sat 0, so it becomes red 0.2 × 2.5 + 0.45
        // = 0.95 with green and blue at 0.02.
        if (lum < 0.25f)
          pixels[i] = new Color(Mathf.Clamp01(lum * 2.5f + 0.45f), 0.02f, 0.02f, px.a);
        else
        {
          // Example: grey 0.5 gives v = 0.04, so lighter greys turn almost black.
          float v = lum * 0.08f;
          pixels[i] = new Color(v, v, v, px.a);
        }
      }
    }

    // Tint for gas/liquid sorter: dark grey, preserving lum so the shape stays readable.
    public static void TintGasLiquidPixels(Color[] pixels)
    {
      for (int i = 0; i < pixels.Length; i++)
      {
        Color px = pixels[i];
        if (px.a < 0.01f) continue;
        float lum = px.r * 0.3f + px.g * 0.59f + px.b * 0.11f;
        // Maps lum 0 to 0.06 and lum 1 to 0.51; lum 0.5 gives 0.285, so all visible pixels land in
        // a narrow dark-grey band while keeping their relative brightness.
        float v = lum * 0.45f + 0.06f;
        pixels[i] = new Color(v, v, v, px.a);
      }
    }

    /// <summary>
    /// Harmony prefix: returning false skips the game's method and hands back __result, while
    /// returning true lets the game's method run and produce its own result.
    /// </summary>
    public static bool GetSharedSpritePrefix(
      AssetsDb __instance,
      string spriteAssetPath,
      ref Sprite? __result)
    {
      // Only the first instance is kept; later calls from other instances do not replace it.
      if (CachedAssetsDb is null) CachedAssetsDb = __instance;

      if (spriteAssetPath == MoriIconPath)
        return TryReturnIcon(ref __result, ref s_moriSprite, "Mori++.png");

      if (spriteAssetPath == HeaterGenIconPath)
        return TryReturnIcon(ref __result, ref s_heaterSprite, "HeaterGenICON.png");

      if (spriteAssetPath == ParkingHQIconPath)
        return TryReturnIcon(ref __result, ref s_parkingHQSprite, "ParkingHQICON.png");

      if (spriteAssetPath == HeliportHQIconPath)
        return TryReturnIcon(ref __result, ref s_heliportHQSprite, "HeliHQ.png");

      if (spriteAssetPath == HubIconPath)
        return TryReturnIcon(ref __result, ref s_hubSprite, "HubIcon.png");

      if (spriteAssetPath == PipeSorterIconPath)
        return TryReturnTintedIcon(__instance, ref __result);

      if (spriteAssetPath == GasLiquidSorterIconPath)
        return TryReturnGasLiquidSorterIcon(__instance, ref __result);

      if (spriteAssetPath == SteamHeaterIconPath)
        return TryReturnIcon(ref __result, ref s_steamHeaterSprite, "Steam Heater icon.png");

      // This key is a literal path, not one of the constants above.
      if (spriteAssetPath == "GameplayPP/MixedFluidPipe_icon")
        return TryReturnMixedFluidPipeIcon(__instance, ref __result);

      if (spriteAssetPath == PipeBalancer4WayIconPath)
        return TryReturnIcon(ref __result, ref s_pipeBalancer4WaySprite, "1x1Pipe.png");

      if (spriteAssetPath == PipeBalancer8WayIconPath)
        return TryReturnIcon(ref __result, ref s_pipeBalancer8WaySprite, "8x8Pipe.png");

      // For these five paths, the other patch class's return value decides whether the game's
      // method still runs.
      if (spriteAssetPath == "GameplayPP/Icons/Warehouse.png")
        return WarehouseVisualPatch.TryGetIcon(__instance, ref __result);

      if (spriteAssetPath == "GameplayPP/Icons/WarehouseFluid.png")
        return WarehouseFluidVisualPatch.TryGetIcon(__instance, ref __result);

      if (spriteAssetPath == "GameplayPP/Icons/WarehouseLoose.png")
        return WarehouseLooseVisualPatch.TryGetIcon(__instance, ref __result);

      if (spriteAssetPath == "GameplayPP/Icons/MoltenStorage.png")
        return MoltenStorageVisualPatch.TryGetIcon(__instance, ref __result);

      if (spriteAssetPath == "GameplayPP/Icons/ExcavatorParking.png")
        return ExcavatorParkingVisualPatch.TryGetIcon(__instance, ref __result);

      // Unmatched paths always go to the game's own lookup.
      return true;
    }

    private static bool TryReturnTintedIcon(AssetsDb assetsDb, ref Sprite? result)
    {
      // Order matters: the recursion guard comes first, then the cached sprite, then the
      // one-attempt flag.
      if (s_pipeSorterTinting) return true;
      if (s_pipeSorterSprite != null) { result = s_pipeSorterSprite; return false; }
      if (s_pipeSorterTried) return true;
      s_pipeSorterTried = true;

      try
      {
        // Set flag before calling GetSharedSprite so the recursive prefix call falls through.
        s_pipeSorterTinting = true;
        // This nested call re-enters this prefix, which sees the tinting flag, returns true and
        // lets the game load the base sprite.
        Sprite? baseSprite = assetsDb.GetSharedSprite(
          "Assets/Unity/Generated/Icons/LayoutEntity/Zipper_IoPortShape_Pipe.png");
        s_pipeSorterTinting = false;

        // No base sprite means the game's own lookup answers this request, and because the tried
        // flag is already set, no tinted copy is built later.
        if (baseSprite == null || baseSprite.texture == null) return true;

        Texture2D base2d = baseSprite.texture;
        // Copying through a render target lets the pixels be read back even when the source
        // texture is not marked readable on the CPU side.
        RenderTexture rt = RenderTexture.GetTemporary(base2d.width, base2d.height, 0, RenderTextureFormat.ARGB32);
        Graphics.Blit(base2d, rt);
        // The previous active render target is restored after the read so other rendering is not
        // left pointing at the temporary one.
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        Texture2D tinted = new Texture2D(base2d.width, base2d.height, TextureFormat.RGBA32, false);
        tinted.ReadPixels(new Rect(0f, 0f, base2d.width, base2d.height), 0, 0);
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);

        // Recolor grey mid-tone pixels → orange. Preserve luminance/brightness.
        Color[] pixels = tinted.GetPixels();
        for (int i = 0; i < pixels.Length; i++)
        {
          Color px = pixels[i];
          if (px.a < 0.01f) continue;
          float lum = px.r * 0.3f + px.g * 0.59f + px.b * 0.11f;
          if (lum < 0.04f) continue; // near-black outline pixels — leave as-is
          float max = Mathf.Max(px.r, Mathf.Max(px.g, Mathf.Max(px.b, 0.001f)));
          float min = Mathf.Min(px.r, Mathf.Min(px.g, px.b));
          float sat = 1f - (min / max);
          // Example: grey 0.4 becomes (0.52, 0.2, 0.032), an orange; pixels that are too dark, too
          // light or already colored keep their color.
          if (lum > 0.15f && lum < 0.7f && sat < 0.25f)
            pixels[i] = new Color(Mathf.Clamp01(lum * 1.1f + 0.08f), Mathf.Clamp01(lum * 0.45f + 0.02f), Mathf.Clamp01(lum * 0.08f), px.a);
        }
        tinted.SetPixels(pixels);
        tinted.Apply();

        // Both texture and sprite are kept across scene loads, since they are cached in static
        // fields for the rest of the session.
        UnityEngine.Object.DontDestroyOnLoad(tinted);
        s_pipeSorterSprite = Sprite.Create(tinted,
          new Rect(0f, 0f, tinted.width, tinted.height),
          new Vector2(0.5f, 0.5f));
        UnityEngine.Object.DontDestroyOnLoad(s_pipeSorterSprite);

        result = s_pipeSorterSprite;
        return false;
      }
      catch (Exception)
      {
        // Any exception clears the recursion guard, leaves the tried flag set and lets the game
        // serve the request.
        s_pipeSorterTinting = false;
        return true;
      }
    }

    /// <summary>
    /// Follows the same guard, build and cache steps as the pipe sorter icon, using a conveyor
    /// sorter sprite as the base and TintGasLiquidPixels as the recolor.
    /// </summary>
    private static bool TryReturnGasLiquidSorterIcon(AssetsDb assetsDb, ref Sprite? result)
    {
      if (s_gasLiquidSorterTinting) return true;
      if (s_gasLiquidSorterSprite != null) { result = s_gasLiquidSorterSprite; return false; }
      if (s_gasLiquidSorterTried) return true;
      s_gasLiquidSorterTried = true;

      try
      {
        s_gasLiquidSorterTinting = true;
        Sprite? baseSprite = assetsDb.GetSharedSprite("Assets/Unity/Generated/Icons/LayoutEntity/FlatConveyorSorter.png");
        s_gasLiquidSorterTinting = false;

        if (baseSprite == null || baseSprite.texture == null) return true;

        Texture2D base2d = baseSprite.texture;
        RenderTexture rt = RenderTexture.GetTemporary(base2d.width, base2d.height, 0, RenderTextureFormat.ARGB32);
        Graphics.Blit(base2d, rt);
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        Texture2D tinted = new Texture2D(base2d.width, base2d.height, TextureFormat.RGBA32, false);
        tinted.ReadPixels(new Rect(0f, 0f, base2d.width, base2d.height), 0, 0);
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);

        Color[] pixels = tinted.GetPixels();
        TintGasLiquidPixels(pixels);
        tinted.SetPixels(pixels);
        tinted.Apply();

        UnityEngine.Object.DontDestroyOnLoad(tinted);
        s_gasLiquidSorterSprite = Sprite.Create(tinted,
          new Rect(0f, 0f, tinted.width, tinted.height),
          new Vector2(0.5f, 0.5f));
        UnityEngine.Object.DontDestroyOnLoad(s_gasLiquidSorterSprite);

        result = s_gasLiquidSorterSprite;
        return false;
      }
      catch (Exception)
      {
        s_gasLiquidSorterTinting = false;
        return true;
      }
    }

    private static bool TryReturnMixedFluidPipeIcon(AssetsDb assetsDb, ref Sprite? result)
    {
      if (s_mixedFluidPipeTinting) return true;
      if (s_mixedFluidPipeSprite != null) { result = s_mixedFluidPipeSprite; return false; }
      if (s_mixedFluidPipeTried) return true;
      s_mixedFluidPipeTried = true;

      // An empty base path ends the attempt for good, since the tried flag is already set.
      var iconPath = MixedFluidPipeData.GetT4IconPath();
      if (string.IsNullOrEmpty(iconPath)) return true;

      try
      {
        s_mixedFluidPipeTinting = true;
        Sprite? baseSprite = assetsDb.GetSharedSprite(iconPath);
        s_mixedFluidPipeTinting = false;

        if (baseSprite == null || baseSprite.texture == null) return true;

        Texture2D base2d = baseSprite.texture;
        RenderTexture rt = RenderTexture.GetTemporary(base2d.width, base2d.height, 0, RenderTextureFormat.ARGB32);
        Graphics.Blit(base2d, rt);
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        Texture2D tinted = new Texture2D(base2d.width, base2d.height, TextureFormat.RGBA32, false);
        tinted.ReadPixels(new Rect(0f, 0f, base2d.width, base2d.height), 0, 0);
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);

        Color[] pixels = tinted.GetPixels();
        TintPipePixels(pixels);
        tinted.SetPixels(pixels);
        tinted.Apply();

        UnityEngine.Object.DontDestroyOnLoad(tinted);
        s_mixedFluidPipeSprite = Sprite.Create(tinted,
          new Rect(0f, 0f, tinted.width, tinted.height),
          new Vector2(0.5f, 0.5f));
        UnityEngine.Object.DontDestroyOnLoad(s_mixedFluidPipeSprite);

        result = s_mixedFluidPipeSprite;
        return false;
      }
      catch (Exception)
      {
        s_mixedFluidPipeTinting = false;
        return true;
      }
    }

    private static bool TryReturnIcon(
      ref Sprite? result,
      ref Sprite? cached,
      string fileName)
    {
      // File-backed icons have no tried flag, so a missing root or file is checked again on every
      // request until loading succeeds.
      if (cached != null) { result = cached; return false; }
      if (string.IsNullOrEmpty(s_modRootPath)) return true;

      string path = Path.Combine(s_modRootPath, "Assets", fileName);
      if (!File.Exists(path)) return true;

      // The 2×2 size is a placeholder; LoadImage resizes the texture to the image's own
      // dimensions.
      var texture = new Texture2D(2, 2);
      ImageConversion.LoadImage(texture, File.ReadAllBytes(path));
      UnityEngine.Object.DontDestroyOnLoad(texture);

      // Pivot (0.5, 0.5) centers the sprite on the full image rectangle.
      cached = Sprite.Create(texture,
        new Rect(0, 0, texture.width, texture.height),
        new Vector2(0.5f, 0.5f));
      UnityEngine.Object.DontDestroyOnLoad(cached);

      result = cached;
      return false;
    }
  }

}
