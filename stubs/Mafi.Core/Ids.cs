// Stand-in for the base game's proto ids (Mafi.Base.Ids, Mafi.Core.IdsCore): the ids the mod names.
using Mafi.Core.Entities.Static;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;

namespace Mafi.Base
{
    public static partial class Ids
    {
        public static partial class Products
        {
            public static readonly ProductProto.ID ConstructionParts = new ProductProto.ID("ConstructionParts");
            public static readonly ProductProto.ID ConstructionParts2 = new ProductProto.ID("ConstructionParts2");
            public static readonly ProductProto.ID ConstructionParts3 = new ProductProto.ID("ConstructionParts3");
            public static readonly ProductProto.ID ConstructionParts4 = new ProductProto.ID("ConstructionParts4");
            public static readonly ProductProto.ID Steel = new ProductProto.ID("Steel");
            public static readonly ProductProto.ID Iron = new ProductProto.ID("Iron");
            public static readonly ProductProto.ID Electronics = new ProductProto.ID("Electronics");
            public static readonly ProductProto.ID Electronics2 = new ProductProto.ID("Electronics2");
            public static readonly ProductProto.ID MaintenanceT1 = new ProductProto.ID("MaintenanceT1");
            public static readonly ProductProto.ID Rubber = new ProductProto.ID("Rubber");
            public static readonly ProductProto.ID MechanicalParts = new ProductProto.ID("MechanicalParts");
            public static readonly ProductProto.ID Water = new ProductProto.ID("Water");
            public static readonly ProductProto.ID SteamDepleted = new ProductProto.ID("SteamDepleted");
            public static readonly ProductProto.ID Diesel = new ProductProto.ID("Diesel");
            public static readonly ProductProto.ID Hydrogen = new ProductProto.ID("Hydrogen");
            public static readonly ProductProto.ID HeavyOil = new ProductProto.ID("HeavyOil");
            public static readonly ProductProto.ID Exhaust = new ProductProto.ID("Exhaust");
            public static readonly ProductProto.ID Coal = new ProductProto.ID("Coal");
            public static readonly ProductProto.ID Woodchips = new ProductProto.ID("Woodchips");
            public static readonly ProductProto.ID Biomass = new ProductProto.ID("Biomass");
        }

        public static partial class Research
        {
            public static readonly ResearchNodeProto.ID ResearchLab2 = new ResearchNodeProto.ID("ResearchLab2");
            public static readonly ResearchNodeProto.ID ResearchLab3 = new ResearchNodeProto.ID("ResearchLab3");
            public static readonly ResearchNodeProto.ID VehicleAssembly2 = new ResearchNodeProto.ID("VehicleAssembly2");
            public static readonly ResearchNodeProto.ID ConveyorBeltsT3 = new ResearchNodeProto.ID("ConveyorBeltsT3");
        }

        public static partial class Buildings
        {
            public static readonly StaticEntityProto.ID StorageUnit = new StaticEntityProto.ID("StorageUnit");
            public static readonly StaticEntityProto.ID StorageFluidT2 = new StaticEntityProto.ID("StorageFluidT2");
            public static readonly StaticEntityProto.ID VehiclesDepot = new StaticEntityProto.ID("VehiclesDepot");
            public static readonly StaticEntityProto.ID VehiclesDepotT3 = new StaticEntityProto.ID("VehiclesDepotT3");
        }

        public static partial class IoPortShapes
        {
            public static readonly Proto.ID Pipe = new Proto.ID("IoPortShape_Pipe");
            public static readonly Proto.ID LooseMaterialConveyor = new Proto.ID("IoPortShape_LooseMaterialConveyor");
            public static readonly Proto.ID FlatConveyor = new Proto.ID("IoPortShape_FlatConveyor");
            public static readonly Proto.ID MoltenMetalChannel = new Proto.ID("IoPortShape_MoltenMetalChannel");
        }

        public static partial class Transports
        {
            public static readonly StaticEntityProto.ID PipeT4 = new StaticEntityProto.ID("PipeT4");
        }

        public static partial class ToolbarCategories
        {
            public static readonly Proto.ID Transports_Molten = new Proto.ID("TransportsMolten");
        }

        public static partial class TerrainTileSurfaces
        {
            public static readonly Proto.ID SettlementPaths = new Proto.ID("SettlementPaths");
        }
    }
}

namespace Mafi.Core
{
    public static partial class IdsCore
    {
        public static partial class Transports
        {
            /// <summary>The id of the lift of the given port shape and height (negative heights go down).</summary>
            public static StaticEntityProto.ID GetLiftIdFor(Proto.ID portShapeId, int height) =>
                new StaticEntityProto.ID($"Lift_{portShapeId.Value}_{(height < 0 ? "M" + -height : height.ToString())}");
        }
    }
}
