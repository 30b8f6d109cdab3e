/*
 * Loads both mods into a fresh game per test and checks the fluid and molten buildings from the
 * player's side. The checks cover the colours their views and icons get and how a steam heater's
 * coal pile follows its fill. They also cover which products and trucks the molten storage accepts
 * and where the 8-way balancer's inspector places its port numbers. The last two look at where the
 * new research sits in the tree and which pipe a tank lays by default. Each test gets its game
 * through LoadedGame, which also keeps it for Dispose to terminate.
 */
using System;
using System.IO;
using System.Linq;
using CargoHelicopter;
using GameplayPP;
using Mafi;
using Mafi.Base;
using Mafi.Collections;
using Mafi.Core;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Factory.Zippers;
using Mafi.Core.Mods;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Unity.Terrain;
using Mafi.Unity.Ui.Toolbar;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using StandIn;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static GameplayPP.Tests.GameActions;

namespace GameplayPP.Tests
{
    /// <summary>The fluid and molten buildings' rules, views and icons, through the loaded mod; with the game UI tests, as it opens the build menu.</summary>
    [Collection("Game UI")]
    public class FluidsTests : IDisposable
    {
        /// <summary>
        /// Null until a test calls LoadedGame; Dispose then has nothing to terminate.
        /// </summary>
        private StandInGame m_game;

        public void Dispose() => m_game?.Terminate();

        private StandInGame LoadedGame()
        {
            return m_game = NewGame("gpp-fluids-");
        }

        [Fact]
        public void The_pipe_sorter_view_turns_its_grey_model_rust_once_and_the_gas_liquid_sorter_view_stays_grey()
        {
            StandInGame game = LoadedGame();
            var sorter = Build<Zipper>(game, PipeSorterData.PipeSorterId, 0, 0);
            var gasLiquid = Build<Zipper>(game, GasLiquidSorterData.GasLiquidSorterId, 20, 0);
            // A hundred frames let both zipper views build and take their tints.
            game.Frame(100);

            Material Model(Zipper zipper) => game.ViewOf(zipper).GetComponent<MeshRenderer>().sharedMaterial;
            // The sorter's model gets a copy named with the _pstinted suffix, and every texel of
            // its texture is rust: strong red, little green, almost no blue. The gas/liquid
            // sorter's texture stays a flat 0.5 grey.
            Assert.Equal("ZipperPipe_pstinted", Model(sorter).name);
            Assert.All(((Texture2D)Model(sorter).mainTexture).GetPixels(), c => Assert.True(c.r > 0.6f && c.g < 0.3f && c.b < 0.1f));
            Assert.All(((Texture2D)Model(gasLiquid).mainTexture).GetPixels(), c => Assert.True(c.r == c.g && c.g == c.b && Math.Abs(c.r - 0.5f) < 0.01f));
        }

        [Fact]
        public void The_steam_heater_pile_shows_the_coal_fed_in_at_its_fill_level()
        {
            StandInGame game = LoadedGame();
            var heater = Build<Machine>(game, SteamHeaterData.SteamHeaterId, 50, 50);
            Storage coal = Build<Storage>(game, WarehouseLooseData.WarehouseLooseId, 20, 20);
            ProductProto coalProto = game.ProtosDb.GetOrThrow<ProductProto>(Ids.Products.Coal);
            // The loose warehouse is stocked with coal. The T3 belt runs from its port B to the
            // heater's port C; both ends come from the ports' expected connected coordinates, so
            // the belt attaches to each.
            Stock(game, coal, coalProto.Id);
            Transport belt = game.Build(game.ProtosDb.GetOrThrow<TransportProto>(new Proto.ID("LooseMaterialConveyorT3")),
                coal.Ports.Single(p => p.Name == 'B').ExpectedConnectedPortCoord.Xy, heater.Ports.Single(p => p.Name == 'C').ExpectedConnectedPortCoord.Xy);
            // Six hundred steps fill the heater and two frames update its view; the pile's
            // animator at 1 means a full pile.
            game.Step(600);
            game.Frame(2);
            Transform pile = game.ViewOf(heater).transform.Find("Pile");
            Assert.Equal(1f, pile.GetComponent<Animator>().CurrentNormalizedTime, 3);

            // The belt is demolished, then a full tank's 300 water boils away in 7 cycles of 10 coal: 130 of the 200 the heater holds.
            game.Remove(belt);
            Storage water = Tank(game, 40, 60, Ids.Products.Water);
            game.Build(game.ProtosDb.GetOrThrow<TransportProto>(Ids.Transports.PipeT4),
                water.Ports.Single(p => p.Name == 'B').ExpectedConnectedPortCoord.Xy, heater.Ports.Single(p => p.Name == 'W').ExpectedConnectedPortCoord.Xy);
            // The 4400 steps allow the seven cycles: 200 − 7 × 10 = 130 coal is left, and 130 /
            // 200 = 0.65 is the animator time asserted below.
            game.Step(4400);
            game.Frame(1, 0.5f);

            Assert.True(pile.gameObject.activeSelf);
            Assert.Equal(0.65f, pile.GetComponent<Animator>().CurrentNormalizedTime, 3);
            // The pile draws with the game's shared loose material for coal, the same object the
            // material manager hands out.
            Assert.Same(game.Resolver.Resolve<LooseProductMaterialManager>().GetSharedMaterial(((LooseProductProto)coalProto).LooseSlimId),
                pile.GetComponent<Renderer>().sharedMaterial);
        }

