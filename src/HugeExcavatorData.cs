/*
 * Registers two excavators that share every setting except fuel, along with the group that holds
 * them and the research node for them. All of this goes through one call to
 * VehicleDataHelper.RegisterVariants.
 */
using Mafi;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Core.Vehicles.Excavators;
using Mafi.Core.Vehicles;

namespace GameplayPP
{
    /// <summary>The Huge Excavator: a diesel and a hydrogen variant, their group and their research node.</summary>
    public class HugeExcavatorData : IModData
    {
        public static readonly DynamicEntityProto.ID HugeExcavatorId = new DynamicEntityProto.ID("ExcavatorHuge");
        public static readonly DynamicEntityProto.ID HugeExcavatorHydrogenId = new DynamicEntityProto.ID("ExcavatorHugeH");
        public static readonly ResearchNodeProto.ID HugeExcavatorResearchId = new ResearchNodeProto.ID("GameplayPP_HugeExcavator");
        /// <summary>
        /// This group ID is a plain Proto.ID, unlike the typed IDs above it. All four IDs go to the
        /// helper in the order vehicle, hydrogen vehicle, group, research.
        /// </summary>
        public static readonly Proto.ID HugeExcavatorGroupId = new Proto.ID("GameplayPP_HugeExcavatorGroup");

        public void RegisterData(ProtoRegistrator registrator)
        {
            // The lambda builds an ExcavatorProto from the id, strings and fuel it is given. The
            // tank size of 400, the 0.5 value, the T3 excavator prefab and the Quantity of 30 are
            // fixed, so the variants it builds can differ only in id, strings and fuel.
            VehicleDataHelper.RegisterVariants(registrator, HugeExcavatorId, HugeExcavatorHydrogenId, HugeExcavatorGroupId, HugeExcavatorResearchId,
                "Huge Excavator",
                "A mining excavator with a bucket twice the size of a T3 excavator's. Too large for the vanilla depots' doors; the Excavator HQ fits it.",
                new Vector2i(60, 14),
                (id, strings, fuel) => new ExcavatorProto(id, strings, new FuelTankProto(fuel, new Quantity(400)), 0.5f.ToFix32(),
                    "Assets/Base/Vehicles/ExcavatorT3.prefab", new Quantity(30)));
        }
    }
}
