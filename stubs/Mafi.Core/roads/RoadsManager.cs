// Stand-in for the host game's road network (Mafi.Core.Roads): built road pieces, their joined lanes, their connections to the terrain and the routes vehicles drive on them.
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.PathFinding;

namespace Mafi.Core.Roads
{
    /// <summary>A built road piece: one tile whose lanes vehicles drive on.</summary>
    public partial class RoadEntity : StaticEntity
    {
        public RoadEntity(EntityId id, RoadEntityProtoBase proto, Tile3i centerTile) : base(id, proto)
        {
            CenterTile = centerTile;
            OccupiedTiles = ImmutableArray.Create(new OccupiedTileRelative(new RelTile2i(0, 0), 0, 1, Fix32.One, true));
        }

        public new RoadEntityProtoBase Prototype => (RoadEntityProtoBase)base.Prototype;
    }

    /// <summary>
    /// The road pieces of the world. A piece's lanes join the lanes of the pieces next to it where one ends and
    /// the other starts; each lane end left open is a connection to the terrain tile beyond it, reported to
    /// the path-finding through <see cref="RoadConnectionAdded"/>.
    /// </summary>
    public partial class RoadsManager
    {
        private sealed class Lane
        {
            public int Id;
            public RoadEntity Piece;
            public RoadLaneType Type;
            public Tile2f[] Points;
            public Lane Next, Prev;
        }

        private readonly List<Lane> m_lanes = new List<Lane>();
        private readonly Dictionary<Tile2i, RoadEntity> m_pieces = new Dictionary<Tile2i, RoadEntity>();
        /// <summary>The lanes that start at a terrain connection, by the terrain tile they start from.</summary>
        private readonly List<(Tile2i Tile, Lane Lane)> m_entries = new List<(Tile2i, Lane)>();
        private readonly Event<GraphTerrainConnection> m_roadConnectionAdded = new Event<GraphTerrainConnection>();

        /// <param name="chunksCount">The map's terrain chunks, which the path-finding keeps its data by.</param>
        public RoadsManager(int chunksCount)
        {
            Pathability = new ClearancePathabilityProvider(chunksCount, m_roadConnectionAdded);
        }

        public IEvent<GraphTerrainConnection> RoadConnectionAdded => m_roadConnectionAdded;
        /// <summary>What the path-finding knows of the roads: the lanes reported at each terrain tile.</summary>
        public ClearancePathabilityProvider Pathability { get; }

        /// <summary>Adds a built piece: joins its lanes (and a bridge piece to the bridge pieces it meets) and reports its open lane ends.</summary>
        public void Add(RoadEntity piece)
        {
            m_pieces[piece.CenterTile.Xy] = piece;
            Tile2f origin = piece.CenterTile.Xy.CenterTile2f;
            ImmutableArray<RoadLaneTrajectory> trajectories = piece.Prototype.GetTransformedTrajectories(0);
            var added = new List<Lane>();
            for (int i = 0; i < trajectories.Length; i++)
            {
                var lane = new Lane
                {
                    Id = m_lanes.Count, Piece = piece, Type = piece.Prototype.LanesData[i].LaneType,
                    Points = trajectories[i].LaneCenterSamples.Select(p => new Tile2f(origin.X + p.X, origin.Y + p.Y)).ToArray(),
                };
                foreach (Lane other in m_lanes.Where(l => l.Piece != piece))
                {
                    if (lane.Next == null && other.Prev == null && Meet(lane.Points[^1], other.Points[0])) { lane.Next = other; other.Prev = lane; }
                    if (lane.Prev == null && other.Next == null && Meet(other.Points[^1], lane.Points[0])) { other.Next = lane; lane.Prev = other; }
                }
                m_lanes.Add(lane);
                added.Add(lane);
            }
            if (piece is BridgeRoadEntity bridge)
                foreach (Lane lane in added)
                    foreach (Lane joined in new[] { lane.Next, lane.Prev })
                        if (joined?.Piece is BridgeRoadEntity other) bridge.ConnectTo(other);
            foreach (Lane lane in added)
            {
                if (lane.Prev == null) Report(lane, true);
                if (lane.Next == null) Report(lane, false);
            }
        }