        [Fact]
        public void The_molten_storage_darkens_its_body_glows_only_while_it_holds_molten_and_has_the_fluid_tank_icon_greyed()
        {
            StandInGame game = LoadedGame();
            Storage storage = Build<Storage>(game, MoltenStorageT2Data.MoltenStorageT2Id, 0, 0);
            game.Frame(2, 0.5f);
            GameObject go = game.ViewOf(storage).gameObject;
            Renderer body = go.GetComponentsInChildren<Renderer>().First(r => r.name == "GasT2");
            Renderer gauge = go.GetComponentsInChildren<Renderer>().First(r => r.name.Contains("liquid"));
            // Only the body renderer named GasT2 gets the _msgreytinted material. The renderer
            // whose name contains "liquid" is the gauge and keeps its own material.
            Assert.EndsWith("_msgreytinted", body.sharedMaterial.name);
            Assert.DoesNotContain("_msgreytinted", gauge.sharedMaterial.name);
            // Lights are fetched including inactive ones; all four stay disabled while the storage
            // is empty.
            Light[] lights = go.GetComponentsInChildren<Light>(true);
            Assert.Equal(4, lights.Length);
            Assert.All(lights, l => Assert.False(l.enabled));

            // Once molten iron is stocked and 31 frames pass, every light is on above intensity 2
            // and the gauge's first material turns (1, 0.392, 0.118).
            Stock(game, storage, new ProductProto.ID("IronMolten"));
            game.Frame(31, 0.5f);
            Assert.All(lights, l => Assert.True(l.enabled && l.intensity > 2f));
            Assert.Equal(new Color(1f, 0.392f, 0.118f), gauge.sharedMaterials[0].GetColor("_Color"));

            // The game's fluid tank icon is white: greyed, it is 0.48 grey.
            Sprite icon = game.OpenBuildMenu().Items.Single(i => i.Proto.Id == MoltenStorageT2Data.MoltenStorageT2Id).Icon;
            Assert.All(icon.texture.GetPixels(), c => Assert.True(c.r == c.g && c.g == c.b && Math.Abs(c.r - 0.48f) < 0.01f && c.a == 1f));
        }

