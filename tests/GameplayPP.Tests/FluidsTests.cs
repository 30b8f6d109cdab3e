using System.IO;
using System.Linq;
using System.Reflection;
using GameplayPP;
using HarmonyLib;
using Mafi;
using Mafi.Base;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core;
using Mafi.Core.Buildings.Cargo.Ships;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Economy;
using Mafi.Collections;
using Mafi.Core.Entities;
using Mafi.Core.Factory.Lifts;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Mods;
using Mafi.Core.Ports.Io;
using Mafi.Core.Ports;
using Mafi.Core.Products;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Core.Prototypes;
using Mafi.Unity;
using Mafi.Unity.Entities.Static;
using Mafi.Unity.Terrain;
using UnityEngine;
using Xunit;

namespace GameplayPP.Tests
{
    public class FluidsTests
    {
        [Fact]
        public void PipeSorterTinter_turns_mid_grey_rust_once_and_leaves_other_pixels()
        {
            var grey = new Color(0.5f, 0.5f, 0.5f, 1f);
            Color[] pixels = { grey, new Color(0.01f, 0.01f, 0.01f, 1f), new Color(0.9f, 0.1f, 0.1f, 1f), new Color(0.5f, 0.5f, 0.5f, 0f) };
            PipeSorterTinter.TintPixelsForIcon(pixels);
            Assert.True(pixels[0].r > 0.6f && pixels[0].g < 0.3f && pixels[0].b < 0.1f);
            Assert.Equal(new Color(0.01f, 0.01f, 0.01f, 1f), pixels[1]);
            Assert.Equal(new Color(0.9f, 0.1f, 0.1f, 1f), pixels[2]);
            Assert.Equal(new Color(0.5f, 0.5f, 0.5f, 0f), pixels[3]);

            var tex = new Texture2D(2, 2);
            tex.SetPixels(new[] { grey, grey, grey, grey });
            tex.Apply();
            var go = new GameObject("PipeSorter");
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = new Material(Shader.Find("Standard")) { mainTexture = tex };

            Assert.True(PipeSorterTinter.TintAllRenderers(go));
            Material mat = mr.sharedMaterial;
            Assert.Contains("_pstinted", mat.name);
            Assert.Equal(pixels[0], ((Texture2D)mat.mainTexture).GetPixels()[0]);
            Assert.False(PipeSorterTinter.TintAllRenderers(go));
        }

