// Stand-in for the named parts inside the base game's building prefabs that the mod looks up on a model.
using System.Collections.Generic;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using UnityEngine;

namespace Mafi.Unity.Entities.Static
{
    public partial class LayoutEntityModelFactory
    {
        /// <summary>The animated parts of a prefab, by prefab path: each is a child with a renderer and an animator.</summary>
        private static readonly Dictionary<string, string[]> s_prefabParts = new Dictionary<string, string[]>
        {
            ["Assets/Base/Settlements/WasteModule.prefab"] = new[] { "Pile" },
        };

        private static void AddPrefabParts(GameObject model, StaticEntityProto proto)
        {
            if (!(proto is LayoutEntityProto layout) || layout.Graphics?.PrefabPath == null) return;
            if (!s_prefabParts.TryGetValue(layout.Graphics.PrefabPath, out string[] parts)) return;
            foreach (string name in parts)
            {
                var part = new GameObject(name);
                part.transform.SetParent(model.transform, false);
                part.AddComponent<MeshFilter>();
                part.AddComponent<MeshRenderer>();
                part.AddComponent<Animator>();
            }
        }
    }
}
