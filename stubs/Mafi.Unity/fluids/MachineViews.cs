// Stand-in for the host's views of machines, zippers and layout entities (Mafi.Unity.Entities*) and the loose-product materials (Mafi.Unity.Terrain): plain GameObjects, nothing is drawn.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Products;
using Mafi.Unity.Entities;
using UnityEngine;

namespace Mafi.Unity.Entities.Static
{
    public partial class MachineMb : EntityMb
    {
        public Machine Machine { get; internal set; }
    }

    /// <summary>Builds the model of a layout entity: a GameObject named after the proto, with one mesh renderer drawn with the model's material (named after its prefab, textured from the assets).</summary>
    public partial class LayoutEntityModelFactory
    {
        private readonly AssetsDb m_assetsDb;
        public LayoutEntityModelFactory(AssetsDb assetsDb) { m_assetsDb = assetsDb; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject Create(StaticEntityProto proto)
        {
            var go = new GameObject(proto.Id.Value);
            go.AddComponent<MeshFilter>();
            string prefabPath = (proto as Mafi.Core.Entities.Static.Layout.LayoutEntityProto)?.Graphics?.PrefabPath ?? "";
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"))
                { name = System.IO.Path.GetFileNameWithoutExtension(prefabPath), mainTexture = m_assetsDb.GetModelTexture(prefabPath) };
            AddPrefabParts(go, proto);
            return go;
        }
    }

    /// <summary>Builds a machine's view: its layout model carrying a MachineMb.</summary>
    public partial class MachineMbFactory
    {
        private readonly LayoutEntityModelFactory m_modelFactory;
        public MachineMbFactory(LayoutEntityModelFactory modelFactory) { m_modelFactory = modelFactory; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MachineMb Create(Machine entity)
        {
            MachineMb mb = m_modelFactory.Create(entity.Prototype).AddComponent<MachineMb>();
            mb.Machine = entity;
            return mb;
        }
    }
}

namespace Mafi.Unity.Terrain
{
    /// <summary>Keeps one shared material per loose product (by its loose slim id).</summary>
    public partial class LooseProductMaterialManager
    {
        private readonly Dictionary<ushort, Material> m_materials = new Dictionary<ushort, Material>();

        public Material GetSharedMaterial(ProductSlimId looseSlimId)
        {
            if (!m_materials.TryGetValue(looseSlimId.Value, out Material mat))
            {
                mat = new Material(Shader.Find("Standard")) { name = "LooseProduct_" + looseSlimId.Value };
                m_materials[looseSlimId.Value] = mat;
            }
            return mat;
        }

        public LooseProductTextureSetter SetupSharedMaterialFor(Renderer renderer) => new LooseProductTextureSetter(this, renderer);
    }

    /// <summary>Puts the shared material of a loose product on one renderer.</summary>
    public partial class LooseProductTextureSetter
    {
        private readonly LooseProductMaterialManager m_manager;
        private readonly Renderer m_renderer;

        public LooseProductTextureSetter(LooseProductMaterialManager manager, Renderer renderer)
        {
            m_manager = manager;
            m_renderer = renderer;
        }

        public void SetTexture(ProductSlimId looseSlimId) => m_renderer.sharedMaterial = m_manager.GetSharedMaterial(looseSlimId);
    }
}

namespace Mafi.Unity.Entities.Static
{
    using Mafi.Core.Factory.Zippers;

    public partial class ZipperMb : EntityMb
    {
        public Zipper Zipper { get; internal set; }
    }

    /// <summary>Builds a zipper's view: its layout model carrying a ZipperMb.</summary>
    public partial class ZipperMbFactory
    {
        private readonly LayoutEntityModelFactory m_modelFactory;
        public ZipperMbFactory(LayoutEntityModelFactory modelFactory) { m_modelFactory = modelFactory; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ZipperMb Create(Zipper entity)
        {
            ZipperMb mb = m_modelFactory.Create(entity.Prototype).AddComponent<ZipperMb>();
            mb.Zipper = entity;
            return mb;
        }
    }
}
