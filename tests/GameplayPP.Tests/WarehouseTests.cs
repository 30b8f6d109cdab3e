using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using HarmonyLib;
using Mafi;
using Mafi.Base;
using Mafi.Core;
using Mafi.Core.Buildings.Storages;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Ports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Unity;
using Mafi.Unity.Entities;
using Mafi.Unity.Entities.Static;
using StandIn;
using UnityEngine;
using Xunit;

namespace GameplayPP.Tests
{
    public class WarehouseTests
    {
        private static StandInGame NewGame() => new StandInGame(Directory.CreateTempSubdirectory("gpp-wh-").FullName);

        [Fact]
        public void Fluid_and_loose_warehouses_register_eight_port_storages_of_their_product_kind()
        {
            StandInGame game = NewGame();
            new WarehouseFluidData().RegisterData(game.Registrator);
            new WarehouseLooseData().RegisterData(game.Registrator);

            StorageProto fluid = game.ProtosDb.GetOrThrow<StorageProto>(WarehouseFluidData.WarehouseFluidId);
            StorageProto loose = game.ProtosDb.GetOrThrow<StorageProto>(WarehouseLooseData.WarehouseLooseId);
            Assert.Equal((8000, 4000), (fluid.Capacity.Value, loose.Capacity.Value));
            Assert.Equal(FluidProductProto.ProductType, fluid.ProductType);
            Assert.Equal(LooseProductProto.ProductType, loose.ProductType);
            Assert.Equal("ABCDEFGH", new string(fluid.Layout.Ports.Select(p => p.Name).OrderBy(c => c).ToArray()));
            Assert.All(fluid.Layout.Ports, p => Assert.Equal(Ids.IoPortShapes.Pipe.Value, p.Shape.Id.Value));
            Assert.All(loose.Layout.Ports, p => Assert.Equal(Ids.IoPortShapes.LooseMaterialConveyor.Value, p.Shape.Id.Value));
            Assert.Equal(WarehouseFluidVisualPatch.IconPath, fluid.Graphics.IconPath);
        }

        [Fact]
        public void Only_the_fluid_warehouse_view_is_tinted_blue_and_its_sign_and_icon_are_left_alone()
        {
            StandInGame game = NewGame();
            new WarehouseFluidData().RegisterData(game.Registrator);
            var harmony = new Harmony("test.warehouse.fluid");
            WarehouseFluidVisualPatch.Apply(harmony);
            try
            {
                var factory = new StorageMbFactory(new AssetsDb(Path.GetTempPath()));
                var warehouse = new Storage(new EntityId(1), game.ProtosDb.GetOrThrow<StorageProto>(WarehouseFluidData.WarehouseFluidId));
                var unit = new Storage(new EntityId(2), game.ProtosDb.GetOrThrow<StorageProto>(Ids.Buildings.StorageUnit));
                EntityMb warehouseMb = factory.Create(warehouse);
                EntityMb unitMb = factory.Create(unit);
                Assert.NotNull(warehouseMb.GetComponent<WarehouseFluidTinter>());
                Assert.Null(unitMb.GetComponent<WarehouseFluidTinter>());

                game.Frame(1);
                Renderer model = warehouseMb.GetComponentsInChildren<Renderer>().Single(r => r.gameObject.name == "UnitT4");
                Color c = ((Texture2D)model.sharedMaterial.mainTexture).GetPixel(0, 0);
                // The model's blank white texture: lum 1 gives (0.21, 0.43, 0.81).
                Assert.Equal(0.21f, c.r, 3); Assert.Equal(0.43f, c.g, 3); Assert.Equal(0.81f, c.b, 3);
                Assert.EndsWith("_whftinted", model.sharedMaterial.name);
                foreach (string untouched in new[] { "sign", "EntityIcon" })
                    Assert.DoesNotContain("tinted", warehouseMb.GetComponentsInChildren<Renderer>().Single(r => r.gameObject.name == untouched).sharedMaterial.name);
                Texture unitTex = unitMb.GetComponentsInChildren<Renderer>().Single(r => r.gameObject.name == "UnitT1").sharedMaterial.mainTexture;
                Assert.Equal(Color.white, ((Texture2D)unitTex).GetPixel(0, 0));
            }
            finally { harmony.UnpatchAll("test.warehouse.fluid"); }
        }

