using System;
using System.IO;
using System.Linq;
using CargoHelicopter;
using Mafi;
using Mafi.Base;
using Mafi.Core;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Mods;
using Mafi.Core.Ports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Population;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Unity.UiToolkit.Library;
using StandIn;
using Xunit;
using static GameplayPP.Tests.GameActions;

namespace GameplayPP.Tests
{
    /// <summary>A game saved and loaded back, with the mod's buildings, their side files and the player's settings.</summary>
    [Collection("ParkingHQManager")]
    public class SaveLoadTests
    {
        private readonly string m_modFolder;

        public SaveLoadTests()
        {
            string root = Directory.CreateTempSubdirectory("gpp-save-").FullName;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(root, "config")).FullName);
            m_modFolder = LayOutModFolder(root);
        }

        /// <summary>A new game (or the save loaded) with the helicopter mod and, unless left out, Gameplay++.</summary>
        private StandInGame Start(GameSave save = null, bool withMod = true)
        {
            StandInGame game = save == null ? new StandInGame(m_modFolder, "save-load") : new StandInGame(m_modFolder, save);
            var heli = new CargoHelicopterMod(new ModManifest("CargoHelicopter", m_modFolder));
            if (withMod) game.Load(heli, new GameplayPPMod(new ModManifest("GameplayPP", m_modFolder)));
            else game.Load(heli);
            return game;
        }

        [Fact]
        public void A_saved_game_is_loaded_back_with_each_hq_warehouse_and_host_its_settings_and_contents()
        {
            StandInGame game = Start();
            ProductProto steel = game.ProtosDb.GetOrThrow<ProductProto>(Ids.Products.Steel), iron = game.ProtosDb.GetOrThrow<ProductProto>(Ids.Products.Iron);
            Storage truckHq = Build<Storage>(game, ParkingHouseData.ParkingHQId, 20, 20);
            Storage excavatorHq = Build<Storage>(game, ExcavatorParkingData.ExcavatorParkingId, 60, 20);
            VehicleDepot heliHq = Build<VehicleDepot>(game, HeliportHQData.HeliportHQId, 100, 20);
            Storage warehouse = Build<Storage>(game, WarehouseData.WarehouseId, 20, 80);
            Build<Mafi.Core.Roads.BridgeRoadEntity>(game, new Proto.ID("BridgeTrussEntrance"), 83, 80); // a host stands beside a bridge's entrance
            Storage host = Build<Storage>(game, BridgePortHostData.BridgePortHostId, 80, 80);
            Truck truck = Build<Truck>(game, HeavyHaulerData.HeavyHaulerId, 20, 50);
            // A tank, turned, piped into the host's fluid port C.
            IoPort c = host.Ports.Single(p => p.Name == 'C');
            Storage tank = Build<Storage>(game, Ids.Buildings.StorageFluidT2, c.ExpectedConnectedPortCoord.X - 20, c.ExpectedConnectedPortCoord.Y - 20, Direction90.PlusY);
            Transport pipe = game.Build(game.ProtosDb.GetOrThrow<TransportProto>(Ids.Transports.PipeT4), tank.Ports.Single(p => p.Name == 'B').ExpectedConnectedPortCoord.Xy, c.ExpectedConnectedPortCoord.Xy);
            game.Step(600);

            // What the player sets in the buildings' inspectors, and what their ports and the trucks bring.
            Control<Slider>(game, truckHq, "Parking").Value(4f);
            Control<Slider>(game, excavatorHq, "Serviced Garage").Value(20f);
            Control<Toggle>(game, heliHq, "Fuel Storage").Value(false);
            Assert.True(Control<SingleProductPickerUi>(game, warehouse, "Stored product 2").Select(steel));
            Assert.True(Control<SingleProductPickerUi>(game, warehouse, "Stored product 3").Select(iron));
            // In the ports map, the player adds iron to port B's products.
            Descendants((Mafi.Unity.UiToolkit.Component.UiComponent)game.InspectorsManager.ActiveInspector.Value).OfType<Row>()
                .Where(r => r.Children.OfType<Label>().Any(l => l.Text == "B")).SelectMany(r => r.Children.OfType<MultipleProductsPickerUi>())
                .First(p => p.Options.Contains(iron)).Toggle(iron);
            // Storage units against the warehouse's input ports A and C.
            foreach ((char port, ProductProto product) in new[] { ('A', steel), ('C', iron) })
                Stock(game, Build<Storage>(game, Ids.Buildings.StorageUnit, warehouse.Ports.Single(p => p.Name == port).Position.X - 2, warehouse.Ports.Single(p => p.Name == port).Position.Y), product.Id);
            // A plain storage with its product picked while empty, its truck levels and its input switch set by the player.
            Storage unit = Build<Storage>(game, Ids.Buildings.StorageUnit, 60, 80);
            PickProduct(game, unit, iron.Id);
            DragTruckSlider(game, unit, false, 2);
            DragTruckSlider(game, unit, true, 7);
            ((StorageInspector)game.InspectorsManager.ActiveInspector.Value).LogisticsInputToggle.Value(false);
            game.DrawLogisticsZone(new Tile2i(10, 10), new Tile2i(30, 30));
            game.Step(100);
            // The game is saved while water that has left the tank is still on the pipe.
            Stock(game, tank, Ids.Products.Water);
            game.Step(10);
            Assert.True(tank.CurrentQuantity.Value < 300 && BridgePortHostData.GetExtraBuffer(host.Id.Value, 0) == null);
            int parked = ParkingHQManager.GetParkedCount(truckHq.Id.Value), withheld = game.Resolver.Resolve<WorkersManager>().NumberOfWorkersWithheld;
            GameSave save = game.Save();
            game.Terminate();

            StandInGame loaded = Start(save);
            // The withheld mechanics are back before the Heliport HQ's first tick would recount them.
            Assert.True(parked > 0 && withheld > 0);
            Assert.Equal(withheld, loaded.Resolver.Resolve<WorkersManager>().NumberOfWorkersWithheld);
            loaded.Step(200);
            // The zone drawn over the Truck HQ is kept: its zone priority can be turned on.
            TurnOnZonePriority(loaded, truckHq);
            Assert.True(ParkingHQManager.GetZonePriority(truckHq.Id.Value));
            Assert.Equal((4, parked), (ParkingHQManager.GetMaxAllowed(truckHq.Id.Value), ParkingHQManager.GetParkedCount(truckHq.Id.Value)));
            Assert.Equal(20, ExcavatorParkingManager.GetServicePct(excavatorHq.Id.Value));
            Assert.False(HeliportHQManager.GetRefuelEnabled(heliHq.Id.Value));
            Assert.Equal((180, 180), (WarehouseData.GetExtraBuffer(warehouse.Id.Value, 0).Quantity.Value, WarehouseData.GetExtraBuffer(warehouse.Id.Value, 1).Quantity.Value));
            Assert.Equal(new[] { iron.Id }, WarehouseData.GetProductsForPort(warehouse.Id.Value, 'B').Select(p => p.Id));
            // The turned tank is still joined to the pipe, and the water that was on the pipe is kept: the tank's 300 are in the host, the tank or on the pipe.
            Assert.True(loaded.EntitiesManager.TryGetEntity(pipe.Id, out Transport pipeBack) && pipeBack.Ports.All(p => p.IsConnected));
            Assert.True(loaded.EntitiesManager.TryGetEntity(tank.Id, out Storage tankBack));
            Assert.Equal(300, BridgePortHostData.GetExtraBuffer(host.Id.Value, 0).Quantity.Value + tankBack.CurrentQuantity.Value + pipeBack.TransportedProducts.Sum(p => p.Quantity.Value));
            Assert.True(loaded.EntitiesManager.TryGetEntity(unit.Id, out Storage unitBack));
            Assert.Equal((iron.Id, Percent.FromPercentVal(20), Percent.FromPercentVal(70), LogisticsControl.Disabled),
                (unitBack.Buffer.Value.Product.Id, unitBack.Buffer.Value.ImportUntilPercent, unitBack.Buffer.Value.ExportFromPercent, unitBack.LogisticsInputControl));
            Assert.True(loaded.EntitiesManager.TryGetEntity(truck.Id, out Truck back));
            Assert.Equal(truck.Position2f, back.Position2f);
            // Ten seconds after the load the warehouse slots count in the game's stored totals.
            loaded.Frame(11, 1f);
            Assert.Equal(180, loaded.Resolver.Resolve<IProductsManager>().GetStatsFor(loaded.ProtosDb.GetOrThrow<ProductProto>(steel.Id)).StoredAvailableQuantity.Value);
            loaded.Terminate();
        }

        [Fact]
        public void A_save_from_before_the_mod_loads_with_it_the_players_setting_and_its_config_in_the_next_save()
        {
            StandInGame game = Start(withMod: false);
            GameSave before = game.Save();
            game.Terminate();
            game.SetModSetting("GameplayPP", "service_reduction_max_pct", 45);

            StandInGame loaded = Start(before);
            Assert.Equal(45, ParkingHouseData.ServiceReductionMaxPct);
            // The mod's vehicles drive on bridge lanes: the save's dirty-chunk map is resized for them on load.
            Assert.Contains(UnityEngine.Debug.Messages, m => m.StartsWith("[GP++] Vehicle connectivity dirty-chunk buffer was sized for 64 but needs 128"));
            Assert.Contains("service_reduction_max_pct=45", loaded.Save().ModConfigs["Gameplay++"]);
            loaded.Terminate();
        }
    }
}
