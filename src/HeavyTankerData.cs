using Mafi;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Trucks;

namespace GameplayPP
{
    /// <summary>
    /// The Heavy Tanker: a diesel and a hydrogen variant, their group and their research node. On
    /// bridges it keeps its own clearance (BridgeAccessPatch).
    /// </summary>
    public class HeavyTankerData : IModData
    {
        public static readonly DynamicEntityProto.ID HeavyTankerId = new DynamicEntityProto.ID("TruckHeavyTanker");
        public static readonly DynamicEntityProto.ID HeavyTankerHydrogenId = new DynamicEntityProto.ID("TruckHeavyTankerH");
        public static readonly ResearchNodeProto.ID HeavyTankerResearchId = new ResearchNodeProto.ID("GameplayPP_HeavyTanker");
        public static readonly Proto.ID HeavyTankerGroupId = new Proto.ID("GameplayPP_HeavyTankerGroup");

        public void RegisterData(ProtoRegistrator registrator)
        {
            VehicleDataHelper.RegisterVariants(registrator, HeavyTankerId, HeavyTankerHydrogenId, HeavyTankerGroupId, HeavyTankerResearchId,
                "Heavy Tanker",
                "A tank truck for fluids that carries twice the load of a T2 tanker.",
                new Vector2i(60, 16),
                (id, strings, fuel) => new TruckProto(id, strings, new FuelTankProto(fuel, new Quantity(250)), 0.7f.ToFix32(),
                    "Assets/Base/Vehicles/TankerT2.prefab", new Quantity(160), ImmutableArray<System.Numerics.Vector3>.Empty,
                    // A tank: it carries fluids (MoltenTransportPatch widens tanks to molten products).
                    ImmutableArray.Create<AttachmentProto>(new TankAttachmentProto(p => p is FluidProductProto)),
                    p => p is FluidProductProto, registrator.PrototypesDb.All<ProductProto>()));
        }
    }
}
