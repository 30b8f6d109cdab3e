// Stand-in for the host game's road graph connections and vehicle connectivity bookkeeping (namespaces Mafi.Core.Roads, Mafi.Core.PathFinding).
using System;
using System.Runtime.CompilerServices;
using Mafi.Collections;
using Mafi.Core.Entities;

namespace Mafi.Core.Roads
{
    [Flags]
    public enum RoadLaneType : byte { None = 0, Lane0 = 1, Lane1 = 2, Lane2 = 4, Lane3 = 8, Lane4 = 16, Lane5 = 32, Lane6 = 64, Lane7 = 128 }

    public enum RoadConnectionDirection { Both, Forward, Backward }

    /// <summary>A link between a road graph node and a terrain tile.</summary>
    public readonly partial struct GraphTerrainConnection
    {
        public readonly int RoadNodeId;
        public readonly Tile2i TerrainTile;
        public readonly RoadLaneType RoadLaneType;
        public readonly bool IsFromTerrainToRoad;
        public readonly RoadConnectionDirection? Direction;
        public readonly IEntity Entity;

        public GraphTerrainConnection(int roadNodeId, Tile2i terrainTile, RoadLaneType roadLaneType, bool isFromTerrainToRoad,
            RoadConnectionDirection? direction, IEntity entity)
        {
            RoadNodeId = roadNodeId;
            TerrainTile = terrainTile;
            RoadLaneType = roadLaneType;
            IsFromTerrainToRoad = isFromTerrainToRoad;
            Direction = direction;
            Entity = entity;
        }
    }
}

namespace Mafi.Core.PathFinding
{
    /// <summary>Per-chunk pathability data, one entry per terrain chunk.</summary>
    public partial class ClearancePathabilityProvider
    {
        private object[] m_data;
        public ClearancePathabilityProvider(int chunksCount) { m_data = new object[chunksCount]; }
    }

    /// <summary>Tracks which terrain chunks need their connectivity recomputed, one bit per chunk and vehicle clearance type.</summary>
    public partial class VehiclesConnectivityManager
    {
        private int m_capabilityCount;
        private ClearancePathabilityProvider m_pathabilityProvider;
        private BitMap m_dirtyChunks;

        public VehiclesConnectivityManager(ClearancePathabilityProvider provider, int capabilityCount, int savedDirtyBits)
        {
            m_pathabilityProvider = provider;
            m_capabilityCount = capabilityCount;
            m_dirtyChunks = new BitMap(savedDirtyBits);
        }

        /// <summary>The size of the dirty-chunk map, which a save keeps.</summary>
        public int DirtyChunksCount => m_dirtyChunks.Size;

        /// <summary>The game's after-load step, once a save is loaded.</summary>
        public void OnGameLoaded() => initAfterLoad();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void initAfterLoad() { }
    }
}
