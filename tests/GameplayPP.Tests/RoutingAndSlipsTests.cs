using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CargoHelicopter;
using HarmonyLib;
using Mafi;
using Mafi.Base;
using Mafi.Collections;
using Mafi.Core;
using Mafi.Core.Buildings.Shipyard;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Factory.Zippers;
using Mafi.Core.Mods;
using Mafi.Core.Ports;
using Mafi.Core.Roads;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Excavators;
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
    /// <summary>The mod's fluid routing and the slips seen in runs, each through the loaded mod and the player's actions.</summary>
    [Collection("ParkingHQManager")]
    public class RoutingAndSlipsTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own settings folder;
        /// the bridge transit test finds its file there.
        /// </summary>
        private readonly string m_settings;

        public RoutingAndSlipsTests()
        {
            m_settings = Directory.CreateTempSubdirectory("gpp-routing-").FullName;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", m_settings);
        }

        /// <summary>A new game, or the save loaded, with both mods.</summary>
        private StandInGame LoadedGame(GameSave save = null)
        {
            string modFolder = Directory.CreateTempSubdirectory("gpp-routing-mod-").FullName;
            // With a save, the game is restored from it instead of being started new; either way
            // it gets a fresh mod folder.
            var game = save == null ? new StandInGame(modFolder) : new StandInGame(modFolder, save);
            game.LoadMods();
            return game;
        }

        private static void Pipe(StandInGame game, Proto.ID id, int fromX, int fromY, int toX, int toY) =>
            game.Build(game.ProtosDb.GetOrThrow<TransportProto>(id), new Tile2i(fromX, fromY), new Tile2i(toX, toY));

        /// <summary>
        /// Tanks of the two fluids feed a 4-way balancer whose third port leads a Mixed Fluid Pipe into
        /// the sorter; pipes from its X and Y lead into empty tanks, which are returned.
        /// </summary>
        private static (Storage X, Storage Y) SortFromMixedPipe(StandInGame game, Proto.ID sorter, ProductProto.ID first, ProductProto.ID second)
        {
            // Two source tanks at (0, 0) and (0, 10), each filled with one of the fluids.
            Tank(game, 0, 0, first);
            Tank(game, 0, 10, second);
            // The balancer at (10, 0) takes both pipes and sends the blend down the mixed fluid
            // pipe from x = 12 to 18, into the sorter at x = 20.
            Build<Zipper>(game, PipeBalancerData.PipeBalancer4WayId, 10, 0);
            Pipe(game, Ids.Transports.PipeT4, 2, 0, 8, 0);
            Pipe(game, Ids.Transports.PipeT4, 2, 10, 10, 2);
            Pipe(game, MixedFluidPipeData.MixedFluidPipeId, 12, 0, 18, 0);
            Build<Zipper>(game, sorter, 20, 0);
            (Storage X, Storage Y) outputs = (Tank(game, 30, 0), Tank(game, 30, -10));
            Pipe(game, Ids.Transports.PipeT4, 22, 0, 28, 0);
            Pipe(game, Ids.Transports.PipeT4, 22, -1, 28, -10);
            // 1000 steps give the fluids time to pass along the whole chain.
            game.Step(1000);
            return outputs;
        }

        [Fact]
        public void Pipe_sorter_sends_the_two_fluids_of_a_mixed_pipe_out_on_two_pipes()
        {
            StandInGame game = LoadedGame();
            try
            {
                (Storage x, Storage y) = SortFromMixedPipe(game, PipeSorterData.PipeSorterId, Ids.Products.Water, Ids.Products.HeavyOil);
                // Sorting by id accepts either fluid on either output; what counts is that each
                // tank holds only one of them.
                Assert.Equal(new[] { Ids.Products.HeavyOil, Ids.Products.Water }, new[] { x.StoredProduct.Value.Id, y.StoredProduct.Value.Id }.OrderBy(id => id.Value));
                // 300 of each fluid arrives.
                Assert.Equal((300, 300), (x.CurrentQuantity.Value, y.CurrentQuantity.Value));
            }
            finally { game.Terminate(); }
        }

        [Fact]
        public void A_plain_pipe_takes_no_second_fluid_while_it_carries_one_and_the_mixed_pipe_carries_both()
        {
            StandInGame game = LoadedGame();
            try
            {
                // A tank with a drop of water and a full one of heavy oil, turned to face it, are built against a 4-way balancer's A and D;
                // the pipe from its C leads into a tank picked for heavy oil, which refuses the water. The drop of water is by hand:
                // a full tank of water would fill the mixed pipe too.
                (Storage Oil, Storage Into) Feed(Proto.ID pipe, int y)
                {
                    Tank(game, 7, y).StoreAsMuchAs(Product(game, Ids.Products.Water).WithQuantity(1));
                    Storage oil = Build<Storage>(game, Ids.Buildings.StorageFluidT2, 10, y - 3, Direction90.PlusY);
                    Stock(game, oil, Ids.Products.HeavyOil);
                    Build<Zipper>(game, PipeBalancerData.PipeBalancer4WayId, 10, y);
                    Pipe(game, pipe, 12, y, 18, y);
                    Storage into = Tank(game, 20, y);
                    PickProduct(game, into, Ids.Products.HeavyOil);
                    return (oil, into);
                }
                // The two rigs differ only in their pipe and stand 40 tiles apart.
                var plain = Feed(Ids.Transports.PipeT4, 0);
                var mixed = Feed(MixedFluidPipeData.MixedFluidPipeId, 40);
                game.Step(400);
                // Behind the plain pipe the oil stays and nothing arrives, because the pipe
                // carries the refused water. The mixed pipe moves all 300 oil.
                Assert.Equal((300, 0), (plain.Oil.CurrentQuantity.Value, plain.Into.CurrentQuantity.Value));
                Assert.Equal((0, 300), (mixed.Oil.CurrentQuantity.Value, mixed.Into.CurrentQuantity.Value));
            }
            finally { game.Terminate(); }
        }

        [Fact]
        public void Gas_liquid_sorter_sends_gases_out_of_x_and_liquids_out_of_y()
        {
            StandInGame game = LoadedGame();
            try
            {
                // Synthetic diesel is looked up by its id string and plays the liquid.
                var syntheticDiesel = new ProductProto.ID("SyntheticDiesel");
                (Storage x, Storage y) = SortFromMixedPipe(game, GasLiquidSorterData.GasLiquidSorterId, syntheticDiesel, Ids.Products.SteamDepleted);
                // Depleted steam, the gas, leaves by X, and synthetic diesel, the liquid, by Y.
                Assert.Equal((Ids.Products.SteamDepleted, 300), (x.StoredProduct.Value.Id, x.CurrentQuantity.Value));
                Assert.Equal((syntheticDiesel, 300), (y.StoredProduct.Value.Id, y.CurrentQuantity.Value));
            }
            finally { game.Terminate(); }
        }

        [Fact]
        public void A_warehouse_slot_takes_what_a_joined_storage_sends_up_to_its_transport_limit_and_the_rest_goes_to_the_main_product()
        {
            StandInGame game = LoadedGame();
            try
            {
                (Storage source, Storage wh) = SteelIntoSecondProduct(game);
                // Slot 0 of the extra buffers is Stored product 2. It holds 2000, up to its
                // transport limit, the warehouse's main stock holds the other 2000, and the source
                // is left empty.
                Assert.Equal((2000, 2000, 0), (WarehouseData.GetExtraBuffer(wh.Id.Value, 0).Quantity.Value, wh.CurrentQuantity.Value, source.CurrentQuantity.Value));
            }
            finally { game.Terminate(); }
        }

        /// <summary>A warehouse full of steel, with a second warehouse built with its port A against the first one's port B. The player
        /// picks steel for the second one's second product and drags that slot's "transport until" slider to half; the steel is sent.</summary>
        private static (Storage Source, Storage Warehouse) SteelIntoSecondProduct(StandInGame game)
        {
            ProductProto steel = Product(game, Ids.Products.Steel);
            Storage source = Build<Storage>(game, WarehouseData.WarehouseId, 0, 0);
            Stock(game, source, steel.Id);
            Storage wh = Build<Storage>(game, WarehouseData.WarehouseId, 12, 0);
            // Controls are found in the warehouse inspector by their label.
            var picker = Control<SingleProductPickerUi>(game, wh, "Stored product 2");
            Assert.True(picker.Select(steel));
            // One frame passes after the pick before the slot's sliders are searched.
            game.Frame(1);
            // The second BufferSlider beside the picker is the transport-until slider, and Drag(5)
            // sets it to half.
            Descendants(picker.Parent).OfType<BufferSlider>().ElementAt(1).Drag(5);
            game.Step(10);
            return (source, wh);
        }

        [Fact]
        public void Demolishing_a_warehouse_sends_its_slots_stock_to_the_shipyard_and_the_other_warehouses_keep_their_slots()
        {
            StandInGame game = LoadedGame();
            try
            {
                Shipyard shipyard = Build<Shipyard>(game, new Proto.ID("Shipyard"), 40, 40);
                (Storage source, Storage wh) = SteelIntoSecondProduct(game);
                ProductProto iron = Product(game, Ids.Products.Iron);
                // The source warehouse switches its own slot to iron, so the check below can show
                // that removing the other warehouse leaves this slot alone.
                Assert.True(Control<SingleProductPickerUi>(game, source, "Stored product 2").Select(iron));
                // Removing the warehouse sends the 2000 steel of its slot to the shipyard and
                // drops its slot record.
                game.Remove(wh);
                Assert.Equal(2000, shipyard.StoredQuantityOf(Product(game, Ids.Products.Steel)).Value);
                Assert.Null(WarehouseData.GetExtraBuffer(wh.Id.Value, 0));
                Assert.Equal(iron, WarehouseData.GetExtraBuffer(source.Id.Value, 0).Product);
            }
            finally { game.Terminate(); }
        }

        [Fact]
        public void Picking_another_product_for_a_warehouse_slot_takes_its_stock_out_of_the_stats_and_picking_the_same_keeps_it()
        {
            StandInGame game = LoadedGame();
            try
            {
                Storage wh = Build<Storage>(game, WarehouseData.WarehouseId, 0, 0);
                ProductProto steel = Product(game, Ids.Products.Steel);
                Control<SingleProductPickerUi>(game, wh, "Stored product 2").Select(steel);
                // A storage unit of steel built against the warehouse's port A.
                Tile3i a = wh.Ports.Single(p => p.Name == 'A').Position;
                Stock(game, Build<Storage>(game, Ids.Buildings.StorageUnit, a.X - 2, a.Y), steel.Id);
                game.Step(10);
                IProductsManager stats = game.Resolver.Resolve<IProductsManager>();
                // The 180 steel moved into the slot counts as stored in the product stats.
                Assert.Equal(180, stats.GetStatsFor(steel).StoredAvailableQuantity.Value);

                // Picking the product the slot already holds keeps both its stock and its stats.
                Control<SingleProductPickerUi>(game, wh, "Stored product 2").Select(steel);
                Assert.Equal((180, 180), (stats.GetStatsFor(steel).StoredAvailableQuantity.Value, WarehouseData.GetExtraBuffer(wh.Id.Value, 0).Quantity.Value));
                // Picking another product leaves the slot holding 0, and the steel no longer
                // counts as stored.
                Control<SingleProductPickerUi>(game, wh, "Stored product 2").Select(Product(game, Ids.Products.Electronics));
                Assert.Equal(0, stats.GetStatsFor(steel).StoredAvailableQuantity.Value);
                Assert.Equal(0, WarehouseData.GetExtraBuffer(wh.Id.Value, 0).Quantity.Value);
            }
            finally { game.Terminate(); }
        }

        [Fact]
        public void Bridge_host_adopts_the_first_fluid_a_joined_tank_offers_and_keeps_it_when_the_same_product_is_picked()
        {
            StandInGame game = LoadedGame();
            try
            {
                // A host is built beside a bridge's entrance.
                Build<BridgeRoadEntity>(game, new Proto.ID("BridgeTrussEntrance"), 3, 0);
                Storage host = Build<Storage>(game, BridgePortHostData.BridgePortHostId, 0, 0);
                ProductProto water = Product(game, Ids.Products.Water);
                // A tank turned so that its output B faces +Y is built with B against the host's fluid input C (-Y): the tank asks
                // the host first whether it could take any (a pipe does not ask).
                Tile3i c = host.Ports.Single(p => p.Name == 'C').Position;
                Stock(game, Build<Storage>(game, Ids.Buildings.StorageFluidT2, c.X, c.Y - 2, Direction90.PlusY), water.Id);
                // One step is enough for the host to adopt water and fill to CAPACITY.
                game.Step(1);
                // The null-conditionals make a missing slot fail the comparison instead of
                // throwing.
                Assert.Equal((water, BridgePortHostData.CAPACITY), (BridgePortHostData.GetExtraBuffer(host.Id.Value, 0)?.Product, BridgePortHostData.GetExtraBuffer(host.Id.Value, 0)?.Quantity.Value ?? 0));

                // Picking water, the product the host already adopted, keeps its full stock.
                Assert.True(Control<SingleProductPickerUi>(game, host, "Fluid input (C)").Select(water));
                Assert.Equal(BridgePortHostData.CAPACITY, BridgePortHostData.GetExtraBuffer(host.Id.Value, 0).Quantity.Value);
            }
            finally { game.Terminate(); }
        }

        [Fact]
        public void A_save_of_a_loaded_game_before_its_bridges_are_found_keeps_the_goods_in_transit()
        {
            // Coal belted into a host at one end of a bridge goes in transit to the host at the other; the game is saved.
            StandInGame game = LoadedGame();
            // Entrances at x = 10 and 13, with two truss pieces between them, make one bridge. The
            // hosts stand at x = 7 and 16, one beyond each end.
            foreach ((int x, string kind) in new[] { (10, "BridgeTrussEntrance"), (11, "BridgeTruss"), (12, "BridgeTruss"), (13, "BridgeTrussEntrance") })
                Build<BridgeRoadEntity>(game, new Proto.ID(kind), x, 0);
            Storage host = Build<Storage>(game, BridgePortHostData.BridgePortHostId, 7, 0);
            Build<Storage>(game, BridgePortHostData.BridgePortHostId, 16, 0);
            Storage store = Build<Storage>(game, WarehouseLooseData.WarehouseLooseId, -20, -20);
            Stock(game, store, Ids.Products.Coal);
            IoPort from = store.Ports.Single(p => p.Name == 'B'), to = host.Ports.Single(p => p.Name == 'A');
            // The conveyor runs from the tile beside the store's port B to the tile beside the
            // host's port A.
            Pipe(game, new Proto.ID("LooseMaterialConveyorT3"), from.ExpectedConnectedPortCoord.X, from.ExpectedConnectedPortCoord.Y, to.ExpectedConnectedPortCoord.X, to.ExpectedConnectedPortCoord.Y);
            game.Step(300);
            game.Frame(130);
            GameSave save = game.Save();
            game.Terminate();
            // The transit file is written somewhere under this test's settings folder, and exactly
            // one must exist.
            string file = Directory.GetFiles(m_settings, "bridge_transit.txt", SearchOption.AllDirectories).Single();
            string[] inTransit = File.ReadAllLines(file);
            // The first save must have recorded goods in transit.
            Assert.NotEmpty(inTransit);

            // Loaded, the game is saved again before it has found its bridges.
            game = LoadedGame(save);
            try
            {
                // Saved right after loading, the game has not yet found its bridges, yet the
                // transit file must stay the same line for line.
                game.Save();
                Assert.Equal(inTransit, File.ReadAllLines(file));
            }
            finally { game.Terminate(); }
        }

        [Fact]
        public void An_excavator_hq_recalls_no_idle_excavator_of_a_type_capped_at_zero()
        {
            StandInGame game = LoadedGame();
            try
            {
                Storage hq = Build<Storage>(game, ExcavatorParkingData.ExcavatorParkingId, 50, 50);
                // The Excavator Types slider at 0 caps this type at zero.
                Control<Slider>(game, hq, "Excavator Types").Value(0f);
                Excavator ex = Build<Excavator>(game, HugeExcavatorData.HugeExcavatorId, 10, 10);
                Tile2f start = ex.Position2f;
                game.Step(400);
                // After 400 steps the excavator has not moved, so it was never called to the HQ.
                Assert.Equal(start, ex.Position2f);
            }
            finally { game.Terminate(); }
        }

        [Fact]
        public void An_excavator_parking_after_the_service_is_set_gets_the_maintenance_reduction()
        {
            StandInGame game = LoadedGame();
            try
            {
                Storage hq = Build<Storage>(game, ExcavatorParkingData.ExcavatorParkingId, 50, 50);
                Control<Slider>(game, hq, "Serviced Garage").Value(30f);
                Excavator ex = Build<Excavator>(game, HugeExcavatorData.HugeExcavatorId, 10, 10);
                game.Step(400);
                Assert.Equal(1, ExcavatorParkingManager.GetParkedCount(hq.Id.Value));
                // A Serviced Garage setting of 30 gives a multiplier of 100 - 30 = 70 percent.
                Assert.Equal(Percent.FromPercentVal(70), ex.Maintenance.DynamicExtraMultiplier);
            }
            finally { game.Terminate(); }
        }

        [Fact]
        public void A_truck_sent_out_by_a_lowered_cap_loses_the_garage_maintenance_reduction()
        {
            StandInGame game = LoadedGame();
            try
            {
                Storage hq = Build<Storage>(game, ParkingHouseData.ParkingHQId, 50, 50);
                Control<Slider>(game, hq, "Serviced Garage").Value(15f);
                Truck truck = Build<Truck>(game, HeavyHaulerData.HeavyHaulerId, 10, 10);
                game.Step(400);
                Assert.Equal(1, ParkingHQManager.GetParkedCount(hq.Id.Value));
                // A setting of 15 likewise gives 100 - 15 = 85 percent.
                Assert.Equal(Percent.FromPercentVal(85), truck.Maintenance.DynamicExtraMultiplier);

                // Lowering the Parking cap to 0 sends the truck out at once: no step runs before
                // the checks.
                Control<Slider>(game, hq, "Parking").Value(0f);
                Assert.Equal(0, ParkingHQManager.GetParkedCount(hq.Id.Value));
                // Sent out, the truck's multiplier is back to 100 percent.
                Assert.Equal(Percent.Hundred, truck.Maintenance.DynamicExtraMultiplier);
            }
            finally { game.Terminate(); }
        }

        [Fact]
        public void The_shape_to_transport_map_patch_leaves_other_maps_throwing_on_a_duplicate_key()
        {
            StandInGame game = LoadedGame();
            try
            {
                var map = new Dict<string, string>();
                map.Add("a", "1");
                // A second Add of the same key still throws with the mod loaded, so the patch does
                // not change this plain Dict.
                Assert.Throws<ArgumentException>(() => map.Add("a", "2"));
            }
            finally { game.Terminate(); }
        }
    }
}
