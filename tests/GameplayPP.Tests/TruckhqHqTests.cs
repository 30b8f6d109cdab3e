using System;
using System.IO;
using HarmonyLib;
using Mafi;
using Mafi.Base;
using Mafi.Core;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static;
using Mafi.Core.Mods;
using Mafi.Core.PathFinding.Goals;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Jobs;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Unity.Entities;
using UnityEngine;
using Xunit;

namespace GameplayPP.Tests
{
    /// <summary>The Truck HQ at work: a world with one HQ and its trucks, stepped as GameplayPPMod steps it.</summary>
    [Collection("ParkingHQManager")]
    public class TruckhqHqTests
    {
        private readonly EntitiesManager m_entities = new EntitiesManager();
        private readonly ProtosDb m_db = new ProtosDb();
        private readonly VehiclesManager m_vehicles;
        private readonly VehicleBuffersRegistry m_registry = new VehicleBuffersRegistry();
        private readonly DynamicEntityProto m_truckProto = new DynamicEntityProto(new Proto.ID("TruckT1"), Proto.Str.Empty);
        private readonly Storage m_hq;
        private int m_step;

        public TruckhqHqTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "gpp-truckhq-" + Guid.NewGuid().ToString("N"))).FullName);
            var registrator = new ProtoRegistrator(m_db);
            registrator.RegisterData<BaseData>();
            registrator.RegisterData<ParkingHouseData>();
            m_db.Add(m_truckProto);
            m_vehicles = new VehiclesManager(m_entities);
            ParkingHQManager.Initialize(m_entities, m_vehicles, new VehicleGoalsFactory(), new NavigateToJob.Factory(), m_db, m_registry,
                new VehicleQueueJobFactory(), 30, 60, 22, 0, new CargoDeliveryJob.Factory());
            ParkingHQManager.SetSaveName("truckhq-" + Guid.NewGuid().ToString("N"), m_db);
            m_hq = new Storage(EntityId.Invalid, m_db.GetOrThrow<StorageProto>(ParkingHouseData.ParkingHQId)) { IsConstructed = true, CenterTile = new Tile3i(50, 50, 0) };
            m_entities.AddEntity(m_hq);
            ParkingHQManager.RegisterHQ(m_hq.Id.Value, new Tile2f(50, 50), new Tile2i(60, 50), new Tile2i(50, 50), new Tile2i(70, 50), null);
        }

        private Truck SpawnTruck(int x, int y)
        {
            var truck = new Truck(EntityId.Invalid, m_truckProto, new Quantity(20), new FuelTankProto(m_db.GetOrThrow<ProductProto>(Ids.Products.Diesel), new Quantity(100)));
            m_entities.AddEntity(truck);
            truck.Spawn(new Tile2f(x, y), default);
            return truck;
        }

        /// <summary>As GameplayPPMod: approach every step, the HQ tick once a second, then the vehicles drive.</summary>
        private void Run(int steps)
        {
            for (int i = 0; i < steps; i++, m_step++)
            {
                ParkingHQManager.UpdateApproach();
                if (m_step % 10 == 0) ParkingHQManager.Tick();
                m_vehicles.SimUpdate();
                ParkingHQManager.ProcessPendingTeleportPark();
            }
        }

        [Fact]
        public void Idle_trucks_are_pulled_in_parked_inside_and_refuelled_from_the_fuel_buffer()
        {
            Truck truck = SpawnTruck(10, 10);
            Run(40);
            Assert.True(ParkingHQManager.IsTruckCommittedToHq(truck));
            Run(400);
            Assert.Equal(1, ParkingHQManager.GetParkedCount(m_hq.Id.Value));
            Assert.False(ParkingHQManager.IsTruckCommittedToHq(truck));
            Assert.True(truck.Position2f.DistanceTo(new Tile2f(Fix32.FromInt(50) + Fix32.Half, Fix32.FromInt(50) + Fix32.Half)) < Fix32.FromInt(2));

            // Diesel delivered to the HQ's fuel buffer reaches the parked truck's tank.
            RegisteredInputBuffer diesel = m_registry.TryGetInputBuffer(m_hq, m_db.GetOrThrow<ProductProto>(Ids.Products.Diesel)).Value;
            diesel.Buffer.StoreAsMuchAs(new Quantity(50));
            Run(200);
            Assert.Equal(new Quantity(50), truck.FuelTank.Value.Quantity);
            Assert.True(diesel.Buffer.Quantity.IsZero);
        }

        [Fact]
        public void A_truck_on_its_way_in_refuses_vanilla_jobs_and_a_lowered_cap_sends_parked_trucks_away()
        {
            ParkingHQFreezePatch.Apply(new Harmony("test.truckhq.freeze"));
            Truck truck = SpawnTruck(10, 10);
            Run(40);
            Assert.True(ParkingHQManager.IsTruckCommittedToHq(truck));
            var target = new RegisteredInputBuffer(m_hq, new ProductBuffer(new Quantity(10), m_db.GetOrThrow<ProductProto>(Ids.Products.Diesel)), ParkingHqFuelPriorityProvider.Shared);
            Option<CargoDeliveryJob> refused = new CargoDeliveryJob.Factory().EnqueueJob(truck, new ProductQuantity(target.Buffer.Product, new Quantity(5)), target, null);
            Assert.False(refused.HasValue);

            Run(400);
            Assert.Equal(1, ParkingHQManager.GetParkedCount(m_hq.Id.Value));
            ParkingHQManager.SetMaxAllowed(m_hq.Id.Value, 0);
            Assert.Equal(0, ParkingHQManager.GetParkedCount(m_hq.Id.Value));
            Run(30);
            Assert.True(truck.Position2f.X > Fix32.FromInt(60));
        }

        [Fact]
        public void A_built_hq_view_registers_the_hq_and_vehicles_drive_to_its_entry_tile()
        {
            var harmony = new Harmony("test.truckhq.view");
            ParkingHQEntityPatch.Apply(harmony);
            ParkingQueueEntryPatch.Apply(harmony);
            var other = new Storage(EntityId.Invalid, m_db.GetOrThrow<StorageProto>(ParkingHouseData.ParkingHQId)) { IsConstructed = true, CenterTile = new Tile3i(100, 20, 0) };
            m_entities.AddEntity(other);
            Assert.Equal(new Tile2i(100, 20), other.GetVehicleTargetTile());

            var view = new GameObject("hq").AddComponent<EntityMb>();
            view.Initialize(other);
            Assert.True(ParkingHQManager.TryGetEntryTile(other.Id.Value, out Tile2i entry));
            Assert.Equal(entry, other.GetVehicleTargetTile());
            Assert.Equal(new Tile2i(60, 50), m_hq.GetVehicleTargetTile());

            // A site still under construction keeps its own tiles.
            other.IsConstructed = false;
            Assert.Equal(new Tile2i(100, 20), other.GetVehicleTargetTile());
        }
    }
}
