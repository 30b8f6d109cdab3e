using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CargoHelicopter;
using Mafi;
using Mafi.Base;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Excavators;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Unity.UiToolkit.Component;
using StandIn;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace GameplayPP.Tests
{
    /// <summary>The mod's vehicles and the Heliport HQ as the loaded game registers them and shows them.</summary>
    public class HeliportTests
    {
        /// <summary>The mod folder as installed (its art beside it), the helicopter mod loaded first unless left out.</summary>
        private static StandInGame LoadedGame(bool withHelicopterMod = true)
        {
            // Settings go to a fresh temporary config folder for every game.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("gpp-heli-").FullName);
            string mod = GameActions.LayOutModFolder(Directory.CreateTempSubdirectory("gpp-heli-mod-").FullName);
            var game = new StandInGame(mod);
            var gameplayPP = new GameplayPPMod(new ModManifest("GameplayPP", mod));
            // The helicopter mod is passed first, so it is loaded before Gameplay++.
            if (withHelicopterMod) game.Load(new CargoHelicopterMod(new ModManifest("CargoHelicopter", mod)), gameplayPP);
            else game.Load(gameplayPP);
            return game;
        }

        /// <summary>
        /// Vehicles built by this helper are all placed on row y = 60.
        /// </summary>
        private static T Build<T>(StandInGame game, string id, int x) where T : Vehicle =>
            game.Build<T>(game.ProtosDb.GetOrThrow<DrivingEntityProto>(new Proto.ID(id)), new Tile2i(x, 60));

        [Fact]
        public void A_vehicle_comes_in_a_diesel_and_a_hydrogen_variant_grouped_and_researched_after_vehicle_assembly_2_as_does_the_heliport_hq()
        {
            StandInGame game = LoadedGame();
            try
            {
                ProtosDb db = game.ProtosDb;
                DrivingEntityProto diesel = db.GetOrThrow<DrivingEntityProto>(HeavyHaulerData.HeavyHaulerId);
                DrivingEntityProto hydrogen = db.GetOrThrow<DrivingEntityProto>(HeavyHaulerData.HeavyHaulerHydrogenId);
                // The diesel variant's fuel tank takes diesel and the hydrogen variant's takes
                // hydrogen.
                Assert.Equal((Ids.Products.Diesel.Value, Ids.Products.Hydrogen.Value), (diesel.FuelTank.Value.Product.Id.Value, hydrogen.FuelTank.Value.Product.Id.Value));
                // The group lists exactly the two variants, diesel first.
                Assert.Equal(new[] { diesel, hydrogen }, db.GetOrThrow<VehicleGroupProto>(HeavyHaulerData.HeavyHaulerGroupId).Vehicles);
                ResearchNodeProto node = db.GetOrThrow<ResearchNodeProto>(HeavyHaulerData.HeavyHaulerResearchId);
                Assert.Equal(new[] { diesel.Id, hydrogen.Id }, node.UnlockedProtoIds);
                // The research node has a single parent, Vehicle Assembly 2.
                Assert.Equal(Ids.Research.VehicleAssembly2.Value, Assert.Single(node.Parents).Id.Value);
                // The HQ is unlocked by Vehicle Assembly 2 itself, not by the heavy hauler node.
                Assert.Contains(HeliportHQData.HeliportHQId, db.GetOrThrow<ResearchNodeProto>(Ids.Research.VehicleAssembly2).UnlockedProtoIds);
            }
            finally { game.Terminate(); }
        }

        [Fact]
        public void Heliport_hq_is_not_registered_without_the_helicopter_mod()
        {
            StandInGame game = LoadedGame(withHelicopterMod: false);
            try
            {
                // Without the helicopter mod Gameplay++ still registers its vehicles; only the HQ
                // is left out.
                Assert.True(game.ProtosDb.TryGetProto<DrivingEntityProto>(HeavyHaulerData.HeavyHaulerId, out _));
                Assert.False(game.ProtosDb.TryGetProto<VehicleDepotProto>(HeliportHQData.HeliportHQId, out _));
            }
            finally { game.Terminate(); }
        }

        [Fact]
        public void The_mods_vehicles_are_built_at_the_vehicles_depot_each_with_its_own_model_on_its_view_only()
        {
            StandInGame game = LoadedGame();
            try
            {
                VehicleDepot depot = BuildDepot(game, Ids.Buildings.VehiclesDepot, 0);
                string[] ids = { "TruckHeavyHaulerH", "TruckTerex", "TruckHeavyTanker", "ExcavatorHuge" };
                foreach (string id in ids)
                    GameActions.ClickButton(game, depot, game.ProtosDb.GetOrThrow<Proto>(new Proto.ID(id)).Strings.Name.TranslatedString);
                // All four orders queue at one depot, so the game steps four build times.
                game.Step(ids.Length * VehicleDepotBase.VEHICLE_BUILD_STEPS);
                foreach (string id in ids)
                {
                    Vehicle vehicle = Assert.Single(game.EntitiesManager.GetAllEntitiesOfType<Vehicle>(), v => v.Prototype.Id.Value == id);
                    // The model is looked for as a direct child of the vehicle's view, under the
                    // name the visual patch gives it.
                    Transform view = game.ViewOf(vehicle).transform, model = view.Find(HeavyHaulerVisualPatch.ModelChildName);
                    Assert.True(model != null && model.gameObject.activeSelf, vehicle.Prototype.Id.Value);
                    // Three vertices mark the one-triangle placeholder model laid out with the
                    // mod.
                    Assert.Equal(3, Assert.Single(model.GetComponentsInChildren<MeshFilter>()).sharedMesh.vertexCount);
                    // On trucks the game's own Body renderer is switched off, so only the model
                    // shows.
                    if (vehicle is Truck) Assert.False(view.Find("Body").GetComponent<MeshRenderer>().enabled);
                }

                // The helicopter is not one of the mod's vehicles: its view gets no model and
                // keeps its Body visible.
                Transform heli = game.ViewOf(Build<Truck>(game, "CargoHelicopter", 30)).transform;
                Assert.Null(heli.Find(HeavyHaulerVisualPatch.ModelChildName));
                Assert.True(heli.Find("Body").GetComponent<MeshRenderer>().enabled);
            }
            finally { game.Terminate(); }
        }

        [Fact]
        public void A_terex_view_that_lost_its_bridge_scaler_gets_it_back_and_a_demolished_terex_is_forgotten()
        {
            StandInGame game = LoadedGame();
            try
            {
                Truck terex = Build<Truck>(game, "TruckTerex", 10);
                GameObject view = game.ViewOf(terex).gameObject;
                // The scaler is destroyed by hand; after 70 frames the patch must have put a new
                // one on the view, at the Terex scale.
                UnityEngine.Object.Destroy(view.GetComponent<BridgeVehicleScaler>());
                game.Frame(70);
                Assert.Equal(0.952f, view.GetComponent<BridgeVehicleScaler>().GetCurrentScale());

                // Once the Terex is removed, 70 frames later the patch no longer tracks its view
                // under its entity id.
                game.Remove(terex);
                game.Frame(70);
                Assert.False(TerexTruckVisualPatch.Views.ContainsKey(terex.Id.Value));
            }
            finally { game.Terminate(); }
        }

        private static VehicleDepot BuildDepot(StandInGame game, Proto.ID id, int x) =>
            game.Build<VehicleDepot>(game.ProtosDb.GetOrThrow<VehicleDepotProto>(id), new Tile2i(x, 60));

        /// <summary>
        /// Collects text depth first, each element's own text before its children's.
        /// </summary>
        private static IEnumerable<string> Texts(VisualElement e) =>
            (e is TextElement t ? new[] { t.text } : new string[0]).Concat(e.Children().SelectMany(Texts));

        [Fact]
        public void The_hq_counts_on_its_deck_only_the_landed_helicopters_in_its_radius()
        {
            StandInGame game = LoadedGame();
            try
            {
                // The HQ stands at x = 100 and an Open Heliport at x = 200. The helicopter at 110
                // is within the HQ's radius, and the one at 200 sits at the open heliport.
                VehicleDepot hq = BuildDepot(game, HeliportHQData.HeliportHQId, 100);
                BuildDepot(game, CargoHelicopterMod.OpenHeliportId, 200);
                Build<Truck>(game, "CargoHelicopter", 110);
                Build<Truck>(game, "CargoHelicopter", 200);
                // After 20 steps only the helicopter beside the HQ counts as on its deck.
                game.Step(20);
                Assert.True(game.Inspect(hq));
                Assert.Contains("On the deck now: 1", Texts(((UiComponent)game.InspectorsManager.ActiveInspector.Value).RootElement));
            }
            finally { game.Terminate(); }
        }

        [Fact]
        public void A_helicopter_blocked_at_the_full_hq_stays_based_there_though_an_open_heliport_has_free_stands()
        {
            StandInGame game = LoadedGame();
            try
            {
                VehicleDepot hq = BuildDepot(game, HeliportHQData.HeliportHQId, 100);
                BuildDepot(game, CargoHelicopterMod.OpenHeliportId, 0);
                // These steps pass before any helicopter is built.
                game.Step(10);
                // Each helicopter built at the HQ lands on one of its stands; the one built after the last stand is blocked.
                for (int i = 0; i <= CargoHelicopterMod.StandsPerPort; i++) Build<Truck>(game, "CargoHelicopter", 100);
                Assert.True(game.Inspect(hq));
                // StandsPerPort + 1 helicopters, 41 here, are based at the HQ though it has 40
                // stands. The blocked one is not moved to the open heliport's free stands.
                Assert.Contains("Helicopters based here: 41/40", Texts(((UiComponent)game.InspectorsManager.ActiveInspector.Value).RootElement));
            }
            finally { game.Terminate(); }
        }
    }
}
