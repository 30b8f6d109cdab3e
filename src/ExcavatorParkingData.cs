/*
 * Registers two prototypes: a storage-type building whose product filter rejects every product,
 * laid out on a 29 by 20 tile grid and drawn with the vanilla T3 Vehicle Depot prefab, and a
 * research node that unlocks that building. RegisterData looks up the Other building subcategory,
 * then builds the building before the research node, because the node lists the building's id as
 * the layout entity it unlocks. Each step returns early when a prototype with its id already
 * exists, so calling RegisterData again adds no duplicates. Each step also discards any exception
 * it meets, so a failure leaves only that one prototype unregistered.
 */
using System;
using Mafi;
using Mafi.Base;
using Mafi.Core;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;

namespace GameplayPP
{
    // ==============================================================
    // Data class: registers the building and the research node.
    //
    // Uses StorageProtoBuilder with an empty product filter, so the building
    // accepts no cargo. The layout reuses the vanilla T3 Vehicle Depot model.
    // ==============================================================
    public class ExcavatorParkingData : IModData
    {
        /// <summary>
        /// Building id shared with the entity patch, which compares its Value against each
        /// initialized entity's prototype id to recognise placed parkings. The research node also
        /// uses it as the entity to unlock.
        /// </summary>
        public static readonly StaticEntityProto.ID ExcavatorParkingId = new StaticEntityProto.ID("ExcavatorParking");
        /// <summary>
        /// Kept apart from the building id; it drives the duplicate check in CreateResearchNode and
        /// names the node when it is built.
        /// </summary>
        public static readonly ResearchNodeProto.ID ExcavatorParkingResearchId =
            new ResearchNodeProto.ID("GameplayPP_ExcavatorParking");

        /// <summary>
        /// Storage capacity handed to SetCapacity in CreateBuilding.
        /// </summary>
        public const int CAPACITY = 30;
        public const int MAX_CAPACITY = 30;
        /// <summary>
        /// These match the layout strings below: every row holds 29 tile tokens, and there are 20
        /// rows (1 top wall, 4 notched, 9 full-width, 5 notched, 1 bottom wall).
        /// </summary>
        public const int LAYOUT_WIDTH = 29;
        public const int LAYOUT_HEIGHT = 20;

        // Max reduction percent, power drain per percent applied, workers per step.
        public static int ServiceReductionMaxPct = 30;
        /// <summary>
        /// These fields are static and writable, but the building reads them only while
        /// CreateBuilding runs. With the defaults, 30 percent times 5 kW gives the 150 kW set as
        /// power consumed for product exchange; changing the fields afterwards does not alter the
        /// registered prototype.
        /// </summary>
        public static int ServicePowerPerPctKw = 5;
        public static int ServiceWorkersPerStep = 1;

        public void RegisterData(ProtoRegistrator registrator)
        {
            ProtosDb protosDb = registrator.PrototypesDb;
            // The subcategory id becomes the building's only category in SetCategories.
            var otherCategory = BuildingCategoryHelper.GetSubCategory(registrator, BuildingCategoryHelper.OtherSubId);

            // Runs first so ExcavatorParkingId names a registered layout entity when the research
            // node adds it to its unlock list.
            CreateBuilding(registrator, otherCategory);
            CreateResearchNode(registrator, protosDb);
        }

