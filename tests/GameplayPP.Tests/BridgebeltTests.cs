using System.Linq;
using GameplayPP;
using HarmonyLib;
using Mafi;
using Mafi.Base;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Mods;
using Mafi.Core.PathFinding;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Roads;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Unity.Entities.Dynamic;
using Mafi.Unity.Vehicles;
using UnityEngine;
using Xunit;

namespace GameplayPP.Tests
{
    public class BridgebeltTests
    {
        [Fact]
        public void Vehicle_scaler_shrinks_on_a_bridge_and_restores_after_the_debounce()
        {
            var bridge = new GameObject("BridgeCableStayed");
            bridge.AddComponent<BoxCollider>().size = new Vector3(10, 1, 10);
            var truck = new GameObject("Truck");
            truck.transform.position = new Vector3(0, 0.5f, 0);
            var scaler = truck.AddComponent<BridgeVehicleScaler>();
            scaler.SetBaseScale(0.952f);
            scaler.SetEntityId(4242, true);
            try
            {
                MonoBehaviourRunner.RunFrame(0.2f);
                Assert.True(scaler.IsOnBridge());
                Assert.Equal(0.952f * 0.7f, truck.transform.localScale.x, 4);
                Assert.Contains(4242, BridgeVehicleScaler.EntitiesOnBridge);

                truck.transform.position = new Vector3(50, 0.5f, 0);
                for (int i = 0; i < 4; i++) MonoBehaviourRunner.RunFrame(0.2f);
                Assert.True(scaler.IsOnBridge());
                MonoBehaviourRunner.RunFrame(0.2f);
                Assert.False(scaler.IsOnBridge());
                Assert.Equal(0.952f, truck.transform.localScale.x, 4);
                Assert.DoesNotContain(4242, BridgeVehicleScaler.EntitiesOnBridge);
            }
            finally
            {
                Object.DestroyImmediate(truck);
                Object.DestroyImmediate(bridge);
            }
        }

        [Fact]
        public void Access_patch_widens_bridge_lanes_scales_terex_views_and_spins_wheels_on_roads()
        {
            var harmony = new Harmony("tests.bridgebelt.access");
            var views = new System.Collections.Generic.List<GameObject>();
            try
            {
                BridgeAccessPatch.Apply(harmony);

                var roadConnectionAdded = new Event<GraphTerrainConnection>();
                var provider = new ClearancePathabilityProvider(4, roadConnectionAdded);
                roadConnectionAdded.Invoke(new GraphTerrainConnection(1, new Tile2i(3, 3), RoadLaneType.Lane3, true, null, null));
                roadConnectionAdded.Invoke(new GraphTerrainConnection(2, new Tile2i(5, 5), RoadLaneType.Lane1, true, null, null));
                Assert.Equal(RoadLaneType.Lane0 | RoadLaneType.Lane1 | RoadLaneType.Lane3, provider.GetRoadLanesAt(new Tile2i(3, 3)));
                Assert.Equal(RoadLaneType.Lane1, provider.GetRoadLanesAt(new Tile2i(5, 5)));

                TruckProto Proto(string id) => new TruckProto(new Proto.ID(id), Mafi.Core.Prototypes.Proto.Str.Empty,
                    Option<FuelTankProto>.None, Fix32.One, id, new Quantity(10), ImmutableArray<System.Numerics.Vector3>.Empty);
                GameObject View(string protoId, int id)
                {
                    var go = new TruckMbFactory().Create(new Truck(new EntityId(id), Proto(protoId), new Quantity(10))).gameObject;
                    views.Add(go);
                    return go;
                }
                BridgeVehicleScaler terexScaler = View("TruckTerex", 31).GetComponent<BridgeVehicleScaler>();
                Assert.NotNull(terexScaler);
                Assert.Equal(0.952f, terexScaler.GetCurrentScale(), 4);
                Assert.Null(View("TruckT2", 32).GetComponent<BridgeVehicleScaler>());

                var car = new GameObject("Car");
                views.Add(car);
                var mb = car.AddComponent<DynamicGroundEntityMb>();
                mb.SyncUpdate(new DynamicEntitySyncPose { SpeedTpt = 0.5f, SteeringAngleRad = 0.2f }, followRoadHeight: true);
                mb.RenderUpdateAfterSync(new GameTime(0.1f, 1f, 1));
                Assert.True(mb.WheelsAngleRad > 0);
                Assert.Equal(0.2f, mb.SteeringAngleRad);
            }
            finally
            {
                harmony.UnpatchAll(harmony.Id);
                foreach (GameObject go in views) Object.DestroyImmediate(go);
            }
        }

