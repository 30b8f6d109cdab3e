using System;
using System.IO;
using System.Linq;
using CargoHelicopter;
using Mafi;
using Mafi.Core;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Mods;
using Mafi.Core.Ports;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Roads;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Unity.Entities;
using Mafi.Unity.Entities.Dynamic;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using StandIn;
using TweaksPP;
using UnityEngine;
using Xunit;

namespace GameplayPP.Tests
{
    /// <summary>Tests that change Tweaks++'s bridge settings, which every game in the process reads, run alone.</summary>
    [CollectionDefinition("Tweaks++ bridge settings", DisableParallelization = true)]
    public class TweaksBridgeSettings { }

    /// <summary>Roads and bridges built in the game with the mod loaded: vehicles on their lanes, bridge-port hosts at their ends.</summary>
    [Collection("Tweaks++ bridge settings")]
    public class RoadsAndBridgesTests
    {
        // Each test builds on its own row: views stay in the scene until their game ends.
        private static StandInGame NewGame(string settings = null)
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", settings ?? Directory.CreateTempSubdirectory("gpp-roads-").FullName);
            // The mod folder as installed: the mod's art beside it (the hosts' views load their texture from it).
            var game = new StandInGame(GameActions.LayOutModFolder(Directory.CreateTempSubdirectory("gpp-roads-mod-").FullName));
            game.LoadMods();
            return game;
        }

        /// <summary>An entrance, the deck pieces and the other entrance, from x eastwards on row y.</summary>
        private static BridgeRoadEntity[] BuildBridge(StandInGame game, string kind, int x, int y, int decks) =>
            Enumerable.Range(0, decks + 2).Select(i => game.Build<BridgeRoadEntity>(
                game.ProtosDb.GetOrThrow<BridgeRoadProto>(new Proto.ID(i == 0 || i == decks + 1 ? kind + "Entrance" : kind)), new Tile2i(x + i, y))).ToArray();

        /// <summary>The trucks stand at a storage offering 100 steel for each of them at fromX; the game gives them its delivery to a storage asking for steel at toX.</summary>
        private static Truck[] Deliver(StandInGame game, int fromX, int toX, int y, params string[] protoIds)
        {
            foreach ((int x, int quantity, bool offers) in new[] { (fromX, 100 * protoIds.Length, true), (toX, 10, false) })
            {
                Storage storage = game.Build<Storage>(game.ProtosDb.GetOrThrow<StorageProto>(Mafi.Base.Ids.Buildings.StorageUnit), new Tile2i(x, y));
                storage.StoreAsMuchAs(new ProductQuantity(game.ProtosDb.GetOrThrow<ProductProto>(Mafi.Base.Ids.Products.Steel), new Quantity(quantity)));
                GameActions.DragTruckSlider(game, storage, offers, offers ? 0 : 10);
            }
            return protoIds.Select(id => game.Build<Truck>(game.ProtosDb.GetOrThrow<TruckProto>(new Proto.ID(id)), new Tile2i(fromX, y))).ToArray();
        }

        /// <summary>Runs a drive east over the deck (x 10 to 14); returns the rows the truck kept to on the deck's lanes.</summary>
        private static double[] RowsOnDeck(StandInGame game, Truck truck)
        {
            var rows = new System.Collections.Generic.List<double>();
            for (int i = 0; i < 20; i++)
            {
                game.Step();
                double x = truck.Position2f.X.ToDouble();
                if (x > 10.5 && x < 13.5) rows.Add(truck.IsOnRoad ? Math.Round(truck.Position2f.Y.ToDouble(), 3) : double.NaN);
            }
            return rows.Distinct().ToArray();
        }

