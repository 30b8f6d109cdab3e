/*
 * Computes tile footprints of static entities and finds the entrance closest to a hub within a
 * small Chebyshev distance. BuildFor turns an entity's relative occupied tiles into absolute flat
 * pairs, and Build adds the bounding box. HubFootprintCache memoizes those footprints per entity
 * id. Distance compares two footprints, using the boxes to cut off far pairs before an all-pairs
 * tile scan. FindNearestEntrance runs Distance over a list and keeps the closest entrance within
 * MAX_GAP_TO_ENTRANCE.
 */
using System;
using System.Collections.Generic;
using Mafi;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;

namespace GameplayPP
{
    /// <summary>
    /// Occupied tiles of an entity as flat (x, y) pairs, with their bounding box.
    /// </summary>
    internal sealed class HubFootprint
    {
        /// <summary>
        /// Laid out as x0, y0, x1, y1, ..., so the length is twice the tile count.
        /// </summary>
        public int[] Tiles;
        public int MinX;
        public int MinY;
        public int MaxX;
        public int MaxY;
    }

    /// <summary>
    /// Footprints keyed by entity id, built on first request.
    /// </summary>
    internal sealed class HubFootprintCache
    {
        private readonly Dictionary<int, HubFootprint> m_map = new Dictionary<int, HubFootprint>();

        public HubFootprint Get(IStaticEntity entity)
        {
            if (entity == null)
                return null;

            int id = entity.Id.Value;
            HubFootprint footprint;
            // A cached null is returned here as well, so an entity whose footprint failed to build
            // is not retried until Forget or Clear drops its entry.
            if (m_map.TryGetValue(id, out footprint))
                return footprint;

            HubFootprint built = BridgeHubGeometry.BuildFor(entity);
            m_map[id] = built;
            return built;
        }

        /// <summary>
        /// Get never rebuilds an existing entry, so removing it here (or Clear) is the only way to
        /// make the next Get recompute from the entity's current tiles.
        /// </summary>
        public void Forget(int entityId)
        {
            m_map.Remove(entityId);
        }

        public void Clear()
        {
            m_map.Clear();
        }
    }

    internal static class BridgeHubGeometry
    {
        public const int MAX_GAP_TO_ENTRANCE = 3;

        public static HubFootprint Build(int[] tiles)
        {
            // Fewer than two values cannot form a pair; the loop reads tiles[i + 1], so an even
            // length is expected, which BuildFor always supplies.
            if (tiles == null || tiles.Length < 2)
                return null;

            // Bounds start at the opposite extremes so the first pair overwrites all four.
            HubFootprint footprint = new HubFootprint
            {
                Tiles = tiles,
                MinX = int.MaxValue,
                MinY = int.MaxValue,
                MaxX = int.MinValue,
                MaxY = int.MinValue
            };

            for (int i = 0; i < tiles.Length; i += 2)
            {
                int x = tiles[i];
                int y = tiles[i + 1];
                if (x < footprint.MinX) footprint.MinX = x;
                if (x > footprint.MaxX) footprint.MaxX = x;
                if (y < footprint.MinY) footprint.MinY = y;
                if (y > footprint.MaxY) footprint.MaxY = y;
            }

            return footprint;
        }

        public static HubFootprint BuildFor(IStaticEntity entity)
        {
            if (entity == null)
                return null;

            try
            {
                ImmutableArray<OccupiedTileRelative> occupied = entity.OccupiedTiles;
                // Occupied tiles are relative to the center tile; center (10, 20) with relative
                // (-1, 2) gives absolute (9, 22). An entity with no occupied tiles yields an empty
                // array and Build returns null.
                int centerX = entity.CenterTile.X;
                int centerY = entity.CenterTile.Y;
                int[] tiles = new int[occupied.Length * 2];
                for (int i = 0; i < occupied.Length; i++)
                {
                    RelTile2i rel = occupied[i].RelCoord;
                    tiles[i * 2] = centerX + rel.X;
                    tiles[i * 2 + 1] = centerY + rel.Y;
                }
                return Build(tiles);
            }
            catch (Exception)
            {
                // Any failure reading the entity yields null, which Distance treats as
                // int.MaxValue, i.e. never within range.
                return null;
            }
        }

        /// <summary>
        /// Smallest Chebyshev tile distance between two footprints. When the bounding
        /// boxes are already farther apart than MAX_GAP_TO_ENTRANCE, the box gap is
        /// returned without checking individual tiles.
        /// </summary>
        public static int Distance(HubFootprint a, HubFootprint b)
        {
            if (a == null || b == null)
                return int.MaxValue;

            // The larger per-axis box gap never exceeds the true tile distance, so once it passes
            // MAX_GAP_TO_ENTRANCE no tile pair can be in range. Example: a spans x 0..2 and b
            // spans x 7..9, giving gap 5 > 3, returned at once.
            int gap = AxisGap(a.MinX, a.MaxX, b.MinX, b.MaxX);
            int gapY = AxisGap(a.MinY, a.MaxY, b.MinY, b.MaxY);
            if (gapY > gap)
                gap = gapY;
            if (gap > MAX_GAP_TO_ENTRANCE)
                return gap;

            // All-pairs scan whose cost is the product of the two tile counts; a shared tile ends
            // it early with 0.
            int best = int.MaxValue;
            for (int i = 0; i < a.Tiles.Length; i += 2)
            {
                int ax = a.Tiles[i];
                int ay = a.Tiles[i + 1];
                for (int j = 0; j < b.Tiles.Length; j += 2)
                {
                    int dx = Math.Abs(ax - b.Tiles[j]);
                    int dy = Math.Abs(ay - b.Tiles[j + 1]);
                    // Chebyshev distance: (0,0) to (2,3) is 3, and diagonal neighbours are at
                    // distance 1.
                    int d = dx > dy ? dx : dy;
                    if (d < best)
                    {
                        best = d;
                        if (best == 0)
                            return 0;
                    }
                }
            }

            return best;
        }

        public static IStaticEntity FindNearestEntrance(
            List<IStaticEntity> entrances,
            HubFootprint hub,
            HubFootprintCache cache,
            out int bestDistance)
        {
            bestDistance = int.MaxValue;
            IStaticEntity best = null;
            if (entrances == null || hub == null)
                return null;

            for (int i = 0; i < entrances.Count; i++)
            {
                IStaticEntity entrance = entrances[i];
                if (entrance == null || entrance.IsDestroyed)
                    continue;

                HubFootprint footprint = cache != null ? cache.Get(entrance) : BuildFor(entrance);
                int distance = Distance(hub, footprint);
                // Strict less-than keeps the earlier entrance on ties. Distance 0 cannot be
                // beaten, so the loop stops. When nothing qualifies, bestDistance stays
                // int.MaxValue and null is returned.
                if (distance <= MAX_GAP_TO_ENTRANCE && distance < bestDistance)
                {
                    bestDistance = distance;
                    best = entrance;
                    if (distance == 0)
                        break;
                }
            }

            return best;
        }

        /// <summary>
        /// Tile steps between two closed intervals, 0 when they touch or overlap; [0,2] and [3,5]
        /// give 1, matching adjacent tiles.
        /// </summary>
        private static int AxisGap(int minA, int maxA, int minB, int maxB)
        {
            if (maxA < minB)
                return minB - maxA;
            if (maxB < minA)
                return minA - maxB;
            return 0;
        }
    }
}