        [Fact]
        public void Lane_masks_widen_to_both_lanes_and_bridge_lanes_shift_to_the_centre()
        {
            var db = new ProtosDb();
            var truck = new DrivingEntityProto(new Proto.ID("TruckT2"), Proto.Str.Empty, Option<FuelTankProto>.None, Fix32.One, "");
            truck.PathFindingParams = new VehiclePathFindingParams(2, 2.Tiles(), SteepnessPathability.Slopes,
                HeightClearancePathability.Normal, OceanPathability.Land);
            db.Add(truck);
            BridgeAccessPatch.PatchVehicleLaneMasks(db);
            Assert.Equal(3, truck.PathFindingParams.RoadLaneTypeMask);
            Assert.Equal(3, truck.PathFindingParams.PathabilityQueryMask.MinClearanceTiles);

            RelTile3f P(double x, double y) => new RelTile3f(Fix32.FromDouble(x), Fix32.FromDouble(y), Fix32.One);
            RoadLaneSpec Spec(int offset) => new RoadLaneSpec(ImmutableArray<RelTile2f>.Empty, offset.Tiles(),
                ImmutableArray<Fix32>.Empty, RoadLaneEndType.ConnectsToRoad, RoadLaneEndType.ConnectsToRoad);
            var bridge = new BridgeRoadProto(new Proto.ID("BridgeRoad"), Proto.Str.Empty, ImmutableArray.Create(Spec(1), Spec(-1)),
                ImmutableArray.Create(RoadLaneTrajectory.FromSamples(new[] { P(0, -1), P(2, -1) }), RoadLaneTrajectory.FromSamples(new[] { P(2, 1), P(0, 1) })),
                ImmutableArray.Create(new RoadLaneMetadata(RoadLaneType.Lane1), new RoadLaneMetadata(RoadLaneType.Lane1)));
            db.Add(bridge);
            bridge.GetTransformedTrajectories(1);

            BridgeAccessPatch.ShiftBridgeLanesToCenter(db, Fix32.FromDouble(0.9));
            Assert.Equal(0.0, bridge.LanesTrajectories[0].LaneCenterSamples[0].Y.ToDouble(), 2);
            Assert.Equal(0.1, bridge.LanesSpecs[0].CurveRightOffset.Value.ToDouble(), 2);
            Assert.Equal(-0.1, bridge.LanesSpecs[1].CurveRightOffset.Value.ToDouble(), 2);
            Assert.Equal(0.0, bridge.GetTransformedTrajectories(1)[0].LaneCenterSamples[0].X.ToDouble(), 2);
        }

