// Stand-in for the base game's roads and bridges: a plain road, and the truss and cable-stayed bridges (entrance and deck pieces).
using System.Linq;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Core.Roads;

namespace Mafi.Base
{
    public partial class BaseData
    {
        /// <summary>Every piece is one tile along +X with a lane each way, driven on the right; each kind of piece has its own lane type.</summary>
        partial void RegisterRoads(ProtoRegistrator registrator)
        {
            ProtosDb db = registrator.PrototypesDb;
            db.Add(new RoadEntityProtoBase(RoadId, Proto.CreateStr(RoadId, "Road"), Specs(), Trajectories(), Lanes(RoadLaneType.Lane1)));
            db.Add(new BridgeRoadEntranceProto(TrussEntranceId, Proto.CreateStr(TrussEntranceId, "Truss bridge entrance"), Specs(), Trajectories(), Lanes(RoadLaneType.Lane3)));
            db.Add(new BridgeRoadProto(TrussId, Proto.CreateStr(TrussId, "Truss bridge"), Specs(), Trajectories(), Lanes(RoadLaneType.Lane3)));
            db.Add(new BridgeRoadEntranceProto(CableStayedEntranceId, Proto.CreateStr(CableStayedEntranceId, "Cable-stayed bridge entrance"), Specs(), Trajectories(), Lanes(RoadLaneType.Lane4)));
            db.Add(new BridgeRoadProto(CableStayedId, Proto.CreateStr(CableStayedId, "Cable-stayed bridge"), Specs(), Trajectories(), Lanes(RoadLaneType.Lane4)));
        }

        private static readonly Proto.ID RoadId = new Proto.ID("Road");
        private static readonly Proto.ID TrussEntranceId = new Proto.ID("BridgeTrussEntrance");
        private static readonly Proto.ID TrussId = new Proto.ID("BridgeTruss");
        private static readonly Proto.ID CableStayedEntranceId = new Proto.ID("BridgeCableStayedEntrance");
        private static readonly Proto.ID CableStayedId = new Proto.ID("BridgeCableStayed");

        private const double LANE_OFFSET = 0.25;

        /// <summary>Lane 0 runs +X along the centre line, lane 1 back along it; each keeps LANE_OFFSET to its right.</summary>
        private static ImmutableArray<RoadLaneSpec> Specs() => ImmutableArray.Create(
            new RoadLaneSpec(ImmutableArray.Create(new RelTile2f(Fix32.FromDouble(-0.5), Fix32.Zero), new RelTile2f(Fix32.FromDouble(0.5), Fix32.Zero)),
                new RelTile1f(Fix32.FromDouble(LANE_OFFSET)), ImmutableArray.Create(Fix32.Zero, Fix32.Zero), RoadLaneEndType.ConnectsToRoad, RoadLaneEndType.ConnectsToRoad),
            new RoadLaneSpec(ImmutableArray.Create(new RelTile2f(Fix32.FromDouble(0.5), Fix32.Zero), new RelTile2f(Fix32.FromDouble(-0.5), Fix32.Zero)),
                new RelTile1f(Fix32.FromDouble(LANE_OFFSET)), ImmutableArray.Create(Fix32.Zero, Fix32.Zero), RoadLaneEndType.ConnectsToRoad, RoadLaneEndType.ConnectsToRoad));

        /// <summary>The specs sampled at both ends and the middle: lane 0 at -LANE_OFFSET (its right is -Y), lane 1 at +LANE_OFFSET.</summary>
        private static ImmutableArray<RoadLaneTrajectory> Trajectories()
        {
            RoadLaneTrajectory Lane(double y, params double[] xs) =>
                RoadLaneTrajectory.FromSamples(xs.Select(x => new RelTile3f(Fix32.FromDouble(x), Fix32.FromDouble(y), Fix32.Zero)).ToList());
            return ImmutableArray.Create(Lane(-LANE_OFFSET, -0.5, 0, 0.5), Lane(LANE_OFFSET, 0.5, 0, -0.5));
        }

        private static ImmutableArray<RoadLaneMetadata> Lanes(RoadLaneType type) => ImmutableArray.Create(new RoadLaneMetadata(type), new RoadLaneMetadata(type));
    }
}
