/*
 * Recolours the textures of this object's child mesh renderers. It tints pixels that are opaque
 * enough, mid-bright and nearly grey toward orange-brown, and leaves all other pixels unchanged.
 * LateUpdate retries the pass on every 31st frame, because renderers or textures may appear later,
 * and it stops once passes stop producing changes. A static cache keyed by source texture instance
 * id is shared by all instances, so each source texture is read back and recoloured at most once
 * while it yields changes. TintPixelsForIcon applies the same per-pixel rule to an array the
 * caller supplies.
 */
using UnityEngine;

namespace GameplayPP;

/// <summary>
/// Tints mid-tone grey pixels of a building's textures toward a rust-orange hue.
/// </summary>
public class PipeSorterTinter : MonoBehaviour
{
    private static readonly System.Collections.Generic.Dictionary<int, Texture2D> s_tintedTextureCache = new();
    /// <summary>
    /// Frames left to wait before the next pass; after each pass it is reset to 30.
    /// </summary>
    private int _skipFrames = 0;
    /// <summary>
    /// Number of passes that tinted at least one new material; at 3 or more the component stops
    /// working.
    /// </summary>
    private int _successCount = 0;
    private int _noChangePasses = 0;

    private void LateUpdate()
    {
        if (_successCount >= 3) return;
        if (_skipFrames > 0) { _skipFrames--; return; }
        _skipFrames = 30;

        if (TintAllRenderers(gameObject))
        {
            _successCount++;
            _noChangePasses = 0;
        }
        else if (_successCount > 0)
        {
            _noChangePasses++;
            // After at least one success, two passes in a row that tint nothing force the stop
            // value.
            if (_noChangePasses >= 2) _successCount = 3;
        }
    }

    public static bool TintAllRenderers(GameObject go)
    {
        bool any = false;
        foreach (var mr in go.GetComponentsInChildren<MeshRenderer>())
        {
            // Unity's materials getter returns this renderer's own material instances, so renaming
            // them and swapping their textures affects only this renderer.
            var mats = mr.materials;
            bool renamed = false;
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] == null) continue;
                // The suffix marks a handled material, so later passes skip it even though its
                // texture is already swapped.
                if (!mats[i].name.Contains("_pstinted") && TintMaterial(mats[i]))
                {
                    mats[i].name += "_pstinted";
                    renamed = true;
                }
            }
            if (renamed) any = true;
        }
        return any;
    }

    private static bool TintMaterial(Material mat)
    {
        var tex = mat.mainTexture as Texture2D;
        if (tex == null) return false;

        int id = tex.GetInstanceID();
        // On a cache hit the tinted texture is reused without a GPU readback. Entries exist only
        // for textures in which some pixel changed.
        if (s_tintedTextureCache.TryGetValue(id, out var cached))
        {
            mat.mainTexture = cached;
            return true;
        }

        // Blitting into a temporary RenderTexture and calling ReadPixels lets the source be copied
        // even when it is not CPU-readable. The previously active target is restored before
        // release.
        var rt = RenderTexture.GetTemporary(tex.width, tex.height);
        Graphics.Blit(tex, rt);
        var prev = RenderTexture.active;
        RenderTexture.active = rt;
        var readable = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
        readable.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);

        var pixels = readable.GetPixels();
        bool changed = false;
        for (int i = 0; i < pixels.Length; i++)
        {
            var c = pixels[i];
            if (c.a < 0.01f) continue;

            // Weighted luminance; for example, grey (0.5, 0.5, 0.5) gives 0.5 and becomes (0.63,
            // 0.245, 0.04).
            float lum = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
            if (lum < 0.04f) continue; // keep near-black

            // The 0.001 floor keeps a pure black pixel from causing a division by zero.
            float max = Mathf.Max(c.r, c.g, c.b, 0.001f);
            float sat = 1f - Mathf.Min(c.r, c.g, c.b) / max;
            // For example, (0.6, 0.5, 0.5) has lum 0.53 and sat 0.17, so it is tinted. (0.8, 0.2,
            // 0.2) has sat 0.75 and is kept.
            if (lum > 0.15f && lum < 0.7f && sat < 0.25f)
            {
                pixels[i] = new Color(
                    Mathf.Clamp01(lum * 1.1f + 0.08f),
                    Mathf.Clamp01(lum * 0.45f + 0.02f),
                    Mathf.Clamp01(lum * 0.08f),
                    c.a);
                changed = true;
            }
        }

        if (changed)
        {
            readable.SetPixels(pixels);
            readable.Apply();
            // The cache holds the new texture and never destroys it, so every material with the
            // same source shares it.
            s_tintedTextureCache[id] = readable;
            mat.mainTexture = readable;
            return true;
        }

        // No cache entry is stored for an unchanged texture, so later calls read it back again.
        Object.Destroy(readable);
        return false;
    }

    public static void TintPixelsForIcon(Color[] pixels)
    {
        for (int i = 0; i < pixels.Length; i++)
        {
            var c = pixels[i];
            if (c.a < 0.01f) continue;
            float lum = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
            if (lum < 0.04f) continue;
            float max = Mathf.Max(c.r, c.g, c.b, 0.001f);
            float sat = 1f - Mathf.Min(c.r, c.g, c.b) / max;
            if (lum > 0.15f && lum < 0.7f && sat < 0.25f)
            {
                pixels[i] = new Color(
                    Mathf.Clamp01(lum * 1.1f + 0.08f),
                    Mathf.Clamp01(lum * 0.45f + 0.02f),
                    Mathf.Clamp01(lum * 0.08f),
                    c.a);
            }
        }
    }
}
