/*
 * Builds a Unity GameObject hierarchy from GLB bytes. It reads the header and the JSON and binary
 * chunks, then parses the JSON with the string-scanning SimpleJsonNode. It decodes embedded images
 * into textures, turns each glTF material into a Standard-shader Material, and makes one child
 * GameObject per mesh primitive. Textures are keyed by image index and materials by material
 * index, so a texture or material that fails only leaves a gap that later lookups treat as absent.
 * Geometry is read straight out of the binary chunk at binStart plus bufferView and accessor
 * offsets. It is converted to Unity's left-handed frame by negating Z, swapping triangle winding
 * and flipping V.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace GameplayPP
{
    /// <summary>
    /// Minimal GLB (glTF binary) loader for Unity.
    /// Loads mesh geometry + embedded PNG textures.
    /// No external dependencies — uses built-in SimpleJson parser.
    /// </summary>
    public static class GlbLoader
    {
        /// <summary>
        /// Reads the whole file into memory and hands it to LoadFromBytes; a missing path gives
        /// null before any Unity object is created.
        /// </summary>
        public static GameObject Load(string filePath, bool applyBuildingOverrides = true)
        {
            if (!File.Exists(filePath)) return null;
            byte[] data = File.ReadAllBytes(filePath);
            return LoadFromBytes(data, applyBuildingOverrides);
        }

        /// <summary>
        /// Expects a 12-byte header, then a JSON chunk at offset 12 and, if present, a binary chunk
        /// directly after it. Returns null only for short input or a wrong magic word. Otherwise a
        /// GameObject is always returned, because each texture, material and mesh is built in its
        /// own try block and skipped if it throws.
        /// </summary>
        public static GameObject LoadFromBytes(byte[] data, bool applyBuildingOverrides = true)
        {
            if (data == null || data.Length < 12) return null;

            uint magic = BitConverter.ToUInt32(data, 0);
            uint version = BitConverter.ToUInt32(data, 4);
            uint totalLength = BitConverter.ToUInt32(data, 8);

            if (magic != 0x46546C67) return null;

            int chunkOffset = 12;
            // Each GLB chunk starts with a 4-byte length and a 4-byte type, so the JSON text
            // begins 8 bytes after the chunk start and is decoded as UTF-8.
            uint jsonLength = BitConverter.ToUInt32(data, chunkOffset);
            uint jsonType = BitConverter.ToUInt32(data, chunkOffset + 4);
            string jsonStr = Encoding.UTF8.GetString(data, chunkOffset + 8, (int)jsonLength);
            // Moves past the JSON chunk to where the binary chunk header would sit; for example a
            // jsonLength of 1000 puts that header at 12 + 8 + 1000 = 1020 and binStart at 1028.
            chunkOffset += 8 + (int)jsonLength;

            // A GLB may end after its JSON chunk, with no binary chunk header to read.
            bool hasBin = data.Length >= chunkOffset + 8;
            uint binLength = hasBin ? BitConverter.ToUInt32(data, chunkOffset) : 0;
            uint binType = hasBin ? BitConverter.ToUInt32(data, chunkOffset + 4) : 0;
            // binStart is the base that every bufferView byteOffset is added to, for image bytes
            // and accessors alike.
            int binStart = chunkOffset + 8;

            var root = new SimpleJson(jsonStr);
            var model = new GameObject("GLB_Model");

            // GetArray gives an empty list for an absent key, so a file with no images, materials
            // or meshes just runs the matching loop zero times.
            var meshes = root.GetArray("meshes");
            var accessors = root.GetArray("accessors");
            var bufferViews = root.GetArray("bufferViews");
            var materials = root.GetArray("materials");
            var images = root.GetArray("images");
            var textures = root.GetArray("textures");

            // Keyed by image index, not texture index; images that fail to copy or decode leave no
            // entry, which ApplyTexture treats as no texture.
            var loadedTextures = new Dictionary<int, Texture2D>();
            for (int i = 0; i < images.Count; i++)
            {
                try
                {
                    int bvIdx = images[i].GetInt("bufferView", 0);
                    var bv = bufferViews[bvIdx];
                    int offset = bv.GetInt("byteOffset", 0);
                    int length = bv.GetInt("byteLength", 0);
                    // LoadImage replaces the 2x2 size with the decoded image's own size.
                    var tex = new Texture2D(2, 2);
                    byte[] pngBytes = new byte[length];
                    // The image bytes are copied out of the binary chunk at binStart plus the
                    // bufferView offset; a range past the end of data throws and the catch skips
                    // that image.
                    Buffer.BlockCopy(data, binStart + offset, pngBytes, 0, length);
                    // When decoding fails the image gets no entry and continue moves on to the
                    // next image.
                    if (!ImageConversion.LoadImage(tex, pngBytes)) continue;
                    tex.name = $"GLB_Texture_{i}";
                    loadedTextures[i] = tex;
                }
                catch { }
            }

            var createdMaterials = new Dictionary<int, Material>();
            // Looked up once and reused for every material here and for the fallback material of
            // primitives that have none.
            Shader stdShader = Shader.Find("Standard");
            for (int i = 0; i < materials.Count; i++)
            {
                try
                {
                    var matNode = materials[i];
                    var mat = new Material(stdShader);
                    mat.name = matNode.GetString("name", $"GLB_Mat_{i}");
                    var pbr = matNode.GetObject("pbrMetallicRoughness");
                    if (pbr != null)
                    {
                        var baseColor = pbr.GetFloatArray("baseColorFactor");
                        // An absent factor takes the glTF default of 1.
                        var met = pbr.GetFloat("metallicFactor", 1f);
                        var rough = pbr.GetFloat("roughnessFactor", 1f);
                        // baseColorFactor is linear RGBA; each RGB channel is raised to 1/2.2
                        // before going into mat.color, so 0.5 becomes about 0.73, while alpha is
                        // kept as is.
                        if (baseColor != null && baseColor.Length >= 4)
                            mat.color = new Color(
                                Mathf.Pow(baseColor[0], 1f / 2.2f),
                                Mathf.Pow(baseColor[1], 1f / 2.2f),
                                Mathf.Pow(baseColor[2], 1f / 2.2f),
                                baseColor[3]);
                        else if (met > 0.5f)
                        {
                            // Without a baseColorFactor, metallic materials get a grey tied to
                            // roughness: rough 1 (the default) gives 0.6 and rough 0 gives 0.9.
                            // Non-metals fall through to a fixed light grey.
                            float brightness = 0.6f + (1f - rough) * 0.3f;
                            mat.color = new Color(brightness, brightness, brightness, 1f);
                        }
                        else
                            mat.color = new Color(0.85f, 0.85f, 0.84f, 1f);

                        // The Standard shader takes smoothness, so roughness is inverted:
                        // roughnessFactor 0.3 sets _Glossiness 0.7. The spec-gloss extension and
                        // the building overrides below run later and may overwrite these values.
                        mat.SetFloat("_Metallic", met);
                        mat.SetFloat("_Glossiness", 1f - rough);
                        ApplyTexture(pbr.GetObject("baseColorTexture"), textures, loadedTextures, mat, "_MainTex");

                        var mrt = pbr.GetObject("metallicRoughnessTexture");
                        if (mrt != null)
                        {
                            // The reference resolves through textures[index].source to an image
                            // index, and the map is built only if that image decoded.
                            int mrtIdx = mrt.GetInt("index", 0);
                            if (mrtIdx >= 0 && mrtIdx < textures.Count)
                            {
                                int mrtSource = textures[mrtIdx].GetInt("source", 0);
                                if (loadedTextures.ContainsKey(mrtSource))
                                {
                                    var origTex = loadedTextures[mrtSource];
                                    // glTF keeps roughness in green and metallic in blue, while
                                    // the Standard shader reads metallic from red and smoothness
                                    // from alpha. So every pixel is repacked into a new texture
                                    // with the factors folded in.
                                    var origPixels = origTex.GetPixels();
                                    var newTex = new Texture2D(origTex.width, origTex.height, TextureFormat.RGBA32, false);
                                    var newPixels = new Color[origPixels.Length];
                                    for (int px = 0; px < origPixels.Length; px++)
                                    {
                                        float metalValue = origPixels[px].b * met;
                                        // Example: green 0.4 with roughnessFactor 1 gives alpha 1
                                        // - 0.4 = 0.6 smoothness, and blue 0.8 with metallicFactor
                                        // 0.5 gives 0.4 in RGB.
                                        float roughValue = 1f - origPixels[px].g * rough;
                                        newPixels[px] = new Color(metalValue, metalValue, metalValue, roughValue);
                                    }
                                    newTex.SetPixels(newPixels);
                                    // SetPixels only changes the CPU-side copy; Apply uploads it
                                    // so the shader sees the repacked values.
                                    newTex.Apply();
                                    mat.SetTexture("_MetallicGlossMap", newTex);
                                    // The Standard shader samples _MetallicGlossMap only with this
                                    // keyword enabled.
                                    mat.EnableKeyword("_METALLICGLOSSMAP");
                                }
                            }
                        }
                    }

                    var extensions = matNode.GetObject("extensions");
                    if (extensions != null)
                    {
                        // Handled after the metallic-roughness block, so when both are present the
                        // extension's diffuseFactor, glossiness and diffuseTexture take over
                        // color, _Glossiness and _MainTex.
                        var specGloss = extensions.GetObject("KHR_materials_pbrSpecularGlossiness");
                        if (specGloss != null)
                        {
                            var diffFactor = specGloss.GetFloatArray("diffuseFactor");
                            if (diffFactor != null && diffFactor.Length >= 4)
                                mat.color = new Color(
                                    Mathf.Pow(diffFactor[0], 1f / 2.2f),
                                    Mathf.Pow(diffFactor[1], 1f / 2.2f),
                                    Mathf.Pow(diffFactor[2], 1f / 2.2f),
                                    diffFactor[3]);
                            float gloss = specGloss.GetFloat("glossinessFactor", 0.5f);
                            // Glossiness is scaled to 30%: the default 0.5 becomes 0.15 and a full
                            // 1.0 becomes 0.3.
                            mat.SetFloat("_Glossiness", gloss * 0.3f);
                            ApplyTexture(specGloss.GetObject("diffuseTexture"), textures, loadedTextures, mat, "_MainTex");
                        }
                    }

                    ApplyTexture(matNode.GetObject("normalTexture"), textures, loadedTextures, mat, "_BumpMap");
                    // The keyword is enabled whenever a normalTexture object exists, even if its
                    // image did not load and no _BumpMap was set.
                    if (matNode.GetObject("normalTexture") != null)
                        mat.EnableKeyword("_NORMALMAP");
                    ApplyTexture(matNode.GetObject("occlusionTexture"), textures, loadedTextures, mat, "_OcclusionMap");
                    ApplyTexture(matNode.GetObject("emissiveTexture"), textures, loadedTextures, mat, "_EmissionMap");
                    // emissiveFactor is used as given, without the gamma step applied to base
                    // color, and only when it has at least three entries. An emissiveTexture
                    // without a factor sets the map but leaves _EMISSION off.
                    var emissiveFactor = matNode.GetFloatArray("emissiveFactor");
                    if (emissiveFactor != null && emissiveFactor.Length >= 3)
                    {
                        mat.EnableKeyword("_EMISSION");
                        mat.SetColor("_EmissionColor", new Color(emissiveFactor[0], emissiveFactor[1], emissiveFactor[2]));
                    }

                    string alphaMode = matNode.GetString("alphaMode", "OPAQUE");
                    // Matches the Standard shader's Transparent mode: alpha blending, no depth
                    // writes and the transparent queue 3000. Any other alphaMode, including
                    // OPAQUE, keeps the shader's default opaque setup.
                    if (alphaMode == "BLEND")
                    {
                        mat.SetFloat("_Mode", 3);
                        mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                        mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                        mat.SetInt("_ZWrite", 0);
                        mat.DisableKeyword("_ALPHATEST_ON");
                        mat.EnableKeyword("_ALPHABLEND_ON");
                        mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                        mat.renderQueue = 3000;
                    }
                    else if (alphaMode == "MASK")
                    {
                        // Cutout mode discards pixels whose alpha is below alphaCutoff (0.5 if
                        // absent) and draws in the alpha-test queue 2450.
                        mat.SetFloat("_Mode", 1);
                        mat.EnableKeyword("_ALPHATEST_ON");
                        mat.DisableKeyword("_ALPHABLEND_ON");
                        mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                        float cutoff = matNode.GetFloat("alphaCutoff", 0.5f);
                        mat.SetFloat("_Cutoff", cutoff);
                        mat.renderQueue = 2450;
                    }

                    // Runs last, so it wins over everything above. Metallic is zeroed and
                    // highlights and reflections are turned off. Because mat.color writes _Color,
                    // any base or diffuse color is replaced with 1.3 grey, which brightens the
                    // main texture by 30%.
                    if (applyBuildingOverrides)
                    {
                        mat.SetFloat("_Metallic", 0f);
                        mat.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
                        mat.SetFloat("_SpecularHighlights", 0f);
                        mat.SetFloat("_GlossyReflections", 0f);
                        mat.SetColor("_Color", new Color(1.3f, 1.3f, 1.3f, 1f));
                    }

                    // Stored under the glTF material index, so primitives' material references
                    // still match even when an earlier material was skipped.
                    createdMaterials[i] = mat;
                }
                catch { }
            }

            int meshesCreated = 0;
            // The try covers the whole mesh, so a throw in one primitive drops it and the mesh's
            // remaining primitives, while primitives already attached to model stay.
            for (int mi = 0; mi < meshes.Count; mi++)
            {
                try
                {
                    var meshNode = meshes[mi];
                    var meshName = meshNode.GetString("name", $"Mesh_{mi}");
                    var prims = meshNode.GetArray("primitives");
                    for (int pi = 0; pi < prims.Count; pi++)
                    {
                        var prim = prims[pi];
                        var attrs = prim.GetObject("attributes");
                        var indices = prim.GetIntNullable("indices");
                        var materialIdx = prim.GetIntNullable("material");

                        // A primitive without POSITION reads accessor 0, since GetInt falls back
                        // to 0.
                        int posAccIdx = attrs.GetInt("POSITION", 0);
                        int? normAccIdx = attrs.GetIntNullable("NORMAL");
                        int? uvAccIdx = attrs.GetIntNullable("TEXCOORD_0");

                        // Each attribute is read straight from the binary chunk through its
                        // accessor and bufferView; normals, UVs and indices are optional.
                        var positions = ReadVec3Accessor(accessors[posAccIdx], bufferViews, data, binStart);
                        Vector3[] normals = null;
                        if (normAccIdx.HasValue)
                            normals = ReadVec3Accessor(accessors[normAccIdx.Value], bufferViews, data, binStart);
                        Vector2[] uvs = null;
                        if (uvAccIdx.HasValue)
                            uvs = ReadVec2Accessor(accessors[uvAccIdx.Value], bufferViews, data, binStart);
                        int[] indicesArr = null;
                        if (indices.HasValue)
                            indicesArr = ReadScalarAccessor(accessors[indices.Value], bufferViews, data, binStart);

                        var mesh = new Mesh();
                        mesh.name = meshName;
                        // Vertex counts above 65535 switch the mesh to 32-bit indices before any
                        // triangles are assigned.
                        if (positions.Length > 65535)
                            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                        // Vertices go first because Unity checks normals, UVs and triangle indices
                        // against the vertex count already set.
                        mesh.vertices = positions;
                        if (normals != null) mesh.normals = normals;
                        if (uvs != null) mesh.uv = uvs;
                        // Without an indices accessor no triangles are set, so the mesh holds
                        // vertices only.
                        if (indicesArr != null) mesh.triangles = indicesArr;
                        // Normals are recomputed from the triangles only when the file gave none;
                        // bounds are always recomputed.
                        if (normals == null) mesh.RecalculateNormals();
                        mesh.RecalculateBounds();

                        var primGo = new GameObject(meshName);
                        // Each primitive becomes its own child named after its mesh; passing false
                        // keeps its local transform as set, rather than adjusting it to preserve
                        // world position.
                        primGo.transform.SetParent(model.transform, false);
                        var mf = primGo.AddComponent<MeshFilter>();
                        mf.sharedMesh = mesh;
                        var mr = primGo.AddComponent<MeshRenderer>();
                        // A primitive whose material is absent or failed to build gets a fresh
                        // plain Standard material of its own.
                        if (materialIdx.HasValue && createdMaterials.ContainsKey(materialIdx.Value))
                            mr.sharedMaterial = createdMaterials[materialIdx.Value];
                        else
                            mr.sharedMaterial = new Material(stdShader);
                        meshesCreated++;
                    }
                }
                catch { }
            }

            return model;
        }

        /// <summary>
        /// Resolves a texture reference through its index into textures, then that entry's source
        /// into loadedTextures. It returns without change if the reference is null, the index is
        /// out of range or the image did not decode. A missing index or source reads as 0.
        /// </summary>
        private static void ApplyTexture(SimpleJsonNode texRef, List<SimpleJsonNode> textures, Dictionary<int, Texture2D> loadedTextures, Material mat, string property)
        {
            if (texRef == null) return;
            int texIdx = texRef.GetInt("index", 0);
            if (texIdx < 0 || texIdx >= textures.Count) return;
            int sourceIdx = textures[texIdx].GetInt("source", 0);
            if (loadedTextures.ContainsKey(sourceIdx))
                mat.SetTexture(property, loadedTextures[sourceIdx]);
        }

        /// <summary>
        /// Reads count float triples starting at binStart + bufferView byteOffset + accessor
        /// byteOffset, stepping by byteStride, or by 12 when the bufferView has none. Example:
        /// binStart 1028, bufferView offset 100 and accessor offset 24 put element 0 at 1152 and
        /// element 2 at 1176.
        /// </summary>
        private static Vector3[] ReadVec3Accessor(SimpleJsonNode acc, List<SimpleJsonNode> bufferViews, byte[] data, int binStart)
        {
            int count = acc.GetInt("count", 0);
            int bvIdx = acc.GetInt("bufferView", 0);
            int accOffset = acc.GetInt("byteOffset", 0);
            var bv = bufferViews[bvIdx];
            int bvOffset = bv.GetInt("byteOffset", 0);
            int stride = bv.GetInt("byteStride", 12);
            var result = new Vector3[count];
            int pos = binStart + bvOffset + accOffset;
            for (int i = 0; i < count; i++)
            {
                int off = pos + i * stride;
                // Components are read as 4-byte floats; normals also come through here, so they
                // get the same Z negation as positions.
                float x = BitConverter.ToSingle(data, off);
                float y = BitConverter.ToSingle(data, off + 4);
                float z = BitConverter.ToSingle(data, off + 8);
                // glTF is right-handed, Unity is left-handed: flip Z
                result[i] = new Vector3(x, y, -z);
            }
            return result;
        }

        /// <summary>
        /// Same layout rules as ReadVec3Accessor for two floats, with a default stride of 8.
        /// </summary>
        private static Vector2[] ReadVec2Accessor(SimpleJsonNode acc, List<SimpleJsonNode> bufferViews, byte[] data, int binStart)
        {
            int count = acc.GetInt("count", 0);
            int bvIdx = acc.GetInt("bufferView", 0);
            int accOffset = acc.GetInt("byteOffset", 0);
            var bv = bufferViews[bvIdx];
            int bvOffset = bv.GetInt("byteOffset", 0);
            int stride = bv.GetInt("byteStride", 8);
            var result = new Vector2[count];
            int pos = binStart + bvOffset + accOffset;
            for (int i = 0; i < count; i++)
            {
                int off = pos + i * stride;
                float u = BitConverter.ToSingle(data, off);
                float v = BitConverter.ToSingle(data, off + 4);
                // V is flipped because glTF puts the UV origin at the top left and Unity at the
                // bottom left: v 0.25 becomes 0.75.
                result[i] = new Vector2(u, 1f - v);
            }
            return result;
        }

        /// <summary>
        /// Reads values back to back with no byteStride, with the element width set by
        /// componentType: 5125 reads 4-byte unsigned ints, 5123 2-byte, 5121 single bytes. Any
        /// other componentType leaves every entry 0.
        /// </summary>
        private static int[] ReadScalarAccessor(SimpleJsonNode acc, List<SimpleJsonNode> bufferViews, byte[] data, int binStart)
        {
            int count = acc.GetInt("count", 0);
            int bvIdx = acc.GetInt("bufferView", 0);
            int accOffset = acc.GetInt("byteOffset", 0);
            int componentType = acc.GetInt("componentType", 0);
            var bv = bufferViews[bvIdx];
            int bvOffset = bv.GetInt("byteOffset", 0);
            var result = new int[count];
            int pos = binStart + bvOffset + accOffset;
            if (componentType == 5125)
                for (int i = 0; i < count; i++) result[i] = (int)BitConverter.ToUInt32(data, pos + i * 4);
            else if (componentType == 5123)
                for (int i = 0; i < count; i++) result[i] = BitConverter.ToUInt16(data, pos + i * 2);
            else if (componentType == 5121)
                for (int i = 0; i < count; i++) result[i] = data[pos + i];
            // Swap winding order for left-handed coordinate system
            for (int i = 0; i < result.Length - 2; i += 3)
            {
                // Swapping the first and third index of each triple reverses the winding to match
                // the Z flip: [0,1,2,3,4,5] becomes [2,1,0,5,4,3]. A trailing group of fewer than
                // three is left as is.
                int tmp = result[i];
                result[i] = result[i + 2];
                result[i + 2] = tmp;
            }
            return result;
        }
    }

    /// <summary>
    /// Lightweight JSON node for parsing (no external dependencies).
    /// Supports objects, arrays, strings, numbers, booleans, null.
    /// </summary>
    public class SimpleJsonNode
    {
        /// <summary>
        /// All nodes share one JSON string, and a node is just the half-open span [_start, _end)
        /// within it. Child nodes are made without copying text, and every getter rescans that span
        /// when called.
        /// </summary>
        private readonly string _json;
        private readonly int _start;
        private readonly int _end;

        /// <summary>
        /// Spans the whole string; this is how the document root is made.
        /// </summary>
        public SimpleJsonNode(string json) : this(json, 0, json.Length) { }

        public SimpleJsonNode(string json, int start, int end)
        {
            _json = json;
            _start = start;
            _end = end;
        }

        /// <summary>
        /// Returns the text between the opening quote and the next double quote, so escape
        /// sequences come back as written; a non-string value returns def.
        /// </summary>
        public string GetString(string key, string def = null)
        {
            int idx = FindKey(key);
            if (idx < 0) return def;
            idx = SkipWhitespace(idx);
            if (_json[idx] != '"') return def;
            int close = _json.IndexOf('"', idx + 1);
            return _json.Substring(idx + 1, close - idx - 1);
        }

        /// <summary>
        /// Scans only digits and minus signs, so 1.5 reads as 1, and a non-numeric value such as
        /// true gives def.
        /// </summary>
        public int GetInt(string key, int def = 0)
        {
            int idx = FindKey(key);
            if (idx < 0) return def;
            idx = SkipWhitespace(idx);
            int end = idx;
            while (end < _end && (char.IsDigit(_json[end]) || _json[end] == '-')) end++;
            if (int.TryParse(_json.Substring(idx, end - idx), out var val)) return val;
            return def;
        }

        /// <summary>
        /// Same scan as GetInt, but an absent or unparseable value gives null instead of a default.
        /// </summary>
        public int? GetIntNullable(string key)
        {
            int idx = FindKey(key);
            if (idx < 0) return null;
            idx = SkipWhitespace(idx);
            int end = idx;
            while (end < _end && (char.IsDigit(_json[end]) || _json[end] == '-')) end++;
            if (int.TryParse(_json.Substring(idx, end - idx), out var val)) return val;
            return null;
        }

        /// <summary>
        /// Also accepts '.', 'e' and 'E', and parses with the invariant culture so a dot is the
        /// decimal separator in any locale.
        /// </summary>
        public float GetFloat(string key, float def = 0f)
        {
            int idx = FindKey(key);
            if (idx < 0) return def;
            idx = SkipWhitespace(idx);
            int end = idx;
            while (end < _end && (char.IsDigit(_json[end]) || _json[end] == '-' || _json[end] == '.' || _json[end] == 'e' || _json[end] == 'E')) end++;
            if (float.TryParse(_json.Substring(idx, end - idx), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var val)) return val;
            return def;
        }

        /// <summary>
        /// Splits the bracket contents on commas, and entries that fail to parse become 0. An empty
        /// array [] yields a single 0 because Split returns one empty part. Returns null for an
        /// absent key or a non-array value.
        /// </summary>
        public float[] GetFloatArray(string key)
        {
            int idx = FindKey(key);
            if (idx < 0) return null;
            idx = SkipWhitespace(idx);
            if (_json[idx] != '[') return null;
            int end = FindMatchingBracket(idx, '[', ']');
            var parts = _json.Substring(idx + 1, end - idx - 1).Split(',');
            var result = new float[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                float.TryParse(parts[i].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result[i]);
            return result;
        }

        /// <summary>
        /// Returns a child node spanning the braces inclusively; null when the key is absent or its
        /// value is not an object.
        /// </summary>
        public SimpleJsonNode GetObject(string key)
        {
            int idx = FindKey(key);
            if (idx < 0) return null;
            idx = SkipWhitespace(idx);
            if (_json[idx] != '{') return null;
            int end = FindMatchingBracket(idx, '{', '}');
            return new SimpleJsonNode(_json, idx, end + 1);
        }

        /// <summary>
        /// Absent keys give an empty list rather than null, so callers can loop without checks.
        /// </summary>
        public List<SimpleJsonNode> GetArray(string key)
        {
            int idx = FindKey(key);
            if (idx < 0) return new List<SimpleJsonNode>();
            idx = SkipWhitespace(idx);
            return ParseArray(idx);
        }

        /// <summary>
        /// Splits an array into one node per element: objects and nested arrays by bracket
        /// matching, scalars by scanning to the next comma or closing bracket. A value that does
        /// not start with '[' yields an empty list.
        /// </summary>
        private List<SimpleJsonNode> ParseArray(int arrStart)
        {
            var result = new List<SimpleJsonNode>();
            if (_json[arrStart] != '[') return result;
            int pos = arrStart + 1;
            while (pos < _end)
            {
                pos = SkipWhitespace(pos);
                if (pos >= _end || _json[pos] == ']') break;
                if (_json[pos] == '{')
                {
                    int end = FindMatchingBracket(pos, '{', '}');
                    result.Add(new SimpleJsonNode(_json, pos, end + 1));
                    pos = end + 1;
                }
                else if (_json[pos] == '[')
                {
                    int end = FindMatchingBracket(pos, '[', ']');
                    result.Add(new SimpleJsonNode(_json, pos, end + 1));
                    pos = end + 1;
                }
                else
                {
                    int end = pos;
                    while (end < _end && _json[end] != ',' && _json[end] != ']') end++;
                    result.Add(new SimpleJsonNode(_json, pos, end));
                    pos = end;
                }
                pos = SkipWhitespace(pos);
                if (pos < _end && _json[pos] == ',') pos++;
            }
            return result;
        }

        /// <summary>
        /// Like GetArray, but only matches a key that is a direct member of this node's object.
        /// </summary>
        public List<SimpleJsonNode> GetArrayTop(string key)
        {
            int idx = FindKeyTopLevel(key);
            if (idx < 0) return new List<SimpleJsonNode>();
            idx = SkipWhitespace(idx);
            return ParseArray(idx);
        }

        /// <summary>
        /// Like GetInt, but only matches a key that is a direct member of this node's object.
        /// </summary>
        public int GetIntTop(string key, int def = 0)
        {
            int idx = FindKeyTopLevel(key);
            if (idx < 0) return def;
            idx = SkipWhitespace(idx);
            int end = idx;
            while (end < _end && (char.IsDigit(_json[end]) || _json[end] == '-')) end++;
            if (int.TryParse(_json.Substring(idx, end - idx), out var val)) return val;
            return def;
        }

        /// <summary>
        /// Walks the span counting brackets and skipping string contents. It accepts the quoted key
        /// only at depth 1, inside this node's own outermost braces, and only when a colon follows.
        /// Returns the index just after the colon, or -1.
        /// </summary>
        private int FindKeyTopLevel(string key)
        {
            string needle = "\"" + key + "\"";
            int nestDepth = 0;
            bool inStr = false;
            for (int i = _start; i < _end; i++)
            {
                char c = _json[i];
                if (inStr) { if (c == '"' && _json[i - 1] != '\\') inStr = false; continue; }
                if (c == '"')
                {
                    if (nestDepth == 1 && i + needle.Length <= _end
                        && string.CompareOrdinal(_json, i, needle, 0, needle.Length) == 0)
                    {
                        int after = i + needle.Length;
                        while (after < _end && char.IsWhiteSpace(_json[after])) after++;
                        if (after < _end && _json[after] == ':') return after + 1;
                    }
                    inStr = true; continue;
                }
                if (c == '{' || c == '[') nestDepth++;
                else if (c == '}' || c == ']') nestDepth--;
            }
            return -1;
        }

        /// <summary>
        /// Takes the first occurrence of the quoted key after _start, including inside nested
        /// objects. It fails if that occurrence starts at or past _end or is not followed by a
        /// colon, and no later occurrence is tried. Returns the index just after the colon.
        /// </summary>
        private int FindKey(string key)
        {
            string needle = "\"" + key + "\"";
            int idx = _json.IndexOf(needle, _start, StringComparison.Ordinal);
            if (idx < 0 || idx >= _end) return -1;
            idx += needle.Length;
            idx = SkipWhitespace(idx);
            if (idx >= _end || _json[idx] != ':') return -1;
            return idx + 1;
        }

        private int SkipWhitespace(int idx)
        {
            while (idx < _end && char.IsWhiteSpace(_json[idx])) idx++;
            return idx;
        }

        /// <summary>
        /// Returns the index of the bracket that closes the one at start, ignoring brackets inside
        /// strings; a quote preceded by a backslash doesn't toggle string state. If nothing closes
        /// it within the span, _end - 1 is returned.
        /// </summary>
        private int FindMatchingBracket(int start, char open, char close)
        {
            int depth = 0;
            bool inString = false;
            for (int i = start; i < _end; i++)
            {
                char c = _json[i];
                if (c == '"' && (i == 0 || _json[i - 1] != '\\'))
                    inString = !inString;
                if (!inString)
                {
                    if (c == open) depth++;
                    else if (c == close)
                    {
                        depth--;
                        if (depth == 0) return i;
                    }
                }
            }
            return _end - 1;
        }
    }

    /// <summary>
    /// Thin wrapper around a root node over the whole JSON text that exposes only GetArray.
    /// </summary>
    public class SimpleJson
    {
        private readonly SimpleJsonNode _root;
        public SimpleJson(string json)
        {
            _root = new SimpleJsonNode(json);
        }
        public List<SimpleJsonNode> GetArray(string key) => _root.GetArray(key);
    }
}
