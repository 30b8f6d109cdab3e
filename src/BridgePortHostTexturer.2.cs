using System;
using HarmonyLib;
using Mafi.Base;
using Mafi.Core.Entities.Static;
using Mafi.Unity.Entities;
using UnityEngine;

namespace GameplayPP
{
    /// <summary>
    /// Swaps this host's vertex-colour renderers for Standard-shader materials carrying the mod
    /// texture.
    /// </summary>
    public class BridgePortHostTexturer : MonoBehaviour
    {
        private bool _done;
        private int _skipFrames;
        private static Shader s_standardShader;
        private static bool s_shaderTried;

        private void LateUpdate()
        {
            if (_done) return;
            // Attempts run every 16th LateUpdate, because each attempt sets up 15 skipped frames.
            if (_skipFrames > 0) { _skipFrames--; return; }
            _skipFrames = 15;

            Texture2D tex = BridgePortHostVisualPatch.GetTexture();
            // A missing texture or shader stops this instance for good.
            if (tex == null) { _done = true; return; }

            if (!s_shaderTried)
            {
                s_shaderTried = true;
                s_standardShader = Shader.Find("Standard");
            }
            Shader shader = s_standardShader;
            if (shader == null) { _done = true; return; }

            bool any = false;
            var renderers = this.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                var r = renderers[i];
                // The icon and sign children keep their own materials.
                if (r.gameObject.name == "EntityIcon" || r.gameObject.name == "sign") continue;
                string sh = r.sharedMaterial?.shader?.name ?? "";
                if (sh != "Custom/VertexColor") continue;

                var mat = new Material(shader);
                mat.mainTexture = tex;
                UnityEngine.Object.DontDestroyOnLoad(mat);
                r.material = mat;
                any = true;
            }

            // Retries until at least one renderer has been swapped.
            if (any) _done = true;
        }
    }
}
