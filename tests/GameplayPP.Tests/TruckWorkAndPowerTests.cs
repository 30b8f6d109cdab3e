/*
 * Drives Gameplay++ through simulated player actions and simulation steps, checking the outcome in
 * game state. Storages are stocked or set to ask through GameActions helpers, trucks are built,
 * and the game is stepped a fixed number of times before quantities, parked counts, fuel buffers,
 * drawn power and withheld workers are read back. Inspector controls are reached by walking the UI
 * tree that Tree flattens, and they are matched by label, maximum, title or icon. The class shares
 * the ParkingHQManager collection, so xUnit never runs it in parallel with other classes that read
 * that manager's static parked counts and zone flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CargoHelicopter;
using Mafi;
using Mafi.Base;
using Mafi.Core;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.ElectricPower;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Population;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Roads;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using StandIn;
using Xunit;
using static GameplayPP.Tests.GameActions;

namespace GameplayPP.Tests
{
    /// <summary>Trucks given work by the stand-in game, buildings drawing power, zones: with Gameplay++ loaded.</summary>
    [Collection("ParkingHQManager")]
    public class TruckWorkAndPowerTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so each test owns one game, and Dispose ends
        /// that game.
        /// </summary>
        private readonly StandInGame m_game;

        public TruckWorkAndPowerTests()
        {
            // The Guid makes the second name unique per test, so no two games share a folder.
            m_game = NewGame("gpp-work-", "work-" + Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Runs after every test, even a failed one, so a game is never left running.
        /// </summary>
        public void Dispose() => m_game.Terminate();

        /// <summary>
        /// Looks the prototype up as a plain EntityProto and builds it at the tile; GetOrThrow
        /// fails the test at once on an unknown id.
        /// </summary>
        private T Build<T>(Proto.ID id, int x, int y) where T : Mafi.Core.Entities.Entity => m_game.Build<T>(m_game.ProtosDb.GetOrThrow<Mafi.Core.Entities.EntityProto>(id), new Tile2i(x, y));

        private ProductProto Product(ProductProto.ID id) => m_game.ProtosDb.GetOrThrow<ProductProto>(id);

        /// <summary>A storage unit of the product, which the player stocks and sets to offer all of it (export from 0 %), or leaves empty and sets to ask to be filled (import until 100 %).</summary>
        private Storage StorageOf(ProductProto.ID product, bool offers, int x, int y)
        {
            // An offering storage is stocked first and an asking one only has its product picked,
            // so it stays empty.
            Storage storage = Build<Storage>(Ids.Buildings.StorageUnit, x, y);
            if (offers) Stock(m_game, storage, product);
            else PickProduct(m_game, storage, product);
            // Slider value 0 is the 0 % export start, and 10 is the top of the import slider,
            // which is 100 %.
            DragTruckSlider(m_game, storage, offers, offers ? 0 : 10);
            return storage;
        }

        [Fact]
        public void A_terex_carries_goods_from_one_storage_to_another_that_asks_for_them()
        {
            Storage from = StorageOf(Ids.Products.Steel, true, 10, 10);
            Storage to = StorageOf(Ids.Products.Steel, false, 40, 10);
            Truck terex = Build<Truck>(TerexTruckData.TerexId, 20, 20);
            // After 80 steps all 180 units have moved, and the empty cargo shows the Terex
            // finished its trip instead of being caught mid-delivery.
            m_game.Step(80);
            Assert.Equal(new Quantity(180), to.CurrentQuantity);
            Assert.Equal(Quantity.Zero, from.CurrentQuantity);
            Assert.True(terex.Cargo.IsEmpty);
        }

        [Fact]
        public void A_warehouse_slot_asking_for_steel_is_filled_by_a_truck()
        {
            // The player picks steel for the warehouse's second product and drags its truck import slider to the top.
            Storage warehouse = Build<Storage>(WarehouseData.WarehouseId, 40, 40);
            // The picker is found by its label, which is the second product slot's.
            SingleProductPickerUi picker = Control<SingleProductPickerUi>(m_game, warehouse, "Stored product 2");
            Assert.True(picker.Select(Product(Ids.Products.Steel)));
            // One frame passes before the tree is searched, so the sliders are read after the pick
            // has taken effect.
            m_game.Frame(1);
            // The third BufferSlider in tree order is the truck import slider for that slot; 10
            // drags it to the top.
            Tree(picker.Parent).OfType<BufferSlider>().ElementAt(2).Drag(10);
            Storage steel = StorageOf(Ids.Products.Steel, true, 10, 40);
            Build<Truck>(HeavyHaulerData.HeavyHaulerId, 20, 30);
            m_game.Step(150);
            // Extra buffer index 0 holds the warehouse's second product, the slot picked above.
            Assert.Equal(new Quantity(180), WarehouseData.GetExtraBuffer(warehouse.Id.Value, 0).Quantity);
            Assert.Equal(Quantity.Zero, steel.CurrentQuantity);
        }

        /// <summary>
        /// Pre-order walk: a component comes before its children, and each child's subtree is
        /// walked in full before the next child's.
        /// </summary>
        private static IEnumerable<UiComponent> Tree(UiComponent c) => new[] { c }.Concat(c.Children.SelectMany(Tree));

        private UiComponent Inspector(Storage hq)
        {
            // Inspect reports whether an inspector opened, and ActiveInspector is only read after
            // that.
            Assert.True(m_game.Inspect(hq));
            return (UiComponent)m_game.InspectorsManager.ActiveInspector.Value;
        }

        [Fact]
        public void The_serviced_garage_at_15_percent_draws_half_its_power_and_holds_back_mechanics_and_at_0_draws_none()
        {
            Storage hq = Build<Storage>(ParkingHouseData.ParkingHQId, 20, 20);
            // The service slider is told apart as the only one whose maximum is 30, the service
            // reduction cap.
            Slider service = Tree(Inspector(hq)).OfType<Slider>().Single(s => s.Max == 30f);
            service.Value(15f);
            m_game.Step(1);
            // A value of 15 out of a maximum of 30 halves the exchange power, and integer division
            // rounds an odd power down. The 50 withheld workers trace as 22 × 15 / 10 = 33, then ×
            // 1.5 = 49.5, rounded up to 50.
            Assert.Equal(hq.Prototype.PowerConsumedForProductsExchange.Value / 2, m_game.Resolver.Resolve<ElectricityConsumerFactory>().DrawnLastStep.Value);
            // 15 % at 22 mechanics per 10 %, times 1.5, rounded up.
            Assert.Equal(50, m_game.Resolver.Resolve<WorkersManager>().NumberOfWorkersWithheld);
            // At zero the garage draws no power at all, not a minimum share.
            service.Value(0f);
            m_game.Step(1);
            Assert.Equal(0, m_game.Resolver.Resolve<ElectricityConsumerFactory>().DrawnLastStep.Value);
        }

        [Fact]
        public void A_per_type_max_of_two_lets_two_of_four_idle_haulers_park()
        {
            Storage hq = Build<Storage>(ParkingHouseData.ParkingHQId, 50, 50);
            PanelWithHeader types = Tree(Inspector(hq)).OfType<PanelWithHeader>().Single(p => p.TitleText.Value == "Truck Types");
            // The hauler's row is the one holding an Icon whose prototype id is the Heavy
            // Hauler's.
            Row hauler = Tree(types).OfType<Row>().Single(r => r.Children.OfType<Icon>().Any(i => i.Proto.Id.Value == HeavyHaulerData.HeavyHaulerId.Value));
            // 2 becomes that type's maximum number of parked trucks.
            hauler.Children.OfType<Slider>().Single().Value(2f);
            // All four haulers share a tile, so distance does not decide which of them park; only
            // the cap does.
            for (int i = 0; i < 4; i++) Build<Truck>(HeavyHaulerData.HeavyHaulerId, 10, 10);
            // 400 steps is long enough for the idle haulers to reach the HQ, and the count stays
            // at the cap of 2.
            m_game.Step(400);
            Assert.Equal(2, ParkingHQManager.GetParkedCount(hq.Id.Value));
        }

        [Fact]
        public void Zone_priority_turns_on_for_an_hq_inside_a_drawn_zone_and_is_refused_outside_one()
        {
            Storage inside = Build<Storage>(ParkingHouseData.ParkingHQId, 20, 20);
            Storage outside = Build<Storage>(ParkingHouseData.ParkingHQId, 80, 80);
            // The zone spans (0,0) to (40,40): the HQ at (20,20) lies inside it and the one at
            // (80,80) does not.
            m_game.DrawLogisticsZone(new Tile2i(0, 0), new Tile2i(40, 40));
            foreach (Storage hq in new[] { inside, outside }) TurnOnZonePriority(m_game, hq);
            // The HQ outside every zone keeps its priority off even though the same action was
            // applied to it.
            Assert.True(ParkingHQManager.GetZonePriority(inside.Id.Value));
            Assert.False(ParkingHQManager.GetZonePriority(outside.Id.Value));
        }

        [Fact]
        public void A_truck_hq_with_zone_priority_pulls_the_idle_trucks_in_its_zone_only()
        {
            Storage hq = Build<Storage>(ParkingHouseData.ParkingHQId, 20, 20);
            // At (60,20) this hauler lies outside the zone drawn below, and the one at (30,30)
            // lies inside it.
            Truck outside = Build<Truck>(HeavyHaulerData.HeavyHaulerId, 60, 20);
            Build<Truck>(HeavyHaulerData.HeavyHaulerId, 30, 30);
            m_game.DrawLogisticsZone(new Tile2i(0, 0), new Tile2i(40, 40));
            TurnOnZonePriority(m_game, hq);
            m_game.Step(600);
            // One truck is parked while the hauler outside the zone is still spawned, so the
            // parked truck is the one from inside the zone.
            Assert.Equal((1, true), (ParkingHQManager.GetParkedCount(hq.Id.Value), outside.IsSpawned));
        }

        [Fact]
        public void A_truck_fills_the_fuel_buffers_of_the_hqs_that_ask_for_diesel_nearest_first()
        {
            // Stocked with diesel and set to export from 0 %, the fluid warehouse is the only
            // source of fuel.
            Storage tank = Build<Storage>(WarehouseFluidData.WarehouseFluidId, 40, 40);
            Stock(m_game, tank, Ids.Products.Diesel);
            DragTruckSlider(m_game, tank, true, 0);
            Storage truckHq = Build<Storage>(ParkingHouseData.ParkingHQId, 30, 40);
            Storage excavatorHq = Build<Storage>(ExcavatorParkingData.ExcavatorParkingId, 55, 40);
            VehicleDepot heliportHq = Build<VehicleDepot>(HeliportHQData.HeliportHQId, 40, 70);
            // The player turns the Truck HQ's logistics input off: its fuel provider then asks for nothing.
            ((BaseInspector<Storage>)Inspector(truckHq)).LogisticsInputToggle.Value(false);
            // The tanker at (45,45) is 10 + 5 tiles from the Excavator HQ at (55,40) and 5 + 25
            // tiles from the Heliport HQ at (40,70), so the Excavator HQ is nearer.
            Build<Truck>(HeavyTankerData.HeavyTankerId, 45, 45);
            var registry = m_game.Resolver.Resolve<IVehicleBuffersRegistry>();
            // Reads the quantity in each HQ's diesel input buffer; the test expects all three HQs
            // to have one.
            int Fuel(IStaticEntity hq) => registry.TryGetInputBuffer(hq, Product(Ids.Products.Diesel)).Value.Buffer.Quantity.Value;

            // The two HQs ask at the same priority: the nearer one is filled first.
            m_game.Step(100);
            // After 100 steps only the nearer Excavator HQ holds diesel, and the Truck HQ, whose
            // input was turned off, holds none.
            Assert.Equal((0, 0), (Fuel(truckHq), Fuel(heliportHq)));
            Assert.True(Fuel(excavatorHq) > 0);
            m_game.Step(600);
            // Both asking HQs end at 800, and the tank has lost exactly their sum, 800 + 800 =
            // 1600 of its 8000.
            Assert.Equal((0, 800, 800, 1600), (Fuel(truckHq), Fuel(excavatorHq), Fuel(heliportHq), 8000 - tank.CurrentQuantity.Value));
        }

        [Fact]
        public void A_loaded_truck_parked_at_the_truck_hq_leaves_for_a_delivery_and_frees_its_slot()
        {
            Storage hq = Build<Storage>(ParkingHouseData.ParkingHQId, 50, 50);
            Storage from = StorageOf(Ids.Products.Steel, true, 10, 10);
            Storage to = StorageOf(Ids.Products.Steel, false, 30, 10);
            Truck truck = Build<Truck>(HeavyHaulerData.HeavyHaulerId, 12, 12);
            // Twenty steps let the hauler, built beside the source, pick up its load before the
            // target is filled.
            m_game.Step(20);
            // The player cheat-fills the target while the truck is on its way: the truck cannot deliver and the HQ takes it in, loaded.
            var cheat = ((StorageInspector)Inspector(to)).CheatMode;
            cheat.SetValue(Storage.StorageCheatMode.PlaceFull);
            m_game.Step(300);
            // The truck keeps 120 of the source's 180 units while it is parked.
            Assert.Equal((1, 120), (ParkingHQManager.GetParkedCount(hq.Id.Value), truck.Cargo.TotalQuantity.Value));

            // Emptied, the target asks again: the parked truck takes the delivery and leaves its slot.
            cheat.SetValue(Storage.StorageCheatMode.KeepEmpty);
            // KeepEmpty runs for one step only and is then reset to None, so the steel delivered
            // afterwards stays in the target.
            m_game.Step(1);
            cheat.SetValue(Storage.StorageCheatMode.None);
            m_game.Step(10);
            // Taking the delivery frees the slot at once, so the parked count is back to 0.
            Assert.Equal(0, ParkingHQManager.GetParkedCount(hq.Id.Value));
            Assert.True(truck.HasTrueJob);
            m_game.Step(100);
            // The target ends with 180: the 120 the truck kept plus the 60 still at the source,
            // which is left empty.
            Assert.Equal((180, 0), (to.CurrentQuantity.Value, from.CurrentQuantity.Value));
        }

        [Fact]
        public void A_pipe_between_two_hq_fuel_ports_learns_the_fuel_each_port_takes()
        {
            Storage truckHq = Build<Storage>(ParkingHouseData.ParkingHQId, 50, 50);
            // Placed far away at (200,200), the Heliport HQ is connected only by the pipe.
            VehicleDepot heliportHq = Build<VehicleDepot>(HeliportHQData.HeliportHQId, 200, 200);
            // The player lays a pipe from the Heliport HQ's port A to the Truck HQ's port C. A storage's port is answered by the
            // storage resolver, any other building's by the ports resolver.
            Tile3i from = heliportHq.Ports.Single(p => p.Name == 'A').ExpectedConnectedPortCoord, to = truckHq.Ports.Single(p => p.Name == 'C').ExpectedConnectedPortCoord;
            Transport pipe = m_game.Build(m_game.ProtosDb.GetOrThrow<TransportProto>(Ids.Transports.PipeT4), from.Xy, to.Xy);
            // The arrays are compared in order, so diesel must be the first port product and
            // hydrogen the second.
            Assert.Equal(new[] { Product(Ids.Products.Diesel), Product(Ids.Products.Hydrogen) }, pipe.PortProducts.ToArray());
        }
    }
}