        /// <summary>The terrain tile beyond the lane's start (into the road) or end (out of it), reported with the lane's type.</summary>
        private void Report(Lane lane, bool isFromTerrainToRoad)
        {
            Tile2f end = isFromTerrainToRoad ? lane.Points[0] : lane.Points[^1];
            Tile2f inner = isFromTerrainToRoad ? lane.Points[1] : lane.Points[^2];
            RelTile2f d = end - inner;
            double len = Math.Sqrt(d.X.ToDouble() * d.X.ToDouble() + d.Y.ToDouble() * d.Y.ToDouble());
            var tile = new Tile2f(end.X + Fix32.FromDouble(d.X.ToDouble() / len / 2), end.Y + Fix32.FromDouble(d.Y.ToDouble() / len / 2)).Tile2i;
            if (isFromTerrainToRoad) m_entries.Add((tile, lane));
            m_roadConnectionAdded.Invoke(new GraphTerrainConnection(lane.Id, tile, lane.Type, isFromTerrainToRoad, RoadConnectionDirection.Forward, lane.Piece));
        }

        private static bool Meet(Tile2f a, Tile2f b) => a.DistanceSqrTo(b).ToDouble() < 0.0001;

        /// <summary>
        /// The way from one point to another for a vehicle that may use the given lanes: straight over the terrain until
        /// the line reaches a road piece; there it enters the road from the tile before the piece, by a lane that starts
        /// there if the path-finding's lanes at that tile include one of the vehicle's, follows the lane through the
        /// joined pieces to its end and goes on from there. Each point says whether the way to it is on a road lane.
        /// Null when the line meets a road that the vehicle cannot enter (or keeps meeting roads).
        /// </summary>
        public List<(Tile2f Point, bool OnRoad)> FindRoute(Tile2f from, Tile2f to, byte laneMask)
        {
            var route = new List<(Tile2f, bool)>();
            for (int leg = 0; leg < 16; leg++)
            {
                Tile2i? entry = null;
                Tile2i last = from.Tile2i;
                int samples = (int)Math.Ceiling(from.DistanceTo(to).ToDouble() * 4);
                for (int i = 1; i <= samples && entry == null; i++)
                {
                    double k = i / (double)samples;
                    Tile2i t = new Tile2f(from.X + Fix32.FromDouble((to.X - from.X).ToDouble() * k), from.Y + Fix32.FromDouble((to.Y - from.Y).ToDouble() * k)).Tile2i;
                    if (t == from.Tile2i) continue;
                    if (m_pieces.ContainsKey(t)) entry = last;
                    last = t;
                }
                if (entry == null)
                {
                    route.Add((to, false));
                    return route;
                }
                if ((laneMask & (byte)Pathability.GetRoadLanesAt(entry.Value)) == 0) return null;
                List<Tile2f> way = m_entries.Where(e => e.Tile == entry.Value).Select(e => Follow(e.Lane))
                    .OrderBy(w => w[^1].DistanceSqrTo(to).ToDouble()).FirstOrDefault();
                if (way == null) return null;
                route.Add((way[0], false));
                route.AddRange(way.Skip(1).Select(p => (p, true)));
                from = way[^1];
            }
            return null;
        }

        /// <summary>The points of the lane and of the lanes joined after it, to the last one's end.</summary>
        private static List<Tile2f> Follow(Lane lane)
        {
            var points = new List<Tile2f>();
            var seen = new HashSet<Lane>();
            for (Lane l = lane; l != null && seen.Add(l); l = l.Next) points.AddRange(l.Points);
            return points;
        }
    }
}
