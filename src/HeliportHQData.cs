/*
 * Registers a vehicle-depot building that acts as a base for cargo helicopters, but only when a
 * truck prototype with the ID "CargoHelicopter" is already in the prototype database. RegisterData
 * records that lookup in a static flag that IsHeliModPresent exposes to other code. It then builds
 * the depot from a generated tile layout, adds whichever helicopter tiers exist as buildable
 * vehicles, and attaches the depot to a research node for unlocking. Exceptions during
 * registration are caught and logged as warnings rather than passed on.
 */
using System;
using System.Linq;
using UnityEngine;
using Mafi;
using Mafi.Base;
using Mafi.Localization;
using Mafi.Core;
using Mafi.Core.Buildings;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Core.Vehicles.Trucks;
using HarmonyLib;

namespace GameplayPP {
    public class HeliportHQData : IModData {
        public static readonly StaticEntityProto.ID HeliportHQId = new StaticEntityProto.ID("BradelinHeliportHQ");
        /// <summary>
        /// Shared static state, reset at the start of every RegisterData call and set to true only
        /// once the helicopter prototype has been found.
        /// </summary>
        static bool s_heliModPresent = false;

        /// <summary>
        /// Size of the layout grid in tiles; BuildLayoutRows writes LAYOUT_ROWS strings, each with
        /// three characters per column plus a three-character suffix.
        /// </summary>
        public const int LAYOUT_COLS = 116;
        public const int LAYOUT_ROWS = 57;

        public static bool IsHeliModPresent() { return s_heliModPresent; }

        public void RegisterData(ProtoRegistrator registrator) {
            // The reset comes before the lookup, so a later registration without the helicopter
            // prototype reports the mod as absent instead of keeping an earlier true.
            s_heliModPresent = false;
            try {
                TruckProto heliProto;
                if (!registrator.PrototypesDb.TryGetProto<TruckProto>(new Proto.ID("CargoHelicopter"), out heliProto)) {
                    // Cargo Helicopter mod is not loaded. Hide the whole feature.
                    return;
                }
                // The flag is set before the building is registered, so if RegisterHeliportHQ
                // throws, the flag stays true while only a warning is logged.
                s_heliModPresent = true;
                RegisterHeliportHQ(registrator);
            } catch (Exception ex) {
                Log.Warning("[GP++] HeliportHQ RegisterData EXCEPTION: " + ex.Message);
            }
        }

        void RegisterHeliportHQ(ProtoRegistrator registrator) {
            ProtosDb protosDb = registrator.PrototypesDb;
            // Returns early when the ID is already registered, so a repeated call does not add the
            // depot a second time.
            if (protosDb.TryGetProto<StaticEntityProto>(HeliportHQId, out _)) {
                return;
            }

            Proto.ID subCategoryId = BuildingCategoryHelper.GetSubCategory(registrator, BuildingCategoryHelper.OtherSubId);

            string hqName = ModTranslation.Get("Helicopter HQ");
            string hqDesc = ModTranslation.Get(
                "A large open heliport that acts as a home base for cargo helicopters. " +
                "Idle helicopters fly here on their own, land on one of the 40 parking stands, " +
                "and wait for their next assignment.\n\n" +
                "This base does not assemble helicopters - build those at an Open Heliport.\n\n" +
                "Huge thanks to Corvin for letting me use the model from his Cargo Helicopter mod.");

            // Custom layout token that always returns the same spec, regardless of params.
            var hqToken = new CustomLayoutToken(
                "_V_",
                (EntityLayoutParams p, int i) => new LayoutTokenSpec(0, 3, LayoutTileConstraint.None, null, null, null, Fix32.FromFloat(3f))
            );

            VehicleDepotProto proto = registrator.VehicleDepotProtoBuilder
                .Start(hqName, id: HeliportHQId)
                .Description(hqDesc, "short description")
                .SetCategories(subCategoryId)
                .SetCost(Costs.Build.CP(150).CP2(150).CP3(285).Steel(200).Product(100, Ids.Products.Iron).Priority(4))
                .SetConsumedPower(250.Kw())
                .SetSpawnInterval(1.Seconds())
                .SetDoorOpenCloseDuration(Duration.FromKeyframes(100))
                .SetSpawnTiles(new RelTile2f(-4, 0), new RelTile2f(-4, 1))
                .SetDespawnTiles(new RelTile2f(0, 0), new RelTile2f(1, 0))
                .SetLayout(new EntityLayoutParams(null, new[] { hqToken }), BuildLayoutRows())
                .SetCustomIconPath("GameplayPP/Icons/HeliHQ.png")
                .SetPrefabPath("Assets/OpenHeliport/Prefabs/open_heliport.prefab")
                .BuildAndAdd();

            // Add all three helicopter tiers as buildable vehicles.
            AddBuildable(protosDb, proto, "CargoHelicopter");
            // Any tier missing from the database is skipped, so the depot may end up with one, two
            // or three buildable helicopters.
            AddBuildable(protosDb, proto, "CargoHelicopterT2");
            AddBuildable(protosDb, proto, "CargoHelicopterT3");

            TryUnlockResearch(protosDb, proto);
        }

        static void AddBuildable(ProtosDb protosDb, VehicleDepotProto proto, string heliId) {
            try {
                TruckProto heliProto;
                if (protosDb.TryGetProto<TruckProto>(new Proto.ID(heliId), out heliProto)) {
                    proto.AddBuildableEntity(heliProto);
                }
            } catch (Exception) {
                // Tier not present; skip silently.
            }
        }

        /// <summary>
        /// If the research node is missing, the warning is logged but the depot stays registered,
        /// just without a research unlock.
        /// </summary>
        static void TryUnlockResearch(ProtosDb protosDb, VehicleDepotProto proto) {
            try {
                protosDb.GetOrThrow<ResearchNodeProto>(Ids.Research.VehicleAssembly2)
                        .AddProtoToUnlock(proto, false);
            } catch (Exception ex) {
                Log.Warning("[GP++] HeliportHQ research unlock failed: " + ex.Message);
            }
        }

        static string[] BuildLayoutRows() {
            string[] rows = new string[LAYOUT_ROWS];
            // Capacity is one full row: 116 * 3 + 3 = 351 characters.
            var sb = new System.Text.StringBuilder(LAYOUT_COLS * 3 + 3);
            // Integer division gives centerRow 28 and centerCol 58.
            int centerRow = LAYOUT_ROWS / 2;
            int centerCol = LAYOUT_COLS / 2;

            for (int r = 0; r < LAYOUT_ROWS; r++) {
                sb.Length = 0;
                for (int c = 0; c < LAYOUT_COLS; c++) {
                    // Only rows 27–28 and columns 57–58 match, a 2x2 block written as " * ". Every
                    // other tile gets the custom "_V_" token registered in RegisterHeliportHQ.
                    bool isHost = (r == centerRow || r == centerRow - 1) &&
                                  (c == centerCol || c == centerCol - 1);
                    sb.Append(isHost ? " * " : "_V_");
                }
                // Rows 23, 26, 29 and 32 get the suffixes A@+, B@+, C@+ and D@+. All other rows
                // get three spaces, so every row keeps the same length.
                if (r == centerRow - 5) sb.Append("A@+");
                else if (r == centerRow - 2) sb.Append("B@+");
                else if (r == centerRow + 1) sb.Append("C@+");
                else if (r == centerRow + 4) sb.Append("D@+");
                else sb.Append("   ");
                rows[r] = sb.ToString();
            }
            return rows;
        }
    }
}
