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
        private StandInGame m_game;

        public void Dispose() => m_game?.Terminate();

        private StandInGame LoadedGame()
        {
            return m_game = NewGame("gpp-fluids-");
        }

        [Fact]
        public void PipeSorterTinter_turns_mid_grey_texels_rust_once_and_leaves_dark_coloured_and_clear_ones()
        {
            var grey = new Color(0.5f, 0.5f, 0.5f, 1f);
            Color[] others = { new Color(0.01f, 0.01f, 0.01f, 1f), new Color(0.9f, 0.1f, 0.1f, 1f), new Color(0.5f, 0.5f, 0.5f, 0f) };
            var tex = new Texture2D(2, 2);
            tex.SetPixels(others.Prepend(grey).ToArray());
            tex.Apply();
            var go = new GameObject("PipeSorter");
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = new Material(Shader.Find("Standard")) { mainTexture = tex };

            Assert.True(PipeSorterTinter.TintAllRenderers(go));
            Color[] tinted = ((Texture2D)mr.sharedMaterial.mainTexture).GetPixels();
            Assert.True(tinted[0].r > 0.6f && tinted[0].g < 0.3f && tinted[0].b < 0.1f);
            Assert.Equal(others, tinted.Skip(1));
            Assert.False(PipeSorterTinter.TintAllRenderers(go));
        }

        [Fact]
        public void The_steam_heater_pile_shows_the_coal_fed_in_at_its_fill_level()
        {
            StandInGame game = LoadedGame();
            var heater = Build<Machine>(game, SteamHeaterData.SteamHeaterId, 50, 50);
            Storage coal = Build<Storage>(game, WarehouseLooseData.WarehouseLooseId, 20, 20);
            ProductProto coalProto = game.ProtosDb.GetOrThrow<ProductProto>(Ids.Products.Coal);
            coal.StoreAsMuchAs(coalProto.WithQuantity(50));
            game.Build(game.ProtosDb.GetOrThrow<TransportProto>(new Proto.ID("LooseMaterialConveyorT3")),
                coal.Ports.Single(p => p.Name == 'B').ExpectedConnectedPortCoord.Xy, heater.Ports.Single(p => p.Name == 'C').ExpectedConnectedPortCoord.Xy);

            // No water comes in, so the coal stays in the heater: 50 of the 200 it holds.
            game.Step(300);
            game.Frame(2);

            Transform pile = game.ViewOf(heater).transform.Find("Pile");
            Assert.True(pile.gameObject.activeSelf);
            Assert.Equal(0.25f, pile.GetComponent<Animator>().CurrentNormalizedTime, 3);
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
            Assert.EndsWith("_msgreytinted", body.sharedMaterial.name);
            Assert.DoesNotContain("_msgreytinted", gauge.sharedMaterial.name);
            Light[] lights = go.GetComponentsInChildren<Light>(true);
            Assert.Equal(4, lights.Length);
            Assert.All(lights, l => Assert.False(l.enabled));

            storage.StoreAsMuchAs(game.ProtosDb.GetOrThrow<ProductProto>(new ProductProto.ID("IronMolten")).WithQuantity(100));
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
            Assert.False(moltenStorage.IsProductSupported(game.ProtosDb.GetOrThrow<ProductProto>(Ids.Products.Water)));
            Assert.False(game.ProtosDb.GetOrThrow<StorageProto>(Ids.Buildings.StorageFluidT2).IsProductSupported(molten));

            // Hovering a storage in the build menu lists the trucks that carry what it stores.
            BuildMenu menu = game.OpenBuildMenu();
            string[] Trucks(Proto.ID storage)
            {
                menu.Items.Single(i => i.Proto.Id == storage).RootElement.SendEvent(new MouseEnterEvent());
                return ((Row)menu.Popup.Children.Single()).Children.Select(c => c.RootElement.name).ToArray();
            }
            Assert.Contains(HeavyTankerData.HeavyTankerId.Value, Trucks(MoltenStorageT2Data.MoltenStorageT2Id));
            Assert.Contains(HeavyTankerData.HeavyTankerId.Value, Trucks(WarehouseFluidData.WarehouseFluidId));

            Assert.Single(menu.Items, i => i.Proto.Id.Value.StartsWith($"Lift_{Ids.IoPortShapes.MoltenMetalChannel.Value}_"));
        }

        [Fact]
        public void The_pipe_sorter_view_gets_its_tinter_and_the_8_way_balancer_view_is_kept_for_its_inspector()
        {
            StandInGame game = LoadedGame();
            var sorter = Build<Zipper>(game, PipeSorterData.PipeSorterId, 0, 0);
            var gasLiquid = Build<Zipper>(game, GasLiquidSorterData.GasLiquidSorterId, 20, 0);
            var big = Build<Zipper>(game, PipeBalancerData.PipeBalancer8WayId, 40, 0);
            var small = Build<Zipper>(game, PipeBalancerData.PipeBalancer4WayId, 60, 0);

            Assert.NotNull(game.ViewOf(sorter).GetComponent<PipeSorterTinter>());
            Assert.Null(game.ViewOf(gasLiquid).GetComponent<PipeSorterTinter>());
            Assert.Equal(8, big.Ports.Length);
            Assert.Same(game.ViewOf(big).gameObject, PipeBalancerData.LargeBalancerGos[big.Id.Value]);
            Assert.False(PipeBalancerData.LargeBalancerGos.ContainsKey(small.Id.Value));
        }

        [Fact]
        public void The_fluid_buildings_research_hangs_under_its_parents_and_unlocks_them()
        {
            StandInGame game = LoadedGame();
            ResearchNodeProto Node(ResearchNodeProto.ID id) => game.ProtosDb.GetOrThrow<ResearchNodeProto>(id);
            Assert.Contains(Node(DistrictHeatingData.DistrictHeatingResearchId), Node(SteamHeaterData.SteamHeaterResearchId).Parents);
            Assert.Contains(Node(PipeSorterData.PipeSorterResearchId), Node(MixedFluidPipeData.MixedFluidPipeResearchId).Parents);
            Assert.Contains(new Proto.ID(PipeBalancerData.PipeBalancer8WayId.Value), Node(PipeBalancerData.PipeBalancerResearchId).UnlockedProtoIds);
        }

        [Fact]
        public void A_pipe_laid_out_of_a_tank_without_picking_one_is_the_plain_pipe_whose_shape_the_mixed_pipe_shares()
        {
            StandInGame game = LoadedGame();
            Tile3i at = Build<Storage>(game, Ids.Buildings.StorageFluidT2, 0, 0).Ports.Single(p => p.Name == 'B').ExpectedConnectedPortCoord;
            Assert.Equal(Ids.Transports.PipeT4, game.Build(at.Xy, new Tile2i(at.X + 5, at.Y)).Prototype.Id);
        }
    }
}
