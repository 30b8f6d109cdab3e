/*
 * Defines a large mod truck: RegisterData passes VehicleDataHelper.RegisterVariants the IDs below,
 * display text and a factory lambda, and the helper builds the prototypes.
 */
namespace GameplayPP;

using Mafi;
using Mafi.Base;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Core.Products;
using Mafi.Core.Research;
using Mafi.Localization;
using Mafi.Unity.Entities.Dynamic;

internal class TerexTruckData : IModData {
    /// <summary>
    /// Both truck IDs go into the same helper call as the group and research IDs.
    /// </summary>
    public static readonly DynamicEntityProto.ID TerexId = new DynamicEntityProto.ID("TruckTerex");
    public static readonly DynamicEntityProto.ID TerexHydrogenId = new DynamicEntityProto.ID("TruckTerexH");
    public static readonly ResearchNodeProto.ID TerexResearchId = new ResearchNodeProto.ID("GameplayPP_Terex");
    public static readonly Proto.ID TerexGroupId = new Proto.ID("GameplayPP_TerexGroup");

    public void RegisterData(ProtoRegistrator registrator) {
        // The helper calls the lambda with an ID, strings and a fuel product, so every truck it
        // builds has a 300-unit tank, capacity 180 and the T3 prefab, differing only in ID,
        // strings and fuel.
        VehicleDataHelper.RegisterVariants(registrator, TerexId, TerexHydrogenId, TerexGroupId, TerexResearchId,
            "Terex Truck",
            "A large transport truck for loose and unit products, carrying half again the load of a Heavy Hauler.",
            new Vector2i(60, 12),
            (id, strings, fuel) => new Mafi.Core.Vehicles.Trucks.TruckProto(id, strings,
                new Mafi.Core.Vehicles.FuelTankProto(fuel, new Quantity(300)), 0.7f.ToFix32(),
                "Assets/Base/Vehicles/TruckT3.prefab", new Quantity(180), Mafi.Collections.ImmutableCollections.ImmutableArray<System.Numerics.Vector3>.Empty));
    }
}
