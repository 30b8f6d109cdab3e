// Stand-in for the base game's content that the mod's fluid, molten and building jobs name: synthetic diesel, a molten product and its channel, a cargo ship with its fuel options, a mine tower, a shipyard and an ore sorting plant.
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Buildings.Cargo.Ships;
using Mafi.Core.Buildings.Mine;
using Mafi.Core.Buildings.OreSorting;
using Mafi.Core.Buildings.Shipyard;
using Mafi.Core.Economy;
using Mafi.Core.Entities.Animations;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Mods;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Terrain;

namespace Mafi.Base
{
    public partial class BaseData
    {
        /// <summary>
        /// Adds each proto straight to the registrator's ProtosDb under a string ID, and builds its
        /// display text from that same ID. The molten channel and the cargo ship look up the molten
        /// metal channel port shape and diesel with GetOrThrow, so both must already be in the
        /// database when this runs. The cargo ship gets a single fuel option, diesel. The mine
        /// tower, shipyard and sorting plant parse their layouts through the registrator's layout
        /// parser.
        /// </summary>
        partial void RegisterBuildContent(ProtoRegistrator registrator)
        {
            ProtosDb db = registrator.PrototypesDb;
            var syntheticDiesel = new ProductProto.ID("SyntheticDiesel");
            db.Add(new LiquidProductProto(syntheticDiesel, Proto.CreateStr(syntheticDiesel, "Synthetic diesel")));
            var ironMolten = new ProductProto.ID("IronMolten");
            db.Add(new MoltenProductProto(ironMolten, Proto.CreateStr(ironMolten, "Molten iron")));

            var channel = new StaticEntityProto.ID("MoltenMetalChannel");
            db.Add(new TransportProto(channel, Proto.CreateStr(channel, "Molten channel"),
                new ThicknessTilesF(Fix32.Half), new Quantity(4), 1.Tiles(), 0.5.Tiles(), new RelTile1i(1), false, false,
                Option<TerrainTileSurfaceProto>.None, new ThicknessTilesI(0), db.GetOrThrow<IoPortShapeProto>(Ids.IoPortShapes.MoltenMetalChannel),
                Electricity.Zero, Percent.Fifty, false, true, Costs.Build.CP2(1).MapToEntityCosts(registrator), Duration.FromSec(1),
                new TransportProto.Gfx(null, true, "Assets/Base/Transports/MoltenChannel/MoltenChannel.mat", 1f, true, null, null,
                    null, null, 0f, null, 0.4f, 1f, true, "Assets/Unity/Generated/Icons/Transport/MoltenMetalChannel.png", true, 2, null, false)));

            ProductProto diesel = db.GetOrThrow<ProductProto>(Ids.Products.Diesel);
            var ship = new Proto.ID("CargoShip");
            db.Add(new CargoShipProto(ship, Proto.CreateStr(ship, "Cargo ship"), ImmutableArray.Create(
                new CargoShipProto.FuelData(diesel, new Quantity(100), new Quantity(60), diesel, ImmutableArray.Create(diesel),
                    AssetValue.Empty, Percent.Hundred, Option<CargoShipProto.Gfx>.None))));

            var mineTower = new StaticEntityProto.ID("MineTower");
            db.Add(new MineTowerProto(mineTower, Proto.CreateStr(mineTower, "Mine tower"),
                registrator.LayoutParser.ParseLayoutOrThrow(EntityLayoutParams.Default, "[4][4][4]", "[4][4][4]", "[4][4][4]"),
                Costs.Build.CP(40).MapToEntityCosts(registrator), new LayoutEntityProto.Gfx("Assets/Base/Buildings/MineTower.prefab")));
            var shipyard = new StaticEntityProto.ID("Shipyard");
            db.Add(new ShipyardProto(shipyard, Proto.CreateStr(shipyard, "Shipyard"),
                registrator.LayoutParser.ParseLayoutOrThrow(EntityLayoutParams.Default, "[2][2][2][2]", "[2][2][2][2]", "[2][2][2][2]"),
                Costs.Build.CP(100).MapToEntityCosts(registrator), new LayoutEntityProto.Gfx("Assets/Base/Buildings/Shipyard.prefab")));
            var oreSorting = new StaticEntityProto.ID("OreSortingPlantT1");
            db.Add(new OreSortingPlantProto(oreSorting, Proto.CreateStr(oreSorting, "Ore sorting plant"),
                registrator.LayoutParser.ParseLayoutOrThrow(EntityLayoutParams.Default, "[3][3][3][3]", "A~>[3][3]>~X", "[3][3][3][3]"),
                Costs.Build.CP2(60).MapToEntityCosts(registrator), new Quantity(20), new Quantity(40), new Quantity(10), Duration.FromSec(10),
                new Quantity(10), Percent.Zero, Electricity.Zero, ImmutableArray<AnimationParams>.Empty,
                new OreSortingPlantProto.Gfx("Assets/Base/Buildings/OreSortingPlant.prefab", "", default, default, Option<string>.None, default,
                    false, null, null, false)));
        }
    }
}
