// Stand-in for the host's entity views and storage view factory (Mafi.Unity.Entities*) and its asset database (Mafi.Unity.AssetsDb): plain GameObjects and real pixels, nothing is drawn.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Unity.Entities;
using UnityEngine;

namespace Mafi.Unity
{
    /// <summary>
    /// The game's art, found by asset path under a root folder, else among the game's own icons
    /// (GameArt beside this assembly): an image at "root/path" is loaded once and shared. Paths
    /// with no image give no sprite.
    /// </summary>
    public partial class AssetsDb
    {
        private static readonly string s_gameArtPath = Path.Combine(Path.GetDirectoryName(typeof(AssetsDb).Assembly.Location), "GameArt");
        private readonly string m_rootPath;
        private readonly Dictionary<string, Sprite> m_sprites = new Dictionary<string, Sprite>();
        private readonly Dictionary<string, Texture2D> m_textures = new Dictionary<string, Texture2D>();

        public AssetsDb(string rootPath) { m_rootPath = rootPath; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Sprite GetSharedSprite(string spriteAssetPath, object notRead2 = null)
        {
            if (m_sprites.TryGetValue(spriteAssetPath, out Sprite sprite)) return sprite;
            Texture2D tex = TryLoadTexture(spriteAssetPath);
            if (tex == null) return null;
            sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            m_sprites[spriteAssetPath] = sprite;
            return sprite;
        }

        /// <summary>The texture of a model: the image beside its prefab (same name, .png), else a blank white one.</summary>
        internal Texture2D GetModelTexture(string prefabPath)
        {
            string imagePath = Path.ChangeExtension(prefabPath ?? "", ".png");
            Texture2D tex = TryLoadTexture(imagePath);
            if (tex != null) return tex;
            tex = new Texture2D(4, 4) { name = Path.GetFileNameWithoutExtension(imagePath) };
            tex.SetPixels(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Repeat(Color.white, 16)));
            m_textures[imagePath] = tex;
            return tex;
        }

        private Texture2D TryLoadTexture(string assetPath)
        {
            if (string.IsNullOrEmpty(assetPath)) return null;
            if (m_textures.TryGetValue(assetPath, out Texture2D tex)) return tex;
            string file = Path.Combine(m_rootPath ?? "", assetPath);
            if (!File.Exists(file)) file = Path.Combine(s_gameArtPath, assetPath);
            if (!File.Exists(file)) return null;
            tex = new Texture2D(2, 2) { name = Path.GetFileNameWithoutExtension(assetPath) };
            if (!tex.LoadImage(File.ReadAllBytes(file))) return null;
            m_textures[assetPath] = tex;
            return tex;
        }
    }
}

namespace Mafi.Unity.Entities
{
    /// <summary>The view of an entity; the host calls Initialize with the entity once the view is made.</summary>
    public partial class EntityMb : MonoBehaviour
    {
        public IEntity Entity { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(IEntity entity) { Entity = entity; }
    }
}

namespace Mafi.Unity.Entities.Static
{
    /// <summary>
    /// Builds a storage's view: a GameObject named after the proto carrying an EntityMb, with
    /// three renderers as children: the model (named after the prefab, textured from the assets,
    /// vertex-coloured), the "sign" and the "EntityIcon"; a depot model also has its door animators.
    /// </summary>
    public partial class StorageMbFactory
    {
        private const string DEPOTS_FOLDER = "Assets/Base/Buildings/VehicleDepots/";
        private readonly AssetsDb m_assetsDb;
        public StorageMbFactory(AssetsDb assetsDb) { m_assetsDb = assetsDb; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public EntityMb Create(Storage entity)
        {
            LayoutEntityProto proto = entity.Prototype;
            var go = new GameObject(proto.Id.Value);
            EntityMb mb = addView(go, entity);
            string prefabPath = proto.Graphics?.PrefabPath ?? "";
            // The game's storage models are drawn with its vertex-colour material.
            Material modelMat = new Material(Shader.Find("Custom/VertexColor")) { name = Path.GetFileNameWithoutExtension(prefabPath) };
            modelMat.mainTexture = m_assetsDb.GetModelTexture(prefabPath);
            AddRenderer(go, modelMat.name, modelMat);
            // A vehicle depot's model carries its two doors, the entry and then the exit, each played by an Animator.
            if (prefabPath.StartsWith(DEPOTS_FOLDER))
                foreach (string door in new[] { "EntryDoor", "ExitDoor" })
                {
                    var doorGo = new GameObject(door);
                    doorGo.transform.SetParent(go.transform, false);
                    doorGo.AddComponent<Animator>();
                }
            AddRenderer(go, "sign", new Material(Shader.Find("Standard")) { name = "sign" });
            AddRenderer(go, "EntityIcon", new Material(Shader.Find("Standard")) { name = "EntityIcon" });
            return mb;
        }

        private static void AddRenderer(GameObject parent, string name, Material material)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            child.AddComponent<MeshFilter>();
            child.AddComponent<MeshRenderer>().sharedMaterial = material;
        }
    }
}