        [Fact]
        public void Warehouse_tinter_turns_the_model_orange_and_tints_materials_that_appear_later_once()
        {
            StandInGame game = NewGame();
            var unit = new Storage(new EntityId(3), game.ProtosDb.GetOrThrow<StorageProto>(Ids.Buildings.StorageUnit));
            EntityMb view = new StorageMbFactory(new AssetsDb(Path.GetTempPath())).Create(unit);
            view.gameObject.AddComponent<WarehouseTinter>();
            game.Frame(1);
            Renderer model = view.GetComponentsInChildren<Renderer>().Single(r => r.gameObject.name == "UnitT1");
            Texture2D tinted = (Texture2D)model.sharedMaterial.mainTexture;
            // White: lum 1 gives (0.75, 0.48, 0.26).
            Assert.Equal(0.75f, tinted.GetPixel(1, 1).r, 3); Assert.Equal(0.48f, tinted.GetPixel(1, 1).g, 3); Assert.Equal(0.26f, tinted.GetPixel(1, 1).b, 3);

            var late = new GameObject("late");
            late.transform.SetParent(view.transform, false);
            var lateMat = new Material(Shader.Find("Standard")) { name = "late", mainTexture = new Texture2D(2, 2) };
            late.AddComponent<MeshRenderer>().sharedMaterial = lateMat;
            game.Frame(31);
            Assert.Equal("late_whtinted", late.GetComponent<Renderer>().sharedMaterial.name);
            // Materials already tinted are skipped: the model keeps the same copy and one suffix.
            Assert.Same(tinted, model.sharedMaterial.mainTexture);
            Assert.Equal("UnitT1_whtinted", model.sharedMaterial.name);
        }

