/*
 * Recolours a building's textures a few times after being attached: bright areas go toward orange
 * and mid-dark areas toward a bluish gray. LateUpdate throttles the passes and decides when to
 * stop. TintRenderers walks the child renderers and marks each processed material with a name
 * suffix. TintTexture builds or reuses a recoloured copy of a material's main texture from a
 * static cache shared by all instances.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GameplayPP
{
    public class WarehouseTinter : MonoBehaviour
    {
        /// <summary>
        /// Keyed by the source texture's instance ID, so every material and tinter sharing a
        /// texture reuses one recoloured copy.
        /// </summary>
        static readonly Dictionary<int, Texture2D> s_cache = new Dictionary<int, Texture2D>();

        int _skipFrames = 0;
        int _successCount = 0;
        int _noChangePasses = 0;

        void LateUpdate()
        {
            if (_successCount >= 3) return;

            if (_skipFrames > 0)
            {
                _skipFrames--;
                return;
            }
            // With 30, the next 30 calls only count down, so a pass runs on every 31st LateUpdate.
            _skipFrames = 30;

            if (TintRenderers(gameObject))
            {
                _successCount++;
                _noChangePasses = 0;
            }
            else
            {
                // Empty passes before the first success don't count; after a success, two empty
                // passes in a row set the count to three and end all scanning.
                if (_successCount > 0)
                {
                    _noChangePasses++;
                    if (_noChangePasses >= 2)
                        _successCount = 3;
                }
            }
        }

        static bool TintRenderers(GameObject go)
        {
            bool tinted = false;
            var renderers = go.GetComponentsInChildren<Renderer>();

            foreach (var renderer in renderers)
            {
                if (renderer.gameObject.name == "EntityIcon")
                    continue;
                if (renderer.gameObject.name == "sign")
                    continue;

                var mats = renderer.materials;
                bool matTinted = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    // The suffix added below makes later passes skip materials already recoloured,
                    // so a pass reports true only when it found new ones.
                    if (mats[i].name.Contains("_whtinted")) continue;
                    TintTexture(mats[i]);
                    mats[i].name = mats[i].name + "_whtinted";
                    matTinted = true;
                }
                if (matTinted)
                    tinted = true;
            }

            return tinted;
        }

        static void TintTexture(Material mat)
        {
            var original = mat.mainTexture as Texture2D;
            if (original == null) return;

            int id = original.GetInstanceID();
            if (s_cache.TryGetValue(id, out var cached))
            {
                mat.mainTexture = cached;
                return;
            }

            // Blitting into a temporary RenderTexture and reading it back gives a CPU-side RGBA32
            // copy; the previously active target is restored before the temporary is released.
            var rt = RenderTexture.GetTemporary(original.width, original.height, 0);
            Graphics.Blit(original, rt);
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var copy = new Texture2D(original.width, original.height, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0, 0, original.width, original.height), 0, 0);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);

            var pixels = copy.GetPixels();
            for (int i = 0; i < pixels.Length; i++)
            {
                var c = pixels[i];
                if (c.a < 0.01f) continue;

                // Weighted luminance: a pixel of lum 0.8 becomes (0.61, 0.39, 0.21) and lum 0.3
                // becomes (0.18, 0.18, 0.195), while lum at most 0.08 or alpha under 0.01 stays
                // unchanged.
                float lum = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
                if (lum > 0.5f)
                {
                    pixels[i] = new Color(
                        lum * 0.7f + 0.05f,
                        lum * 0.45f + 0.03f,
                        lum * 0.25f + 0.01f, c.a);
                }
                else if (lum > 0.08f)
                {
                    pixels[i] = new Color(
                        lum * 0.6f,
                        lum * 0.6f,
                        lum * 0.65f, c.a);
                }
            }

            copy.SetPixels(pixels);
            copy.Apply();
            s_cache[id] = copy;
            mat.mainTexture = copy;
        }
    }
}
