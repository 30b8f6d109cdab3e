// Stand-in for the base game's own content: the vanilla protos that the mod names through Mafi.Base.Ids, registered before any mod.
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Mods;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;

namespace Mafi.Base
{
    public partial class BaseData : IModData
    {
        public void RegisterData(ProtoRegistrator registrator)
        {
            ProtosDb db = registrator.PrototypesDb;
            // Registers only the products named by the mod, each with its id as its display name;
            // the base game registers many more products, such as iron ore and copper, under
            // translated names.
            foreach (ProductProto.ID id in new[] { Ids.Products.ConstructionParts, Ids.Products.ConstructionParts2, Ids.Products.ConstructionParts3,
                Ids.Products.ConstructionParts4, Ids.Products.Steel, Ids.Products.Iron, Ids.Products.Electronics, Ids.Products.Electronics2,
                Ids.Products.MaintenanceT1, Ids.Products.Rubber, Ids.Products.MechanicalParts })
                db.Add(new CountableProductProto(id, Proto.CreateStr(id, id.Value)));
            foreach (ProductProto.ID id in new[] { Ids.Products.Coal, Ids.Products.Woodchips, Ids.Products.Biomass })
                db.Add(new LooseProductProto(id, Proto.CreateStr(id, id.Value)));
            foreach (ProductProto.ID id in new[] { Ids.Products.Water, Ids.Products.Diesel, Ids.Products.HeavyOil })
                db.Add(new LiquidProductProto(id, Proto.CreateStr(id, id.Value)));
            foreach (ProductProto.ID id in new[] { Ids.Products.SteamDepleted, Ids.Products.Hydrogen, Ids.Products.Exhaust })
                db.Add(new GasProductProto(id, Proto.CreateStr(id, id.Value)));

            db.Add(new IoPortShapeProto(Ids.IoPortShapes.Pipe, Proto.CreateStr(Ids.IoPortShapes.Pipe, "Pipe"), '@', FluidProductProto.ProductType));
            db.Add(new IoPortShapeProto(Ids.IoPortShapes.LooseMaterialConveyor, Proto.CreateStr(Ids.IoPortShapes.LooseMaterialConveyor, "Conveyor"), '~', LooseProductProto.ProductType));
            db.Add(new IoPortShapeProto(Ids.IoPortShapes.FlatConveyor, Proto.CreateStr(Ids.IoPortShapes.FlatConveyor, "Flat conveyor"), '#', CountableProductProto.ProductType));
            db.Add(new IoPortShapeProto(Ids.IoPortShapes.MoltenMetalChannel, Proto.CreateStr(Ids.IoPortShapes.MoltenMetalChannel, "Molten channel"), '\'', MoltenProductProto.ProductType));

            db.Add(new ToolbarCategoryProto(Ids.ToolbarCategories.Transports_Molten, Proto.CreateStr(Ids.ToolbarCategories.Transports_Molten, "Molten"),
                10f, "Assets/Unity/UserInterface/Toolbar/Molten.svg", true, "", null, null, null));

            // Only four research nodes are built, and none unlocks anything; the base game's
            // research tree has many more nodes, and they unlock buildings and other content.
            ResearchNodeProto lab2 = registrator.ResearchNodeProtoBuilder.Start("Research lab 2", Ids.Research.ResearchLab2, 10).BuildAndAdd();
            registrator.ResearchNodeProtoBuilder.Start("Research lab 3", Ids.Research.ResearchLab3, 20).AddParents(lab2).BuildAndAdd();
            registrator.ResearchNodeProtoBuilder.Start("Vehicle assembly 2", Ids.Research.VehicleAssembly2, 10).AddParents(lab2).BuildAndAdd();
            registrator.ResearchNodeProtoBuilder.Start("Conveyor belts 3", Ids.Research.ConveyorBeltsT3, 10).AddParents(lab2).BuildAndAdd();

            registrator.StorageProtoBuilder.Start("Storage unit", Ids.Buildings.StorageUnit)
                .SetCost(Costs.Build.CP(40)).SetCapacity(180)
                .SetLayout("[3][3][3]", "A#>[3]>#B", "[3][3][3]")
                .SetPrefabPath("Assets/Base/Buildings/Storages/UnitT1.prefab")
                .BuildAndAdd(CountableProductProto.ProductType);
            registrator.StorageProtoBuilder.Start("Fluid storage 2", Ids.Buildings.StorageFluidT2)
                .SetCost(Costs.Build.CP2(40)).SetCapacity(300)
                .SetLayout("[4][4][4]", "A@>[4]>@B", "[4][4][4]")
                .SetPrefabPath("Assets/Base/Buildings/Storages/FluidT2.prefab")
                .BuildAsFluidAndAdd();
            registrator.VehicleDepotProtoBuilder.Start("Vehicles depot", Ids.Buildings.VehiclesDepot)
                .SetCost(Costs.Build.CP(60))
                .SetLayout("[2][2][2][2]", "[2]_1__1_[2]", "[2]_1__1_[2]", "[2][2][2][2]")
                .SetPrefabPath("Assets/Base/Buildings/VehicleDepots/VehicleDepot.prefab")
                .SetSpawnTiles(new RelTile2f(0, 0), new RelTile2f(4, 0))
                .SetDespawnTiles(new RelTile2f(4, -1), new RelTile2f(0, -1))
                .BuildAndAdd();
            registrator.VehicleDepotProtoBuilder.Start("Vehicles depot 3", Ids.Buildings.VehiclesDepotT3)
                .SetCost(Costs.Build.CP3(60))
                .SetLayout("[3][3][3][3][3]", "[3]_1__1__1_[3]", "[3]_1__1__1_[3]", "[3][3][3][3][3]")
                .SetPrefabPath("Assets/Base/Buildings/VehicleDepots/VehicleDepotT3.prefab")
                .SetSpawnTiles(new RelTile2f(0, 0), new RelTile2f(5, 0))
                .SetDespawnTiles(new RelTile2f(5, -1), new RelTile2f(0, -1))
                .BuildAndAdd();
            RegisterTransports(registrator);
            RegisterBuildContent(registrator);
            RegisterRoads(registrator);
        }

        /// <summary>The base game's transports (stubs/Mafi.Core/fluids/BaseTransports.cs).</summary>
        partial void RegisterTransports(ProtoRegistrator registrator);

        /// <summary>What the built entities' jobs name (stubs/Mafi.Core/build/BuildContent.cs).</summary>
        partial void RegisterBuildContent(ProtoRegistrator registrator);

        /// <summary>The base game's roads and bridges (stubs/Mafi.Core/roads/BaseRoads.cs).</summary>
        partial void RegisterRoads(ProtoRegistrator registrator);
    }
}
