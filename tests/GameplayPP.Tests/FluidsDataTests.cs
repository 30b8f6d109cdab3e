using System.Linq;
using System.Reflection;
using GameplayPP;
using HarmonyLib;
using Mafi;
using Mafi.Base;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Factory.Zippers;
using Mafi.Core.Mods;
using Mafi.Core.Ports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Unity.Entities.Static;
using UnityEngine;
using Xunit;

namespace GameplayPP.Tests
{
    /// <summary>The fluids group's data classes and the mixed pipe; these need BuildingIconPatch in the build.</summary>
    public class FluidsDataTests
    {
        private static ProtosDb Register()
        {
            var db = new ProtosDb();
            var reg = new ProtoRegistrator(db);
            reg.RegisterData<BaseData>();
            reg.RegisterData<DistrictHeatingData>();
            reg.RegisterData<SteamHeaterData>();
            reg.RegisterData<PipeSorterData>();
            reg.RegisterData<MixedFluidPipeData>();
            reg.RegisterData<PipeBalancerData>();
            reg.RegisterData<GasLiquidSorterData>();
            return db;
        }

        [Fact]
        public void Data_classes_register_their_buildings_icons_and_research_tree()
        {
            ProtosDb db = Register();
            ResearchNodeProto Node(ResearchNodeProto.ID id) => db.GetOrThrow<ResearchNodeProto>(id);
            Assert.Contains(Node(DistrictHeatingData.DistrictHeatingResearchId), Node(SteamHeaterData.SteamHeaterResearchId).Parents);
            Assert.Contains(Node(PipeSorterData.PipeSorterResearchId), Node(MixedFluidPipeData.MixedFluidPipeResearchId).Parents);
            Assert.Contains(new Proto.ID(PipeBalancerData.PipeBalancer8WayId.Value), Node(PipeBalancerData.PipeBalancerResearchId).UnlockedProtoIds);

            Assert.Equal(BuildingIconPatch.PipeSorterIconPath, db.GetOrThrow<ZipperProto>(PipeSorterData.PipeSorterId).Graphics.CustomIconPath.Value);
            Assert.Equal(8, db.GetOrThrow<ZipperProto>(PipeBalancerData.PipeBalancer8WayId).Layout.Ports.Length);
            Assert.Equal(BuildingIconPatch.GasLiquidSorterIconPath, db.GetOrThrow<ZipperProto>(GasLiquidSorterData.GasLiquidSorterId).Graphics.CustomIconPath.Value);
            MachineProto heater = db.GetOrThrow<MachineProto>(DistrictHeatingData.DistrictHeaterId);
            Assert.Equal(BuildingIconPatch.HeaterGenIconPath, heater.Graphics.CustomIconPath.Value);
            Assert.Equal(Ids.Products.SteamDepleted.Value, heater.Recipes.Single().AllInputs.Single().Product.Id.Value);
        }

        [Fact]
        public void Views_of_the_pipe_sorter_and_the_8_way_balancer_get_their_extras()
        {
            ProtosDb db = Register();
            var harmony = new Harmony("test.fluids.views");
            PipeSorterData.ApplyPatches(harmony);
            PipeBalancerData.ApplyPatches(harmony);
            var models = new LayoutEntityModelFactory();
            Assert.NotNull(models.Create(db.GetOrThrow<ZipperProto>(PipeSorterData.PipeSorterId)).GetComponent<PipeSorterTinter>());
            Assert.Null(models.Create(db.GetOrThrow<ZipperProto>(GasLiquidSorterData.GasLiquidSorterId)).GetComponent<PipeSorterTinter>());

            var zippers = new ZipperMbFactory(models);
            ZipperMb big = zippers.Create(new Zipper(new EntityId(801), db.GetOrThrow<ZipperProto>(PipeBalancerData.PipeBalancer8WayId)));
            zippers.Create(new Zipper(new EntityId(802), db.GetOrThrow<ZipperProto>(PipeBalancerData.PipeBalancer4WayId)));
            Assert.Same(big.gameObject, PipeBalancerData.LargeBalancerGos[801]);
            Assert.False(PipeBalancerData.LargeBalancerGos.ContainsKey(802));
        }

        private sealed class Sink : IEntityWithPorts
        {
            public ProductProto Takes;
            public Quantity Received;
            public EntityId Id => new EntityId(900);
            public EntityProto Prototype => null;
            public bool IsDestroyed => false;
            public Quantity ReceiveAsMuchAsFromPort(ProductQuantity pq, IoPortData sourcePort)
            {
                if (pq.Product != Takes) return pq.Quantity;
                Received += pq.Quantity;
                return Quantity.Zero;
            }
        }

        private static Queueue<TransportedProductMutable> Cargo(Transport t) =>
            (Queueue<TransportedProductMutable>)typeof(Transport).GetField("m_products", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(t);

        [Fact]
        public void Mixed_pipe_takes_more_per_offer_and_passes_other_fluids_around_a_blocked_head()
        {
            ProtosDb db = Register();
            MixedPipePushPatch.Apply(new Harmony("test.fluids.mixedpipe"));
            var products = new ProductsManager(db);
            ProductProto water = db.GetOrThrow<ProductProto>(Ids.Products.Water), oil = db.GetOrThrow<ProductProto>(Ids.Products.HeavyOil);
            var path = new TransportTrajectory(Enumerable.Range(0, 3).Select(i => new Tile3f(i, 0, 0)).ToImmutableArray());
            var mixed = new Transport(new EntityId(1), db.GetOrThrow<TransportProto>(MixedFluidPipeData.MixedFluidPipeId), path, products);
            var plain = new Transport(new EntityId(2), db.GetOrThrow<TransportProto>(Ids.Transports.PipeT4), path, products);

            // A plain pipe takes one item per offer; the mixed one queues the rest as further items.
            Assert.Equal(2, plain.ReceiveAsMuchAsFromPort(water.WithQuantity(3), null).Value);
            Assert.Equal(0, mixed.ReceiveAsMuchAsFromPort(water.WithQuantity(3), null).Value);
            Assert.Equal(3, Cargo(mixed).Count);

            var pipe = new Transport(new EntityId(3), db.GetOrThrow<TransportProto>(MixedFluidPipeData.MixedFluidPipeId), path, products);
            var sink = new Sink { Takes = oil };
            var end = (IoPortData)typeof(Transport).GetField("m_endOutputPortFast", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(pipe);
            end.ConnectTo(new IoPortData(sink));
            pipe.ReceiveAsMuchAsFromPort(water.WithQuantity(1), null);
            pipe.SimUpdate();
            pipe.ReceiveAsMuchAsFromPort(oil.WithQuantity(1), null);
            for (int i = 0; i < 3; i++) pipe.SimUpdate();
            Assert.Equal(1, sink.Received.Value);
            Assert.Equal(water.SlimId, Assert.Single(Cargo(pipe)).SlimId);
        }
    }
}
