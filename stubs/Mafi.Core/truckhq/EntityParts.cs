// Stand-in for the host game's entity parts the Truck HQ touches outside the vehicles (products with quantities, static entity state and path-finding targets, storages, ports, depots, base ids).
using System;
using System.Runtime.CompilerServices;
using Mafi.Collections;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;

namespace Mafi.Core
{
    public readonly partial struct ProductQuantity
    {
        public readonly ProductProto Product;
        public readonly Quantity Quantity;

        public ProductQuantity(ProductProto product, Quantity quantity)
        {
            Product = product;
            Quantity = quantity;
        }

        public override string ToString() => $"{Quantity} {Product}";
    }
}

namespace Mafi.Core.Products
{
    public partial class ProductProto
    {
        /// <summary>The product that stands for "nothing".</summary>
        public static readonly ProductProto Phantom = new ProductProto(new Proto.ID("__PHANTOM__"), Str.Empty);
        public bool IsPhantom => ReferenceEquals(this, Phantom);
        public ProductQuantity WithQuantity(Quantity quantity) => new ProductQuantity(this, quantity);
    }
}

namespace Mafi.Core.Entities
{
    public static partial class EntityTitleExtensions
    {
        /// <summary>The name the player sees: the entity's proto name.</summary>
        public static string GetTitle(this IEntity entity) => entity.Prototype?.Strings.Name.TranslatedString ?? "";
    }
}

namespace Mafi.Core.Entities.Static
{
    public partial interface IStaticEntity
    {
        bool IsPaused { get; }
        bool IsConstructed { get; }
    }

    public abstract partial class StaticEntity
    {
        public bool IsPaused { get; set; }
        public bool IsConstructed { get; set; }
        public Tile3i CenterTile { get; set; }

        /// <summary>When true, vehicles drive to <see cref="GetCustomPfTargetTiles"/> instead of the entity's own tiles.</summary>
        protected virtual bool AlwaysUseCustomPfTargetTiles
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual bool GetCustomPfTargetTiles(int retryNumber, Lyst<Tile2i> outTiles) => false;

        /// <summary>The tile vehicles drive to when they come to this entity.</summary>
        public Tile2i GetVehicleTargetTile(int retryNumber = 0)
        {
            var tiles = new Lyst<Tile2i>();
            if (AlwaysUseCustomPfTargetTiles && GetCustomPfTargetTiles(retryNumber, tiles) && tiles.IsNotEmpty) return tiles.First;
            return CenterTile.Xy;
        }
    }
}

namespace Mafi.Core.Buildings.Storages
{
    public partial class Storage : StaticEntity
    {
        public Storage(EntityId id, StaticEntityProto proto) : base(id, proto) { }
    }
}

namespace Mafi.Core.Ports.Io
{
    /// <summary>A port of a building, named by a letter.</summary>
    public partial class IoPort
    {
        public IoPort(char name) { Name = name; }
        public char Name { get; }
    }
}

namespace Mafi.Core.Factory.Transports
{
    public partial class TransportProto { }
}

namespace Mafi.Core.Buildings.VehicleDepots
{
    public partial class VehicleDepotBaseProto : StaticEntityProto
    {
        /// <summary>Where a vehicle drives to before it despawns in the depot, relative to the depot.</summary>
        public readonly RelTile2f DespawnDriveTargetPosition;
        /// <summary>Where it despawns, relative to the depot.</summary>
        public readonly RelTile2f DespawnPosition;

        public VehicleDepotBaseProto(Proto.ID id, Str strings, RelTile2f despawnDriveTargetPosition, RelTile2f despawnPosition) : base(id, strings)
        {
            DespawnDriveTargetPosition = despawnDriveTargetPosition;
            DespawnPosition = despawnPosition;
        }
    }

    public partial class VehicleDepotProto : VehicleDepotBaseProto
    {
        public VehicleDepotProto(Proto.ID id, Str strings, RelTile2f despawnDriveTargetPosition, RelTile2f despawnPosition)
            : base(id, strings, despawnDriveTargetPosition, despawnPosition) { }
    }
}

namespace Mafi.Base
{
    public static partial class Ids
    {
        public static partial class Products
        {
            public static readonly ProductProto.ID Diesel = new ProductProto.ID("Diesel");
            public static readonly ProductProto.ID Hydrogen = new ProductProto.ID("Hydrogen");
            public static readonly ProductProto.ID ConstructionParts3 = new ProductProto.ID("ConstructionParts3");
            public static readonly ProductProto.ID ConstructionParts4 = new ProductProto.ID("ConstructionParts4");
        }

        public static partial class Buildings
        {
            public static readonly StaticEntityProto.ID VehiclesDepot = new StaticEntityProto.ID("VehiclesDepot");
        }
    }
}