        [Fact]
        public void SteamHeaterPileMb_shows_the_fullest_loose_input_at_its_fill_level()
        {
            var coal = new LooseProductProto(new ProductProto.ID("TestCoal"), Proto.Str.Empty);
            var water = new FluidProductProto(new ProductProto.ID("TestWater"), Proto.Str.Empty);
            var slim = new ProductsSlimIdManager(new ProductProto[] { water, coal });
            var recipe = new RecipeProto(new Proto.ID("TestBoil"), Proto.Str.Empty);
            recipe.AllInputs.Add(new RecipeInput(water, 40.Quantity(), "W"));
            recipe.AllInputs.Add(new RecipeInput(coal, 10.Quantity(), "C"));
            var proto = new MachineProto(new Proto.ID("TestHeater"), Proto.Str.Empty, null, null, null, Electricity.Zero, 20);
            proto.Recipes.Add(recipe);
            var machine = new Machine(new EntityId(1), proto);
            object[] args = { coal, null };
            typeof(Machine).GetMethod("tryGetInputBuffer", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(machine, args);
            var coalBuffer = (Machine.MachineInputBuffer)args[1];

            var host = new GameObject("Heater");
            var pile = new GameObject("Pile");
            pile.transform.SetParent(host.transform, false);
            var animator = pile.AddComponent<Animator>();
            var renderer = pile.AddComponent<MeshRenderer>();
            var materials = new LooseProductMaterialManager();
            var mb = host.AddComponent<SteamHeaterPileMb>();
            mb.Initialize(machine, materials);
            Assert.False(pile.activeSelf);

            coalBuffer.StoreAsMuchAs(50.Quantity());
            MonoBehaviourRunner.RunFrame(0.3f);
            Assert.True(pile.activeSelf);
            Assert.Equal(0.25f, animator.CurrentNormalizedTime, 3);
            Assert.Same(materials.GetSharedMaterial(coal.LooseSlimId), renderer.sharedMaterial);
            Assert.Equal(0f, animator.speed);
        }

        [Fact]
        public void ProductCompat_builds_a_countable_product_with_the_given_values()
        {
            CountableProductProto p = ProductCompat.CreateCountable(new ProductProto.ID("TestCrate"), Proto.Str.Empty,
                "crate.prefab", Option.Some("crate.png"), CountableProductStackingMode.Auto, 4.Quantity(), true);
            Assert.Equal("TestCrate", p.Id.Value);
            Assert.Equal(4, p.MaxQuantityPerTransportedProduct.Value);
            Assert.True(p.IsStorable);
            Assert.Equal("crate.png", p.Graphics.IconPath.Value);
            Assert.Equal(CountableProductStackingMode.Auto, p.Graphics.PackingMode);
        }

        [Fact]
        public void MixedFluidPipeBlueprintPatch_keeps_the_first_transport_of_a_shared_shape()
        {
            MixedFluidPipeBlueprintPatch.Apply(new Harmony("test.fluids.blueprint"));
            var shape = new IoPortShapeProto(new Proto.ID("TestPipeShape"), Proto.Str.Empty, '@', FluidProductProto.ProductType);
            TransportProto first = MakePipe("TestPipeA", shape), second = MakePipe("TestPipeB", shape);
            var map = new Dict<IoPortShapeProto, TransportProto>();
            map.Add(shape, first);
            map.Add(shape, second);
            Assert.Same(first, map[shape]);
        }

        [Fact]
        public void ShipSyntheticFuelPatch_adds_synthetic_diesel_and_widens_the_diesel_option()
        {
            var db = new ProtosDb();
            new ProtoRegistrator(db).RegisterData<BaseData>();
            ProductProto synthetic = db.GetOrThrow<ProductProto>(new ProductProto.ID("SyntheticDiesel"));
            ProductProto diesel = db.GetOrThrow<ProductProto>(Ids.Products.Diesel), heavyOil = db.GetOrThrow<ProductProto>(Ids.Products.HeavyOil);
            var dieselFuel = new CargoShipProto.FuelData(diesel, 50.Quantity(), 20.Quantity(), diesel, ImmutableArray<ProductProto>.Empty,
                new AssetValue(), Percent.Hundred, Option<CargoShipProto.Gfx>.None);
            CargoShipProto ship = db.Add(new CargoShipProto(new Proto.ID("TestShip"), Proto.Str.Empty, ImmutableArray.Create(dieselFuel)));

            ShipSyntheticFuelPatch.PatchShipFuels(db);

            Assert.Equal(2, ship.AvailableFuels.Length);
            Assert.Equal(new[] { heavyOil, synthetic }, ship.AvailableFuels[0].AcceptedProducts.ToArray());
            Assert.Equal(50, ship.AvailableFuels[0].FuelPerJourneyBase.Value);
            Assert.Same(synthetic, ship.AvailableFuels[1].FuelProto);
            Assert.Equal(new[] { diesel }, ship.AvailableFuels[1].AcceptedProducts.ToArray());
        }

        [Fact]
        public void MoltenStorageT2_stores_molten_products_and_only_it()
        {
            var db = new ProtosDb();
            var reg = new ProtoRegistrator(db);
            reg.RegisterData<BaseData>();
            var molten = db.Add(new MoltenProductProto(new ProductProto.ID("TestMoltenIron"), Proto.Str.Empty));
            reg.RegisterData<MoltenStorageT2Data>();
            MoltenStorageT2Data.Apply(new Harmony("test.fluids.molten"));
            MoltenStorageT2Data.PatchProducts(db);

            var storage = db.GetOrThrow<StorageProto>(MoltenStorageT2Data.MoltenStorageT2Id);
            Assert.True(storage.IsProductSupported(molten));
            Assert.Contains(molten, storage.StorableProducts);
            Assert.False(db.GetOrThrow<StorageProto>(Ids.Buildings.StorageFluidT2).IsProductSupported(molten));
            Assert.False(storage.IsProductSupported(db.GetOrThrow<ProductProto>(Ids.Products.Water)));
        }

        [Fact]
        public void MoltenTransportPatch_lets_tank_trucks_carry_molten_products()
        {
            var db = new ProtosDb();
            new ProtoRegistrator(db).RegisterData<BaseData>();
            var molten = db.Add(new MoltenProductProto(new ProductProto.ID("TestMoltenSteel"), Proto.Str.Empty));
            ProductProto water = db.GetOrThrow<ProductProto>(Ids.Products.Water), coal = db.GetOrThrow<ProductProto>(Ids.Products.Coal);
            var tank = new TankAttachmentProto(p => p is FluidProductProto);
            TruckProto Truck(string id, AttachmentProto a) => db.Add(new TruckProto(new Proto.ID(id), Proto.Str.Empty, Option<FuelTankProto>.None,
                Fix32.One, "truck.prefab", 20.Quantity(), ImmutableArray<System.Numerics.Vector3>.Empty, ImmutableArray.Create(a),
                p => a.EligibleProductsFilter(p), db.All<ProductProto>()));
            TruckProto tanker = Truck("TestTanker", tank), dumper = Truck("TestDumper", new AttachmentProto(p => p is LooseProductProto));

            MoltenTransportPatch.Patch(db);

            Assert.True(tank.EligibleProductsFilter(molten) && tank.EligibleProductsFilter(water) && !tank.EligibleProductsFilter(coal));
            Assert.Contains(molten, tanker.AllowedProducts);
            Assert.Contains(water, tanker.AllowedProducts);
            Assert.DoesNotContain(molten, dumper.AllowedProducts);
        }

        [Fact]
        public void Molten_storage_view_darkens_its_body_and_glows_while_it_holds_molten()
        {
            var db = new ProtosDb();
            var reg = new ProtoRegistrator(db);
            reg.RegisterData<BaseData>();
            var molten = db.Add(new MoltenProductProto(new ProductProto.ID("TestMoltenCopper"), Proto.Str.Empty));
            reg.RegisterData<MoltenStorageT2Data>();
            MoltenStorageT2Data.Apply(new Harmony("test.fluids.moltenview"));
            MoltenStorageT2Data.PatchProducts(db);
            MoltenStorageVisualPatch.Apply(new Harmony("test.fluids.moltenview"));
            var views = new StorageMbFactory(new AssetsDb(Path.GetTempPath()));
            var storage = new Storage(new EntityId(7301), db.GetOrThrow<StorageProto>(MoltenStorageT2Data.MoltenStorageT2Id));
            GameObject go = views.Create(storage).gameObject;
            Assert.Null(views.Create(new Storage(new EntityId(7302), db.GetOrThrow<StorageProto>(Ids.Buildings.StorageUnit))).GetComponent<MoltenStorageGlowTinter>());
            Assert.NotNull(go.GetComponent<MoltenStorageGlowTinter>());

            MonoBehaviourRunner.RunFrame(0.5f);
            Renderer body = go.GetComponentsInChildren<Renderer>().First(r => r.name == "GasT2");
            Renderer gauge = go.GetComponentsInChildren<Renderer>().First(r => r.name.Contains("liquid"));
            Assert.EndsWith("_msgreytinted", body.sharedMaterial.name);
            Assert.DoesNotContain("_msgreytinted", gauge.sharedMaterial.name);
            Light[] lights = go.GetComponentsInChildren<Light>(true);
            Assert.Equal(4, lights.Length);
            Assert.All(lights, l => Assert.False(l.enabled));

            ((IEntityWithPorts)storage).ReceiveAsMuchAsFromPort(molten.WithQuantity(100), null);
            for (int i = 0; i < 31; i++) MonoBehaviourRunner.RunFrame(0.5f);
            Assert.All(lights, l => Assert.True(l.enabled && l.intensity > 2f));
            Assert.Equal(new Color(1f, 0.392f, 0.118f), gauge.sharedMaterials[0].GetColor("_Color"));

            // Its icon is the fluid tank's, greyed.
            string root = Path.Combine(Path.GetTempPath(), "fluids-icons-" + System.Guid.NewGuid().ToString("N"));
            string tankIcon = Path.Combine(root, "Assets/Unity/Generated/Icons/LayoutEntity/FluidT2.png");
            Directory.CreateDirectory(Path.GetDirectoryName(tankIcon));
            // A 2x1 PNG: one orange pixel, one blue.
            File.WriteAllBytes(tankIcon, System.Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAIAAAABCAYAAAD0In+KAAAAEUlEQVR4nGM4YSPyX67izn8AEfcEiSO9qLAAAAAASUVORK5CYII="));
            MoltenStorageVisualPatch.SetProtosDb(db);
            Sprite icon = null;
            Assert.False(MoltenStorageVisualPatch.TryGetIcon(new AssetsDb(root), ref icon));
            Assert.Equal(2, icon.texture.GetPixels().Length);
            Assert.All(icon.texture.GetPixels(), c => Assert.True(c.r == c.g && c.g == c.b && c.r >= 0.06f && c.r <= 0.48f && c.a == 1f));
            Directory.Delete(root, true);
        }

        [Fact]
        public void MoltenLiftData_registers_twelve_lifts_combined_under_one_toolbar_entry()
        {
            var db = new ProtosDb();
            var reg = new ProtoRegistrator(db);
            reg.RegisterData<BaseData>();
            reg.RegisterData<MoltenLiftData>();
            LiftProto[] lifts = db.All<LiftProto>().ToArray();
            Assert.Equal(new[] { -6, -5, -4, -3, -2, -1, 1, 2, 3, 4, 5, 6 }, lifts.Select(l => l.HeightDelta.Value).ToArray());
            Assert.All(lifts, l => Assert.Same(lifts[0], l.Params.OfType<CombineUnderProtoParam>().Single().CombineUnder));
            Assert.Equal(new[] { 1 }, lifts.Where(l => l.Graphics.Categories.IsNotEmpty).Select(l => l.HeightDelta.Value).ToArray());
            Assert.True(lifts[11].Costs.BaseConstructionCost.Products.First().Quantity.Value > lifts[6].Costs.BaseConstructionCost.Products.First().Quantity.Value);
        }

        private static TransportProto MakePipe(string id, IoPortShapeProto shape) =>
            new TransportProto(new Mafi.Core.Entities.Static.StaticEntityProto.ID(id), Proto.Str.Empty, default, 4.Quantity(),
                1.Tiles(), 1.Tiles(), new RelTile1i(0), true, true, default, default, shape, Electricity.Zero, Percent.Zero,
                false, true, null, Duration.Zero, null);
    }
}
