/*
 * Registers a heavy hauler truck as two prototype variants, under HeavyHaulerId and
 * HeavyHaulerHydrogenId, sharing one group and one research node, through
 * VehicleDataHelper.RegisterVariants. The truck reuses the T2 truck prefab and the T2 flat-bed
 * product offsets lifted upward.
 */
using System.Numerics;
using HarmonyLib;
using Mafi;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Game;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Core.Roads;
using Mafi.Core.Terrain;
using Mafi.Localization;
using Mafi.Unity;

namespace GameplayPP
{
    // ==================== DATA INTEGRATION ====================
    class HeavyHaulerData : IModData
    {
        public static readonly DynamicEntityProto.ID HeavyHaulerId = new DynamicEntityProto.ID("TruckHeavyHauler");
        public static readonly DynamicEntityProto.ID HeavyHaulerHydrogenId = new DynamicEntityProto.ID("TruckHeavyHaulerH");
        public static readonly ResearchNodeProto.ID HeavyHaulerResearchId = new ResearchNodeProto.ID("GameplayPP_HeavyHauler");
        public static readonly Proto.ID HeavyHaulerGroupId = new Proto.ID("GameplayPP_HeavyHaulerGroup");

        public void RegisterData(ProtoRegistrator registrator)
        {
            // The factory lambda takes an id, strings and a fuel value from RegisterVariants and
            // builds a TruckProto with a fuel tank of 200, the T2 prefab, a Quantity of 120 and
            // the raised offsets.
            VehicleDataHelper.RegisterVariants(registrator, HeavyHaulerId, HeavyHaulerHydrogenId, HeavyHaulerGroupId, HeavyHaulerResearchId,
                "Heavy Hauler",
                "A heavy flat-bed truck that carries twice the load of a T2 truck. Its bed is raised to fit its larger wheels.",
                new Vector2i(60, 10),
                (id, strings, fuel) => new TruckProto(id, strings, new FuelTankProto(fuel, new Quantity(200)), 0.8f.ToFix32(),
                    "Assets/Base/Vehicles/TruckT2.prefab", new Quantity(120), ScaledFlatBedOffsets()));
        }

        /// <summary>
        /// Copies the T2 flat-bed product offsets and adds 0.55 to each Y, so (1, 2, 3) becomes (1,
        /// 2.55, 3), placing cargo on the raised bed; X and Z are unchanged.
        /// </summary>
        static ImmutableArray<Vector3> ScaledFlatBedOffsets()
        {
            var src = FlatBedAttachmentProto.Gfx.ProductOffsetsTruckT2();
            var arr = new Vector3[src.Length];
            for (int i = 0; i < src.Length; i++)
                arr[i] = new Vector3(src[i].X, src[i].Y + 0.55f, src[i].Z);
            return arr.ToImmutableArray();
        }
    }
}
