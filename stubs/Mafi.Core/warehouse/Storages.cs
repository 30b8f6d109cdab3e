// Stand-in for the host game's storage entities (namespace Mafi.Core.Buildings.Storages): cheat modes, logistics switches and the stored product for the UI; and the icon path of layout entity graphics.
using System.IO;
using System.Runtime.CompilerServices;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Buildings.Storages
{
    public abstract partial class StorageBase : IEntityWithStoredProductForUi
    {
        /// <summary>A storage placed at the origin, with no context.</summary>
        protected StorageBase(EntityId id, StorageProto proto) : this(id, proto, new Tile3i(0, 0, 0), null) { }
        public new StorageProto Prototype => (StorageProto)base.Prototype;
    }

    public partial class Storage : IEntityWithSimpleLogisticsControl
    {
        /// <summary>The player's cheats: keep the storage full of its product, or keep it empty.</summary>
        public enum StorageCheatMode { None, PlaceFull, KeepEmpty }

        /// <summary>A storage placed at the origin, with no context.</summary>
        public Storage(EntityId id, StorageProto proto) : base(id, proto) { }

        public StorageCheatMode CheatMode { get; set; }
        public bool IsLogisticsInputDisabled => LogisticsInputControl == LogisticsControl.Disabled;
        public bool IsLogisticsOutputDisabled => LogisticsOutputControl == LogisticsControl.Disabled;

        protected override void SimUpdateStep() => SimUpdateInternal();

        /// <summary>Applies the cheat mode (filling only once built), then sends out through the ports.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SimUpdateInternal()
        {
            if (CheatMode == StorageCheatMode.PlaceFull && ConstructionState == ConstructionState.Built && Buffer.HasValue)
                Buffer.Value.StoreAsMuchAs(Quantity.MaxValue);
            else if (CheatMode == StorageCheatMode.KeepEmpty && Buffer.HasValue)
                Buffer.Value.Clear();
            SendAllOutputsIfCan();
        }
    }
}

namespace Mafi.Core.Entities
{
    /// <summary>An entity that shows one stored product and its quantity.</summary>
    public partial interface IEntityWithStoredProductForUi : IEntity
    {
        Option<ProductProto> StoredProduct { get; }
        Quantity CurrentQuantity { get; }
    }

    public partial class EntityContext
    {
        public EntityContext(ProtosDb protosDb, IEntitiesManager entitiesManager) : this(protosDb) { EntitiesManager = entitiesManager; }
        public IEntitiesManager EntitiesManager { get; }
    }
}

namespace Mafi.Core.Entities.Static
{
    public partial class StaticEntityProto
    {
        public new ID Id => new ID(base.Id.Value);
    }

    public enum ConstructionState { InConstruction, Built }

    public abstract partial class StaticEntity
    {
        public ConstructionState ConstructionState => IsConstructed ? ConstructionState.Built : ConstructionState.InConstruction;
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
