/*
 * Tests of the three warehouse kinds in a game loaded from a laid-out mod folder. They check the
 * tint on the models and on the build-menu icons, water taken in through a pipe, and slot settings
 * across save and load. Each test gets a fresh game from the constructor, and Dispose ends
 * whichever game m_game holds at that point. The save tests replace m_game partway through. Png
 * builds small test images for other tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using CargoHelicopter;
using Mafi;
using Mafi.Base;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Unity.Ui.Toolbar;
using Mafi.Unity.UiToolkit.Component;
using StandIn;
using UnityEngine;
using Xunit;
using static GameplayPP.Tests.GameActions;

namespace GameplayPP.Tests
{
    /// <summary>The three warehouses as built in the game: their looks, their icons and the fluid warehouse's pipes.
    /// With the game UI tests: the build menu asks every icon, which the mod makes once per process.</summary>
    [Collection("Game UI")]
    public class WarehouseTests : IDisposable
    {
        /// <summary>
        /// This field is reassigned by the save and load tests, so Dispose always ends the latest
        /// game.
        /// </summary>
        private StandInGame m_game;

        public WarehouseTests() { m_game = InstalledGame("gpp-wh-"); }

        /// <summary>A game with both mods loaded from a mod folder that carries the mod's art, as the build output lays it out.</summary>
        internal static StandInGame InstalledGame(string prefix)
        {
            string root = Directory.CreateTempSubdirectory(prefix).FullName;
            // Settings go in a config folder inside the same temp root as the mod folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(root, "config")).FullName);
            var game = new StandInGame(GameActions.LayOutModFolder(root));
            game.LoadMods();
            return game;
        }

        public void Dispose() => m_game.Terminate();

        /// <summary>
        /// All warehouses are built on row 0, so the x values are spaced 20 tiles apart to keep
        /// them from overlapping.
        /// </summary>
        private Storage Build(Proto.ID id, int x) => m_game.Build<Storage>(m_game.ProtosDb.GetOrThrow<StorageProto>(id), new Tile2i(x, 0));

        private static void AssertColor(float r, float g, float b, Color c)
        {
            // Each channel is compared to two decimal places.
            Assert.Equal(r, c.r, 2); Assert.Equal(g, c.g, 2); Assert.Equal(b, c.b, 2);
        }

        [Fact]
        public void Each_warehouse_model_is_tinted_its_colour_once_and_its_sign_icon_and_a_storage_units_model_are_left_alone()
        {
            Storage warehouse = Build(WarehouseData.WarehouseId, 0), fluid = Build(WarehouseFluidData.WarehouseFluidId, 20);
            Storage loose = Build(WarehouseLooseData.WarehouseLooseId, 40), unit = Build(Ids.Buildings.StorageUnit, 60);
            // Two passes of the tinters: a material tinted in the first is left alone by the second.
            m_game.Frame(32);

            // Single throws unless exactly one renderer in the building's view has that name.
            Renderer Part(Storage s, string name) => m_game.ViewOf(s).GetComponentsInChildren<Renderer>().Single(r => r.gameObject.name == name);
            // The storage unit's model is "UnitT1" and the warehouses use "UnitT4".
            Renderer Model(Storage s) => Part(s, s == unit ? "UnitT1" : "UnitT4");
            Color Pixel(Storage s) => ((Texture2D)Model(s).sharedMaterial.mainTexture).GetPixel(1, 1);
            // The models' blank white texture, at lum 1.
            AssertColor(0.75f, 0.48f, 0.26f, Pixel(warehouse));
            AssertColor(0.21f, 0.43f, 0.81f, Pixel(fluid));
            AssertColor(0.62f, 0.14f, 0.14f, Pixel(loose));
            Assert.Equal(Color.white, Pixel(unit));
            // Only the part of the material name from its first '_' on is compared. A second tint
            // would add another suffix and fail this check.
            Assert.Equal(new[] { "_whtinted", "_whftinted", "_whltinted" }, new[] { warehouse, fluid, loose }.Select(s => Model(s).sharedMaterial.name)
                .Select(n => n.Substring(n.IndexOf('_'))));
            foreach (Storage s in new[] { warehouse, fluid, loose })
                foreach (string untouched in new[] { "sign", "EntityIcon" })
                    Assert.DoesNotContain("tinted", Part(s, untouched).sharedMaterial.name);
        }

        [Fact]
        public void The_build_menu_shows_each_warehouse_with_the_storage_unit_icon_in_its_colour()
        {
            BuildMenu menu = m_game.OpenBuildMenu();
            // Reads the corner pixel of the icon texture for the menu item whose proto has the
            // given id.
            Color Icon(Proto.ID id) => menu.Items.Single(i => i.Proto.Id == id).Icon.texture.GetPixel(0, 0);

            // The game's storage unit icon is white: lum 1.
            AssertColor(0.75f, 0.48f, 0.26f, Icon(WarehouseData.WarehouseId));
            AssertColor(0.21f, 0.43f, 0.81f, Icon(WarehouseFluidData.WarehouseFluidId));
            AssertColor(0.62f, 0.14f, 0.14f, Icon(WarehouseLooseData.WarehouseLooseId));
        }

        [Fact]
        public void A_fluid_warehouse_takes_the_water_piped_into_it()
        {
            Storage fluid = Build(WarehouseFluidData.WarehouseFluidId, 40);
            Storage tank = m_game.Build<Storage>(m_game.ProtosDb.GetOrThrow<StorageProto>(Ids.Buildings.StorageFluidT2), new Tile2i(0, 20));
            Stock(m_game, tank, Ids.Products.Water);
            // The pipe runs from the tank's port B to the warehouse's port A, using the tiles
            // those ports expect to connect to.
            m_game.Build(m_game.ProtosDb.GetOrThrow<TransportProto>(Ids.Transports.PipeT4), tank.Ports.Single(p => p.Name == 'B').ExpectedConnectedPortCoord.Xy,
                fluid.Ports.Single(p => p.Name == 'A').ExpectedConnectedPortCoord.Xy);

            m_game.Step(900);

            // After 900 steps the warehouse must hold water, and exactly 300 of it.
            Assert.Equal((Ids.Products.Water, 300), (fluid.StoredProduct.Value.Id, fluid.CurrentQuantity.Value));
        }

        [Fact]
        public void A_new_game_starts_without_the_warehouse_slots_of_another_saved_game()
        {
            Storage warehouse = Build(WarehouseData.WarehouseId, 0);
            // Choosing steel for the second stored product gives this warehouse extra slot data
            // that belongs to the saved game.
            Assert.True(Control<SingleProductPickerUi>(m_game, warehouse, "Stored product 2").Select(m_game.ProtosDb.GetOrThrow<ProductProto>(Ids.Products.Steel)));
            m_game.Save();
            m_game.Terminate();

            // The new game gets a different name and no save, so it is a new game and not a load.
            m_game = new StandInGame(m_game.ModFolder, "another game");
            m_game.LoadMods();
            // Entity ids start again in the new game, so this warehouse reuses the old id. Any
            // leftover slot data keyed by that id would be found below.
            Assert.Equal(warehouse.Id, Build(WarehouseData.WarehouseId, 0).Id);
            Assert.Null(WarehouseData.GetExtraBuffer(warehouse.Id.Value, 0));
        }

        [Fact]
        public void A_warehouse_slots_import_and_export_levels_come_back_after_a_load()
        {
            Storage warehouse = Build(WarehouseData.WarehouseId, 0);
            BufferSlider[] Sliders(StandInGame game, Storage wh)
            {
                SingleProductPickerUi picker = Control<SingleProductPickerUi>(game, wh, "Stored product 2");
                // After a load the picker should already show steel, so a product is chosen only
                // when it is empty.
                if (!picker.Current.HasValue) Assert.True(picker.Select(Product(game, Ids.Products.Steel)));
                // A frame is rendered so the sliders under the picker are built before they are
                // collected.
                game.Frame(1);
                return Descendants(picker.Parent).OfType<BufferSlider>().ToArray();
            }
            // The player sets the slot's truck import and export levels both to 30 %.
            BufferSlider[] sliders = Sliders(m_game, warehouse);
            sliders[2].Drag(3);
            sliders[3].Drag(3);
            GameSave save = m_game.Save();
            m_game.Terminate();

            // Loading the save returned by Save brings back the same entity id, which TryGetEntity
            // then looks up.
            m_game = new StandInGame(m_game.ModFolder, save);
            m_game.LoadMods();
            Assert.True(m_game.EntitiesManager.TryGetEntity(warehouse.Id, out Storage loaded));
            sliders = Sliders(m_game, loaded);
            // Both levels must come back at step 3, the 30 % set before the save.
            Assert.Equal((3, 3), (sliders[2].Step, sliders[3].Step));
        }

        /// <summary>An uncompressed-filter RGBA PNG (the decoder does not check CRCs).</summary>
        internal static byte[] Png(int w, int h, params byte[] rgba)
        {
            // Each image row gets a leading 0 filter byte before its w × 4 pixel bytes. rgba must
            // hold at least w × h × 4 bytes, or Write throws.
            var raw = new MemoryStream();
            for (int y = 0; y < h; y++) { raw.WriteByte(0); raw.Write(rgba, y * w * 4, w * 4); }
            var z = new MemoryStream();
            // leaveOpen is true, so disposing the compressor flushes the deflate data while z
            // stays open for ToArray.
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw.ToArray());
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            void Chunk(string type, byte[] data)
            {
                // BitConverter writes the host's byte order, which is reversed here to get
                // big-endian on a little-endian host. The four zero bytes after the data take the
                // place of the checksum.
                png.Write(BitConverter.GetBytes(data.Length).Reverse().ToArray());
                png.Write(System.Text.Encoding.ASCII.GetBytes(type));
                png.Write(data);
                png.Write(new byte[4]);
            }
            // Width and height are reversed the same way and followed by five fixed header bytes.
            byte[] ihdr = BitConverter.GetBytes(w).Reverse().Concat(BitConverter.GetBytes(h).Reverse()).Concat(new byte[] { 8, 6, 0, 0, 0 }).ToArray();
            Chunk("IHDR", ihdr);
            Chunk("IDAT", z.ToArray());
            Chunk("IEND", new byte[0]);
            return png.ToArray();
        }
    }
}
