/*
 * Builds the mod's buildings and vehicles in a fresh StandInGame for each test and joins them with
 * pipes, conveyors, molten channels and lifts laid between the tiles in front of ports. Each test
 * then runs the simulation with Step and the view with Frame, and checks what moved. LoadedGame
 * stores the game in m_game so that Dispose terminates it after the test. Tank, Stock,
 * PickProduct, Control and DragTruckSlider come from GameActions through the static using. Some
 * tests also drive the UI: they open inspectors with Inspect, use product pickers through their
 * controls, and look up views with ViewOf.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CargoHelicopter;
using Mafi;
using Mafi.Base;
using Mafi.Core.Buildings.Cargo.Ships;
using Mafi.Core.Buildings.Mine;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Lifts;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Ports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Trucks;
using System.Linq;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Factory.Zippers;
using Mafi.Core;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Roads;
using Mafi.Core.Prototypes;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using StandIn;
using Xunit;
using static GameplayPP.Tests.GameActions;

namespace GameplayPP.Tests
{
    /// <summary>The player builds what the mod adds, joins it to other buildings, and lets the game run.</summary>
    public class BuildAndRunTests : IDisposable
    {
        private StandInGame m_game;

        /// <summary>Each game ends as the player leaves it, so the mod's patches go with it.</summary>
        public void Dispose() => m_game?.Terminate();

        /// <summary>
        /// Kept in m_game so that Dispose ends the game even when an assertion fails partway
        /// through.
        /// </summary>
        private StandInGame LoadedGame()
        {
            return m_game = NewGame("gpp-build-");
        }

        private static IoPort Port(IEntityWithPorts entity, char name) => entity.Ports.Single(p => p.Name == name);

        /// <summary>The player lays a pipe (or another transport) from the tile in front of one port to the tile in front of the other.</summary>
        private static Transport Pipe(StandInGame game, IoPort from, IoPort to, string transportId = "PipeT4") =>
            game.Build(game.ProtosDb.GetOrThrow<TransportProto>(new Proto.ID(transportId)), from.ExpectedConnectedPortCoord.Xy, to.ExpectedConnectedPortCoord.Xy);

        [Theory]
        [InlineData("ParkingHQ", "TruckHeavyHauler")]
        [InlineData("ExcavatorParking", "ExcavatorHuge")]
        [InlineData("BradelinHeliportHQ", "CargoHelicopter")]
        public void Diesel_piped_into_an_hq_reaches_its_fuel_buffer_and_the_tanks_of_its_vehicles(string hqId, string vehicleId)
        {
            StandInGame game = LoadedGame();
            EntityProto hqProto = game.ProtosDb.GetOrThrow<EntityProto>(new Proto.ID(hqId));
            // Cast to IEntityWithPorts because the HQ is built as a plain StaticEntity; its port A
            // is the fuel input.
            var hq = (IEntityWithPorts)game.Build<StaticEntity>(hqProto, new Tile2i(100, 100));
            IoPort fuelPort = Port(hq, 'A');
            // The diesel tank stands 20 tiles west and 20 tiles south of the tile in front of port
            // A.
            Storage tank = Tank(game, fuelPort.ExpectedConnectedPortCoord.X - 20, fuelPort.ExpectedConnectedPortCoord.Y - 20, Ids.Products.Diesel);
            Pipe(game, Port(tank, 'B'), fuelPort);
            // The vehicle is placed 10 tiles east of the HQ.
            Vehicle vehicle = game.Build<Vehicle>(game.ProtosDb.GetOrThrow<EntityProto>(new Proto.ID(vehicleId)), new Tile2i(110, 100));

            // 60 rounds of 10 steps and one frame make 600 steps in all, with a frame after every
            // ten.
            for (int i = 0; i < 60; i++)
            {
                game.Step(10);
                game.Frame(1);
            }

            // Below 300 means diesel has left the tank; the balancer test expects 300 in total
            // from one stocked tank.
            Assert.True(tank.CurrentQuantity.Value < 300, $"diesel left in the tank: {tank.CurrentQuantity}");
            // A positive quantity in the vehicle's own tank shows that the fuel went on from the
            // HQ to the vehicle.
            Assert.True(vehicle.FuelTank.Value.Quantity.IsPositive, $"{vehicleId}'s tank is empty");
        }

        [Fact]
        public void A_mixed_fluid_pipe_carries_water_and_diesel_at_once_and_the_diesel_passes_the_water_into_a_diesel_tank()
        {
            StandInGame game = LoadedGame();
            Tank(game, 0, 0, Ids.Products.Water);
            Tank(game, 0, 10, Ids.Products.Diesel);
            // Both tanks feed a 4-way balancer (A and B) whose C leads into the Mixed Fluid Pipe.
            game.Build<Zipper>(game.ProtosDb.GetOrThrow<ZipperProto>(PipeBalancerData.PipeBalancer4WayId), new Tile2i(10, 0));
            game.Build(game.ProtosDb.GetOrThrow<TransportProto>(Ids.Transports.PipeT4), new Tile2i(2, 0), new Tile2i(8, 0));
            // The diesel pipe runs from beside its tank at y 10 to the tile at 10, 2, in front of
            // the balancer's other input.
            game.Build(game.ProtosDb.GetOrThrow<TransportProto>(Ids.Transports.PipeT4), new Tile2i(2, 10), new Tile2i(10, 2));
            Transport mixed = game.Build(game.ProtosDb.GetOrThrow<TransportProto>(MixedFluidPipeData.MixedFluidPipeId), new Tile2i(12, 0), new Tile2i(18, 0));
            // An empty tank for which the player picks diesel.
            Storage target = Tank(game, 20, 0);
            PickProduct(game, target, Ids.Products.Diesel);
            // Both ends of the mixed pipe must be joined: the balancer's output at one end and the
            // diesel tank at the other.
            Assert.True(mixed.Ports[0].IsConnected && mixed.Ports[1].IsConnected);

            game.Step(120);

            // The water at the head cannot enter the diesel tank; the diesel behind it still does.
            Assert.Equal(Ids.Products.Diesel, target.StoredProduct.Value.Id);
            // More than 10 units shows that diesel kept flowing after the water ahead of it was
            // refused.
            Assert.True(target.CurrentQuantity.Value > 10, $"diesel in the tank: {target.CurrentQuantity}");
            game.Terminate();
        }

        [Fact]
        public void A_pipe_balancer_splits_one_flow_over_its_two_connected_outputs()
        {
            StandInGame game = LoadedGame();
            Tank(game, 0, 0, Ids.Products.Water);
            game.Build<Zipper>(game.ProtosDb.GetOrThrow<ZipperProto>(PipeBalancerData.PipeBalancer4WayId), new Tile2i(10, 0));
            // Two empty tanks: east is joined by the pipe from 12, 0 and south by the pipe from
            // 10, -2.
            Storage east = Tank(game, 20, 0);
            Storage south = Tank(game, 20, -10);
            game.Build(game.ProtosDb.GetOrThrow<TransportProto>(Ids.Transports.PipeT4), new Tile2i(2, 0), new Tile2i(8, 0));
            game.Build(game.ProtosDb.GetOrThrow<TransportProto>(Ids.Transports.PipeT4), new Tile2i(12, 0), new Tile2i(18, 0));
            game.Build(game.ProtosDb.GetOrThrow<TransportProto>(Ids.Transports.PipeT4), new Tile2i(10, -2), new Tile2i(18, -10));

            game.Step(800);

            // With a total of 300 the difference between the two tanks must be even, so the range
            // -1 to 1 allows only 150 in each.
            Assert.Equal(300, east.CurrentQuantity.Value + south.CurrentQuantity.Value);
            Assert.InRange(east.CurrentQuantity.Value - south.CurrentQuantity.Value, -1, 1);
            game.Terminate();
        }
    
        [Fact]
        public void The_steam_heater_burns_coal_with_water_into_depleted_steam_that_a_district_heater_turns_back_into_water()
        {
            StandInGame game = LoadedGame();
            var heater = game.Build<Machine>(game.ProtosDb.GetOrThrow<MachineProto>(SteamHeaterData.SteamHeaterId), new Tile2i(50, 50));
            var district = game.Build<Machine>(game.ProtosDb.GetOrThrow<MachineProto>(DistrictHeatingData.DistrictHeaterId), new Tile2i(80, 30));
            Storage water = Tank(game, 40, 60, Ids.Products.Water);
            Storage coal = game.Build<Storage>(game.ProtosDb.GetOrThrow<StorageProto>(WarehouseLooseData.WarehouseLooseId), new Tile2i(20, 20));
            Stock(game, coal, Ids.Products.Coal);
            // The return tank at 100, 29 starts empty, so whatever it holds came out of the
            // district heater's W.
            Storage returned = Tank(game, 100, 29);
            Pipe(game, Port(water, 'B'), Port(heater, 'W'));
            Pipe(game, Port(coal, 'B'), Port(heater, 'C'), "LooseMaterialConveyorT3");
            Pipe(game, Port(heater, 'S'), Port(district, 'S'));
            Pipe(game, Port(district, 'W'), Port(returned, 'A'));

            game.Step(1600);

            // Both inputs have fallen, so the heater used both coal and water.
            Assert.True(coal.CurrentQuantity.Value < 4000 && water.CurrentQuantity.Value < 300);
            Assert.Equal(Ids.Products.Water, returned.StoredProduct.Value.Id);
            // Exactly 40 units of water have come back after 1600 steps.
            Assert.Equal(40, returned.CurrentQuantity.Value);
            // The coal in the heater shows as its pile.
            game.Frame(2);
            // Two frames let the heater's view update; its child named Pile is active while coal
            // is inside.
            Assert.True(game.ViewOf(heater).transform.Find("Pile").gameObject.activeSelf);
        }
    
        [Fact]
        public void A_clicked_mine_tower_opens_its_inspector_with_only_the_vehicle_panel_expanded()
        {
            StandInGame game = LoadedGame();
            MineTower tower = game.Build<MineTower>(game.ProtosDb.GetOrThrow<MineTowerProto>(new Proto.ID("MineTower")), new Tile2i(10, 10));

            Assert.True(game.Inspect(tower));

            var inspector = (MineTowerInspector)game.InspectorsManager.ActiveInspector.Value;
            // Three panels in order, and only the second one, with IsCollapsed false, is expanded.
            Assert.Equal(new[] { true, false, true }, inspector.Children.OfType<PanelWithHeader>().Select(p => p.IsCollapsed));
        }

        [Fact]
        public void The_cargo_ship_offers_synthetic_diesel_and_takes_it_in_place_of_diesel()
        {
            StandInGame game = LoadedGame();

            // Single also asserts that there is exactly one cargo ship proto.
            CargoShipProto ship = game.ProtosDb.All<CargoShipProto>().Single();
            // The order matters: Diesel is the first fuel and SyntheticDiesel the second.
            Assert.Equal(new[] { "Diesel", "SyntheticDiesel" }, ship.AvailableFuels.Select(f => f.FuelProto.Id.Value));
            // The first fuel, Diesel, also accepts synthetic diesel, so a ship set to diesel can
            // take either product.
            Assert.Contains(ship.AvailableFuels[0].AcceptedProducts, p => p.Id.Value == "SyntheticDiesel");
        }
    
        [Fact]
        public void Molten_iron_goes_up_a_molten_lift_along_a_raised_channel_and_down_into_molten_storage_which_glows()
        {
            StandInGame game = LoadedGame();
            StorageProto moltenStorage = game.ProtosDb.GetOrThrow<StorageProto>(MoltenStorageT2Data.MoltenStorageT2Id);
            Storage source = game.Build<Storage>(moltenStorage, new Tile2i(0, 0));
            Stock(game, source, new ProductProto.ID("IronMolten"));
            Proto.ID shape = Ids.IoPortShapes.MoltenMetalChannel;
            // GetLiftIdFor picks the lift proto for the channel shape and a height change, here +2
            // for the up lift and -2 for the down lift.
            Lift up = game.Build<Lift>(game.ProtosDb.GetOrThrow<LiftProto>(IdsCore.Transports.GetLiftIdFor(shape, 2)), new Tile2i(10, 1));
            Lift down = game.Build<Lift>(game.ProtosDb.GetOrThrow<LiftProto>(IdsCore.Transports.GetLiftIdFor(shape, -2)), new Tile2i(30, 1));
            Storage target = game.Build<Storage>(moltenStorage, new Tile2i(20, -10));
            Pipe(game, Port(source, 'X'), Port(up, 'A'), "MoltenMetalChannel");
            // The raised channel runs between the X ports of the two lifts.
            Transport raised = Pipe(game, Port(up, 'X'), Port(down, 'X'), "MoltenMetalChannel");
            Pipe(game, Port(down, 'A'), Port(target, 'A'), "MoltenMetalChannel");

            game.Step(200);

            // Waypoints[5], the sixth point of the raised channel, must round to height 3.
            Assert.Equal(3, raised.Trajectory.Waypoints[5].Z.ToIntRounded());
            Assert.Equal("IronMolten", target.StoredProduct.Value.Id.Value);
            // Filled, it glows: its lights come on.
            game.Frame(40, 0.5f);
            // Passing true also finds lights on inactive children, so every light in the view must
            // be enabled.
            UnityEngine.Light[] lights = game.ViewOf(target).GetComponentsInChildren<UnityEngine.Light>(true);
            Assert.NotEmpty(lights);
            Assert.All(lights, l => Assert.True(l.enabled));
        }
    
        [Fact]
        public void A_bridge_port_host_takes_piped_water_at_c_into_its_fluid_slot()
        {
            StandInGame game = LoadedGame();
            // The entrance at 53, 50 is three tiles east of the host, the same placement the Host
            // helper in BridgehostTests uses.
            game.Build<BridgeRoadEntity>(game.ProtosDb.GetOrThrow<BridgeRoadProto>(new Proto.ID("BridgeTrussEntrance")), new Tile2i(53, 50));
            Storage host = game.Build<Storage>(game.ProtosDb.GetOrThrow<StorageProto>(BridgePortHostData.BridgePortHostId), new Tile2i(50, 50));
            IoPort c = Port(host, 'C');
            Storage tank = Tank(game, c.ExpectedConnectedPortCoord.X - 20, c.ExpectedConnectedPortCoord.Y - 20, Ids.Products.Water);
            Pipe(game, Port(tank, 'B'), c);

            game.Step(600);

            BridgePortHostData.SecondaryBuffer slot = BridgePortHostData.GetExtraBuffer(host.Id.Value, 0);
            Assert.Equal((Ids.Products.Water, BridgePortHostData.CAPACITY), (slot.Product.Id, slot.Quantity.Value));
        }
    

        [Fact]
        public void A_warehouse_takes_goods_from_its_ports_into_its_slots_and_sends_the_product_mapped_to_a_port_out_of_it()
        {
            StandInGame game = LoadedGame();
            StorageProto unitProto = game.ProtosDb.GetOrThrow<StorageProto>(Ids.Buildings.StorageUnit);
            ProductProto steel = game.ProtosDb.GetOrThrow<ProductProto>(Ids.Products.Steel), iron = game.ProtosDb.GetOrThrow<ProductProto>(Ids.Products.Iron);
            Storage wh = game.Build<Storage>(game.ProtosDb.GetOrThrow<StorageProto>(WarehouseData.WarehouseId), new Tile2i(50, 50));
            // Storage units built right against the warehouse's ports A and C (in) and B (out).
            Storage Unit(char port, int dx) => game.Build<Storage>(unitProto, Port(wh, port).Position.Xy + new RelTile2i(dx, 0));
            Storage steelUnit = Unit('A', -2), ironUnit = Unit('C', -2), output = Unit('B', 2);

            // The player opens the warehouse, picks steel for its second product, then maps steel to port B.
            Assert.True(Control<SingleProductPickerUi>(game, wh, "Stored product 2").Select(steel));
            game.Step(1);
            // The first MultipleProductsPickerUi found in the open inspector's tree is the one
            // toggled, one step after the pick.
            Descendants((UiComponent)game.InspectorsManager.ActiveInspector.Value).OfType<MultipleProductsPickerUi>().First().Toggle(steel);
            // Stocking comes after both picks, so the goods arrive with the settings already in
            // place.
            Stock(game, steelUnit, steel.Id);
            Stock(game, ironUnit, iron.Id);
            game.Step(100);

            // Iron, the warehouse's main stored product, fills its store with 180, and all 180
            // units of steel went out through B into the output unit.
            Assert.Equal((iron, 180), (wh.StoredProduct.Value, wh.CurrentQuantity.Value));
            Assert.Equal((steel, 180), (output.StoredProduct.Value, output.CurrentQuantity.Value));
        }
    
        [Fact]
        public void A_heavy_tanker_loads_molten_iron_at_one_molten_storage_and_brings_it_to_another()
        {
            StandInGame game = LoadedGame();
            StorageProto moltenStorage = game.ProtosDb.GetOrThrow<StorageProto>(MoltenStorageT2Data.MoltenStorageT2Id);
            ProductProto iron = game.ProtosDb.GetOrThrow<ProductProto>(new ProductProto.ID("IronMolten"));
            Storage source = game.Build<Storage>(moltenStorage, new Tile2i(0, 0)), target = game.Build<Storage>(moltenStorage, new Tile2i(30, 0));
            Stock(game, source, iron.Id);
            PickProduct(game, target, iron.Id);
            DragTruckSlider(game, source, true, 0);
            DragTruckSlider(game, target, false, 10);
            // The tanker starts between the two storages, at 15, 5.
            Truck tanker = game.Build<Truck>(game.ProtosDb.GetOrThrow<TruckProto>(HeavyTankerData.HeavyTankerId), new Tile2i(15, 5));

            game.Step(600);

            Assert.True(target.CurrentQuantity.Value > 0, $"molten iron in the target: {target.CurrentQuantity}");
            // Every unit is in the source, the target or the tanker's cargo, 500 in all, so none
            // was lost or created in transfer.
            Assert.Equal(500, source.CurrentQuantity.Value + target.CurrentQuantity.Value + tanker.Cargo.TotalQuantity.Value);
        }
    }
}
