using System.IO;
using GameplayPP;
using UnityEngine;
using Xunit;

namespace GameplayPP.Tests
{
    public class GlbLoaderTests
    {
        private static string AssetPath(string name) =>
            Path.Combine(Path.GetDirectoryName(typeof(GlbLoader).Assembly.Location), "Assets", name);

        [Fact]
        public void Load_builds_a_model_with_a_mesh_from_the_placeholder_glb()
        {
            GameObject model = GlbLoader.Load(AssetPath("Steam_heater.glb"));

            Assert.NotNull(model);
            MeshFilter filter = Assert.Single(model.GetComponentsInChildren<MeshFilter>());
            Assert.Equal(3, filter.sharedMesh.vertexCount);
            Assert.Equal(3, filter.sharedMesh.triangles.Length);
            Assert.NotNull(filter.GetComponent<MeshRenderer>().sharedMaterial);
        }

        [Fact]
        public void LoadFromBytes_rejects_data_without_the_glb_magic()
        {
            Assert.Null(GlbLoader.LoadFromBytes(new byte[16]));
            Assert.Null(GlbLoader.Load(AssetPath("missing.glb")));
        }
    }
}
