using System.Collections.Generic;
using System.IO;
using System.Linq;
using CargoHelicopter;
using CargoHelicopter.Api;
using Mafi;
using Mafi.Base;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Mods;
using Mafi.Core.PathFinding.Goals;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles.Jobs;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Unity.Entities;
using StandIn;
using UnityEngine;
using Xunit;

namespace GameplayPP.Tests
{
    /// <summary>The stand-in host loop does the game's part: loading, stepping, building and demolishing.</summary>
    public class StartTests
    {
        [Fact]
        public void A_loaded_mod_has_its_protos_registered_and_a_step_runs_its_handlers_then_moves_the_vehicles()
        {
            var game = new StandInGame(Directory.CreateTempSubdirectory("gpp-start-").FullName);
            game.Load(new CargoHelicopterMod(new ModManifest("CargoHelicopter", game.ModFolder)));
            var proto = game.ProtosDb.GetOrThrow<TruckProto>(new Proto.ID("CargoHelicopterT2"));

            Truck heli = game.Build<Truck>(proto, new Tile2i(0, 0));
            heli.GoTo(new Tile2i(10, 0), game.Resolver.Resolve<VehicleGoalsFactory>(), game.Resolver.Resolve<NavigateToJob.Factory>());
            Assert.True(HeliApi.IsEmergingOrPending(heli.Id.Value));
            game.Step(3);

            Assert.Equal(3, game.SimLoopEvents.CurrentStep.Value);
            Assert.False(HeliApi.IsEmergingOrPending(heli.Id.Value));
            Assert.Equal(3.5, heli.Position2f.X.ToDouble(), 3);
            Assert.True(heli.IsNavigating);
            game.Terminate();
        }

        [Fact]
        public void A_built_storage_is_added_gets_its_initialized_view_and_inspector_and_a_removed_one_loses_its_view()
        {
            var game = new StandInGame(Directory.CreateTempSubdirectory("gpp-start-").FullName);
            game.Load();
            var added = new List<IEntity>();
            var removed = new List<IEntity>();
            game.EntitiesManager.EntityAdded.AddNonSaveable(this, added.Add);
            game.EntitiesManager.EntityRemoved.AddNonSaveable(this, removed.Add);

            Storage unit = game.Build<Storage>(game.ProtosDb.GetOrThrow<StorageProto>(Ids.Buildings.StorageUnit), new Tile2i(4, 7));
            EntityMb view = game.ViewOf(unit);
            Assert.Equal(new IEntity[] { unit }, added);
            Assert.True(unit.IsConstructed);
            Assert.Equal(new Tile2i(4, 7), unit.CenterTile.Xy);
            Assert.Same(unit, view.Entity);
            Assert.Equal(new[] { "UnitT1", "sign", "EntityIcon" }, view.GetComponentsInChildren<Renderer>().Select(r => r.gameObject.name));
            Assert.True(game.Inspect(unit));
            Assert.Same(unit, game.InspectorsManager.ActiveInspector.Value.EntityUntyped);

            game.Remove(unit);
            Assert.Equal(new IEntity[] { unit }, removed);
            Assert.True(unit.IsDestroyed);
            Assert.False(view);
            Assert.Null(game.ViewOf(unit));
        }
    }
}
