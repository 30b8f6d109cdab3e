// Stand-in for the host game's vehicle path-finding parameters and the road lanes its pathability provider learns of (Mafi.Core.PathFinding).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Roads;

namespace Mafi.Core.PathFinding
{
    /// <summary>How steep a slope a vehicle climbs.</summary>
    public enum SteepnessPathability : byte { FlatOnly, Slopes, Steep }

    /// <summary>How much free height a vehicle needs above the ground.</summary>
    public enum HeightClearancePathability : byte { Low, Normal, High }

    /// <summary>Whether a vehicle may drive into shallow ocean.</summary>
    public enum OceanPathability : byte { Land, ShallowWater }

    /// <summary>The pathability a vehicle asks for, packed: clearance tiles, steepness, height clearance, ocean.</summary>
    public readonly partial struct PathabilityQueryMask : IEquatable<PathabilityQueryMask>
    {
        public readonly uint Bits;
        public PathabilityQueryMask(uint bits) { Bits = bits; }
        public int MinClearanceTiles => (int)(Bits & 0xFF);
        public SteepnessPathability Steepness => (SteepnessPathability)((Bits >> 8) & 0xFF);
        public HeightClearancePathability HeightClearance => (HeightClearancePathability)((Bits >> 16) & 0xFF);
        public OceanPathability Ocean => (OceanPathability)((Bits >> 24) & 0xFF);
        public bool Equals(PathabilityQueryMask other) => Bits == other.Bits;
        public override bool Equals(object obj) => obj is PathabilityQueryMask m && Equals(m);
        public override int GetHashCode() => (int)Bits;
    }

    /// <summary>What a driving vehicle needs of the ground and of road lanes to pass.</summary>
    public partial struct VehiclePathFindingParams
    {
        /// <summary>The road lanes the vehicle may drive on, one bit per <see cref="RoadLaneType"/> lane.</summary>
        public byte RoadLaneTypeMask;
        public RelTile1f MinSizeClearance;
        public SteepnessPathability SteepnessPathability;
        public HeightClearancePathability HeightClearancePathability;
        public OceanPathability OceanPathability;

        public VehiclePathFindingParams(byte roadLaneTypeMask, RelTile1f minSizeClearance, SteepnessPathability steepnessPathability,
            HeightClearancePathability heightClearancePathability, OceanPathability oceanPathability)
        {
            RoadLaneTypeMask = roadLaneTypeMask;
            MinSizeClearance = minSizeClearance;
            SteepnessPathability = steepnessPathability;
            HeightClearancePathability = heightClearancePathability;
            OceanPathability = oceanPathability;
            PathabilityQueryMask = ClearancePathabilityProvider.CreatePathabilityQueryMask(minSizeClearance, steepnessPathability,
                heightClearancePathability, oceanPathability);
        }

        /// <summary>Built from the four pathability fields when the params are made.</summary>
        public PathabilityQueryMask PathabilityQueryMask { get; private set; }

        public bool CanUseLanes(RoadLaneType lanes) => (RoadLaneTypeMask & (byte)lanes) != 0;
    }

    public partial class ClearancePathabilityProvider
    {
        private readonly Dictionary<Tile2i, RoadLaneType> m_roadLanesAtTile = new Dictionary<Tile2i, RoadLaneType>();

        /// <summary>Learns of every road-to-terrain connection through the road graph's event.</summary>
        public ClearancePathabilityProvider(int chunksCount, IEvent<GraphTerrainConnection> roadConnectionAddedEvent) : this(chunksCount)
        {
            roadConnectionAddedEvent.AddNonSaveable(this, roadConnectionAdded);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void roadConnectionAdded(GraphTerrainConnection conn)
        {
            m_roadLanesAtTile.TryGetValue(conn.TerrainTile, out RoadLaneType lanes);
            m_roadLanesAtTile[conn.TerrainTile] = lanes | conn.RoadLaneType;
        }

        /// <summary>The lanes of all road connections that reach the given terrain tile.</summary>
        public RoadLaneType GetRoadLanesAt(Tile2i tile) => m_roadLanesAtTile.TryGetValue(tile, out RoadLaneType lanes) ? lanes : RoadLaneType.None;

        public static PathabilityQueryMask CreatePathabilityQueryMask(RelTile1f minSizeClearance, SteepnessPathability steepness,
            HeightClearancePathability heightClearance, OceanPathability ocean)
        {
            uint tiles = (uint)Math.Clamp(minSizeClearance.Value.ToIntCeiled(), 0, 255);
            return new PathabilityQueryMask(tiles | (uint)steepness << 8 | (uint)heightClearance << 16 | (uint)ocean << 24);
        }
    }
}

namespace Mafi.Core.Entities.Dynamic
{
    using Mafi.Core.PathFinding;

    public partial class DrivingEntityProto
    {
        /// <summary>Set by the proto's constructor.</summary>
        public VehiclePathFindingParams PathFindingParams;
    }
}
