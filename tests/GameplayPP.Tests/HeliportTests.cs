using System;
using System.IO;
using System.Linq;
using CargoHelicopter;
using CargoHelicopter.Heliport;
using GameplayPP;
using HarmonyLib;
using Mafi;
using Mafi.Base;
using Mafi.Core;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Products;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Mods;
using Mafi.Core.Ports.Io;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Excavators;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Unity.Entities;
using Mafi.Unity.Vehicles;
using UnityEngine;
using Xunit;

namespace GameplayPP.Tests
{
    public class HeliportTests
    {
        private static ProtoRegistrator NewRegistrator()
        {
            var registrator = new ProtoRegistrator(new ProtosDb());
            registrator.RegisterData<BaseData>();
            return registrator;
        }

        private static Truck NewTruck(TruckProto proto, int id = 0) =>
            new Truck(new EntityId(id), proto, proto.CapacityBase, proto.FuelTank.ValueOrNull);

        /// <summary>A game with the helicopter mod, the Heliport HQ proto and the HQ manager started on the registry.</summary>
        private static StandIn.StandInGame NewGameWithHqManager(VehicleBuffersRegistry registry)
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
            var game = new StandIn.StandInGame(Directory.CreateTempSubdirectory().FullName);
            game.Load(new CargoHelicopterMod(new ModManifest("CargoHelicopter", game.ModFolder)));
            game.Registrator.RegisterData<HeliportHQData>();
            HeliportHQManager.Initialize(game.EntitiesManager, registry, game.ProtosDb, 30, 60, 22);
            return game;
        }

        private static void RegisterByName(ProtoRegistrator registrator, string dataClass) =>
            ((IModData)Activator.CreateInstance(typeof(HugeExcavatorData).Assembly.GetType("GameplayPP." + dataClass, true))).RegisterData(registrator);

        [Theory]
        [InlineData("HeavyHaulerData", "TruckHeavyHauler", "GameplayPP_HeavyHaulerGroup", "GameplayPP_HeavyHauler")]
        [InlineData("TerexTruckData", "TruckTerex", "GameplayPP_TerexGroup", "GameplayPP_Terex")]
        [InlineData("HugeExcavatorData", "ExcavatorHuge", "GameplayPP_HugeExcavatorGroup", "GameplayPP_HugeExcavator")]
        [InlineData("HeavyTankerData", "TruckHeavyTanker", "GameplayPP_HeavyTankerGroup", "GameplayPP_HeavyTanker")]
        public void Vehicle_data_registers_both_variants_their_group_and_research_once(string dataClass, string id, string groupId, string researchId)
        {
            ProtoRegistrator registrator = NewRegistrator();
            ProtosDb db = registrator.PrototypesDb;
            RegisterByName(registrator, dataClass);
            int count = db.Count;
            RegisterByName(registrator, dataClass);
            Assert.Equal(count, db.Count);

            DrivingEntityProto diesel = db.GetOrThrow<DrivingEntityProto>(new Proto.ID(id));
            DrivingEntityProto hydrogen = db.GetOrThrow<DrivingEntityProto>(new Proto.ID(id + "H"));
            Assert.Equal(Ids.Products.Diesel.Value, diesel.FuelTank.Value.Product.Id.Value);
            Assert.Equal(Ids.Products.Hydrogen.Value, hydrogen.FuelTank.Value.Product.Id.Value);
            Assert.Equal(new[] { diesel, hydrogen }, db.GetOrThrow<VehicleGroupProto>(new Proto.ID(groupId)).Vehicles);
            ResearchNodeProto node = db.GetOrThrow<ResearchNodeProto>(new Proto.ID(researchId));
            Assert.Equal(new[] { diesel.Id, hydrogen.Id }, node.UnlockedProtoIds);
            Assert.Equal(Ids.Research.VehicleAssembly2.Value, Assert.Single(node.Parents).Id.Value);
        }

        [Fact]
        public void Heavy_hauler_carries_its_products_on_the_t2_flat_bed_raised()
        {
            ProtoRegistrator registrator = NewRegistrator();
            RegisterByName(registrator, "HeavyHaulerData");
            var hauler = registrator.PrototypesDb.GetOrThrow<TruckProto>(new Proto.ID("TruckHeavyHauler"));
            var t2 = FlatBedAttachmentProto.Gfx.ProductOffsetsTruckT2();
            Assert.Equal(t2.Length, hauler.ProductOffsets.Length);
            for (int i = 0; i < t2.Length; i++)
                Assert.Equal(new System.Numerics.Vector3(t2[i].X, t2[i].Y + 0.55f, t2[i].Z), hauler.ProductOffsets[i]);
        }