        [Fact]
        public void Loose_warehouse_icon_is_the_storage_unit_icon_tinted_dark_red()
        {
            StandInGame game = NewGame();
            string root = Directory.CreateTempSubdirectory("gpp-assets-").FullName;
            string unitIcon = game.ProtosDb.GetOrThrow<LayoutEntityProto>(Ids.Buildings.StorageUnit).Graphics.IconPath;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, unitIcon)));
            // One white pixel, one dark grey (lum 0.05, kept) and one transparent (kept).
            File.WriteAllBytes(Path.Combine(root, unitIcon), Png(3, 1, 255, 255, 255, 255, 13, 13, 13, 255, 255, 255, 255, 0));
            WarehouseLooseVisualPatch.SetProtosDb(game.ProtosDb);

            Sprite sprite = null;
            Assert.False(WarehouseLooseVisualPatch.TryGetIcon(new AssetsDb(root), ref sprite));
            Color[] px = sprite.texture.GetPixels();
            Assert.Equal(0.62f, px[0].r, 2); Assert.Equal(0.14f, px[0].g, 2); Assert.Equal(0.14f, px[0].b, 2);
            Assert.Equal(13 / 255f, px[1].r, 3);
            Assert.Equal(0f, px[2].a);
            Sprite again = null;
            WarehouseLooseVisualPatch.TryGetIcon(new AssetsDb(root), ref again);
            Assert.Same(sprite, again);
        }

        [Fact]
        public void Warehouse_slots_take_their_product_from_the_ports_and_a_mapped_port_sends_only_its_products()
        {
            StandInGame game = NewGame();
            new WarehouseData().RegisterData(game.Registrator);
            var harmony = new Harmony("test.warehouse.data");
            WarehouseData.ApplyPatches(harmony);
            try
            {
                Storage wh = game.Build<Storage>(game.ProtosDb.GetOrThrow<StorageProto>(WarehouseData.WarehouseId), new Tile2i(0, 0));
                Storage unit = game.Build<Storage>(game.ProtosDb.GetOrThrow<StorageProto>(Ids.Buildings.StorageUnit), new Tile2i(40, 0));
                WarehouseData.OnWarehouseRemoved(wh.Id.Value, null);
                ProductProto iron = game.ProtosDb.GetOrThrow<ProductProto>(Ids.Products.Iron);
                ProductProto steel = game.ProtosDb.GetOrThrow<ProductProto>(Ids.Products.Steel);
                WarehouseData.AssignExtraProduct(wh, 0, steel, wh.Prototype.Capacity);
                var fromA = new IoPortData(wh.Ports.Single(p => p.Name == 'A'));

                Assert.Equal(0, ((IEntityWithPorts)wh).ReceiveAsMuchAsFromPort(steel.WithQuantity(500), fromA).Value);
                Assert.Equal(0, ((IEntityWithPorts)wh).ReceiveAsMuchAsFromPort(iron.WithQuantity(300), fromA).Value);
                Assert.Equal((500, 300), (WarehouseData.GetExtraBuffer(wh.Id.Value, 0).Quantity.Value, wh.CurrentQuantity.Value));

                WarehouseData.AssignProductToPort(wh.Id.Value, 'B', steel);
                wh.Ports.Single(p => p.Name == 'B').ConnectTo(unit.Ports.Single(p => p.Name == 'A'));
                game.Step(1);
                // The unit takes 180 steel; the iron is not mapped to B and stays.
                Assert.Equal((steel, 180), (unit.StoredProduct.Value, unit.CurrentQuantity.Value));
                Assert.Equal((320, 300), (WarehouseData.GetExtraBuffer(wh.Id.Value, 0).Quantity.Value, wh.CurrentQuantity.Value));
            }
            finally { harmony.UnpatchAll("test.warehouse.data"); }
        }

        [Fact]
        public void Warehouse_slots_and_port_maps_are_saved_per_game_and_loaded_back()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("gpp-wh-cfg-").FullName);
            StandInGame game = NewGame();
            new WarehouseData().RegisterData(game.Registrator);
            Storage wh = game.Build<Storage>(game.ProtosDb.GetOrThrow<StorageProto>(WarehouseData.WarehouseId), new Tile2i(0, 0));
            ProductProto steel = game.ProtosDb.GetOrThrow<ProductProto>(Ids.Products.Steel);
            WarehouseData.SetSaveName("wh save", game.ProtosDb);
            WarehouseData.AssignExtraProduct(wh, 1, steel, new Quantity(4000));
            WarehouseData.GetExtraBuffer(wh.Id.Value, 1).StoreAsMuchAs(new Quantity(1500));
            WarehouseData.SetExtraExportStep(wh, 1, 6);
            WarehouseData.SetExtraTransportFromStep(wh, 1, 3);
            WarehouseData.SetExtraTransportUntilStep(wh, 1, 8);
            WarehouseData.AssignProductToPort(wh.Id.Value, 'D', steel);
            WarehouseData.SaveNow();

            WarehouseData.SetSaveName("other save", game.ProtosDb);
            Assert.Null(WarehouseData.GetExtraBuffer(wh.Id.Value, 1));
            WarehouseData.SetSaveName("wh save", game.ProtosDb);
            WarehouseData.SecondaryBuffer buf = WarehouseData.GetExtraBuffer(wh.Id.Value, 1);
            Assert.Equal((steel, 1500, 4000), (buf.Product, buf.Quantity.Value, buf.Capacity.Value));
            Assert.Equal((0, 6, 3, 8), (buf.ImportStep, buf.ExportStep, buf.TransportFromStep, buf.TransportUntilStep));
            Assert.Equal(new[] { steel }, WarehouseData.GetProductsForPort(wh.Id.Value, 'D'));
        }

        [Fact]
        public void Deferred_reconcile_waits_ten_seconds_then_sets_the_stored_totals_to_the_stock_and_goes_away()
        {
            StandInGame game = NewGame();
            Storage unit = game.Build<Storage>(game.ProtosDb.GetOrThrow<StorageProto>(Ids.Buildings.StorageUnit), new Tile2i(0, 0));
            ProductProto electronics = game.ProtosDb.GetOrThrow<ProductProto>(Ids.Products.Electronics);
            unit.StoreAsMuchAs(electronics.WithQuantity(100));
            var pm = new ProductsManager(game.ProtosDb);
            pm.GetStatsFor(electronics).StoredAvailableQuantityChange(new Quantity(40), false);
            var go = new GameObject("reconcile");
            WarehouseReconcileDeferred deferred = go.AddComponent<WarehouseReconcileDeferred>();
            deferred.ProductsManager = pm;
            deferred.EntitiesManager = game.EntitiesManager;

            game.Frame(9, 1f);
            Assert.Equal(40, pm.GetStatsFor(electronics).StoredAvailableQuantity.Value);
            game.Frame(3, 1f);
            Assert.Equal(100, pm.GetStatsFor(electronics).StoredAvailableQuantity.Value);
            Assert.False(go);
        }

        /// <summary>An uncompressed-filter RGBA PNG (the decoder does not check CRCs).</summary>
        private static byte[] Png(int w, int h, params byte[] rgba)
        {
            var raw = new MemoryStream();
            for (int y = 0; y < h; y++) { raw.WriteByte(0); raw.Write(rgba, y * w * 4, w * 4); }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw.ToArray());
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            void Chunk(string type, byte[] data)
            {
                png.Write(BitConverter.GetBytes(data.Length).Reverse().ToArray());
                png.Write(System.Text.Encoding.ASCII.GetBytes(type));
                png.Write(data);
                png.Write(new byte[4]);
            }
            byte[] ihdr = BitConverter.GetBytes(w).Reverse().Concat(BitConverter.GetBytes(h).Reverse()).Concat(new byte[] { 8, 6, 0, 0, 0 }).ToArray();
            Chunk("IHDR", ihdr);
            Chunk("IDAT", z.ToArray());
            Chunk("IEND", new byte[0]);
            return png.ToArray();
        }
    }
}