        private void CreateBuilding(ProtoRegistrator registrator, Proto.ID categoryId)
        {
            try
            {
                // An existing prototype under this id ends the method, so a repeated RegisterData
                // call leaves the first registration untouched.
                if (registrator.PrototypesDb.TryGetProto<StaticEntityProto>(ExcavatorParkingId, out _))
                {
                    return;
                }

                // The same title and description text is passed through ModTranslation again for
                // the research node below.
                string tLoc = ModTranslation.Get("Excavator Parking");
                string descLoc = ModTranslation.Get(
                    "Parks idle, unassigned excavators so they stop sitting around unused mine areas " +
                    "and stay ready for re-dispatch.\n\n" +
                    "Excavators enter through the door and wait inside; when a mining tower needs one, " +
                    "vanilla assignment pulls the nearest available excavator out through the same " +
                    "door. Excavators carry no cargo, so nothing is offloaded on park.\n\n" +
                    "Fits all vanilla excavators (T1, T2, T3, Amphibious) and the Huge Excavator. " +
                    "Fuel ports A/B/C feed parked excavators with diesel, synthetic diesel, or hydrogen.\n\n" +
                    "Uses the vanilla T3 Vehicle Depot model so even the Huge Excavator fits inside.");

                // The chain sets the cost and category, uses a filter lambda that returns false
                // for every product so no cargo is accepted, sets capacity and the derived power
                // value, and gives the layout. In the layout rows, the east end is walled off in
                // rows 1 to 4 and 14 to 18 and left open in rows 5 to 13, and ports A, B and C sit
                // in the bottom wall. The prefab path points at the vanilla T3 depot model, which
                // the entity patch then adapts at runtime.
                registrator.StorageProtoBuilder.Start(
                        tLoc,
                        ExcavatorParkingId)
                    .Description(descLoc, "short description")
                    .SetCost(
                        Costs.Build.CP(180)
                            .CP2(180).CP3(320)
                            .Steel(260)
                            .Product(140, Ids.Products.Iron)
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
                            // === Row 0: top wall ===
                            "[2][2][2][2][2][2][2][2][2][2][2][2][2][2][2][2][2][2][2][2][2][2][2][2][2][2][2][2][2]",
                            // === Rows 1-4: interior, walled at the east end ===
                            "[2]_1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1_[2][2][2][2][2][2][2][2]",
                            "[2]_1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1_[2][2][2][2][2][2][2][2]",
                            "[2]_1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1_[2][2][2][2][2][2][2][2]",
                            "[2]_1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1_[2][2][2][2][2][2][2][2]",
                            // === Rows 5-13: full-width interior ===
                            "[2]_1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1_",
                            "[2]_1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1_",
                            "[2]_1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1_",
                            "[2]_1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1_",
                            "[2]_1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1_",
                            "[2]_1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1_",
                            "[2]_1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1_",
                            "[2]_1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1_",
                            "[2]_1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1_",
                            // === Rows 14-18: interior, walled at the east end ===
                            "[2]_1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1_[2][2][2][2][2][2][2][2]",
                            "[2]_1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1_[2][2][2][2][2][2][2][2]",
                            "[2]_1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1_[2][2][2][2][2][2][2][2]",
                            "[2]_1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1_[2][2][2][2][2][2][2][2]",
                            "[2]_1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1__1_[2][2][2][2][2][2][2][2]",
                            // === Row 19: bottom wall with fuel ports A, B, C ===
                            "[2][2][2][2][2][2][2][2][2]A@^[2]B@^[2]C@^[2][2][2][2][2][2][2][2][2][2][2][2][2][2][2]",
                        })
                    // Vanilla T3 Vehicle Depot prefab.
                    .SetPrefabPath("Assets/Base/Buildings/VehicleDepots/VehicleDepotT3.prefab")
                    .SetCustomIconPath("GameplayPP/Icons/ExcavatorParking.png")
                    .BuildAndAdd(null);
            }
            catch (Exception)
            {
            }
        }

        // Research node: unlocked after ResearchLab3.
        private void CreateResearchNode(ProtoRegistrator registrator, ProtosDb protosDb)
        {
            // Any exception, including the one from GetOrThrow when the parent node is missing, is
            // discarded, so the node is simply not registered.
            try
            {
                // Same early return as in CreateBuilding, so repeated registration adds no second
                // node.
                if (protosDb.TryGetProto<ResearchNodeProto>(ExcavatorParkingResearchId, out _))
                {
                    return;
                }

                // GetOrThrow throws when ResearchLab3 is not registered; the catch below then
                // drops the whole node, and the building stays without an unlocking node.
                var parentNode = protosDb.GetOrThrow<ResearchNodeProto>(Ids.Research.ResearchLab3);

                string tLoc = ModTranslation.Get("Excavator Parking");
                string descLoc = ModTranslation.Get(
                    "Parks idle, unassigned excavators so they stop sitting around unused mine areas " +
                    "and stay ready for re-dispatch.\n\n" +
                    "Excavators enter through the door and wait inside; when a mining tower needs one, " +
                    "vanilla assignment pulls the nearest available excavator out through the same " +
                    "door. Excavators carry no cargo, so nothing is offloaded on park.\n\n" +
                    "Fits all vanilla excavators (T1, T2, T3, Amphibious) and the Huge Excavator. " +
                    "Fuel ports A/B/C feed parked excavators with diesel, synthetic diesel, or hydrogen.\n\n" +
                    "Uses the vanilla T3 Vehicle Depot model so even the Huge Excavator fits inside.");

                // Places the node at grid position (72, 7), makes ResearchLab3 its parent, and
                // ties it to the building id registered just before by CreateBuilding.
                registrator.ResearchNodeProtoBuilder
                    .Start(tLoc, ExcavatorParkingResearchId, 1, "title of a research node in the research tree")
                    .Description(descLoc, "description of a research node in the research tree")
                    .SetGridPosition(new Vector2i(72, 7))
                    .AddParents(parentNode)
                    .AddLayoutEntityToUnlock(ExcavatorParkingId)
                    .BuildAndAdd();
            }
            catch (Exception)
            {
            }
        }
    }
}