        [Fact]
        public void Model_overrides_put_their_model_on_their_own_vehicles_views_only()
        {
            ProtoRegistrator registrator = NewRegistrator();
            foreach (string d in new[] { "HeavyHaulerData", "TerexTruckData", "HeavyTankerData" }) RegisterByName(registrator, d);
            new CargoHelicopterMod(new ModManifest("CargoHelicopter", ".")).RegisterPrototypes(registrator);
            var harmony = new Harmony("tests.heliport.models");
            try
            {
                HeavyHaulerVisualPatch.SetModPath(Path.GetDirectoryName(typeof(HeavyHaulerVisualPatch).Assembly.Location));
                HeavyHaulerVisualPatch.Apply(harmony);
                TerexTruckVisualPatch.Apply(harmony);
                HeavyTankerVisualPatch.Apply(harmony);
                EntityMb View(string protoId, int id) => new TruckMbFactory().Create(
                    NewTruck(registrator.PrototypesDb.GetOrThrow<TruckProto>(new Proto.ID(protoId)), id));

                foreach (var (protoId, model) in new[] { ("TruckHeavyHaulerH", "HeavyHauler.glb"), ("TruckTerex", "TerexTruck.glb"), ("TruckHeavyTanker", "HeavyTanker.glb") })
                {
                    EntityMb view = View(protoId, 7);
                    Transform overrideModel = view.transform.Find(HeavyHaulerVisualPatch.ModelChildName);
                    Assert.NotNull(overrideModel);
                    Assert.True(overrideModel.gameObject.activeSelf);
                    Assert.Equal(3, Assert.Single(overrideModel.GetComponentsInChildren<MeshFilter>()).sharedMesh.vertexCount);
                    Assert.False(view.transform.Find("Body").GetComponent<MeshRenderer>().enabled);
                }
                Assert.Same(View("TruckTerexH", 8).gameObject, TerexTruckVisualPatch.Views[8]);

                HugeExcavatorVisualPatch.Apply(harmony);
                RegisterByName(registrator, "HugeExcavatorData");
                EntityMb excavator = new ExcavatorMbFactory().Create(new Excavator(new EntityId(10),
                    registrator.PrototypesDb.GetOrThrow<DrivingEntityProto>(HugeExcavatorData.HugeExcavatorHydrogenId)));
                Assert.NotNull(excavator.transform.Find(HeavyHaulerVisualPatch.ModelChildName));

                EntityMb heli = View("CargoHelicopter", 9);
                Assert.Null(heli.transform.Find(HeavyHaulerVisualPatch.ModelChildName));
                Assert.True(heli.transform.Find("Body").GetComponent<MeshRenderer>().enabled);
            }
            finally { harmony.UnpatchAll(harmony.Id); }
        }

        [Fact]
        public void Bridges_follow_a_helicopter_through_recall_landing_and_release()
        {
            var game = new StandIn.StandInGame(Directory.CreateTempSubdirectory().FullName);
            game.Load(new CargoHelicopterMod(new ModManifest("CargoHelicopter", game.ModFolder)));

            const int depot = 500;
            var stands = new Tile2f(Fix32.FromInt(40), Fix32.FromInt(25));
            HeliportDispatch.AddPort(depot, stands, 2);
            var heli = NewTruck(game.ProtosDb.GetOrThrow<TruckProto>(new Proto.ID("CargoHelicopterT2")));
            heli.Spawn(default, default);
            game.EntitiesManager.AddEntity(heli);
            int id = heli.Id.Value;

            Assert.True(HeliApiBridge.IsHelicopter(id));
            Assert.False(HeliApiBridge.IsHelicopter(id + 1));
            Assert.True(HeliApiBridge.IsEmergingOrPending(id));
            game.Step();
            Assert.False(HeliApiBridge.IsEmergingOrPending(id));
            Assert.Equal(2, HeliApiBridge.GetLandingState(id));
            Assert.False(HeliApiBridge.IsManaged(id));

            Assert.True(DispatchBridge.CanRecallHome);
            Assert.True(DispatchBridge.TryRecallHeliHome(depot, heli, id));
            Assert.False(DispatchBridge.TryRecallHeliHome(depot, heli, id));
            Assert.Equal(depot, DispatchBridge.HomeByHeli[id]);
            Assert.Equal(1, DispatchBridge.FreeStandsByDepot[depot]);
            Assert.True(HeliApiBridge.IsManaged(id));
            Assert.NotEqual(2, HeliApiBridge.GetLandingState(id));
            // Still flying: not parked, so not released.
            Assert.False(DispatchBridge.TryReleaseParkedHeli(id));

            // The flight takes a step per tile, 48 to the stands' tile, and it lands on the next.
            game.Step(49);
            Assert.Equal(2, HeliApiBridge.GetLandingState(id));
            Assert.Equal(stands, heli.Position2f);
            Assert.True(DispatchBridge.TryGetManagedDepot(id, out int managedDepot));
            Assert.Equal(depot, managedDepot);

            Assert.True(DispatchBridge.TryReleaseParkedHeli(id));
            Assert.False(HeliApiBridge.IsManaged(id));
            Assert.False(DispatchBridge.TryGetManagedDepot(id, out _));
            Assert.Equal(2, DispatchBridge.FreeStandsByDepot[depot]);
        }

