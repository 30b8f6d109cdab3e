/*
 * Checks that GlbLoader turns GLB data into a Unity model. The shipped placeholder asset must give
 * one mesh of one triangle that has a material. Data without the header magic, or a missing file,
 * must give null. A one-triangle GLB built in memory checks how material factors left out of its
 * JSON are defaulted.
 */
using System.IO;
using System.Text;
using GameplayPP;
using UnityEngine;
using Xunit;

namespace GameplayPP.Tests
{
    public class GlbLoaderTests
    {
        /// <summary>
        /// Test assets are looked up in an Assets folder beside the assembly that holds GlbLoader,
        /// so they must be copied next to the built output.
        /// </summary>
        private static string AssetPath(string name) =>
            Path.Combine(Path.GetDirectoryName(typeof(GlbLoader).Assembly.Location), "Assets", name);

        [Fact]
        public void Load_builds_a_model_with_a_mesh_from_the_placeholder_glb()
        {
            GameObject model = GlbLoader.Load(AssetPath("Steam_heater.glb"));

            Assert.NotNull(model);
            MeshFilter filter = Assert.Single(model.GetComponentsInChildren<MeshFilter>());
            // Three vertices and three triangle indices make exactly one triangle.
            Assert.Equal(3, filter.sharedMesh.vertexCount);
            Assert.Equal(3, filter.sharedMesh.triangles.Length);
            Assert.NotNull(filter.GetComponent<MeshRenderer>().sharedMaterial);
        }

        [Fact]
        public void LoadFromBytes_rejects_data_without_the_glb_magic()
        {
            // A buffer of zeros carries no GLB header, and a missing file is also answered with
            // null rather than an exception.
            Assert.Null(GlbLoader.LoadFromBytes(new byte[16]));
            Assert.Null(GlbLoader.Load(AssetPath("missing.glb")));
        }

        /// <summary>A GLB of one triangle whose material is the JSON given.</summary>
        private static byte[] TriangleGlb(string material)
        {
            string json = "{\"meshes\":[{\"primitives\":[{\"attributes\":{\"POSITION\":0},\"material\":0}]}],"
                + "\"accessors\":[{\"bufferView\":0,\"count\":3}],\"bufferViews\":[{\"byteLength\":36}],\"materials\":[" + material + "]}";
            // The JSON chunk is padded with spaces to a multiple of four bytes, as GLB chunks are
            // 4-byte aligned; a 201-character JSON becomes (201 + 3) / 4 * 4 = 204 bytes.
            byte[] j = Encoding.UTF8.GetBytes(json.PadRight((json.Length + 3) / 4 * 4));
            var glb = new MemoryStream();
            var w = new BinaryWriter(glb);
            // The header holds the magic, version 2 and the total length: the 12-byte header, plus
            // two 8-byte chunk headers, the padded JSON and the 36-byte binary chunk.
            w.Write(0x46546C67); w.Write(2); w.Write(12 + 8 + j.Length + 8 + 36);
            w.Write(j.Length); w.Write(0x4E4F534A); w.Write(j);
            w.Write(36); w.Write(0x004E4942);
            // Nine 4-byte floats fill the 36 bytes that the bufferView and the binary chunk header
            // declare: the three corners of one triangle.
            foreach (float f in new[] { 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f, 0f }) w.Write(f);
            return glb.ToArray();
        }

        [Fact]
        public void A_material_without_metallic_and_roughness_factors_loads_fully_metallic_and_rough_as_gltf_says()
        {
            GameObject model = GlbLoader.LoadFromBytes(TriangleGlb("{\"pbrMetallicRoughness\":{\"baseColorFactor\":[1,1,1,1]}}"), false);

            Material mat = model.GetComponentInChildren<MeshRenderer>().sharedMaterial;
            // glTF defaults both factors to 1 when they are absent, and a roughness of 1 shows as
            // a glossiness of 0.
            Assert.Equal((1f, 0f), (mat.GetFloat("_Metallic"), mat.GetFloat("_Glossiness")));
        }
    }
}
