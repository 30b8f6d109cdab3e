/*
 * Exercises the Bridge Port Host in a StandInGame, with a fresh installed game from
 * WarehouseTests.InstalledGame for each test and Terminate in Dispose. Helpers build a bridge
 * entrance three tiles east of a host, lay transports between the tiles in front of two ports, and
 * pipe a stocked fluid tank into the host's C. Tests advance the simulation with Step and the view
 * with Frame, sometimes separately where their order matters. They read results from product
 * stats, the host's extra buffers, the storage inspector's component tree and marker GameObjects
 * found by name in the scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi;
using Mafi.Base;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Ports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Roads;
using Mafi.Unity.Entities;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using StandIn;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static GameplayPP.Tests.GameActions;

namespace GameplayPP.Tests
{
    /// <summary>The Bridge Port Host built at a bridge's end: what its ports take and send, its inspector and its port markers.</summary>
    public class BridgehostTests : IDisposable
    {
        private readonly StandInGame m_game;

        public BridgehostTests() { m_game = WarehouseTests.InstalledGame("gpp-host-"); }

        public void Dispose() => m_game.Terminate();

        private ProductProto Product(ProductProto.ID id) => m_game.ProtosDb.GetOrThrow<ProductProto>(id);

        private Storage Build(Proto.ID id, int x, int y) => m_game.Build<Storage>(m_game.ProtosDb.GetOrThrow<StorageProto>(id), new Tile2i(x, y));

        /// <summary>A host beside a bridge's entrance (the entrance three tiles east).</summary>
        private Storage Host(int x, int y)
        {
            m_game.Build<BridgeRoadEntity>(m_game.ProtosDb.GetOrThrow<BridgeRoadProto>(new Proto.ID("BridgeTrussEntrance")), new Tile2i(x + 3, y));
            return Build(BridgePortHostData.BridgePortHostId, x, y);
        }

        private static IoPort Port(Storage s, char name) => s.Ports.Single(p => p.Name == name);

        /// <summary>The player lays a transport from the tile in front of one port to the tile in front of the other.</summary>
        private Transport Lay(IoPort from, IoPort to, Proto.ID transport) =>
            m_game.Build(m_game.ProtosDb.GetOrThrow<TransportProto>(transport), from.ExpectedConnectedPortCoord.Xy, to.ExpectedConnectedPortCoord.Xy);

        /// <summary>A stocked tank of the product piped into the host's C.</summary>
        private (Storage Tank, Transport Pipe) PipedTank(Storage host, ProductProto.ID product)
        {
            IoPort c = Port(host, 'C');
            // The tank sits 20 tiles west and 20 tiles south of the tile in front of C, and the
            // pipe runs from the tank's B to that tile.
            Storage tank = Build(Ids.Buildings.StorageFluidT2, c.ExpectedConnectedPortCoord.X - 20, c.ExpectedConnectedPortCoord.Y - 20);
            Stock(m_game, tank, product);
            return (tank, Lay(Port(tank, 'B'), c, Ids.Transports.PipeT4));
        }

        /// <summary>
        /// Pre-order, depth-first: the component itself, then each child's whole subtree in child
        /// order, so a panel with children X (holding Y) and Z gives panel, X, Y, Z.
        /// </summary>
        private static IEnumerable<UiComponent> Tree(UiComponent c) => new[] { c }.Concat(c.Children.SelectMany(Tree));

        [Fact]
        public void A_host_keeps_the_first_fluid_piped_into_c_refuses_another_and_its_inspector_shows_its_slots_in_place_of_the_storage_bar()
        {
            Storage host = Host(50, 50);
            (Storage water, Transport pipe) = PipedTank(host, Ids.Products.Water);
            // After 600 steps the 200 units of water count as stored and available, so the game's
            // stats include the host's extra slot.
            m_game.Step(600);
            Assert.Equal(200, m_game.Resolver.Resolve<IProductsManager>().GetStatsFor(Product(Ids.Products.Water)).StoredAvailableQuantity.Value);
            // With the water source removed, diesel arrives at C next, and the slot, which already
            // holds water, has to refuse it.
            m_game.Remove(pipe);
            m_game.Remove(water);
            PipedTank(host, Ids.Products.Diesel);
            m_game.Step(300);

            // Slot 0 still holds the first fluid and the host's own store stays at 0, so the
            // diesel went into neither.
            BridgePortHostData.SecondaryBuffer slot = BridgePortHostData.GetExtraBuffer(host.Id.Value, 0);
            Assert.Equal((Ids.Products.Water, 200), (slot.Product.Id, slot.Quantity.Value));
            Assert.Equal(0, host.CurrentQuantity.Value);

            // The storage inspector shows a host's slots and hides its own bar; for another storage, the reverse.
            Storage unit = Build(Ids.Buildings.StorageUnit, 20, 20);
            Assert.True(m_game.Inspect(host));
            var inspector = (StorageInspector)m_game.InspectorsManager.ActiveInspector.Value;
            PanelWithHeader fluidIn = inspector.Children.OfType<PanelWithHeader>().Single(p => p.TitleText.Value == "Fluid input (C)");
            // Exactly one panel has a BufferWithSlider directly in its body, so the fluid panel's
            // slider must sit deeper, which is why it is found through Tree.
            PanelWithHeader storageBar = inspector.Children.OfType<PanelWithHeader>().Single(p => p.Body.Children.OfType<BufferWithSlider>().Any());
            bool Shown(UiComponent c) => c.RootElement.resolvedStyle.display != DisplayStyle.None;
            // One frame runs before each check so that the inspector's next update has set which
            // panels show.
            m_game.Frame(1);
            Assert.Equal((true, false), (Shown(fluidIn), Shown(storageBar)));
            Assert.Equal(200, Tree(fluidIn).OfType<BufferWithSlider>().Single().Quantity.Value);
            // The same panel objects are checked again, so the test relies on the storage
            // inspector being reused for the storage unit.
            Assert.True(m_game.Inspect(unit));
            m_game.Frame(1);
            Assert.Equal((false, true), (Shown(fluidIn), Shown(storageBar)));
        }

        [Fact]
        public void Picking_another_fluid_for_a_stocked_host_slot_takes_its_stock_out_of_the_stats()
        {
            Storage host = Host(50, 50);
            PipedTank(host, Ids.Products.Water);
            m_game.Step(600);
            ProductStats water = m_game.Resolver.Resolve<IProductsManager>().GetStatsFor(Product(Ids.Products.Water));
            Assert.Equal(200, water.StoredAvailableQuantity.Value);

            // No step runs between picking diesel and the check: the water leaves the stats as
            // soon as the pick is made.
            Assert.True(Control<SingleProductPickerUi>(m_game, host, "Fluid input (C)").Select(Product(Ids.Products.Diesel)));
            Assert.Equal(0, water.StoredAvailableQuantity.Value);
        }

        [Fact]
        public void A_hosts_logistics_toggles_stay_off_when_the_player_turns_them_on()
        {
            Assert.True(m_game.Inspect(Host(20, 10)));
            var inspector = (StorageInspector)m_game.InspectorsManager.ActiveInspector.Value;
            Toggle[] toggles = { inspector.LogisticsInputToggle, inspector.LogisticsOutputToggle };
            Assert.All(toggles, t => Assert.False(t.IsOn));
            foreach (Toggle t in toggles) t.Value(true);
            // Both toggles start off, and a frame passes after turning them on, so the second
            // check sees the state after the inspector's next update.
            m_game.Frame(1);
            Assert.All(toggles, t => Assert.False(t.IsOn));
        }

        /// <summary>A truss bridge from x 10 to 13 on row 35 with a host at each end; a stocked loose warehouse belts coal into the A-end host's A.</summary>
        private (Storage A, Storage B) BeltIntoBridge()
        {
            // Range(10, 4) gives x 10, 11, 12 and 13: entrances at the two ends and truss pieces
            // between them.
            foreach (int x in Enumerable.Range(10, 4))
                m_game.Build<BridgeRoadEntity>(m_game.ProtosDb.GetOrThrow<BridgeRoadProto>(new Proto.ID(x == 10 || x == 13 ? "BridgeTrussEntrance" : "BridgeTruss")), new Tile2i(x, 35));
            // Host A at x 7 is three tiles west of the entrance at 10, as in Host; host B at 16 is
            // three tiles east of the entrance at 13.
            Storage hostA = Build(BridgePortHostData.BridgePortHostId, 7, 35), hostB = Build(BridgePortHostData.BridgePortHostId, 16, 35);
            Storage from = Build(WarehouseLooseData.WarehouseLooseId, -40, 10);
            Stock(m_game, from, Ids.Products.Coal);
            Lay(Port(from, 'B'), Port(hostA, 'A'), new Proto.ID("LooseMaterialConveyorT3"));
            return (hostA, hostB);
        }

        [Fact]
        public void Goods_belted_into_the_host_at_one_end_of_a_bridge_leave_the_host_at_the_other_through_b()
        {
            (_, Storage hostB) = BeltIntoBridge();
            Storage to = Build(WarehouseLooseData.WarehouseLooseId, 40, 10);
            Lay(Port(hostB, 'B'), Port(to, 'A'), new Proto.ID("LooseMaterialConveyorT3"));

            // Steps and frames are interleaved so that the host's per-frame sending keeps running
            // while the simulation moves coal: 50 rounds, each of 10 steps and 10 frames.
            for (int i = 0; i < 50; i++)
            {
                m_game.Step(10);
                m_game.Frame(10);
            }

            // Only coal was stocked, so coal in the far warehouse shows that it crossed from one
            // host to the other.
            Assert.Equal(Ids.Products.Coal, to.StoredProduct.Value.Id);
        }

        [Fact]
        public void A_host_that_had_less_to_send_than_the_bridge_takes_for_a_long_time_sends_a_sudden_pile_at_the_bridges_rate()
        {
            Storage hostA = BeltIntoBridge().A;
            // A frame for each simulation step: the belt brings about half a unit a step, the bridge takes 133 a second (over 2 a frame).
            for (int i = 0; i < 600; i++)
            {
                m_game.Step();
                m_game.Frame();
            }
            Assert.InRange(hostA.CurrentQuantity.Value, 0, 1);

            // The simulation runs ahead of the frames and coal piles up in the host; the next frame sends no more than a frame's share.
            m_game.Step(600);
            int piled = hostA.CurrentQuantity.Value;
            m_game.Frame();
            // Even when piled is far larger, at most 3 units leave in one frame, so the backlog is
            // capped per frame rather than emptied; at least 1 shows the host still sends.
            Assert.InRange(piled - hostA.CurrentQuantity.Value, 1, 3);
        }

        [Fact]
        public void A_host_shows_an_arrow_and_a_belt_or_fluid_letter_at_each_port_which_go_when_it_is_demolished()
        {
            // Markers that existed before the test are removed with Except, so only the markers
            // made in this test are counted.
            GameObject[] Markers(string name) => UnityEngine.Object.FindObjectsOfType<GameObject>().Where(g => g.name == name).ToArray();
            GameObject[] labelsBefore = Markers("GPP_HubPortLabel"), arrowsBefore = Markers("GPP_HubPortArrow");
            // Other storages get none.
            Build(Ids.Buildings.StorageUnit, 20, 20);
            Storage host = Host(50, 50);
            // Two frames of 1f each let the markers be created before they are counted.
            m_game.Frame(2, 1f);

            string[] letters = Markers("GPP_HubPortLabel").Except(labelsBefore).Select(g => g.GetComponent<TextMesh>().text).OrderBy(t => t).ToArray();
            // The four ports give four letters, which are sorted so that the order of creation
            // does not matter; two of each letter are expected.
            Assert.Equal(new[] { "F", "F", "L", "L" }, letters);
            Assert.Equal(4, Markers("GPP_HubPortArrow").Except(arrowsBefore).Count());

            // No frame runs after Remove, so the markers must go as soon as the host is
            // demolished.
            m_game.Remove(host);
            Assert.Empty(Markers("GPP_HubPortLabel").Concat(Markers("GPP_HubPortArrow")).Except(labelsBefore).Except(arrowsBefore));
        }

        [Fact]
        public void The_entrance_stays_highlighted_while_the_host_tool_is_held_still_beside_it()
        {
            BridgeRoadEntity entrance = m_game.Build<BridgeRoadEntity>(m_game.ProtosDb.GetOrThrow<BridgeRoadProto>(new Proto.ID("BridgeTrussEntrance")), new Tile2i(53, 50));
            // Hovering the host's proto at 50, 50 puts its tool three tiles west of the entrance
            // at 53, where the Host helper also places hosts.
            Assert.Null(m_game.Hover(m_game.ProtosDb.GetOrThrow<StorageProto>(BridgePortHostData.BridgePortHostId), new Tile2i(50, 50)));
            System.Threading.Thread.Sleep(300); // longer than a reported entrance lasts without the host's tool in hand
            m_game.Frame();
            // After the wait and a frame, the entrance is still the only highlight, so keeping the
            // tool still must keep renewing it.
            Assert.Same(entrance, Assert.Single(m_game.Resolver.Resolve<EntitiesRenderingManager>().Highlights).Entity);
        }
    }
}