        [Fact]
        public void Heliport_hq_is_not_registered_without_the_helicopter_mod()
        {
            ProtoRegistrator without = NewRegistrator();
            without.RegisterData<HeliportHQData>();
            Assert.False(HeliportHQData.IsHeliModPresent());
            Assert.False(without.PrototypesDb.TryGetProto<VehicleDepotProto>(HeliportHQData.HeliportHQId, out _));
        }

        [Fact]
        public void Heliport_hq_builds_every_helicopter_tier_and_is_a_heliport_of_the_dispatcher()
        {
            var game = new StandIn.StandInGame(Directory.CreateTempSubdirectory().FullName);
            game.Load(new CargoHelicopterMod(new ModManifest("CargoHelicopter", game.ModFolder)));
            game.Registrator.RegisterData<HeliportHQData>();
            game.Registrator.RegisterData<HeliportHQData>();
            Assert.True(HeliportHQData.IsHeliModPresent());
            VehicleDepotProto hq = game.ProtosDb.GetOrThrow<VehicleDepotProto>(HeliportHQData.HeliportHQId);
            Assert.Equal(CargoHelicopterMod.Tiers.Select(t => t.Id), hq.BuildableEntities.Select(p => p.Id.Value));
            Assert.Contains(hq.Id, game.ProtosDb.GetOrThrow<ResearchNodeProto>(Ids.Research.VehicleAssembly2).UnlockedProtoIds);

            var depot = new VehicleDepot(default, hq);
            game.EntitiesManager.AddEntity(depot);
            Assert.Equal(CargoHelicopterMod.StandsPerPort, DispatchBridge.FreeStandsByDepot[depot.Id.Value]);
        }

        [Fact]
        public void Terex_scaler_healer_gives_terex_views_their_bridge_scaler_back_and_drops_gone_views()
        {
            ProtoRegistrator registrator = NewRegistrator();
            RegisterByName(registrator, "TerexTruckData");
            var harmony = new Harmony("tests.heliport.terex");
            var healerHost = new GameObject("TerexScalerHealer");
            try
            {
                TerexTruckVisualPatch.Apply(harmony);
                GameObject view = new TruckMbFactory().Create(NewTruck(registrator.PrototypesDb.GetOrThrow<TruckProto>(TerexTruckData.TerexId), 21)).gameObject;
                Assert.Null(view.GetComponent<BridgeVehicleScaler>());

                healerHost.AddComponent<TerexScalerHealer>();
                MonoBehaviourRunner.RunFrame(1f);
                BridgeVehicleScaler scaler = view.GetComponent<BridgeVehicleScaler>();
                Assert.NotNull(scaler);
                Assert.Equal(0.952f, scaler.GetCurrentScale());
                Assert.Equal(0, TerexScalerHealer.Heal());

                UnityEngine.Object.Destroy(view);
                TerexScalerHealer.Heal();
                Assert.False(TerexTruckVisualPatch.Views.ContainsKey(21));
            }
            finally
            {
                harmony.UnpatchAll(harmony.Id);
                UnityEngine.Object.Destroy(healerHost);
            }
        }