        [Fact]
        public void Bridge_belt_is_a_hidden_tunnel_copy_of_the_advanced_conveyor()
        {
            var registrator = new ProtoRegistrator(new ProtosDb());
            new BridgeBeltData().RegisterData(registrator);
            Assert.False(registrator.PrototypesDb.TryGetProto<TransportProto>(BridgeBeltData.BridgeBeltId, out _));

            var shape = new IoPortShapeProto(new Proto.ID("ConveyorShape"), Proto.Str.Empty, '~');
            var gfx = new TransportProto.Gfx(null, true, "belt.mat", 1f, true, null, null, null, null, 0f, null, 1f, 1f, false,
                Option.Some("belt.png"), true, 2, null, true);
            var source = new TransportProto(new StaticEntityProto.ID("LooseMaterialConveyorT3"), Proto.Str.Empty, default, new Quantity(4),
                1.Tiles(), 2.Tiles(), new RelTile1i(1), true, false, default, default, shape, Electricity.FromKw(5), Percent.Zero,
                false, true, null, Duration.FromTicks(30), gfx);
            registrator.PrototypesDb.Add(source);
            new BridgeBeltData().RegisterData(registrator);

            TransportProto belt = registrator.PrototypesDb.GetOrThrow<TransportProto>(BridgeBeltData.BridgeBeltId);
            Assert.Same(belt, BridgeBeltData.Proto);
            Assert.True(belt.IsNotAvailable);
            Assert.True(belt.CanBeBuried);
            Assert.False(belt.IsBuildable);
            Assert.True(belt.BaseElectricityCost.IsZero);
            Assert.Same(shape, belt.PortsShape);
            Assert.Equal(source.SpeedPerTick.Value, belt.SpeedPerTick.Value);
            Assert.Equal(source.ConstructionDuration, belt.ConstructionDuration);
            Assert.Equal("GPP_BridgeBelt_NoIcon", belt.Graphics.IconPath);
            Assert.Equal("belt.mat", belt.Graphics.MaterialPath);
        }
        [Fact]
        public void Transport_manager_carries_goods_across_a_bridge_from_the_host_at_one_end_to_the_other()
        {
            var registrator = new ProtoRegistrator(new ProtosDb());
            registrator.RegisterData<BaseData>();
            registrator.RegisterData<BridgePortHostData>();
            ProtosDb db = registrator.PrototypesDb;
            var hostProto = db.GetOrThrow<StorageProto>(BridgePortHostData.BridgePortHostId);
            ProductProto coal = db.GetOrThrow<ProductProto>(Ids.Products.Coal);
            var em = new EntitiesManager();
            var hostA = new Storage(new EntityId(9701), hostProto, new Tile3i(0, 0, 0), new EntityContext(db));
            int x = hostA.CenterTile.X + hostA.OccupiedTiles.Max(t => t.RelCoord.X) + 1;
            var entrance = new BridgeRoadEntranceProto(new Proto.ID("BridgeEntrance"), Proto.Str.Empty, default, default, default);
            var deck = new BridgeRoadProto(new Proto.ID("BridgeDeck"), Proto.Str.Empty, default, default, default);
            var segments = new[] { new BridgeRoadEntity(new EntityId(9711), entrance, new Tile3i(x, 0, 0)),
                new BridgeRoadEntity(new EntityId(9712), deck, new Tile3i(x + 1, 0, 0)), new BridgeRoadEntity(new EntityId(9713), deck, new Tile3i(x + 2, 0, 0)),
                new BridgeRoadEntity(new EntityId(9714), entrance, new Tile3i(x + 3, 0, 0)) };
            var hostB = new Storage(new EntityId(9702), hostProto, new Tile3i(x + 4 - hostA.OccupiedTiles.Min(t => t.RelCoord.X), 0, 0), new EntityContext(db));
            for (int i = 1; i < segments.Length; i++) segments[i - 1].ConnectTo(segments[i]);
            var manager = new BridgeTransportManager(em);
            manager.StartEntityTracking();
            foreach (var e in new Entity[] { hostA, hostB }.Concat(segments)) em.AddEntity(e);
            ((Mafi.Core.Ports.IEntityWithPorts)hostA).ReceiveAsMuchAsFromPort(new ProductQuantity(coal, new Quantity(40)), hostA.Ports.First(p => p.Name == 'A').Data);
            Assert.Equal(new Quantity(40), hostA.CurrentQuantity);

            MonoBehaviourRunner.RunFrame(0.05f);
            for (int i = 0; i < 300; i++) manager.Tick();

            Assert.Equal(new[] { 0, 1, 2, 3 }, segments.Select(s => manager.GetState(s.Id.Value).ChainIndex));
            BridgePortHostData.SecondaryBuffer delivered = BridgePortHostData.GetExtraBuffer(9702, 1);
            Assert.Same(coal, delivered.Product);
            Assert.True(delivered.Quantity.IsPositive);
            int inTransit = segments.Sum(s => manager.GetState(s.Id.Value).BeltForward.Sum(t => t.Quantity.Value));
            Assert.Equal(40, hostA.CurrentQuantity.Value + delivered.Quantity.Value + inTransit);
            Assert.Null(BridgePortHostData.GetExtraBuffer(9701, 1));
        }
    }
}
