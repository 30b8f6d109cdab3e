using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CargoHelicopter;
using CargoHelicopter.Api;
using Mafi;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Unity.UiToolkit.Component;
using StandIn;
using UnityEngine.UIElements;
using Xunit;

namespace GameplayPP.Tests
{
    /// <summary>Helicopters of the helicopter mod, built at its Open Heliport, and the Heliport HQ of the loaded mod.</summary>
    public class HelicopterTests
    {
        private static StandInGame NewGame(out VehicleDepot hq, out VehicleDepot heliport, out TruckProto tier)
        {
            // Each game reads and writes its settings under a new temporary config folder, so no
            // test sees another's saved settings.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
            var game = new StandInGame(Directory.CreateTempSubdirectory().FullName);
            game.LoadMods();
            hq = game.Build<VehicleDepot>(game.ProtosDb.GetOrThrow<VehicleDepotProto>(HeliportHQData.HeliportHQId), new Tile2i(100, 0));
            heliport = game.Build<VehicleDepot>(game.ProtosDb.GetOrThrow<VehicleDepotProto>(CargoHelicopterMod.OpenHeliportId), new Tile2i(0, 0));
            tier = game.ProtosDb.GetOrThrow<TruckProto>(new Proto.ID("CargoHelicopter"));
            return game;
        }

        /// <summary>
        /// Collects the text of every text element under e, depth first, with the element's own
        /// text before its children's.
        /// </summary>
        private static IEnumerable<string> Texts(VisualElement e) =>
            (e is TextElement t ? new[] { t.text } : new string[0]).Concat(e.Children().SelectMany(Texts));

        [Fact]
        public void Helicopters_built_away_from_the_hq_are_rehomed_to_it_recalled_and_land_there_and_its_panel_counts_them()
        {
            StandInGame game = NewGame(out VehicleDepot hq, out VehicleDepot heliport, out TruckProto tier);
            try
            {
                // Clicking the button named after the helicopter orders one at the heliport, and
                // VEHICLE_BUILD_STEPS steps let that build finish.
                GameActions.ClickButton(game, heliport, tier.Strings.Name.TranslatedString);
                game.Step(VehicleDepotBase.VEHICLE_BUILD_STEPS);
                Truck heli = Assert.Single(game.EntitiesManager.GetAllEntitiesOfType<Truck>());
                // A new helicopter starts on the heliport, 100 tiles from the HQ.
                Assert.Equal(heliport.Position2f, heli.Position2f);

                // Rehomed on the HQ's next tick, recalled after 8 idle ticks away from it, then 100 tiles of flight.
                game.Step(300);
                Assert.Equal(hq.Position2f, heli.Position2f);
                Assert.Equal(HeliLandingState.Landed, HeliApi.GetLandingState(heli.Id.Value));

                Assert.True(game.Inspect(hq));
                // The HQ inspector is read as plain strings collected from its UI tree.
                string[] texts = Texts(((UiComponent)game.InspectorsManager.ActiveInspector.Value).RootElement).ToArray();
                // 1/40 is the number of helicopters based at the HQ against its stand count.
                Assert.Contains("Helicopters based here: 1/40", texts);
                Assert.Contains("On the deck now: 1", texts);
            }
            finally { game.Terminate(); }
        }

        [Fact]
        public void An_open_heliport_quick_builds_the_replacement_of_a_helicopter_the_player_sends_there()
        {
            StandInGame game = NewGame(out _, out VehicleDepot heliport, out TruckProto tier);
            try
            {
                // The old helicopter stands 10 tiles from the heliport, so a replacement found on
                // the heliport shows it was rebuilt there, not flown over.
                Truck old = game.Build<Truck>(tier, new Tile2i(10, 0));
                GameActions.ClickButton(game, heliport, "Choose a vehicle");
                // The vehicle list labels each entry with the vehicle's name and its entity id.
                GameActions.ClickButton(game, heliport, $"{tier.Strings.Name.TranslatedString} #{old.Id.Value}");
                GameActions.ClickButton(game, heliport, "Quick build");
                game.Step();
                // Single also proves the old helicopter is gone once its replacement exists after
                // one step.
                Truck built = Assert.Single(game.EntitiesManager.GetAllEntitiesOfType<Truck>());
                Assert.NotSame(old, built);
                Assert.Same(tier, built.Prototype);
                Assert.Equal(heliport.Position2f, built.Position2f);
            }
            finally { game.Terminate(); }
        }

        [Fact]
        public void A_helicopter_sent_to_upgrade_next_to_the_hq_is_replaced_at_an_open_heliport_farther_away()
        {
            StandInGame game = NewGame(out _, out VehicleDepot heliport, out TruckProto tier);
            try
            {
                // Built at x = 90, the helicopter is 10 tiles from the HQ at x = 100 and 90 tiles
                // from the heliport at the origin.
                Truck old = game.Build<Truck>(tier, new Tile2i(90, 0));
                GameActions.ClickButton(game, old, "Upgrade");
                game.Step(VehicleDepotBase.VEHICLE_BUILD_STEPS);
                Truck built = Assert.Single(game.EntitiesManager.GetAllEntitiesOfType<Truck>());
                Assert.NotSame(old, built);
                Assert.Equal(heliport.Position2f, built.Position2f);
            }
            finally { game.Terminate(); }
        }
    }
}