        [Fact]
        public void Heliport_hq_stores_piped_diesel_and_refuels_the_landed_helicopters_in_its_radius()
        {
            var registry = new VehicleBuffersRegistry();
            StandIn.StandInGame game = NewGameWithHqManager(registry);
            HeliportHQManager.SetSaveName("heliport-" + Guid.NewGuid().ToString("N"));
            var depot = new VehicleDepot(default, game.ProtosDb.GetOrThrow<VehicleDepotProto>(HeliportHQData.HeliportHQId)) { CenterTile = new Tile3i(100, 100, 0) };
            game.EntitiesManager.AddEntity(depot);
            HeliportHQManager.Tick();
            Assert.True(HeliportHQManager.IsOurHq(depot.Id.Value));
            ProductProto diesel = HeliportHQManager.GetDieselProto();
            Assert.Same(HeliportHqFuelPriorityProvider.Shared, registry.TryGetInputBuffer(depot, diesel).Value.PriorityProvider);

            // Diesel piped in goes into the HQ's buffer, up to its capacity.
            Quantity notTaken = Quantity.Zero;
            Assert.False(HeliportHQManager.HandleDepotPortReceive(depot, new ProductQuantity(diesel, new Quantity(100)), ref notTaken));
            Assert.Equal(Quantity.Zero, notTaken);
            Assert.Equal(new Quantity(100), HeliportHQManager.GetFuelQuantity(depot.Id.Value));

            TruckProto tier = game.ProtosDb.GetOrThrow<TruckProto>(new Proto.ID("CargoHelicopter"));
            Truck near = NewTruck(tier), far = NewTruck(tier);
            foreach (Truck heli in new[] { near, far }) game.EntitiesManager.AddEntity(heli);
            near.Spawn(new Tile2f(Fix32.FromInt(120), Fix32.FromInt(100)), default);
            far.Spawn(new Tile2f(Fix32.FromInt(200), Fix32.FromInt(100)), default);
            game.Step();
            HeliportHQManager.Tick();

            Assert.Equal(1, HeliportHQManager.GetLandedCount(depot.Id.Value));
            Assert.Equal(new Quantity(HeliportHQManager.FUEL_REFUEL_RATE_PER_TICK), near.FuelTank.Value.Quantity);
            Assert.Equal(Quantity.Zero, far.FuelTank.Value.Quantity);
            Assert.Equal(new Quantity(100 - HeliportHQManager.FUEL_REFUEL_RATE_PER_TICK), HeliportHQManager.GetFuelQuantity(depot.Id.Value));
        }

        [Fact]
        public void Heliport_hq_patches_keep_the_hq_from_building_or_losing_helicopters_and_ask_for_diesel()
        {
            StandIn.StandInGame game = NewGameWithHqManager(new VehicleBuffersRegistry());
            VehicleDepotProto hqProto = game.ProtosDb.GetOrThrow<VehicleDepotProto>(HeliportHQData.HeliportHQId);
            var hq = new VehicleDepot(default, hqProto);
            game.EntitiesManager.AddEntity(hq);
            HeliportHQManager.Tick();
            TruckProto tier = game.ProtosDb.GetOrThrow<TruckProto>(new Proto.ID("CargoHelicopter"));
            VehicleDepotProto heliport = game.ProtosDb.GetOrThrow<VehicleDepotProto>(Ids.Buildings.VehiclesDepot);
            heliport.AddBuildableEntity(tier);
            var other = new VehicleDepot(default, heliport);
            var harmony = new Harmony("tests.heliport.hqpatches");
            try
            {
                HeliportHQPatches.Apply(harmony);
                Assert.False(hq.AddVehicleToBuildQueue(tier));
                Assert.True(other.AddVehicleToBuildQueue(tier));

                // A blocked helicopter is never moved away from the HQ; from another home it is.
                game.EntitiesManager.AddEntity(other);
                Assert.False(HeliportDispatch.TryMigrateBlockedHeli(77, hq.Id.Value));
                HeliportDispatch.AddPort(500, default, 1);
                Assert.True(HeliportDispatch.TryMigrateBlockedHeli(77, 500));

                ProductProto diesel = HeliportHQManager.GetDieselProto();
                Assert.Equal(new[] { diesel }, new PortProductsResolver(game.ProtosDb).GetPortProducts(hqProto, 'A'));
            }
            finally { harmony.UnpatchAll(harmony.Id); }
        }
    }
}
