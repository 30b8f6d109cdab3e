using System;
using System.Collections.Generic;
using UnityEngine;

namespace GameplayPP;

/// <summary>
/// MonoBehaviour that tints the main textures of all Renderer sub-objects
/// belonging to this entity blue. Checks every 30 frames until no new
/// materials show up anymore.
/// </summary>
public class WarehouseFluidTinter : MonoBehaviour
{
    private int _skipFrames;
    private int _successCount;
    private int _noChangePasses;

    private void LateUpdate()
    {
        // Work ends after three successful passes, or once two empty passes follow a success.
        if (_successCount >= 3)
        {
            return;
        }

        if (_skipFrames > 0)
        {
            _skipFrames--;
            return;
        }

        // Thirty skipped frames plus this one gives a pass every 31 frames. The first pass runs on
        // the very first LateUpdate because _skipFrames starts at 0.
        _skipFrames = 30; // check ~every 30 frames

        if (TintRenderers(gameObject))
        {
            _successCount++;
            _noChangePasses = 0;
        }
        else if (_successCount > 0)
        {
            // Stopped finding new materials — render is stable, stop checking.
            if (++_noChangePasses >= 2)
            {
                _successCount = 3;
            }
        }
    }

    private void OnDestroy()
    {
        // rend.materials gave each renderer its own copies, the ones marked tinted; they go with
        // the building.
        foreach (Renderer rend in gameObject.GetComponentsInChildren<Renderer>())
        {
            foreach (Material m in rend.sharedMaterials)
            {
                if (m != null && m.name.Contains("_whftinted"))
                {
                    Destroy(m);
                }
            }
        }
    }

    /// <returns>true if at least one new material was tinted in this pass.</returns>
    private static bool TintRenderers(GameObject go)
    {
        bool anyChange = false;
        foreach (Renderer rend in go.GetComponentsInChildren<Renderer>())
        {
            // Icon and sign children keep their own colours.
            if (rend.gameObject.name == "EntityIcon" || rend.gameObject.name == "sign")
            {
                continue;
            }

            Material[] mats = rend.materials;
            bool changed = false;

            for (int i = 0; i < mats.Length; i++)
            {
                // The suffix marks a material as done, so later passes skip it rather than tint it
                // twice.
                if (mats[i] == null || mats[i].name.Contains("_whftinted"))
                {
                    continue;
                }

                TintTexture(mats[i]);
                mats[i].name = mats[i].name + "_whftinted";
                changed = true;
            }

            if (changed)
            {
                anyChange = true;
            }
        }

        return anyChange;
    }

    /// <summary>
    /// Holds one tinted copy per source texture, shared by every fluid warehouse. Entries are never
    /// removed.
    /// </summary>
    private static readonly Dictionary<int, Texture2D> s_cache = new Dictionary<int, Texture2D>();

    private static void TintTexture(Material mat)
    {
        Texture2D src = mat.mainTexture as Texture2D;
        if (src == null)
        {
            return;
        }

        int key = src.GetInstanceID();
        if (s_cache.TryGetValue(key, out Texture2D cached))
        {
            mat.mainTexture = cached;
            return;
        }

        // Blitting into a RenderTexture lets ReadPixels copy a texture that is not CPU-readable.
        // ReadPixels reads whichever RenderTexture is active, hence the swap, which is undone
        // before release.
        RenderTexture rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32);
        Graphics.Blit(src, rt);
        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = rt;

        Texture2D dest = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
        dest.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);

        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(rt);

        Color[] pixels = dest.GetPixels();
        WarehouseFluidVisualPatch.TintBluePixels(pixels);

        dest.SetPixels(pixels);
        dest.Apply();
        s_cache[key] = dest;

        mat.mainTexture = dest;
    }
}
