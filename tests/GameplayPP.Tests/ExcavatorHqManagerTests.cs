using System;
using System.IO;
using HarmonyLib;
using Mafi;
using Mafi.Base;
using Mafi.Core;
using Mafi.Core.Buildings.Settlements;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static;
using Mafi.Core.Mods;
using Mafi.Core.PathFinding.Goals;
using Mafi.Core.Population;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Excavators;
using Mafi.Core.Vehicles.Jobs;
using Mafi.Unity.Entities;
using UnityEngine;
using Xunit;

namespace GameplayPP.Tests
{
    /// <summary>The Excavator HQ at work: a world with one HQ and its excavators, stepped as GameplayPPMod steps it.</summary>
    [Collection("ParkingHQManager")]
    public class ExcavatorHqManagerTests
    {
        private readonly EntitiesManager m_entities = new EntitiesManager();
        private readonly ProtosDb m_db = new ProtosDb();
        private readonly VehiclesManager m_vehicles;
        private readonly VehicleBuffersRegistry m_registry = new VehicleBuffersRegistry();
        private readonly DynamicEntityProto m_excavatorProto = new DynamicEntityProto(new Proto.ID("ExcavatorT1"), Proto.Str.Empty);
        private readonly Storage m_hq;
        private int m_step;

        public ExcavatorHqManagerTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "gpp-exchq-" + Guid.NewGuid().ToString("N"))).FullName);
            var registrator = new ProtoRegistrator(m_db);
            registrator.RegisterData<BaseData>();
            registrator.RegisterData<ExcavatorParkingData>();
            m_db.Add(m_excavatorProto);
            m_vehicles = new VehiclesManager(m_entities);
            ExcavatorParkingManager.Initialize(m_entities, m_vehicles, new VehicleGoalsFactory(), new NavigateToJob.Factory(), m_db, m_registry,
                new VehicleQueueJobFactory(), 30, 60, 22);
            ExcavatorParkingManager.SetSaveName("exchq-" + Guid.NewGuid().ToString("N"), m_db);
            m_hq = NewHq(50, 50);
            ExcavatorParkingManager.RegisterHQ(m_hq.Id.Value, new Tile2f(50, 50), new Tile2i(60, 50), new Tile2i(50, 50), new Tile2i(70, 50), null);
        }

        private Storage NewHq(int x, int y)
        {
            var hq = new Storage(EntityId.Invalid, m_db.GetOrThrow<StorageProto>(ExcavatorParkingData.ExcavatorParkingId)) { IsConstructed = true, CenterTile = new Tile3i(x, y, 0) };
            m_entities.AddEntity(hq);
            return hq;
        }

        private Excavator SpawnExcavator(int x, int y)
        {
            var ex = new Excavator(EntityId.Invalid, m_excavatorProto, new FuelTankProto(m_db.GetOrThrow<ProductProto>(Ids.Products.Diesel), new Quantity(100)));
            m_entities.AddEntity(ex);
            ex.Spawn(new Tile2f(x, y), default);
            return ex;
        }

        /// <summary>As GameplayPPMod: approach every step, the HQ tick once a second, then the vehicles drive.</summary>
        private void Run(int steps)
        {
            for (int i = 0; i < steps; i++, m_step++)
            {
                ExcavatorParkingManager.UpdateApproach();
                if (m_step % 10 == 0) ExcavatorParkingManager.Tick();
                m_vehicles.SimUpdate();
                ExcavatorParkingManager.ProcessPendingInsideRestore();
            }
        }

        [Fact]
        public void Idle_excavators_are_pulled_in_parked_inside_refuelled_and_leave_when_assigned()
        {
            Excavator ex = SpawnExcavator(10, 10);
            Run(400);
            Assert.Equal(1, ExcavatorParkingManager.GetParkedCount(m_hq.Id.Value));
            Assert.True(ex.Position2f.DistanceTo(new Tile2f(Fix32.FromInt(50) + Fix32.Half, Fix32.FromInt(50) + Fix32.Half)) < Fix32.FromInt(2));

            // Diesel delivered to the HQ's fuel buffer reaches the parked excavator's tank.
            RegisteredInputBuffer diesel = m_registry.TryGetInputBuffer(m_hq, m_db.GetOrThrow<ProductProto>(Ids.Products.Diesel)).Value;
            Assert.Same(ExcavatorFuelPriorityProvider.Shared, diesel.PriorityProvider);
            diesel.Buffer.StoreAsMuchAs(new Quantity(50));
            Run(200);
            Assert.Equal(new Quantity(50), ex.FuelTank.Value.Quantity);
            Assert.True(diesel.Buffer.Quantity.IsZero);

            // A mine tower takes it: the slot frees and it is not pulled back.
            ex.AssignTo(m_hq);
            Run(50);
            Assert.Equal(0, ExcavatorParkingManager.GetParkedCount(m_hq.Id.Value));
        }

        [Fact]
        public void A_lowered_cap_sends_parked_excavators_out_and_a_paused_hq_pulls_none()
        {
            Excavator ex = SpawnExcavator(10, 10);
            Run(400);
            Assert.Equal(1, ExcavatorParkingManager.GetParkedCount(m_hq.Id.Value));
            ExcavatorParkingManager.SetMaxAllowed(m_hq.Id.Value, 0);
            Assert.Equal(0, ExcavatorParkingManager.GetParkedCount(m_hq.Id.Value));
            Assert.True(ExcavatorParkingManager.IsDoorOpen(m_hq.Id.Value));
            Run(30);
            Assert.True(ex.Position2f.X > Fix32.FromInt(60));

            ExcavatorParkingManager.SetMaxAllowed(m_hq.Id.Value, 30);
            m_hq.IsPaused = true;
            Run(400);
            Assert.Equal(0, ExcavatorParkingManager.GetParkedCount(m_hq.Id.Value));
        }

        [Fact]
        public void A_built_hq_view_registers_the_hq_with_a_door_driver_and_the_tinter()
        {
            ExcavatorParkingEntityPatch.Apply(new Harmony("test.exchq.view"));
            Storage other = NewHq(100, 20);
            var view = new GameObject("exchq").AddComponent<EntityMb>();
            new GameObject("door").AddComponent<Animator>().transform.SetParent(view.transform, false);
            view.Initialize(other);

            Assert.Contains(other.Id.Value, ExcavatorParkingManager.GetRegisteredHqIds());
            Assert.True(ExcavatorParkingManager.TryGetEntryTile(other.Id.Value, out Tile2i entry));
            Assert.Equal(new Tile2i(100, 20) + new RelTile2i((int)ExcavatorParkingManager.VanillaT3DespawnRelX, (int)ExcavatorParkingManager.VanillaT3DespawnRelY), entry);
            Assert.NotNull(view.GetComponent<ExcavatorParkingTinter>());
            Assert.Equal(other.Id.Value, view.GetComponentInChildren<ExcavatorParkingDoorAnimator>().HQEntityId);
            UnityEngine.Object.Destroy(view.gameObject);
        }

        [Fact]
        public void The_service_setting_holds_back_mechanics_and_scales_the_hq_power()
        {
            var workers = new WorkersManager(new SettlementsManager { Population = 1000 });
            ServiceGaragePatch.SetMaxPct(30);
            ServiceGaragePatch.Apply(new Harmony("test.exchq.service"));
            ServiceGaragePatch.SetEntitiesManager(m_entities);
            ServiceGaragePatch.SetWorkersManager(workers);
            Electricity full = m_db.GetOrThrow<StorageProto>(ExcavatorParkingData.ExcavatorParkingId).PowerConsumedForProductsExchange;

            ExcavatorParkingManager.SetServicePct(m_hq.Id.Value, 50);
            Assert.Equal(30, ExcavatorParkingManager.GetServicePct(m_hq.Id.Value));
            // 30% at 22 mechanics per 10%, times 1.5.
            Assert.Equal(99, workers.NumberOfWorkersWithheld);
            Assert.Equal(full, m_hq.PowerRequired);

            ExcavatorParkingManager.SetServicePct(m_hq.Id.Value, 10);
            Assert.Equal(33, workers.NumberOfWorkersWithheld);
            Assert.Equal(full.Value / 3, m_hq.PowerRequired.Value);

            ExcavatorParkingManager.SetServicePct(m_hq.Id.Value, 0);
            Assert.Equal(0, workers.NumberOfWorkersWithheld);
            Assert.Equal(Electricity.Zero, m_hq.PowerRequired);
        }
    }
}
