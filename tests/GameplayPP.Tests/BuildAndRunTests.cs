using System;
using System.IO;
using CargoHelicopter;
using Mafi;
using Mafi.Base;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Factory.Zippers;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using StandIn;
using Xunit;

namespace GameplayPP.Tests
{
    /// <summary>The player builds what the mod adds, joins it to other buildings, and lets the game run.</summary>
    public class BuildAndRunTests
    {
        private static StandInGame LoadedGame()
        {
            string root = Directory.CreateTempSubdirectory("gpp-build-").FullName;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(root, "config")).FullName);
            var game = new StandInGame(Directory.CreateDirectory(Path.Combine(root, "GameplayPP")).FullName);
            game.Load(new CargoHelicopterMod(new ModManifest("CargoHelicopter", game.ModFolder)),
                new GameplayPPMod(new ModManifest("GameplayPP", game.ModFolder)));
            return game;
        }

        private static Storage Tank(StandInGame game, int x, int y, ProductProto.ID product, int quantity)
        {
            Storage tank = game.Build<Storage>(game.ProtosDb.GetOrThrow<StorageProto>(Ids.Buildings.StorageFluidT2), new Tile2i(x, y));
            if (quantity > 0) tank.StoreAsMuchAs(game.ProtosDb.GetOrThrow<ProductProto>(product).WithQuantity(quantity));
            return tank;
        }

        [Fact]
        public void A_mixed_fluid_pipe_carries_water_and_diesel_at_once_and_the_diesel_passes_the_water_into_a_diesel_tank()
        {
            StandInGame game = LoadedGame();
            Tank(game, 0, 0, Ids.Products.Water, 30);
            Tank(game, 0, 10, Ids.Products.Diesel, 30);
            // Both tanks feed a 4-way balancer (A and B) whose C leads into the Mixed Fluid Pipe.
            game.Build<Zipper>(game.ProtosDb.GetOrThrow<ZipperProto>(PipeBalancerData.PipeBalancer4WayId), new Tile2i(10, 0));
            game.Build(game.ProtosDb.GetOrThrow<TransportProto>(Ids.Transports.PipeT4), new Tile2i(2, 0), new Tile2i(8, 0));
            game.Build(game.ProtosDb.GetOrThrow<TransportProto>(Ids.Transports.PipeT4), new Tile2i(2, 10), new Tile2i(10, 2));
            Transport mixed = game.Build(game.ProtosDb.GetOrThrow<TransportProto>(MixedFluidPipeData.MixedFluidPipeId), new Tile2i(12, 0), new Tile2i(18, 0));
            Storage target = Tank(game, 20, 0, Ids.Products.Diesel, 1);
            Assert.True(mixed.Ports[0].IsConnected && mixed.Ports[1].IsConnected);

            game.Step(120);

            // The water at the head cannot enter the diesel tank; the diesel behind it still does.
            Assert.Equal(Ids.Products.Diesel, target.StoredProduct.Value.Id);
            Assert.True(target.CurrentQuantity.Value > 10, $"diesel in the tank: {target.CurrentQuantity}");
        }

        [Fact]
        public void A_pipe_balancer_splits_one_flow_over_its_two_connected_outputs()
        {
            StandInGame game = LoadedGame();
            Tank(game, 0, 0, Ids.Products.Water, 40);
            game.Build<Zipper>(game.ProtosDb.GetOrThrow<ZipperProto>(PipeBalancerData.PipeBalancer4WayId), new Tile2i(10, 0));
            game.Build(game.ProtosDb.GetOrThrow<TransportProto>(Ids.Transports.PipeT4), new Tile2i(2, 0), new Tile2i(8, 0));
            game.Build(game.ProtosDb.GetOrThrow<TransportProto>(Ids.Transports.PipeT4), new Tile2i(12, 0), new Tile2i(18, 0));
            game.Build(game.ProtosDb.GetOrThrow<TransportProto>(Ids.Transports.PipeT4), new Tile2i(10, -2), new Tile2i(18, -10));
            Storage east = Tank(game, 20, 0, Ids.Products.Water, 0);
            Storage south = Tank(game, 20, -10, Ids.Products.Water, 0);

            game.Step(200);

            Assert.Equal(40, east.CurrentQuantity.Value + south.CurrentQuantity.Value);
            Assert.InRange(east.CurrentQuantity.Value - south.CurrentQuantity.Value, -1, 1);
        }
    }
}