        [Fact]
        public void Heavy_hauler_and_terex_cross_a_bridge_on_lanes_of_a_type_no_truck_has_and_keep_to_the_centre_once_centre_driving_is_on()
        {
            string settings = Directory.CreateTempSubdirectory("gpp-roads-").FullName;
            StandInGame game = NewGame(settings);
            BuildBridge(game, "BridgeTruss", 10, 5, 2);
            Truck[] trucks = Deliver(game, 4, 18, 5, "TruckHeavyHauler", "TruckTerex");
            Truck hauler = trucks[0], terex = trucks[1];
            Assert.False(((DrivingEntityProto)hauler.Prototype).PathFindingParams.CanUseLanes(RoadLaneType.Lane3));

            // The eastbound lane runs a quarter tile right (south) of the bridge's centre line.
            Assert.Equal(new[] { 5.25 }, RowsOnDeck(game, hauler));
            Assert.Equal(new Tile2i(18, 5).CenterTile2f, hauler.Position2f);
            Assert.Equal(new Tile2i(18, 5).CenterTile2f, terex.Position2f);

            // Centre driving is a line of the toggles file beside the mod's own settings folder, which a save makes.
            game.Save();
            game.Terminate();
            string shared = Path.GetDirectoryName(Directory.GetDirectories(settings, "Gameplay++ Saved settings", SearchOption.AllDirectories).Single());
            string toggles = Directory.CreateDirectory(Path.Combine(shared, "Tweaks++ Saved settings")).FullName;
            File.WriteAllLines(Path.Combine(toggles, "toggles.txt"), Enumerable.Range(0, 29).Select(i => i >= 24 ? "true" : "false"));
            System.Threading.Thread.Sleep(2100); // the mod re-reads the toggles at most every 2 s

            game = NewGame(settings);
            BuildBridge(game, "BridgeCableStayed", 10, 15, 2);
            hauler = Deliver(game, 4, 18, 15, "TruckHeavyHauler")[0];
            Assert.Equal(new[] { 15.5 }, RowsOnDeck(game, hauler));
            Assert.Equal(new Tile2i(18, 15).CenterTile2f, hauler.Position2f);
            game.Terminate();
        }

        [Fact]
        public void Terex_turns_its_wheels_on_a_road_shrinks_on_a_bridge_deck_and_is_restored_after_it()
        {
            StandInGame game = NewGame();
            foreach (int x in Enumerable.Range(2, 3)) game.Build<RoadEntity>(game.ProtosDb.GetOrThrow<RoadEntityProtoBase>(new Proto.ID("Road")), new Tile2i(x, 25));
            BuildBridge(game, "BridgeTruss", 8, 25, 2);
            Truck terex = Deliver(game, 0, 20, 25, "TruckTerex")[0];
            var view = (DynamicGroundEntityMb)game.ViewOf(terex);

            bool turnedOnRoad = false, shrunk = false;
            for (int i = 0; i < 25; i++)
            {
                game.Step();
                float wheels = view.WheelsAngleRad;
                game.Frame(1, 0.1f);
                double x = terex.Position2f.X.ToDouble();
                if (terex.IsOnRoad && x < 5) turnedOnRoad |= view.WheelsAngleRad > wheels;
                if (x > 8.5 && x < 11.5)
                {
                    Assert.Equal(0.952f * 0.7f, view.transform.localScale.x, 3);
                    shrunk = true;
                }
            }
            Assert.True(turnedOnRoad);
            Assert.True(shrunk);
            Assert.Equal(0.952f, view.transform.localScale.x, 3);
            game.Terminate();
        }

        [Fact]
        public void With_bridge_handling_off_in_tweaks_a_terex_keeps_its_size_on_a_bridge_and_in_gradual_mode_it_shrinks_over_several_frames()
        {
            // Each mode's game: a road joined to a truss bridge, which the Terex drives onto by its road lanes;
            // returns the scale its view shows on the road before the bridge, then those on the deck.
            float[] Scales(int mode, int y)
            {
                TweaksPPManager.BridgeScaleMode = mode;
                StandInGame game = NewGame();
                foreach (int x in Enumerable.Range(4, 4)) game.Build<RoadEntity>(game.ProtosDb.GetOrThrow<RoadEntityProtoBase>(new Proto.ID("Road")), new Tile2i(x, y));
                BuildBridge(game, "BridgeTruss", 8, y, 2);
                Truck terex = Deliver(game, 0, 20, y, "TruckTerex")[0];
                // The lane masks as the game built them (mode 0), or as the mod widened them.
                bool built = mode == 0;
                Assert.Equal(built ? 2 : 3, ((DrivingEntityProto)terex.Prototype).PathFindingParams.RoadLaneTypeMask);
                Assert.Equal(built ? RoadLaneType.Lane3 : RoadLaneType.Lane3 | RoadLaneType.Lane0 | RoadLaneType.Lane1, game.Roads.Pathability.GetRoadLanesAt(new Tile2i(12, y)));
                var view = (DynamicGroundEntityMb)game.ViewOf(terex);
                var scales = new System.Collections.Generic.List<float>();
                for (int i = 0; i < 40; i++)
                {
                    game.Step();
                    game.Frame(1, 0.1f);
                    double x = terex.Position2f.X.ToDouble();
                    if ((x > 5 && x < 7 && scales.Count == 0) || (x > 8.5 && x < 11.5)) scales.Add(view.transform.localScale.x);
                }
                Assert.Equal(new Tile2i(20, y).CenterTile2f, terex.Position2f);
                game.Terminate();
                return scales.ToArray();
            }
            try
            {
                float[] off = Scales(0, 45);
                Assert.True(off.Length > 2);
                Assert.All(off, s => Assert.Equal(off[0], s));
                float[] gradual = Scales(2, 55);
                Assert.True(gradual.Length > 2);
                Assert.Equal(0.952f, gradual[0], 3);
                Assert.InRange(gradual[1], 0.952f * 0.7f + 0.01f, 0.952f - 0.01f);
                Assert.True(gradual[2] < gradual[1]);
            }
            finally { TweaksPPManager.BridgeScaleMode = 1; }
        }

