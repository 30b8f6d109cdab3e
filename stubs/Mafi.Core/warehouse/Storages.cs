// Stand-in for the host game's storage entities (namespace Mafi.Core.Buildings.Storages) and the icon path of layout entity graphics.
using System.IO;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;

namespace Mafi.Core.Buildings.Storages
{
    public abstract partial class StorageBase : StaticEntity
    {
        protected StorageBase(EntityId id, StorageProto proto) : base(id, proto) { }
        public new StorageProto Prototype => (StorageProto)base.Prototype;
    }

    public partial class Storage : StorageBase
    {
        public Storage(EntityId id, StorageProto proto) : base(id, proto) { }
    }
}

namespace Mafi.Core.Entities.Static.Layout
{
    public partial class LayoutEntityProto
    {
        public partial class Gfx
        {
            /// <summary>The toolbar icon: the custom one, else the icon generated for the prefab's model.</summary>
            public string IconPath => CustomIconPath.HasValue ? CustomIconPath.Value
                : "Assets/Unity/Generated/Icons/LayoutEntity/" + Path.GetFileNameWithoutExtension(PrefabPath) + ".png";
        }
    }
}
