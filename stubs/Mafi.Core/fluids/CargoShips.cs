// Stand-in for the host game's cargo ship protos (namespace Mafi.Core.Buildings.Cargo.Ships): the fuels a ship can sail on.
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Economy;
using Mafi.Core.Entities;
using Mafi.Core.Products;

namespace Mafi.Core.Buildings.Cargo.Ships
{
    public partial class CargoShipProto : EntityProto
    {
        public CargoShipProto(ID id, Str strings, ImmutableArray<FuelData> availableFuels) : base(id, strings)
        {
            AvailableFuels = availableFuels;
        }

        public readonly ImmutableArray<FuelData> AvailableFuels;

        /// <summary>A fuel option: the fuel, how much a journey burns, the products accepted in its place and what switching to it costs.</summary>
        public partial class FuelData
        {
            public FuelData(ProductProto fuelProto, Quantity fuelPerJourneyBase, Quantity fuelPerJourneyPerModule,
                ProductProto lockingProto, ImmutableArray<ProductProto> acceptedProducts, AssetValue cost,
                Percent pollutionPercent, Option<Gfx> customGraphics)
            {
                FuelProto = fuelProto;
                FuelPerJourneyBase = fuelPerJourneyBase;
                FuelPerJourneyPerModule = fuelPerJourneyPerModule;
                LockingProto = lockingProto;
                AcceptedProducts = acceptedProducts;
                Cost = cost;
                PollutionPercent = pollutionPercent;
                CustomGraphics = customGraphics;
            }

            public ProductProto FuelProto { get; }
            public Quantity FuelPerJourneyBase { get; }
            public Quantity FuelPerJourneyPerModule { get; }
            public ProductProto LockingProto { get; }
            public ImmutableArray<ProductProto> AcceptedProducts { get; }
            public AssetValue Cost { get; }
            public Percent PollutionPercent { get; }
            public Option<Gfx> CustomGraphics { get; }
        }

        public partial class Gfx
        {
            public Gfx(string prefabPath) { PrefabPath = prefabPath; }
            public string PrefabPath { get; }
        }
    }
}
