using System;
using Mafi;
using Mafi.Base;
using Mafi.Core;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;

namespace GameplayPP
{
    // ==============================================================
    // Data class: registers the Truck HQ (Parking HQ) building and its research node.
    //
    // A Storage proto with an empty product filter, so the building takes no cargo; its fuel
    // ports A-D are served by ParkingHQManager. The layout reuses the vanilla Vehicle Depot
    // model, whose despawn positions ParkingHQManager reads.
    // ==============================================================
    public class ParkingHouseData : IModData
    {
        /// <summary>
        /// Built entities are matched against this id's Value, and the research node unlocks it, so
        /// renaming it orphans existing placements.
        /// </summary>
        public static readonly StaticEntityProto.ID ParkingHQId = new StaticEntityProto.ID("ParkingHQ");
        public static readonly ResearchNodeProto.ID ParkingHQResearchId = new ResearchNodeProto.ID("GameplayPP_ParkingHQ");

        /// <summary>Trucks parked at most, as ParkingHQManager caps MaxAllowed.</summary>
        public const int CAPACITY = 50;
        /// <summary>
        /// Each layout row below is 24 three-character tokens (72 characters), and there are 14
        /// rows; a row of another length breaks the grid.
        /// </summary>
        public const int LAYOUT_WIDTH = 24;
        public const int LAYOUT_HEIGHT = 14;

        // Service slider settings from the mod config, set by GameplayPPMod's constructor before
        // RegisterPrototypes: the highest maintenance cut, the kW it draws per percent and the
        // mechanics shown per step. The building reserves power for the highest cut, 30 * 60 =
        // 1800 kW by default.
        public static int ServiceReductionMaxPct = 30;
        public static int ServicePowerPerPctKw = 60;
        public static int ServiceWorkersPerStep = 22;

        public void RegisterData(ProtoRegistrator registrator)
        {
            // The research node unlocks ParkingHQId, so the building goes first.
            CreateBuilding(registrator, BuildingCategoryHelper.GetSubCategory(registrator, BuildingCategoryHelper.OtherSubId));
            CreateResearchNode(registrator, registrator.PrototypesDb);
        }

        private static string Description()
        {
            return ModTranslation.Get(
                "Parks idle, unassigned trucks so they wait in one place instead of crowding roads " +
                "and storages.\n\n" +
                "Trucks that stay idle are called in and wait inside; when vanilla logistics needs " +
                "one, it drives out through the exit door. Cargo a parked truck still carries is " +
                "offloaded to the shipyard.\n\n" +
                "Fuel ports A/B/C/D feed parked trucks with diesel, synthetic diesel, hydrogen or " +
                "charged batteries; empty batteries go back to the shipyard.\n\n" +
                "The service slider reduces the maintenance of parked trucks for electricity.");
        }

        private void CreateBuilding(ProtoRegistrator registrator, Proto.ID categoryId)
        {
            try
            {
                // RegisterPrototypes runs more than once; the second time finds the building.
                if (registrator.PrototypesDb.TryGetProto<StaticEntityProto>(ParkingHQId, out _))
                {
                    return;
                }

                // A failure anywhere in the chain leaves the building out; the research node is
                // still tried.
                registrator.StorageProtoBuilder.Start(
                        ModTranslation.Get("Parking HQ"),
                        ParkingHQId)
                    .Description(Description(), "short description")
                    .SetCost(
                        Costs.Build.CP(120)
                            .CP2(120).CP3(160)
                            .Steel(180)
                            .Priority(4))
                    .SetCategories(new[] { categoryId })
                    // Empty product filter: no cargo acceptance.
                    .SetProductsFilter(_ => false)
                    .SetCapacity(CAPACITY)
                    .SetNoTransferLimit()
                    .SetPowerConsumedForProductsExchange((ServiceReductionMaxPct * ServicePowerPerPctKw).Kw())
                    .SetLayout(
                        new EntityLayoutParams(
                            // Tiles with a vehicle surface.
                            x => x.HasVehicleSurface
                        ),
                        new[]
                        {
                            // === Row 0: back wall ===
                            "[2][2][2][2][2][2][2][2][2][2][2][2][2][2][2][2][2][2][2][2][2][2][2][2]",
                            // === Rows 1-12: parking floor, open at the east end where the doors are ===
                            "[2]_1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1_",
                            "[2]_1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1_",
                            "[2]_1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1_",
                            "[2]_1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1_",
                            "[2]_1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1_",
                            "[2]_1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1_",
                            "[2]_1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1_",
                            "[2]_1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1_",
                            "[2]_1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1_",
                            "[2]_1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1_",
                            "[2]_1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1_",
                            "[2]_1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1_",
                            // === Row 13: front wall with fuel ports A, B, C, D ===
                            "[2][2][2][2]A@^[2]B@^[2]C@^[2]D@^[2][2][2][2][2][2][2][2][2][2][2][2][2]",
                        })
                    // Vanilla Vehicle Depot prefab.
                    .SetPrefabPath("Assets/Base/Buildings/VehicleDepots/VehicleDepot.prefab")
                    .SetCustomIconPath(BuildingIconPatch.ParkingHQIconPath)
                    .BuildAndAdd(null);
            }
            catch (Exception)
            {
            }
        }

        // Research node: unlocked after Vehicle Assembly II.
        private void CreateResearchNode(ProtoRegistrator registrator, ProtosDb protosDb)
        {
            try
            {
                if (protosDb.TryGetProto<ResearchNodeProto>(ParkingHQResearchId, out _))
                {
                    return;
                }

                // Without the parent the node is left out, and the building stays locked.
                var parentNode = protosDb.GetOrThrow<ResearchNodeProto>(Ids.Research.VehicleAssembly2);

                registrator.ResearchNodeProtoBuilder
                    .Start(ModTranslation.Get("Parking HQ"), ParkingHQResearchId, 1, "title of a research node in the research tree")
                    .Description(Description(), "description of a research node in the research tree")
                    .SetGridPosition(new Vector2i(72, 4))
                    .AddParents(parentNode)
                    .AddLayoutEntityToUnlock(ParkingHQId)
                    .BuildAndAdd();
            }
            catch (Exception)
            {
            }
        }
    }
}
