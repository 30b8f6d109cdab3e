/*
 * Recolours a loose warehouse's model by giving each material a dark-red copy of its main texture.
 * LateUpdate runs a pass on the first frame and then every 31st frame. TintRenderers walks the
 * child renderers except the icon and sign objects. TintTexture copies each texture through a
 * RenderTexture, tints it with WarehouseLooseVisualPatch.TintDarkRedPixels and caches the result.
 * A name suffix marks finished materials.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GameplayPP;

public class WarehouseLooseTinter : MonoBehaviour
{
    private int _skipFrames;
    private int _successCount;
    private int _noChangePasses;

    /// <summary>
    /// Checking stops after three passes that tinted something, or after two empty passes in a row
    /// once one pass has succeeded. If no pass ever tints anything, checking goes on indefinitely.
    /// </summary>
    private void LateUpdate()
    {
        if (_successCount >= 3)
        {
            return;
        }

        if (_skipFrames > 0)
        {
            _skipFrames--;
            return;
        }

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

    /// <returns>true if at least one new material was tinted in this pass.</returns>
    private static bool TintRenderers(GameObject go)
    {
        bool anyChange = false;
        foreach (Renderer rend in go.GetComponentsInChildren<Renderer>())
        {
            if (rend.gameObject.name == "EntityIcon" || rend.gameObject.name == "sign")
            {
                continue;
            }

            // Unity's materials property returns this renderer's own instanced copies, so the new
            // texture and name do not reach other objects that share the originals.
            Material[] mats = rend.materials;
            bool changed = false;

            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] == null || mats[i].name.Contains("_whltinted"))
                {
                    continue;
                }

                TintTexture(mats[i]);
                // The suffix is added even when TintTexture found no Texture2D, so such materials
                // are not visited again.
                mats[i].name = mats[i].name + "_whltinted";
                changed = true;
            }

            if (changed)
            {
                anyChange = true;
            }
        }

        return anyChange;
    }

    private static readonly Dictionary<int, Texture2D> s_cache = new Dictionary<int, Texture2D>();

    private static void TintTexture(Material mat)
    {
        Texture2D src = mat.mainTexture as Texture2D;
        if (src == null)
        {
            return;
        }

        // The static cache means all loose warehouses share one tinted copy per original texture.
        // Entries are never removed.
        int key = src.GetInstanceID();
        if (s_cache.TryGetValue(key, out Texture2D cached))
        {
            mat.mainTexture = cached;
            return;
        }

        RenderTexture rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32);
        Graphics.Blit(src, rt);
        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = rt;

        Texture2D dest = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
        dest.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);

        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(rt);

        Color[] pixels = dest.GetPixels();
        WarehouseLooseVisualPatch.TintDarkRedPixels(pixels);

        dest.SetPixels(pixels);
        dest.Apply();
        s_cache[key] = dest;
        mat.mainTexture = dest;
    }
}
