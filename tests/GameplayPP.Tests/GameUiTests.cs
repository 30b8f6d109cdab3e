using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CargoHelicopter;
using Mafi;
using Mafi.Base;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Unity.Ui.Toolbar;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using StandIn;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace GameplayPP.Tests
{
    /// <summary>The mod's screens and views as the player meets them in the game's UI.</summary>
    [Collection("ParkingHQManager")]
    public class GameUiTests
    {
        /// <summary>The mod folder laid out from the build output, both mods loaded.</summary>
        private static StandInGame LoadedGame()
        {
            string root = Directory.CreateTempSubdirectory("gpp-gameui-").FullName;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(root, "config")).FullName);
            string output = Path.GetDirectoryName(typeof(GameplayPPMod).Assembly.Location);
            string modFolder = Path.Combine(root, "GameplayPP");
            foreach (string file in Directory.GetFiles(Path.Combine(output, "Assets"), "*", SearchOption.AllDirectories)
                .Concat(Directory.GetFiles(Path.Combine(output, "GameplayPP"), "*", SearchOption.AllDirectories)))
            {
                string target = Path.Combine(modFolder, Path.GetRelativePath(output, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            var game = new StandInGame(modFolder);
            game.Load(new CargoHelicopterMod(new ModManifest("CargoHelicopter", Directory.CreateDirectory(Path.Combine(root, "heli")).FullName)),
                new GameplayPPMod(new ModManifest("GameplayPP", modFolder)));
            return game;
        }

        private static IEnumerable<VisualElement> Tree(VisualElement e) => new[] { e }.Concat(e.Children().SelectMany(Tree));

        private static IEnumerable<UiComponent> Tree(UiComponent c) => new[] { c }.Concat(c.Children.SelectMany(Tree));

        private static Storage BuildStorage(StandInGame game, Proto.ID id, int x) =>
            game.Build<Storage>(game.ProtosDb.GetOrThrow<StorageProto>(id), new Tile2i(x, 40));

        private static void Click(UiComponent c) => c.RootElement.SendEvent(new ClickEvent());

        [Fact]
        public void An_open_truck_hq_inspector_counts_the_trucks_as_they_park_and_leave()
        {
            StandInGame game = LoadedGame();
            try
            {
                Storage hq = BuildStorage(game, ParkingHouseData.ParkingHQId, 40);
                Assert.True(game.Inspect(hq));
                var inspector = (ParkingInspector)game.InspectorsManager.ActiveInspector.Value;
                string Count() => Tree(inspector.RootElement).OfType<UnityEngine.UIElements.Label>().Single(l => l.text.StartsWith("Parked")).text;
                game.Build<Truck>(game.ProtosDb.GetOrThrow<TruckProto>(new Proto.ID("TruckHeavyHauler")), new Tile2i(60, 40));
                for (int i = 0; i < 60 && ParkingHQManager.GetParkedCount(hq.Id.Value) == 0; i++) { game.Step(10); game.Frame(1); }
                game.Frame(1);
                Assert.Equal("Parked: 1/50", Count());

                // The player drags the allowance to 0: the truck is sent away and the label follows.
                Tree(inspector).OfType<Mafi.Unity.UiToolkit.Library.Slider>().First().Value(0f);
                for (int i = 0; i < 5; i++) { game.Step(10); game.Frame(1); }
                Assert.Equal(0, ParkingHQManager.GetParkedCount(hq.Id.Value));
                Assert.Equal("Parked: 0/0", Count());
            }
            finally { game.Terminate(); }
        }
    }
}
