// Stand-in for the host game's road protos and their lanes, bridge roads among them (namespace Mafi.Core.Roads).
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Roads
{
    /// <summary>How a lane ends: into the next road piece, or at a terrain connection.</summary>
    public enum RoadLaneEndType { ConnectsToRoad, ConnectsToTerrain }

    /// <summary>The shape of one lane: its curve, how far right of the curve it runs, its height profile and its ends.</summary>
    public readonly partial struct RoadLaneSpec
    {
        /// <summary>Control points of the lane's centre curve, relative to the proto's origin.</summary>
        public readonly ImmutableArray<RelTile2f> TrajectoryCurve;
        public readonly RelTile1f CurveRightOffset;
        /// <summary>Lane height at each control point.</summary>
        public readonly ImmutableArray<Fix32> HeightCurve;
        public readonly RoadLaneEndType StartType;
        public readonly RoadLaneEndType EndType;

        public RoadLaneSpec(ImmutableArray<RelTile2f> trajectoryCurve, RelTile1f curveRightOffset, ImmutableArray<Fix32> heightCurve,
            RoadLaneEndType startType, RoadLaneEndType endType)
        {
            TrajectoryCurve = trajectoryCurve;
            CurveRightOffset = curveRightOffset;
            HeightCurve = heightCurve;
            StartType = startType;
            EndType = endType;
        }
    }

    /// <summary>A lane sampled along its length: centre points, unit directions and the running length up to each sample.</summary>
    public readonly partial struct RoadLaneTrajectory
    {
        public readonly ImmutableArray<RelTile3f> LaneCenterSamples;
        public readonly ImmutableArray<RelTile2f> LaneDirectionSamples;
        public readonly ImmutableArray<Fix32> SegmentLengthsPrefixSums;

        public RoadLaneTrajectory(ImmutableArray<RelTile3f> laneCenterSamples, ImmutableArray<RelTile2f> laneDirectionSamples,
            ImmutableArray<Fix32> segmentLengthsPrefixSums)
        {
            LaneCenterSamples = laneCenterSamples;
            LaneDirectionSamples = laneDirectionSamples;
            SegmentLengthsPrefixSums = segmentLengthsPrefixSums;
        }

        /// <summary>Samples the polyline through the given points: directions and running lengths follow from them.</summary>
        public static RoadLaneTrajectory FromSamples(IReadOnlyList<RelTile3f> samples)
        {
            var dirs = new RelTile2f[samples.Count];
            var sums = new Fix32[samples.Count];
            for (int i = 0; i < samples.Count; i++)
            {
                RelTile3f a = samples[Math.Max(0, i - 1)], b = samples[Math.Min(samples.Count - 1, i + 1)];
                double dx = (b.X - a.X).ToDouble(), dy = (b.Y - a.Y).ToDouble(), len = Math.Sqrt(dx * dx + dy * dy);
                dirs[i] = len > 0 ? new RelTile2f(Fix32.FromDouble(dx / len), Fix32.FromDouble(dy / len)) : default;
                if (i > 0)
                {
                    double sx = (samples[i].X - samples[i - 1].X).ToDouble(), sy = (samples[i].Y - samples[i - 1].Y).ToDouble();
                    sums[i] = sums[i - 1] + Fix32.FromDouble(Math.Sqrt(sx * sx + sy * sy));
                }
            }
            return new RoadLaneTrajectory(samples.ToImmutableArray(), dirs.ToImmutableArray(), sums.ToImmutableArray());
        }
    }

    /// <summary>What vehicles may use a lane.</summary>
    public readonly partial struct RoadLaneMetadata
    {
        public readonly RoadLaneType LaneType;
        public RoadLaneMetadata(RoadLaneType laneType) { LaneType = laneType; }
    }

    /// <summary>A road piece: its lanes, as specs, sampled trajectories and metadata (one entry per lane in each).</summary>
    public partial class RoadEntityProtoBase : StaticEntityProto
    {
        /// <summary>One entry per 90° rotation, filled on first use.</summary>
        private readonly ImmutableArray<RoadLaneTrajectory>[] m_transformedTrajectoriesCache = new ImmutableArray<RoadLaneTrajectory>[4];

        public RoadEntityProtoBase(Proto.ID id, Str strings, ImmutableArray<RoadLaneSpec> lanesSpecs,
            ImmutableArray<RoadLaneTrajectory> lanesTrajectories, ImmutableArray<RoadLaneMetadata> lanesData) : base(id, strings)
        {
            if (lanesSpecs.Length != lanesTrajectories.Length || lanesSpecs.Length != lanesData.Length)
                throw new ArgumentException("Lane specs, trajectories and data must have one entry per lane.");
            LanesSpecs = lanesSpecs;
            LanesTrajectories = lanesTrajectories;
            LanesData = lanesData;
        }

        public ImmutableArray<RoadLaneSpec> LanesSpecs { get; }
        public ImmutableArray<RoadLaneTrajectory> LanesTrajectories { get; }
        public ImmutableArray<RoadLaneMetadata> LanesData { get; }

        /// <summary>The lanes turned by rotation × 90° counter-clockwise about the origin.</summary>
        public ImmutableArray<RoadLaneTrajectory> GetTransformedTrajectories(int rotation)
        {
            int r = ((rotation % 4) + 4) % 4;
            if (m_transformedTrajectoriesCache[r].IsNotEmpty)
                return m_transformedTrajectoriesCache[r];
            var result = LanesTrajectories.Map(t => RoadLaneTrajectory.FromSamples(t.LaneCenterSamples.Select(p => Rotate(p, r)).ToList()));
            m_transformedTrajectoriesCache[r] = result;
            return result;
        }

        private static RelTile3f Rotate(RelTile3f p, int quarterTurns)
        {
            for (int i = 0; i < quarterTurns; i++) p = new RelTile3f(-p.Y, p.X, p.Z);
            return p;
        }
    }

    /// <summary>A road piece of a bridge; bridge pieces join into chains that start and end at entrances.</summary>
    public partial class BridgeRoadProto : RoadEntityProtoBase
    {
        public BridgeRoadProto(Proto.ID id, Str strings, ImmutableArray<RoadLaneSpec> lanesSpecs,
            ImmutableArray<RoadLaneTrajectory> lanesTrajectories, ImmutableArray<RoadLaneMetadata> lanesData)
            : base(id, strings, lanesSpecs, lanesTrajectories, lanesData) { }

        public virtual bool IsEntrance => false;
    }

    /// <summary>The bridge piece at either end of a bridge, where it meets the terrain.</summary>
    public partial class BridgeRoadEntranceProto : BridgeRoadProto
    {
        public BridgeRoadEntranceProto(Proto.ID id, Str strings, ImmutableArray<RoadLaneSpec> lanesSpecs,
            ImmutableArray<RoadLaneTrajectory> lanesTrajectories, ImmutableArray<RoadLaneMetadata> lanesData)
            : base(id, strings, lanesSpecs, lanesTrajectories, lanesData) { }

        public override bool IsEntrance => true;
    }

    /// <summary>A built bridge piece, joined to the pieces next to it.</summary>
    public partial class BridgeRoadEntity : RoadEntity
    {
        private readonly List<BridgeRoadEntity> m_connected = new List<BridgeRoadEntity>();

        /// <summary>A piece is one tile of deck, one tile high, that vehicles drive on.</summary>
        public BridgeRoadEntity(EntityId id, BridgeRoadProto proto, Tile3i centerTile) : base(id, proto, centerTile) { }

        public new BridgeRoadProto Prototype => (BridgeRoadProto)base.Prototype;

        /// <summary>Joins two neighbouring pieces (both ways).</summary>
        public void ConnectTo(BridgeRoadEntity other)
        {
            if (other == this || m_connected.Contains(other)) return;
            m_connected.Add(other);
            other.m_connected.Add(this);
        }

        protected internal override void OnDestroy()
        {
            foreach (BridgeRoadEntity other in m_connected) other.m_connected.Remove(this);
            m_connected.Clear();
        }

        /// <summary>
        /// Every piece joined to this one, directly or through others, in order along the bridge: from the end
        /// piece with the smaller id to the other end.
        /// </summary>
        public ImmutableArray<BridgeRoadEntity> GetAllConnectedSegments()
        {
            var group = new HashSet<BridgeRoadEntity> { this };
            var open = new Stack<BridgeRoadEntity>(group);
            while (open.Count > 0)
                foreach (BridgeRoadEntity n in open.Pop().m_connected)
                    if (group.Add(n)) open.Push(n);
            BridgeRoadEntity start = group.Where(s => s.m_connected.Count <= 1).OrderBy(s => s.Id.Value).FirstOrDefault()
                ?? group.OrderBy(s => s.Id.Value).First();
            var ordered = new List<BridgeRoadEntity>();
            var seen = new HashSet<BridgeRoadEntity>();
            var walk = new Stack<BridgeRoadEntity>();
            walk.Push(start);
            while (walk.Count > 0)
            {
                BridgeRoadEntity s = walk.Pop();
                if (!seen.Add(s)) continue;
                ordered.Add(s);
                foreach (BridgeRoadEntity n in s.m_connected.OrderByDescending(n => n.Id.Value)) walk.Push(n);
            }
            return ordered.ToImmutableArray();
        }
    }
}