        [Fact]
        public void Molten_goes_only_into_molten_storage_and_into_tank_trucks_which_still_carry_water_and_its_lifts_share_one_menu_item()
        {
            StandInGame game = LoadedGame();
            ProductProto molten = game.ProtosDb.GetOrThrow<ProductProto>(new ProductProto.ID("IronMolten"));
            StorageProto moltenStorage = game.ProtosDb.GetOrThrow<StorageProto>(MoltenStorageT2Data.MoltenStorageT2Id);
            // The molten storage refuses water, and the game's T2 fluid storage refuses molten
            // iron.
            Assert.False(moltenStorage.IsProductSupported(game.ProtosDb.GetOrThrow<ProductProto>(Ids.Products.Water)));
            Assert.False(game.ProtosDb.GetOrThrow<StorageProto>(Ids.Buildings.StorageFluidT2).IsProductSupported(molten));

            // Hovering a storage in the build menu lists the trucks that carry what it stores.
            BuildMenu menu = game.OpenBuildMenu();
            string[] Trucks(Proto.ID storage)
            {
                // Hovering an item sends MouseEnterEvent to its root element. The popup's single
                // row then lists the trucks, each element named by its proto id.
                menu.Items.Single(i => i.Proto.Id == storage).RootElement.SendEvent(new MouseEnterEvent());
                return ((Row)menu.Popup.Children.Single()).Children.Select(c => c.RootElement.name).ToArray();
            }
            // The heavy tanker serves both the molten storage and the fluid warehouse, so carrying
            // molten did not cost it water.
            Assert.Contains(HeavyTankerData.HeavyTankerId.Value, Trucks(MoltenStorageT2Data.MoltenStorageT2Id));
            Assert.Contains(HeavyTankerData.HeavyTankerId.Value, Trucks(WarehouseFluidData.WarehouseFluidId));

            // Lift items are named Lift_<shape>_..., and exactly one of them with the molten
            // channel shape shows in the menu.
            Assert.Single(menu.Items, i => i.Proto.Id.Value.StartsWith($"Lift_{Ids.IoPortShapes.MoltenMetalChannel.Value}_"));
        }

        [Fact]
        public void The_8_way_balancer_inspector_fits_its_ring_of_ports_to_its_view()
        {
            StandInGame game = LoadedGame();
            var big = Build<Zipper>(game, PipeBalancerData.PipeBalancer8WayId, 40, 0);
            // The player clicks the balancer: each port's number stands over its port in the inspector's 420 x 420 view.
            UiComponent numbers = Control<Mafi.Unity.UiToolkit.Library.Label>(game, big, "Ports").Parent;
            game.Frame(2);
            float[] left = numbers.Children.Select(n => n.RootElement.style.left.value).ToArray();
            Assert.Equal(8, left.Length);
            // Each number's left and bottom must lie within 1 to 419 of the 420-wide view.
            Assert.All(left.Concat(numbers.Children.Select(n => n.RootElement.style.bottom.value)), v => Assert.InRange(v, 1f, 419f));
            // Fitted, the ring spans more than a third of the view; unfitted, or fitted to a view left at the world's origin, it is a small cluster in the middle.
            Assert.True(left.Max() - left.Min() > 140f);
        }

        [Fact]
        public void The_fluid_buildings_research_hangs_under_its_parents_and_unlocks_them()
        {
            StandInGame game = LoadedGame();
            ResearchNodeProto Node(ResearchNodeProto.ID id) => game.ProtosDb.GetOrThrow<ResearchNodeProto>(id);
            // District heating is a parent of the steam heater's node, and the pipe sorter's node
            // is a parent of the mixed pipe's. The balancer node unlocks the 8-way balancer, whose
            // id is rewrapped as a plain Proto.ID to compare with UnlockedProtoIds.
            Assert.Contains(Node(DistrictHeatingData.DistrictHeatingResearchId), Node(SteamHeaterData.SteamHeaterResearchId).Parents);
            Assert.Contains(Node(PipeSorterData.PipeSorterResearchId), Node(MixedFluidPipeData.MixedFluidPipeResearchId).Parents);
            Assert.Contains(new Proto.ID(PipeBalancerData.PipeBalancer8WayId.Value), Node(PipeBalancerData.PipeBalancerResearchId).UnlockedProtoIds);
        }

        [Fact]
        public void A_pipe_laid_out_of_a_tank_without_picking_one_is_the_plain_pipe_whose_shape_the_mixed_pipe_shares()
        {
            StandInGame game = LoadedGame();
            // Port B of a T2 fluid tank gives the start tile. Build with only two tiles and no
            // proto chooses the pipe itself, and it must be PipeT4.
            Tile3i at = Build<Storage>(game, Ids.Buildings.StorageFluidT2, 0, 0).Ports.Single(p => p.Name == 'B').ExpectedConnectedPortCoord;
            Assert.Equal(Ids.Transports.PipeT4, game.Build(at.Xy, new Tile2i(at.X + 5, at.Y)).Prototype.Id);
        }
    }
}
