/*
 * Drives the Excavator HQ through a freshly loaded game the way a player would. Each test builds
 * the HQ and lets excavators drive in over simulation steps. It then changes something through the
 * HQ's inspector or a mine tower's vehicle assigner, and checks the parked count for the HQ's id.
 * The constructor makes a new game per test and Dispose terminates it. The count is read through a
 * static method keyed by the HQ's id, and the class sits in the ParkingHQManager collection, whose
 * tests xUnit runs one after another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CargoHelicopter;
using Mafi;
using Mafi.Core.Buildings.Mine;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Factory.ElectricPower;
using Mafi.Core.Mods;
using Mafi.Core.Population;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles.Excavators;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using StandIn;
using UnityEngine;
using Xunit;
using static GameplayPP.Tests.GameActions;

namespace GameplayPP.Tests
{
    /// <summary>The Excavator HQ at work in the loaded game: it pulls idle excavators in and lets them go.</summary>
    [Collection("ParkingHQManager")]
    public class ExcavatorHqManagerTests : IDisposable
    {
        private readonly StandInGame m_game;
        private readonly Storage m_hq;

        public ExcavatorHqManagerTests()
        {
            // A Guid in "N" format gives each test's game a name of its own, so no two tests share
            // one.
            m_game = NewGame("gpp-exchq-", "exchq-" + Guid.NewGuid().ToString("N"));
            // The HQ stands at (50, 50), away from the tile (10, 10) where the tests build
            // excavators, so each excavator has to drive to it.
            m_hq = m_game.Build<Storage>(m_game.ProtosDb.GetOrThrow<StorageProto>(ExcavatorParkingData.ExcavatorParkingId), new Tile2i(50, 50));
        }

        public void Dispose() => m_game.Terminate();

        private Excavator ParkedExcavator()
        {
            // One huge excavator is given 400 steps to drive in. The assert makes every caller
            // start from exactly one parked excavator, so a failure to park shows here and not as
            // a puzzling later assert.
            var ex = m_game.Build<Excavator>(m_game.ProtosDb.GetOrThrow<ExcavatorProto>(HugeExcavatorData.HugeExcavatorId), new Tile2i(10, 10));
            m_game.Step(400);
            Assert.Equal(1, ExcavatorParkingManager.GetParkedCount(m_hq.Id.Value));
            return ex;
        }


        /// <summary>The player clicks the HQ and drags the slider of the panel with the title.</summary>
        private void Drag(string panelTitle, float value)
        {
            // The inspector must open before its panels exist. The panel is picked by its exact
            // title, and Single throws if that title is missing or shared; then the first slider
            // inside it is set.
            Assert.True(m_game.Inspect(m_hq));
            PanelWithHeader panel = Descendants((UiComponent)m_game.InspectorsManager.ActiveInspector.Value).OfType<PanelWithHeader>().Single(p => p.TitleText.Value == panelTitle);
            Descendants(panel).OfType<Slider>().First().Value(value);
        }

        /// <summary>The player clicks the tower: its vehicle assigner.</summary>
        private VehicleAssignerUi Assigner(MineTower tower) => Control<VehicleAssignerUi>(m_game, tower, "Assigned vehicles");

        [Fact]
        public void A_parked_excavator_assigned_to_a_mine_tower_leaves_for_it_and_is_pulled_back_once_unassigned()
        {
            Excavator ex = ParkedExcavator();
            MineTower tower = m_game.Build<MineTower>(m_game.ProtosDb.GetOrThrow<MineTowerProto>(new Proto.ID("MineTower")), new Tile2i(20, 10));
            // Assigning goes through the tower's UI: the assign button opens the list of free
            // vehicles, which must hold only the parked excavator.
            Click(Assigner(tower).AssignButton);
            Click(Assigner(tower).FreeVehicles.Children.Single());
            // After 50 steps the excavator has left the HQ. After 400 more it still has not come
            // back and stands on the tower's centre tile.
            m_game.Step(50);
            Assert.Equal(0, ExcavatorParkingManager.GetParkedCount(m_hq.Id.Value));
            m_game.Step(400);
            Assert.Equal(0, ExcavatorParkingManager.GetParkedCount(m_hq.Id.Value));
            Assert.Equal(tower.CenterTile.Xy.CenterTile2f, ex.Position2f);

            // Clicking the single assigned entry unassigns it, and the HQ pulls it back within 400
            // steps.
            Click(Assigner(tower).AssignedVehicles.Children.Single());
            m_game.Step(400);
            Assert.Equal(1, ExcavatorParkingManager.GetParkedCount(m_hq.Id.Value));
        }

        [Fact]
        public void A_lowered_cap_sends_parked_excavators_out()
        {
            Excavator ex = ParkedExcavator();
            Tile2f parked = ex.Position2f;
            // Setting the Parking slider to 0 releases the excavator at once: the count is already
            // 0 before any step, and 30 steps later it has moved off its spot.
            Drag("Parking", 0f);
            Assert.Equal(0, ExcavatorParkingManager.GetParkedCount(m_hq.Id.Value));
            m_game.Step(30);
            Assert.NotEqual(parked, ex.Position2f);
        }

        [Fact]
        public void A_paused_hq_lets_its_excavator_go_and_pulls_it_back_once_resumed()
        {
            Excavator ex = ParkedExcavator();
            Tile2f parked = ex.Position2f;
            Assert.True(m_game.Inspect(m_hq));
            // The pause toggle sits on the storage inspector's base class, hence the cast of the
            // active inspector.
            Toggle pause = ((BaseInspector<Storage>)m_game.InspectorsManager.ActiveInspector.Value).PauseToggle;
            pause.Value(true);
            // While paused the HQ holds no excavator and 400 steps let it drive away; unpausing
            // brings it back within 400 more.
            m_game.Step(400);
            Assert.Equal(0, ExcavatorParkingManager.GetParkedCount(m_hq.Id.Value));
            Assert.NotEqual(parked, ex.Position2f);

            pause.Value(false);
            m_game.Step(400);
            Assert.Equal(1, ExcavatorParkingManager.GetParkedCount(m_hq.Id.Value));
        }

        /// <summary>The player sets the per-type cap of huge excavators in the inspector's types panel.</summary>
        [Fact]
        public void A_per_type_cap_of_one_lets_one_of_three_idle_excavators_park()
        {
            Assert.True(m_game.Inspect(m_hq));
            PanelWithHeader types = Descendants((UiComponent)m_game.InspectorsManager.ActiveInspector.Value).OfType<PanelWithHeader>().Single(p => p.TitleText.Value == "Excavator Types");
            // The types panel has one row per excavator type. The huge excavator's row is found by
            // the proto id of its icon, and its single slider is set to 1.
            Row row = Descendants(types).OfType<Row>().Single(r => r.Children.OfType<Icon>().Any(i => i.Proto.Id.Value == HugeExcavatorData.HugeExcavatorId.Value));
            row.Children.OfType<Slider>().Single().Value(1f);
            // Three idle huge excavators are built on the same tile; after 400 steps the per-type
            // cap of 1 has let exactly one of them park.
            for (int i = 0; i < 3; i++)
                m_game.Build<Excavator>(m_game.ProtosDb.GetOrThrow<ExcavatorProto>(HugeExcavatorData.HugeExcavatorId), new Tile2i(10, 10));
            m_game.Step(400);
            Assert.Equal(1, ExcavatorParkingManager.GetParkedCount(m_hq.Id.Value));
        }

        [Fact]
        public void The_hq_door_opens_while_an_excavator_drives_in_and_its_view_gets_the_tinter()
        {
            // The tinter must already be on the HQ's view before any excavator comes. The first
            // Animator in the view is taken as the entry door.
            Assert.NotNull(m_game.ViewOf(m_hq).GetComponent<ExcavatorParkingTinter>());
            Animator entry = m_game.ViewOf(m_hq).GetComponentsInChildren<Animator>().First();
            m_game.Build<Excavator>(m_game.ProtosDb.GetOrThrow<ExcavatorProto>(HugeExcavatorData.HugeExcavatorId), new Tile2i(10, 10));
            float widest = 0f;
            // Up to 60 rounds of 10 steps and 30 frames run, stopping once the excavator parks.
            // The widest normalized time seen is kept, so a door that opened and shut again still
            // counts.
            for (int i = 0; i < 60 && ExcavatorParkingManager.GetParkedCount(m_hq.Id.Value) == 0; i++)
            {
                m_game.Step(10);
                m_game.Frame(30);
                widest = Math.Max(widest, entry.CurrentNormalizedTime);
            }
            Assert.True(widest > 0.5f, "the entry door opened");
        }

        [Fact]
        public void The_service_at_10_percent_draws_a_third_of_the_hq_power_and_holds_back_mechanics()
        {
            // The Serviced Garage slider goes to 10 and one step lets the draw register. The
            // consumer factory's last-step draw must then equal a third of the HQ's
            // PowerConsumedForProductsExchange.
            Drag("Serviced Garage", 10f);
            m_game.Step(1);
            Assert.Equal(m_hq.Prototype.PowerConsumedForProductsExchange.Value / 3, m_game.Resolver.Resolve<ElectricityConsumerFactory>().DrawnLastStep.Value);
            // 10 % at 22 mechanics per 10 %, times 1.5.
            Assert.Equal(33, m_game.Resolver.Resolve<WorkersManager>().NumberOfWorkersWithheld);
        }
    }
}