        [Fact]
        public void Goods_put_into_a_host_at_one_end_of_a_bridge_come_out_of_the_host_at_the_other_and_the_bridge_inspector_shows_them_in_transit()
        {
            StandInGame game = NewGame();
            BridgeRoadEntity[] bridge = BuildBridge(game, "BridgeTruss", 10, 35, 2);
            var hostProto = game.ProtosDb.GetOrThrow<StorageProto>(BridgePortHostData.BridgePortHostId);
            Storage hostA = game.Build<Storage>(hostProto, new Tile2i(7, 35)), hostB = game.Build<Storage>(hostProto, new Tile2i(16, 35));
            ProductProto coal = game.ProtosDb.GetOrThrow<ProductProto>(Mafi.Base.Ids.Products.Coal);
            // A belt from a loose warehouse stocked with coal hands the host its goods at port A, until the player
            // empties the warehouse by cheat mode: what left it before is what crosses.
            Storage store = game.Build<Storage>(game.ProtosDb.GetOrThrow<StorageProto>(WarehouseLooseData.WarehouseLooseId), new Tile2i(-20, 15));
            GameActions.Stock(game, store, coal.Id);
            int full = store.CurrentQuantity.Value;
            game.Build(game.ProtosDb.GetOrThrow<TransportProto>(new Proto.ID("LooseMaterialConveyorT3")),
                store.Ports.First(p => p.Name == 'B').ExpectedConnectedPortCoord.Xy, hostA.Ports.First(p => p.Name == 'A').ExpectedConnectedPortCoord.Xy);
            game.Step(20);
            int sent = full - store.CurrentQuantity.Value;
            Assert.True(game.Inspect(store));
            ((StorageInspector)game.InspectorsManager.ActiveInspector.Value).CheatMode.SetValue(Storage.StorageCheatMode.KeepEmpty);
            game.Step(300);

            game.Frame(125);
            Assert.True(game.Inspect(bridge[1]));
            game.Frame(10);
            var inspector = (UiComponent)game.InspectorsManager.ActiveInspector.Value;
            var shown = inspector.Children.OfType<PanelWithHeader>().Single(p => p.TitleText.Value == "Bridge Belt (Loose) - Going to Exit Hub")
                .Body.Children.OfType<BufferWithMultipleProductsUi>().Single();
            Assert.Contains(shown.Products, pq => pq.Product == coal && pq.Quantity.IsPositive);

            game.Frame(300);
            Assert.Equal(Quantity.Zero, hostA.CurrentQuantity);
            BridgePortHostData.SecondaryBuffer delivered = BridgePortHostData.GetExtraBuffer(hostB.Id.Value, 1);
            Assert.Same(coal, delivered.Product);
            Assert.Equal(new Quantity(sent), delivered.Quantity);
            Assert.Empty(shown.Products);
            game.Terminate();
        }

        [Fact]
        public void A_bridge_port_host_is_refused_away_from_an_entrance_and_twice_at_one_end_and_the_entrance_is_highlighted_while_placing()
        {
            StandInGame game = NewGame();
            BridgeRoadEntity[] bridge = BuildBridge(game, "BridgeCableStayed", 10, 45, 1);
            var hostProto = game.ProtosDb.GetOrThrow<StorageProto>(BridgePortHostData.BridgePortHostId);
            var renderer = game.Resolver.Resolve<EntitiesRenderingManager>();

            Assert.Equal("Must be placed next to a bridge entrance.",
                Assert.Throws<InvalidOperationException>(() => game.Build<Storage>(hostProto, new Tile2i(40, 45))).Message);
            Assert.Null(game.Hover(hostProto, new Tile2i(7, 45)));
            game.Frame();
            Assert.Same(bridge[0], Assert.Single(renderer.Highlights).Entity);

            game.Build<Storage>(hostProto, new Tile2i(7, 45));
            game.Frame();
            Assert.Empty(renderer.Highlights);
            Assert.StartsWith("Another Bridge Port Host is already on this end",
                Assert.Throws<InvalidOperationException>(() => game.Build<Storage>(hostProto, new Tile2i(7, 46))).Message);
            game.Terminate();
        }
    }
}
