using Mafi.Collections.ReadonlyCollections;
using UnityEngine;

namespace GameplayPP
{
    /// <summary>
    /// A MonoBehaviour attached to a BridgePortHost entity GO.
    /// Replaces the vertex-color materials on the meshes
    /// with a Standard shader material carrying HUBTexture.png,
    /// while skipping the entity icon and the serial text overlay ("sign").
    /// </summary>
    public class BridgePortHostTexturer : MonoBehaviour
    {
        private bool _done;
        private int _skipFrames;
        // The materials made for this host's renderers, destroyed with it.
        private readonly System.Collections.Generic.List<Material> _materials = new System.Collections.Generic.List<Material>();
        private static Shader s_standardShader;
        private static bool s_shaderTried;

        private void LateUpdate()
        {
            if (_done) return;

            if (_skipFrames > 0) { _skipFrames--; return; }
            // The first attempt runs at once, then every 16th LateUpdate: frames 0, 16, 32.
            _skipFrames = 15; // retry every 15 frames until it sticks

            Texture2D hostTex = BridgePortHostVisualPatch.GetTexture();
            // A missing texture or shader stops all retries for this object.
            if (hostTex == null) { _done = true; return; }

            // Cache the shader — only needs to be looked up once.
            if (!s_shaderTried)
            {
                s_shaderTried = true;
                s_standardShader = Shader.Find("Standard");
            }
            Shader standard = s_standardShader;
            if (standard == null) { _done = true; return; }

            var renderers = GetComponentsInChildren<Renderer>(true);

            bool anyReplaced = false;
            foreach (var r in renderers)
            {
                // Skip the billboard ("EntityIcon") and serial text ("sign").
                if (r.gameObject.name == "EntityIcon") continue;
                if (r.gameObject.name == "sign") continue;

                // Use sharedMaterial to avoid allocating per-renderer Material copies
                // during the comparison step. Only create a new Material when the
                // renderer uses the vertex-color shader we want to replace.
                string shaderName = r.sharedMaterial?.shader?.name ?? "";
                if (shaderName != "Custom/VertexColor") continue;

                var mat = new Material(standard);
                mat.mainTexture = hostTex;
                DontDestroyOnLoad(mat);
                _materials.Add(mat);
                r.material = mat;
                anyReplaced = true;
            }

            // If no renderer used the vertex-color shader, possibly because the meshes are not
            // there yet, it keeps retrying with no limit.
            if (anyReplaced) _done = true;
        }

        private void OnDestroy()
        {
            foreach (var mat in _materials) Destroy(mat);
        }
    }
}
