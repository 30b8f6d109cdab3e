/*
 * Finds cable-stayed bridges among static entities, pairs their entrances, lays underground belts
 * and pipes beneath each bridge, and destroys them once the bridge is gone. TryAutoPlaceAtBridges
 * groups segments and entrances, queues entrance pairs and arms a five-tick countdown.
 * TickConveyorSpawn, called every tick, then builds four underground lanes per new pair, plus
 * short ground belts at the entrances. Transports are built by reflection from pivot paths, with
 * constructor arguments taken from the cache Initialize fills, the resolver, or an existing
 * transport. A key made of both entrance coordinates links the spawned set, per-bridge entity IDs
 * and ground heights that CleanupRemovedBridges relies on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Mafi;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Prototypes;
using Mafi.Unity;
using UnityEngine;

namespace GameplayPP
{
    /// <summary>
    /// One instance keeps every lookup below across scans and ticks. Initialize should run before
    /// spawning so that the resolver and dependency cache are set. With a null resolver, the
    /// reflective Resolve calls throw and each constructor dependency falls back to a field copied
    /// from an existing object.
    /// </summary>
    public class BridgeConveyorManager
    {
        private readonly IEntitiesManager _entitiesManager;
        private readonly ProtosDb _protosDb;
        /// <summary>
        /// Container whose generic parameterless Resolve is called through reflection to supply
        /// constructor dependencies; set by Initialize.
        /// </summary>
        private DependencyResolver _resolver;
        /// <summary>
        /// True while a countdown to the build pass in TickConveyorSpawn is running; a later scan
        /// does not restart a running countdown.
        /// </summary>
        private bool _conveyorSpawnPending;
        /// <summary>
        /// Ticks left before the pending pairs are built; set to 5 by TryAutoPlaceAtBridges and
        /// decremented once per TickConveyorSpawn call.
        /// </summary>
        private int _conveyorSpawnDelay;
        /// <summary>
        /// Keys of pairs already handled by a build pass, whether or not any transport was actually
        /// created. A key in this set stops later scans from queuing that pair again until
        /// CleanupRemovedBridges drops it.
        /// </summary>
        private HashSet<string> _spawnedBridgeKeys = new HashSet<string>();
        /// <summary>
        /// Per key, the entity IDs of transports spawned or adopted for that bridge; these are
        /// destroyed when the key is cleaned up.
        /// </summary>
        private Dictionary<string, List<int>> _bridgeSpawnedEntityIds = new Dictionary<string, List<int>>();
        /// <summary>
        /// Per key, the lower entrance height of the pair, refreshed on every scan. Cleanup reads
        /// it later to locate the bridge's transports by height band after the bridge itself is
        /// gone.
        /// </summary>
        private Dictionary<string, int> _bridgeGroundHeights = new Dictionary<string, int>();
        /// <summary>
        /// Keyed by the parameter type's short Name rather than its full name, matching how the
        /// spawn methods look entries up.
        /// </summary>
        private readonly Dictionary<string, object> _cachedCtorDeps = new Dictionary<string, object>();

        // Deferred bridge pairs: built during the bridge scan, consumed 5 ticks later
        private List<(Vector3 posA, Vector3 posB, int maxBridgeHeight, int groundHeight, int groupId)> _pendingBridgePairs =
            new List<(Vector3, Vector3, int, int, int)>();

        // Segment positions (separate from entrances) for height and direction calculation
        private List<(int x, int z, int y, string name, int entityId)> _bridgeSegmentData =
            new List<(int, int, int, string, int)>();

        // Entity ID → group for cross-bridge elimination
        private Dictionary<int, int> _entityIdToGroup = new Dictionary<int, int>();

        /// <summary>
        /// Only stores the two services; no scan or reflection lookup happens until Initialize and
        /// TryAutoPlaceAtBridges are called.
        /// </summary>
        public BridgeConveyorManager(IEntitiesManager entitiesManager, ProtosDb protosDb)
        {
            _entitiesManager = entitiesManager;
            _protosDb = protosDb;
        }

        /// <summary>
        /// Replaces the resolver and rebuilds the cache from scratch, so calling it again discards
        /// entries resolved from the previous container.
        /// </summary>
        public void Initialize(string savedDir, DependencyResolver resolver)
        {
            _resolver = resolver;
            _cachedCtorDeps.Clear();
            // Pre-resolve all constructor dependencies (same for every transport spawn)
            try
            {
                var transportType = typeof(Transport);
                var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;
                // Takes the first Transport constructor, public or not, that has a
                // TransportTrajectory parameter. Both spawn methods find their constructor with
                // the same test, so the cached type names line up with the parameters they fill.
                var ctor = Array.Find(transportType.GetConstructors(flags),
                    c => Array.Exists(c.GetParameters(), p => p.ParameterType.Name == "TransportTrajectory"));
                if (ctor != null)
                {
                    // These four are built per spawn inside the spawn methods, so they are kept
                    // out of the cache.
                    var skip = new HashSet<string> { "EntityId", "TransportTrajectory", "AssetValue", "EntityContext" };
                    // The Resolve overload with no parameters is the generic one;
                    // MakeGenericMethod binds it to each parameter type in turn.
                    var resolveMethod = _resolver.GetType().GetMethod("Resolve", Type.EmptyTypes);
                    foreach (var p in ctor.GetParameters())
                    {
                        if (skip.Contains(p.ParameterType.Name)) continue;
                        // A type the container cannot supply is simply left out of the cache. The
                        // spawn methods then try the resolver again and finally copy a matching
                        // field from an existing transport.
                        try
                        {
                            var generic = resolveMethod.MakeGenericMethod(p.ParameterType);
                            var dep = generic.Invoke(_resolver, null);
                            // A null result is not cached, so it does not hide the later
                            // fallbacks.
                            if (dep != null) _cachedCtorDeps[p.ParameterType.Name] = dep;
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the segment list and ID groups from scratch on every call, then recomputes
        /// entrance pairs. Only pairs whose key is not yet in the spawned set are queued for the
        /// next build pass, so repeated scans of an unchanged world queue nothing new.
        /// </summary>
        public void TryAutoPlaceAtBridges()
        {
            try
            {
                _bridgeSegmentData.Clear();
                _entityIdToGroup.Clear();

                var entrances = new List<(IStaticEntity entity, Vector3 pos, string name, int entityId, int laneIndex)>();
                var segmentIds = new List<int>();
                int placeholderCount = 0;
                foreach (var entity in _entitiesManager.GetAllEntitiesOfType<IStaticEntity>())
                {
                    // Bridge parts are recognised by their ToString text: anything containing
                    // CableStayed is a part, and a part whose text also holds Entrance is treated
                    // as an entrance.
                    string name = entity.ToString() ?? "";
                    if (name.Contains("CableStayed"))
                    {
                        placeholderCount++;
                        var pos = GetEntityPosition(entity);
                        int entityId = ParseEntityId(name);

                        // Entrance IDs go into segmentIds too, so entrances join the same ID
                        // groups that decide which bridge they belong to.
                        if (entityId >= 0) segmentIds.Add(entityId);

                        if (name.Contains("Entrance"))
                        {
                            int laneIndex = ParseLaneNumber(name);
                            // An entrance without a readable Lane number is dropped entirely and
                            // takes no part in pairing.
                            if (laneIndex >= 0)
                                entrances.Add((entity, pos, name, entityId, laneIndex));
                        }
                        else
                        {
                            // Positions are truncated to ints and stored as (x, game y, height),
                            // the order read by GetEntranceDirection and the profile builder.
                            _bridgeSegmentData.Add(((int)pos.x, (int)pos.z, (int)pos.y, name, entityId));
                        }
                    }
                }

                // Pass 1: group entity IDs by bridge (an ID gap of more than 5 starts a new group)
                var sortedIds = new List<int>(segmentIds);
                // Sorting lets the gap test compare neighbours. For example, IDs 10, 12, 15, 30
                // and 31 give groups 0, 0, 0, 1 and 1, because only the step from 15 to 30 exceeds
                // 5.
                sortedIds.Sort();
                int currentGroup = 0;
                for (int i = 0; i < sortedIds.Count; i++)
                {
                    if (i > 0 && sortedIds[i] - sortedIds[i - 1] > 5)
                        currentGroup++;
                    // A duplicated ID has a gap of 0, so it keeps the current group and simply
                    // rewrites the same entry.
                    _entityIdToGroup[sortedIds[i]] = currentGroup;
                }

                // Pass 1.5: merge entrances within 5 units into same bridge group
                var entranceGroups = new List<List<(IStaticEntity entity, Vector3 pos, string name, int entityId, int laneIndex)>>();
                foreach (var ent in entrances)
                {
                    bool found = false;
                    foreach (var grp in entranceGroups)
                    {
                        // Each entrance is compared only with the first member of each existing
                        // group, not with a running average. It joins the first group that lies
                        // within range.
                        var first = grp[0];
                        float dx = ent.pos.x - first.pos.x;
                        float dz = ent.pos.z - first.pos.z;
                        // An offset of (3, 4) gives 9 + 16 = 25, which is not below 25, so that
                        // entrance starts a new group.
                        if (dx * dx + dz * dz < 25f) // within 5 units
                        {
                            grp.Add(ent);
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        var grp = new List<(IStaticEntity entity, Vector3 pos, string name, int entityId, int laneIndex)> { ent };
                        entranceGroups.Add(grp);
                    }
                }

                // Replace entrances list with one representative per group (average position)
                var mergedEntrances = new List<(IStaticEntity entity, Vector3 pos, string name, int entityId)>();
                foreach (var grp in entranceGroups)
                {
                    // Every group is created with one member, so the averages below never divide
                    // by zero.
                    if (grp.Count == 0) continue;
                    float avgX = 0, avgY = 0, avgZ = 0;
                    // avgY accumulates game y (the vector's z) and avgZ accumulates height (the
                    // vector's y). Swapping them back in the constructor keeps the same (x,
                    // height, game y) layout that GetEntityPosition returns.
                    foreach (var g in grp) { avgX += g.pos.x; avgY += g.pos.z; avgZ += g.pos.y; }
                    avgX /= grp.Count; avgY /= grp.Count; avgZ /= grp.Count;
                    var avgPos = new Vector3(avgX, avgZ, avgY); // game coords: (x, z_height, y_game)
                    var first = grp[0];
                    // The representative keeps the first member's entity and ID, so the group
                    // lookup for a merged entrance uses that first member's ID.
                    mergedEntrances.Add((first.entity, avgPos, first.name, first.entityId));
                }

                // Now generate pairs from merged entrances
                _pendingBridgePairs.Clear();
                // Indexes of merged entrances already paired, so each entrance joins at most one
                // pair per scan.
                var processed = new HashSet<int>();
                var currentValidKeys = new HashSet<string>();

                for (int i = 0; i < mergedEntrances.Count; i++)
                {
                    if (processed.Contains(i)) continue;
                    // -1 marks an entrance whose ID was not parsed or grouped. Such an entrance
                    // never pairs, because of the groupI < 0 test below.
                    int groupI = _entityIdToGroup.ContainsKey(mergedEntrances[i].entityId) ? _entityIdToGroup[mergedEntrances[i].entityId] : -1;

                    for (int j = i + 1; j < mergedEntrances.Count; j++)
                    {
                        if (processed.Contains(j)) continue;
                        int groupJ = _entityIdToGroup.ContainsKey(mergedEntrances[j].entityId) ? _entityIdToGroup[mergedEntrances[j].entityId] : -1;
                        // Entrance i pairs with the first unprocessed j in the same ID group. Any
                        // further entrances of that group can only pair among themselves.
                        if (groupI < 0 || groupI != groupJ) continue;

                        var eA = mergedEntrances[i];
                        // The ends are ordered so the key does not depend on scan order: when the
                        // X gap is at least 10 the smaller x comes first, otherwise the smaller
                        // game y does. For A at (100, 50) and B at (103, 90), the X gap is 3, so
                        // ordering is by game y and A comes first.
                        var eB = mergedEntrances[j];
                        // Order by dominant axis: if X-distance dominant, order by X; else by Z
                        var entI = (System.Math.Abs(eA.pos.x - eB.pos.x) >= 10f)
                            ? (eA.pos.x < eB.pos.x ? eA : eB)
                            : (eA.pos.z < eB.pos.z ? eA : eB);
                        var entJ = (System.Math.Abs(eA.pos.x - eB.pos.x) >= 10f)
                            ? (eA.pos.x < eB.pos.x ? eB : eA)
                            : (eA.pos.z < eB.pos.z ? eB : eA);
                        // The key is the four truncated horizontal coordinates of the ordered
                        // ends, for example 100_50_103_90. TickConveyorSpawn rebuilds the same
                        // string from the stored positions.
                        string key = $"{(int)entI.pos.x}_{(int)entI.pos.z}_{(int)entJ.pos.x}_{(int)entJ.pos.z}";
                        // Every pair seen this scan, whether spawned or not, is marked valid so
                        // that cleanup keeps its transports.
                        currentValidKeys.Add(key);

                        // pos.y is height here, so the lower of the two entrance heights becomes
                        // ground level; the tunnels run 3 below it.
                        int groundH = Math.Min((int)eA.pos.y, (int)eB.pos.y);
                        _bridgeGroundHeights[key] = groundH;

                        // The pair is already built or adopted: both ends are marked used so
                        // neither pairs again this scan, but nothing is queued.
                        if (_spawnedBridgeKeys.Contains(key))
                        {
                            processed.Add(i); processed.Add(j);
                            break;
                        }

                        // Uses the tallest segment of the group, raised to ground + 5 when nothing
                        // stands above ground. For example, ground 10 with a tallest segment at 8
                        // stores 15.
                        int maxH = GetMaxHeightForGroup(groupI);
                        if (maxH <= groundH) maxH = groundH + 5;
                        _pendingBridgePairs.Add((entI.pos, entJ.pos, maxH, groundH, groupI));
                        processed.Add(i); processed.Add(j);
                        break;
                    }
                }

                // Runs before the early return, so a bridge that vanished entirely and left fewer
                // than two entrances still has its transports destroyed.
                CleanupRemovedBridges(currentValidKeys);

                // With fewer than two merged entrances no pair can exist, so no countdown is
                // armed.
                if (mergedEntrances.Count < 2) return;

                // An already running countdown is not restarted. Because _pendingBridgePairs was
                // just replaced, that countdown will build this latest list.
                if (_pendingBridgePairs.Count > 0 && !_conveyorSpawnPending)
                {
                    _conveyorSpawnPending = true;
                    _conveyorSpawnDelay = 5;
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads the integer between the first # and the next space, or the end of the text. For
        /// "Part #42 Lane1" it returns 42; text with no # or with non-digits there gives -1.
        /// </summary>
        private int ParseEntityId(string name)
        {
            int hash = name.IndexOf('#');
            if (hash < 0) return -1;
            int spaceAfter = name.IndexOf(' ', hash);
            if (spaceAfter < 0) spaceAfter = name.Length;
            if (int.TryParse(name.Substring(hash + 1, spaceAfter - hash - 1), out int id))
                return id;
            return -1;
        }

        /// <summary>
        /// Reads the digits right after the first Lane in the text. "Lane12x" gives 12, while Lane
        /// followed by a non-digit gives -1, as does a number too large for int.
        /// </summary>
        private int ParseLaneNumber(string name)
        {
            int laneStart = name.IndexOf("Lane");
            if (laneStart < 0) return -1;
            int numStart = laneStart + 4; // after "Lane"
            int numEnd = numStart;
            while (numEnd < name.Length && char.IsDigit(name[numEnd])) numEnd++;
            if (numEnd == numStart) return -1;
            if (int.TryParse(name.Substring(numStart, numEnd - numStart), out int num))
                return num;
            return -1;
        }

        /// <summary>
        /// Highest segment height in the group, starting from 0. A group with no segments, or with
        /// all its segments at or below 0, reports 0.
        /// </summary>
        private int GetMaxHeightForGroup(int groupId)
        {
            int maxH = 0;
            foreach (var (x, z, y, name, eid) in _bridgeSegmentData)
            {
                if (_entityIdToGroup.ContainsKey(eid) && _entityIdToGroup[eid] == groupId && y > maxH)
                    maxH = y;
            }
            return maxH;
        }

        /// <summary>Find which axis an entrance connects segments along. Returns direction pointing FROM entrance TOWARD the nearest segment.</summary>
        private (int dx, int dy) GetEntranceDirection(int eX, int eY)
        {
            // Searches every segment of every group by Manhattan distance and skips a segment on
            // the entrance tile itself (distance 0). If no segment is found, the starting (1, 0)
            // is returned.
            int bestDist = int.MaxValue;
            int bestDx = 1;
            int bestDy = 0;
            foreach (var (x, z, y, name, eid) in _bridgeSegmentData)
            {
                int d = System.Math.Abs(x - eX) + System.Math.Abs(z - eY);
                if (d > 0 && d < bestDist)
                {
                    bestDist = d;
                    bestDx = x - eX;
                    bestDy = z - eY;
                }
            }
            // The larger offset decides the axis, and ties go to X. A nearest segment at (+3, -3)
            // gives (1, 0); one at (-1, 4) gives (0, 1).
            if (System.Math.Abs(bestDx) >= System.Math.Abs(bestDy))
                return (bestDx > 0 ? 1 : -1, 0);
            return (0, bestDy > 0 ? 1 : -1);
        }

        /// <summary>Build height profile along the actual physical segment points</summary>
        private List<(int x, int y, int h)> BuildHeightProfileAlongBridge(
            int startX, int startY, int endX, int endY, int groundHeight, int groupId, int startDx, int startDy, int endDx, int endDy,
            int startPerpX, int startPerpY, int endPerpX, int endPerpY)
        {
            // Tunnel floor; every point between the two ground points is placed at this height.
            int underground = groundHeight - 3;

            var profile = new List<(int x, int y, int h)>();

            // Ground segment endpoints — 3 tiles from entrance, perpendicular lane adjacent
            int sStartX = startX + startDx * 3 + startPerpX;
            int sStartY = startY + startDy * 3 + startPerpY;
            int sStartAfterX = startX + startDx * 6 + startPerpX;
            int sStartAfterY = startY + startDy * 6 + startPerpY;
            int sEndBeforeX = endX + endDx * 3 + endPerpX;
            int sEndBeforeY = endY + endDy * 3 + endPerpY;
            int sEndX = endX + endDx * 6 + endPerpX;
            int sEndY = endY + endDy * 6 + endPerpY;

            // Shift real segment positions of this bridge onto the perpendicular lane

            // Sort segments into chain order (nearest-neighbor from start)
            var remaining = new List<(int x, int y)>();
            foreach (var (x, z, y, name, eid) in _bridgeSegmentData)
            {
                int gId;
                // With groupId below 0 every segment is used; otherwise a segment is kept when it
                // has no group entry or matches the group. All kept points are shifted by the
                // start's perpendicular offset, not the end's.
                if (groupId < 0 || !_entityIdToGroup.TryGetValue(eid, out gId) || gId == groupId)
                    remaining.Add((x + startPerpX, z + startPerpY));
            }
            var sorted = new List<(int, int)>();
            int tx = sStartAfterX, ty = sStartAfterY;
            // Greedy nearest-neighbour ordering from the start tunnel mouth: each step takes the
            // closest remaining point by Manhattan distance, with ties going to the earlier entry.
            // The work grows with the square of the segment count.
            while (remaining.Count > 0)
            {
                int best = 0;
                int bestD = int.MaxValue;
                for (int i = 0; i < remaining.Count; i++)
                {
                    int d = Math.Abs(remaining[i].x - tx) + Math.Abs(remaining[i].y - ty);
                    if (d < bestD) { bestD = d; best = i; }
                }
                sorted.Add(remaining[best]);
                tx = remaining[best].x;
                ty = remaining[best].y;
                remaining.RemoveAt(best);
            }

            // Pick intermediate points spread evenly along sorted chain
            int stride = Math.Max(1, sorted.Count / 15);
            var intermediates = new List<(int, int)>();
            for (int k = 1; k <= stride; k++)
            {
                int idx = (sorted.Count * k) / (stride + 1);
                if (idx >= 0 && idx < sorted.Count) intermediates.Add(sorted[idx]);
            }

            // Filter out nearly-collinear intermediates (cross product ~0 = skip)
            var filtered = new List<(int, int)>();
            for (int i = 0; i < intermediates.Count; i++)
            {
                // Each point is tested against the line between its raw neighbours, with the
                // tunnel mouths standing in at both ends, not against the already filtered list.
                int aX = i == 0 ? sStartAfterX : intermediates[i - 1].Item1;
                int aY = i == 0 ? sStartAfterY : intermediates[i - 1].Item2;
                int bX = i == intermediates.Count - 1 ? sEndX : intermediates[i + 1].Item1;
                int bY = i == intermediates.Count - 1 ? sEndY : intermediates[i + 1].Item2;
                int cX = intermediates[i].Item1;
                int cY = intermediates[i].Item2;
                long abX = bX - aX, abY = bY - aY;
                long lenSq = abX * abX + abY * abY;
                long dist;
                // When both neighbours coincide there is no line, so the plain squared distance to
                // that point is used and nothing is divided by zero.
                if (lenSq == 0)
                {
                    long dx = cX - aX, dy = cY - aY;
                    dist = dx * dx + dy * dy;
                }
                else
                {
                    long cross = (cX - aX) * abY - (cY - aY) * abX;
                    // cross² / lenSq is the squared distance from the line, floored. With a = (0,
                    // 0) and b = (10, 0), the point c = (5, 1) gives 100 / 100 = 1 and is dropped,
                    // while c = (5, 3) gives 900 / 100 = 9 and is kept. A point therefore needs to
                    // lie about 2 tiles off the line.
                    dist = (cross * cross) / lenSq;
                }
                if (dist >= 4) filtered.Add(intermediates[i]);
            }

            // Path: start → start_ah → [successive intermediates] → end_bh → end_h
            // Each intermediate snapped to manhattan corner (dominant axis)
            // Safety: skip any point that would create a 180° backtrack
            profile.Add((sStartX, sStartY, groundHeight));
            profile.Add((sStartAfterX, sStartAfterY, underground));

            // The starting heading equals the start's stub direction, since both start points
            // carry the same perpendicular shift.
            int lastDx = Math.Sign(sStartAfterX - sStartX);
            int lastDy = Math.Sign(sStartAfterY - sStartY);
            int prevX = sStartAfterX, prevY = sStartAfterY;

            // Helper: append a point with corner + backtrack check
            void AppendTo(int targetX, int targetY)
            {
                // Adds rectilinear legs to a target while tracking the last heading and the last
                // point. Both are updated only when something is appended.
                int dx = targetX - prevX;
                int dy = targetY - prevY;
                if (dx == 0 && dy == 0) return; // identical, skip

                int sdx = Math.Sign(dx), sdy = Math.Sign(dy);

                if (dx != 0 && dy != 0)
                {
                    // Both axes differ — corner it
                    bool doX;
                    // Keep the current heading if the target lies ahead on that axis; take the
                    // other axis first if continuing would reverse; otherwise lead with the larger
                    // offset. Heading +X toward an offset of (+5, -3) moves X first to (target X,
                    // prev Y), then Y, leaving the heading at (0, -1).
                    if (lastDx != 0 && sdx == lastDx) doX = true;
                    else if (lastDy != 0 && sdy == lastDy) doX = false;
                    else if (lastDx != 0 && sdx == -lastDx) doX = false;
                    else if (lastDy != 0 && sdy == -lastDy) doX = true;
                    else doX = Math.Abs(dx) >= Math.Abs(dy);

                    if (doX)
                    {
                        profile.Add((targetX, prevY, underground));
                        profile.Add((targetX, targetY, underground));
                        lastDx = 0; lastDy = sdy;
                    }
                    else
                    {
                        profile.Add((prevX, targetY, underground));
                        profile.Add((targetX, targetY, underground));
                        lastDx = sdx; lastDy = 0;
                    }
                }
                else
                {
                    // Only one axis differs — just append directly
                    // BUT skip if this would be a 180° backtrack on the same axis
                    if ((sdx != 0 && lastDx == -sdx) || (sdy != 0 && lastDy == -sdy))
                        return; // skip backtrack point
                    profile.Add((targetX, targetY, underground));
                    lastDx = sdx; lastDy = sdy;
                }
                prevX = targetX; prevY = targetY;
            }

            // Walk each filtered intermediate (autopath cannot be 180° backtrack)
            foreach (var pt in filtered) AppendTo(pt.Item1, pt.Item2);

            // Walk to the end's underground point from last intermediate
            AppendTo(sEndX, sEndY);

            // The path closes at ground level 3 tiles from the end entrance, after the 6-tile
            // tunnel mouth, so the last leg rises back toward the entrance.
            profile.Add((sEndBeforeX, sEndBeforeY, groundHeight));

            // Remove consecutive duplicate *positions* only, allowing different heights
            // (so leg points survive even though they blend at the positional center with
            // adjacent corner points — the path builder reads h per point in this exact order)
            var final = new List<(int x, int y, int h)>();
            foreach (var pt in profile)
            {
                if (final.Count == 0 || final[final.Count - 1].x != pt.x || final[final.Count - 1].y != pt.y || final[final.Count - 1].h != pt.h)
                    final.Add(pt);
            }

            return final;
        }

        /// <summary>Build a simple height profile between two entrances. Returns (x, y, height) tuples.</summary>
        private List<(int x, int y, int height)> BuildHeightProfile(
            int startX, int startY, int endX, int endY, int groundHeight,
            int startOffX, int startOffY, int endOffX, int endOffY,
            int startDx = 0, int startDy = 0, int endDx = 0, int endDy = 0)
        {
            int underground = groundHeight - 3; // tunnel floor at ground-3
            var profile = new List<(int x, int y, int height)>();

            int bStartX = startX + startOffX; // ground entrance position
            int bStartY = startY + startOffY;
            int bEndX = endX + endOffX;
            int bEndY = endY + endOffY;

            // A non-zero direction marks an end as a stub whose points are stepped along that
            // direction. With all-zero directions both ends count as in-line, and the path follows
            // the straight line between them.
            bool startIsStub = (startDx != 0 || startDy != 0);
            bool endIsStub = (endDx != 0 || endDy != 0);

            if (startIsStub && endIsStub)
            {
                // Both STUBS: path goes from start_adv (3 tiles along stub) to end_adv (3 tiles along stub)
                int tunnelStartX = bStartX + startDx * 6; // 6 tiles along stub
                int tunnelStartY = bStartY + startDy * 6;
                int tunnelEndX = bEndX + endDx * 6;
                int tunnelEndY = bEndY + endDy * 6;

                profile.Add((bStartX + startDx * 3, bStartY + startDy * 3, groundHeight)); // start_adv (ground, for alignment)
                profile.Add((tunnelStartX, tunnelStartY, underground)); // start_adv2 (tunnel entrance)
                // Two-leg underground path for rectilinear:
                // Leg 1: align tunnelStartY. Leg 2: walk along tunnelEndX
                if (tunnelStartX != tunnelEndX && tunnelStartY != tunnelEndY)
                {
                    if (Math.Abs(tunnelEndX - tunnelStartX) >= Math.Abs(tunnelEndY - tunnelStartY))
                        profile.Add((tunnelEndX, tunnelStartY, underground)); // corner: go X first, then Y
                    else
                        profile.Add((tunnelStartX, tunnelEndY, underground)); // corner: go Y first, then X
                }
                profile.Add((tunnelEndX, tunnelEndY, underground)); // end_adv2 (tunnel exit)
                profile.Add((bEndX + endDx * 3, bEndY + endDy * 3, groundHeight)); // end_adv (ground)
            }
            else
            {
                // At least one entrance is in-line
                int dx = bEndX - bStartX;
                int dy = bEndY - bStartY;

                // Worked example: start (0, 0) and end (20, 4) with zero offsets give (3, 0) at
                // ground and (6, 0) in the tunnel. The jog at midX 10 adds (10, 0) and (10, 4),
                // then the path ends with (14, 4) in the tunnel and (17, 4) at ground.
                if (Math.Abs(dx) >= Math.Abs(dy))
                {
                    int xDir = dx > 0 ? 1 : -1;
                    profile.Add((bStartX + 3 * xDir, bStartY, groundHeight));
                    profile.Add((bStartX + 6 * xDir, bStartY, underground));
                    if (bStartY != bEndY)
                    {
                        int midX = (bStartX + bEndX) / 2;
                        profile.Add((midX, bStartY, underground));
                        profile.Add((midX, bEndY, underground));
                    }
                    profile.Add((bEndX - 6 * xDir, bEndY, underground));
                    profile.Add((bEndX - 3 * xDir, bEndY, groundHeight));
                }
                else
                {
                    int yDir = dy > 0 ? 1 : -1;
                    profile.Add((bStartX, bStartY + 3 * yDir, groundHeight));
                    profile.Add((bStartX, bStartY + 6 * yDir, underground));
                    if (bStartX != bEndX)
                    {
                        int midY = (bStartY + bEndY) / 2;
                        profile.Add((bStartX, midY, underground));
                        profile.Add((bEndX, midY, underground));
                    }
                    profile.Add((bEndX, bEndY - 6 * yDir, underground));
                    profile.Add((bEndX, bEndY - 3 * yDir, groundHeight));
                }
            }

            return profile;
        }

        /// <summary>
        /// Builds one underground lane along the bridge. The start and end offsets act as the
        /// perpendicular lane shift inside BuildHeightProfileAlongBridge, and the direction
        /// arguments as the stub directions. An absent reflection member, a rejected trajectory or
        /// a null constructor argument ends the call without spawning.
        /// </summary>
        private void TrySpawnBridgeConveyor(int startX, int startY, int endX, int endY, int groundHeight,
            int startOffX, int startOffY, int endOffX, int endOffY,
            int startDx = 0, int startDy = 0, int endDx = 0, int endDy = 0, int groupId = -1,
            bool isPipe = false, int constructionState = 0)
        {
            try
            {
                TransportProto transportProto;
                // Pipes use PipeT3. Belts use BridgeBeltData.Proto when it is set, otherwise the
                // LooseMaterialConveyorT3 proto; GetOrThrow failing ends the call in the catch.
                if (isPipe)
                    transportProto = _protosDb.GetOrThrow<TransportProto>(new StaticEntityProto.ID("PipeT3"));
                else
                    transportProto = BridgeBeltData.Proto
                        ?? _protosDb.GetOrThrow<TransportProto>(new StaticEntityProto.ID("LooseMaterialConveyorT3"));

                var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;
                var transportType = typeof(Transport);

                // Find existing transport for dependency template
                var template = _entitiesManager.GetAllEntitiesOfType<Transport>().FirstOrDefault();

                // Find Transport constructor with TransportTrajectory first param
                var transportCtor = Array.Find(transportType.GetConstructors(flags),
                    c => Array.Exists(c.GetParameters(), p => p.ParameterType.Name == "TransportTrajectory"));

                if (transportCtor == null) return;

                // Find TransportTrajectory.TryCreateFromPivots static method
                var trajParam = Array.Find(transportCtor.GetParameters(), p => p.ParameterType.Name == "TransportTrajectory");
                var tryMethod = trajParam.ParameterType.GetMethod("TryCreateFromPivots",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                if (tryMethod == null) return;

                // Find Tile3f type from TryCreateFromPivots 2nd param (ImmutableArray<Tile3f>)
                var arrayType = tryMethod.GetParameters()[1].ParameterType;
                var tileType = arrayType.IsGenericType ? arrayType.GetGenericArguments()[0] : null;
                if (tileType == null) return;

                // Tiles are built from (x, y, height), matching the tuple order of the profile.
                var tileCtor = tileType.GetConstructor(new[] { typeof(int), typeof(int), typeof(int) });
                if (tileCtor == null) return;

                // Build height profile and convert to Tile3f instances
                var profile = BuildHeightProfileAlongBridge(startX, startY, endX, endY, groundHeight, groupId,
                    startDx, startDy, endDx, endDy, startOffX, startOffY, endOffX, endOffY);
                var tile3fList = new List<object>();
                foreach (var pt in profile)
                    tile3fList.Add(tileCtor.Invoke(new object[] { pt.x, pt.y, pt.h }));

                if (tile3fList.Count < 2) return;

                // Create ImmutableArray<Tile3f> via ImmutableArray.Create generic
                var createMethod = typeof(Mafi.Collections.ImmutableCollections.ImmutableArray)
                    .GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                    .FirstOrDefault(m => m.Name == "Create" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.IsArray);
                // Create is the one-parameter overload that takes an array, closed over the tile
                // type. The untyped array is filled slot by slot because its element type is only
                // known at run time.
                if (createMethod == null) return;
                var genericCreate = createMethod.MakeGenericMethod(tileType);
                var arrayInstance = Array.CreateInstance(tileType, tile3fList.Count);
                for (int i = 0; i < tile3fList.Count; i++) arrayInstance.SetValue(tile3fList[i], i);
                var immutableArray = genericCreate.Invoke(null, new[] { arrayInstance });

                // Call TryCreateFromPivots; the trajectory comes back in args[4]
                var args = new object[] { transportProto, immutableArray, null, null, null, null, true, true };
                // Reflection copies out-parameter values back into the args array, which is why
                // the array is kept and read after Invoke. A false result leaves nothing spawned.
                bool success = (bool)tryMethod.Invoke(null, args);
                if (!success) return;
                var trajectory = args[4];

                // Find Transport constructor again for finding correct ctor
                var ctor = Array.Find(transportType.GetConstructors(flags),
                    c => Array.Exists(c.GetParameters(), p => p.ParameterType.Name == "TransportTrajectory"))
                    ?? transportCtor;

                if (ctor == null) return;
                var ctorParams = ctor.GetParameters();
                var invArgs = new object[ctorParams.Length];
                int maxId = 0;
                foreach (var e in _entitiesManager.GetAllEntitiesOfType<IEntity>())
                    if (e.Id.Value > maxId) maxId = e.Id.Value;
                // The new ID is 200 above the largest current entity ID, found by scanning all
                // entities on every spawn; for example, a maximum of 5000 gives 5200.
                int fakeId = maxId + 200;

                // Each argument is chosen by its parameter type's short name, in constructor
                // order.
                for (int i = 0; i < ctorParams.Length; i++)
                {
                    var pInfo = ctorParams[i];
                    if (pInfo.ParameterType.Name == "EntityId") invArgs[i] = new Mafi.Core.EntityId(fakeId);
                    else if (pInfo.ParameterType.Name == "TransportTrajectory") invArgs[i] = trajectory;
                    else if (pInfo.ParameterType.Name == "EntityContext")
                    {
                        // EntityContext comes from the resolver. Only if that call throws is it
                        // read from the first field of that type on an existing Machine; it stays
                        // null when no machine exists or the resolver returns null.
                        try
                        {
                            var g = _resolver.GetType().GetMethod("Resolve", Type.EmptyTypes).MakeGenericMethod(pInfo.ParameterType);
                            invArgs[i] = g.Invoke(_resolver, null);
                        }
                        catch
                        {
                            var sample = GetAnyExistingMachine();
                            if (sample != null)
                            {
                                var field = FindFieldByType(typeof(Machine), "EntityContext", flags);
                                if (field == null) { var bt = typeof(Machine).BaseType; if (bt != null) field = FindFieldByType(bt, "EntityContext", flags); }
                                if (field == null) { var bbt = typeof(Machine).BaseType?.BaseType; if (bbt != null) field = FindFieldByType(bbt, "EntityContext", flags); }
                                invArgs[i] = field?.GetValue(sample);
                            }
                        }
                    }
                    else if (pInfo.ParameterType.Name == "AssetValue")
                    {
                        // Use the trajectory's AssetValue — set inside TryCreateFromPivots
                        var trajEntry = invArgs[Array.FindIndex(ctorParams, p => p.ParameterType.Name == "TransportTrajectory")];
                        // The trajectory is read back from invArgs, so its price is found only
                        // when the TransportTrajectory parameter comes before AssetValue.
                        // Otherwise that slot is still null and a default AssetValue is created.
                        if (trajEntry != null)
                        {
                            var valProp = trajEntry.GetType().GetProperty("Price", flags);
                            // Price is looked up on the runtime type of the trajectory; when it is
                            // absent, a default-constructed AssetValue is used.
                            invArgs[i] = valProp != null ? valProp.GetValue(trajEntry) : Activator.CreateInstance(pInfo.ParameterType);
                        }
                        else invArgs[i] = Activator.CreateInstance(pInfo.ParameterType);
                    }
                    else
                    {
                        // Use pre-resolved cached dependency
                        if (_cachedCtorDeps.TryGetValue(pInfo.ParameterType.Name, out var cached))
                        {
                            // Cached entries come first. The resolver is asked only for names
                            // Initialize could not cache, and if it throws, the first field of a
                            // matching type is copied from the template transport.
                            invArgs[i] = cached;
                        }
                        else
                        {
                            // Try resolving via IoC container
                            try
                            {
                                var method = _resolver.GetType().GetMethod("Resolve", Type.EmptyTypes);
                                var g = method.MakeGenericMethod(pInfo.ParameterType);
                                invArgs[i] = g.Invoke(_resolver, null);
                            }
                            catch
                            {
                                // Fallback: copy from template
                                if (template != null)
                                {
                                    var field = FindFieldByType(transportType, pInfo.ParameterType.Name, flags);
                                    if (field != null) invArgs[i] = field.GetValue(template);
                                }
                            }
                        }
                    }
                }

                // All args must be non-null before invoking the constructor
                for (int i = 0; i < invArgs.Length; i++) if (invArgs[i] == null) return;

                // The constructor runs only when every argument is non-null. The new object is not
                // registered anywhere until AddEntityNoChecks below.
                var spawnedObj = ctor.Invoke(invArgs);
                var spawnedTransport = spawnedObj as Transport;

                // Set construction state field
                var constructionStateField = typeof(StaticEntity).GetField("m_constructionState", flags);
                if (constructionStateField != null)
                {
                    // The caller's integer is mapped onto the field's enum type and written before
                    // the add; 0 is that enum's zero value.
                    var stateValue = Enum.ToObject(constructionStateField.FieldType, constructionState);
                    constructionStateField.SetValue(spawnedObj, stateValue);
                }

                // AddEntityNoChecks is AddEntityNoChecks(Entity, EntityAddReason) private method
                var addMethod = _entitiesManager.GetType().GetMethod("AddEntityNoChecks", flags);
                if (addMethod == null) return;
                // The add-reason enum is looked up by full name in the assembly that defines
                // IEntity, and its zero value is passed.
                var reasonType = typeof(IEntity).Assembly.GetType("Mafi.Core.Entities.EntityAddReason");
                addMethod.Invoke(_entitiesManager, new object[] { spawnedObj, Enum.ToObject(reasonType, 0) });

                // Apply the construction state via SetConstructionState if available
                var setCs = spawnedTransport.GetType().GetMethod("SetConstructionState", flags);
                // When the transport type has SetConstructionState, it is applied after the add
                // with the same integer, so the state is set both before and after registration.
                if (setCs != null)
                {
                    var pType = setCs.GetParameters()[0].ParameterType;
                    setCs.Invoke(spawnedTransport, new object[] { Enum.ToObject(pType, constructionState) });
                }
            }
            catch { }
        }

        /// <summary>Spawn a simple 2-pivot ground belt (or pipe) at y=height between two coordinates</summary>
        private void SpawnSimpleBelt(int x1, int y1, int x2, int y2, int height, bool isPipe = false)
        {
            // Follows the same reflection steps as TrySpawnBridgeConveyor, but with a fixed
            // two-pivot path and construction state 0. It has no EntityContext branch, so that
            // argument can only come from the cache, the resolver or the template.
            try
            {
                TransportProto transportProto;
                if (isPipe)
                    transportProto = _protosDb.GetOrThrow<TransportProto>(new StaticEntityProto.ID("PipeT3"));
                else
                    transportProto = BridgeBeltData.Proto
                        ?? _protosDb.GetOrThrow<TransportProto>(new StaticEntityProto.ID("LooseMaterialConveyorT3"));

                var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;
                var transportType = typeof(Transport);

                // Find constructor
                var template = _entitiesManager.GetAllEntitiesOfType<Transport>().FirstOrDefault();
                var ctor = Array.Find(transportType.GetConstructors(flags),
                    c => Array.Exists(c.GetParameters(), p => p.ParameterType.Name == "TransportTrajectory"));
                if (ctor == null) return;

                // Find TryCreateFromPivots
                var trajParam = Array.Find(ctor.GetParameters(), p => p.ParameterType.Name == "TransportTrajectory");
                var tryMethod = trajParam.ParameterType.GetMethod("TryCreateFromPivots",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                if (tryMethod == null) return;

                // Tile type
                var arrayType = tryMethod.GetParameters()[1].ParameterType;
                var tileType = arrayType.IsGenericType ? arrayType.GetGenericArguments()[0] : null;
                if (tileType == null) return;
                var tileCtor = tileType.GetConstructor(new[] { typeof(int), typeof(int), typeof(int) });
                if (tileCtor == null) return;

                // Create pivots with height
                var tile3fList = new List<object>();
                // Both pivots share one height, so the belt is level.
                tile3fList.Add(tileCtor.Invoke(new object[] { x1, y1, height }));
                tile3fList.Add(tileCtor.Invoke(new object[] { x2, y2, height }));

                // Create ImmutableArray
                var createMethod = typeof(Mafi.Collections.ImmutableCollections.ImmutableArray)
                    .GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                    .FirstOrDefault(m => m.Name == "Create" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.IsArray);
                if (createMethod == null) return;
                var genericCreate = createMethod.MakeGenericMethod(tileType);
                var arrayInstance = Array.CreateInstance(tileType, 2);
                arrayInstance.SetValue(tile3fList[0], 0);
                arrayInstance.SetValue(tile3fList[1], 1);
                object immutableArray = genericCreate.Invoke(null, new[] { arrayInstance });

                var args = new object[] { transportProto, immutableArray, null, null, null, null, true, true };
                if (!(bool)tryMethod.Invoke(null, args)) return;
                object trajectory = args[4];

                var ctorParams = ctor.GetParameters();
                var invArgs = new object[ctorParams.Length];
                int maxId = 0;
                foreach (var e in _entitiesManager.GetAllEntitiesOfType<IEntity>())
                    if (e.Id.Value > maxId) maxId = e.Id.Value;

                for (int i = 0; i < ctorParams.Length; i++)
                {
                    var pInfo = ctorParams[i];
                    // The ID is again the maximum plus 200. Once the previous spawn has been
                    // added, consecutive spawns in one pass get IDs 200 apart.
                    if (pInfo.ParameterType.Name == "EntityId") invArgs[i] = new Mafi.Core.EntityId(maxId + 200);
                    else if (pInfo.ParameterType.Name == "TransportTrajectory") invArgs[i] = trajectory;
                    else if (pInfo.ParameterType.Name == "AssetValue")
                    {
                        var trajEntry = invArgs[Array.FindIndex(ctorParams, p => p.ParameterType.Name == "TransportTrajectory")];
                        // The ?. covers a trajectory slot that is still null, giving a default
                        // AssetValue. The same ordering rule for the trajectory parameter applies
                        // here.
                        var valProp = trajEntry?.GetType().GetProperty("Price", flags);
                        invArgs[i] = valProp != null ? valProp.GetValue(trajEntry) : Activator.CreateInstance(pInfo.ParameterType);
                    }
                    else
                    {
                        if (_cachedCtorDeps.TryGetValue(pInfo.ParameterType.Name, out var cached))
                        {
                            invArgs[i] = cached;
                        }
                        else
                        {
                            try { var rm = _resolver.GetType().GetMethod("Resolve", Type.EmptyTypes).MakeGenericMethod(pInfo.ParameterType); invArgs[i] = rm.Invoke(_resolver, null); }
                            catch { if (template != null) { var f = FindFieldByType(transportType, pInfo.ParameterType.Name, flags); if (f != null) invArgs[i] = f.GetValue(template); } }
                        }
                    }
                }
                for (int i = 0; i < invArgs.Length; i++) if (invArgs[i] == null) return;

                var spawnedObj = ctor.Invoke(invArgs);

                var csField = typeof(StaticEntity).GetField("m_constructionState", flags);
                // Always built in construction state 0, and with no SetConstructionState call
                // after the add.
                if (csField != null) csField.SetValue(spawnedObj, Enum.ToObject(csField.FieldType, 0));

                var addMethod = _entitiesManager.GetType().GetMethod("AddEntityNoChecks", flags);
                if (addMethod == null) return;
                var reasonType = typeof(IEntity).Assembly.GetType("Mafi.Core.Entities.EntityAddReason");
                addMethod.Invoke(_entitiesManager, new object[] { spawnedObj, Enum.ToObject(reasonType, 0) });
            }
            catch { }
        }

        private Machine GetAnyExistingMachine()
        {
            // Returns the first machine enumerated, or null when there are none; its only use is
            // as a source of an EntityContext field.
            foreach (var m in _entitiesManager.GetAllEntitiesOfType<Machine>()) return m;
            return null;
        }

        private System.Reflection.FieldInfo FindFieldByType(Type type, string typeName, System.Reflection.BindingFlags flags)
        {
            // Walks from the given type up through its base types and returns the first field, in
            // GetFields order, whose field type's short Name equals typeName, or null if none
            // matches. Without DeclaredOnly, inherited public and protected fields already match
            // at the derived level.
            Type current = type;
            while (current != null)
            {
                foreach (var f in current.GetFields(flags))
                    if (f.FieldType.Name == typeName) return f;
                current = current.BaseType;
            }
            return null;
        }

        private void CleanupRemovedBridges(HashSet<string> currentValidKeys)
        {
            // Every spawned key absent from this scan is destroyed, first through its tracked IDs
            // and then by sweeping this manager's transports left in the area, and the key is
            // forgotten.
            var toRemove = new List<string>();
            foreach (var key in _spawnedBridgeKeys)
                if (!currentValidKeys.Contains(key)) toRemove.Add(key);

            if (toRemove.Count == 0) return;

            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;

            // Find the destroy method - try multiple names
            System.Reflection.MethodInfo destroyMethod = null;
            // The first name the manager type declares is used. GetMethod by name alone throws
            // when that name has several overloads, and the caller's catch absorbs it.
            string[] methodNames = { "RemoveAndDestroyEntityNoChecks", "RemoveAndDestroyEntity", "RemoveEntity" };
            foreach (var name in methodNames)
            {
                destroyMethod = _entitiesManager.GetType().GetMethod(name, flags);
                if (destroyMethod != null) break;
            }

            // Without a destroy method the keys are still forgotten here, but their entries in
            // _bridgeSpawnedEntityIds stay.
            if (destroyMethod == null)
            {
                // If destroy method not found, just clear tracking dicts to prevent re-spawn
                foreach (var key in toRemove)
                {
                    _spawnedBridgeKeys.Remove(key);
                    _bridgeGroundHeights.Remove(key);
                }
                return;
            }

            var methodParams = destroyMethod.GetParameters();
            var destroyArgs = new object[methodParams.Length];
            // Slot 0 receives the entity on each call; every later parameter is filled once with
            // the zero value of its enum type. Enum.ToObject throws for a non-enum parameter,
            // which ends the calling scan in its catch.
            for (int i = 1; i < methodParams.Length; i++)
                destroyArgs[i] = Enum.ToObject(methodParams[i].ParameterType, 0);

            foreach (var key in toRemove)
            {
                _spawnedBridgeKeys.Remove(key);

                // Track which entity IDs we destroy to avoid duplicate destroys
                var destroyedIds = new HashSet<int>();

                // Destroy tracked transports for this bridge
                if (_bridgeSpawnedEntityIds.TryGetValue(key, out var entityIds))
                {
                    _bridgeSpawnedEntityIds.Remove(key);
                    foreach (var entityId in entityIds)
                    {
                        try
                        {
                            // Each ID is found by a linear scan of all transports. An ID that is
                            // no longer present is skipped, as is any destroy that throws.
                            var transport = _entitiesManager.GetAllEntitiesOfType<Transport>()
                                .FirstOrDefault(t => t.Id.Value == entityId);
                            if (transport == null) continue;
                            destroyArgs[0] = transport;
                            destroyMethod.Invoke(_entitiesManager, destroyArgs);
                            destroyedIds.Add(entityId);
                        }
                        catch { }
                    }
                }

                // Cleanup orphaned transports in the bridge area
                if (_bridgeGroundHeights.TryGetValue(key, out var groundHeight))
                {
                    _bridgeGroundHeights.Remove(key);
                    // Coordinates parse back from the key. A negative coordinate keeps its minus
                    // sign, which cannot be confused with the underscore separator.
                    var parts = key.Split('_');
                    if (parts.Length == 4 && int.TryParse(parts[0], out int x1) && int.TryParse(parts[1], out int z1) && int.TryParse(parts[2], out int x2) && int.TryParse(parts[3], out int z2))
                    {
                        var orphans = FindTransportsInBridgeArea(x1, z1, x2, z2, groundHeight);
                        foreach (var t in orphans)
                        {
                            if (destroyedIds.Contains(t.Id.Value)) continue;
                            try
                            {
                                destroyArgs[0] = t;
                                destroyMethod.Invoke(_entitiesManager, destroyArgs);
                            }
                            catch { }
                        }
                    }
                }
            }
        }

        /// <summary>True for a transport this manager lays: its hidden bridge belt, or one whose legs
        /// run at the tunnel floor, 3 below ground. A player's own belts and pipes are neither, so
        /// the two searches below never adopt or destroy them.</summary>
        private static bool IsBridgeTransport(Transport transport, int groundH)
        {
            // A transport with a null Prototype fails the ID comparison and falls through to the
            // pivot test.
            if (transport.Prototype?.Id.Value == BridgeBeltData.BridgeBeltId.Value) return true;
            foreach (var p in transport.Trajectory.Pivots)
                if (p.Z == groundH - 3) return true;
            return false;
        }

        /// <summary>Find this manager's transports with pivot(s) inside the bridge span from x1,z1 to x2,z2 (±margin, height from groundH-4 to groundH+1)</summary>
        private List<Transport> FindTransportsWithPivotInBridgeSpan(int x1, int z1, int x2, int z2, int groundH, int margin)
        {
            // Tests pivots, not the entity centre: X and Y are horizontal and Z is height. The box
            // is the span plus the margin, with heights from ground − 4 to ground + 1, which
            // covers the tunnel floor at ground − 3 and the level ground belts.
            int minX = Math.Min(x1, x2) - margin, maxX = Math.Max(x1, x2) + margin;
            int minZ = Math.Min(z1, z2) - margin, maxZ = Math.Max(z1, z2) + margin;
            int minGH = groundH - 4, maxGH = groundH + 1;

            var result = new List<Transport>();
            foreach (var transport in _entitiesManager.GetAllEntitiesOfType<Transport>())
            {
                try
                {
                    var traj = transport.Trajectory;
                    if (traj == null || !IsBridgeTransport(transport, groundH)) continue;
                    var pivots = traj.Pivots;
                    foreach (var p in pivots)
                    {
                        int px = p.X, py = p.Y, pz = p.Z;
                        // One pivot inside the box is enough, and the break keeps each transport
                        // in the result only once.
                        if (px >= minX && px <= maxX && py >= minZ && py <= maxZ && pz >= minGH && pz <= maxGH)
                        { result.Add(transport); break; }
                    }
                }
                catch { }
            }
            return result;
        }

        private List<Transport> FindTransportsInBridgeArea(int x1, int z1, int x2, int z2, int groundH, int margin = 14)
        {
            // Unlike the span search, this uses each transport's centre from GetEntityPosition,
            // whose y is height and z is game y. The default 14-tile margin reaches beyond the
            // stubs that extend 7 tiles outward and the pipe lanes shifted up to 7 tiles sideways.
            int minX = Math.Min(x1, x2) - margin, maxX = Math.Max(x1, x2) + margin;
            int minZ = Math.Min(z1, z2) - margin, maxZ = Math.Max(z1, z2) + margin;
            float minGH = groundH - 4, maxGH = groundH + 1;

            var result = new List<Transport>();
            foreach (var transport in _entitiesManager.GetAllEntitiesOfType<Transport>())
            {
                try
                {
                    if (!IsBridgeTransport(transport, groundH)) continue;
                    var pos = GetEntityPosition(transport);
                    if (pos.x >= minX && pos.x <= maxX && pos.z >= minZ && pos.z <= maxZ && pos.y >= minGH && pos.y <= maxGH)
                        result.Add(transport);
                }
                catch { }
            }
            return result;
        }

        /// <summary>Call this every tick; spawns the deferred bridge connector transports once the delay has elapsed.</summary>
        public void TickConveyorSpawn()
        {
            // Does nothing unless a scan has armed the countdown.
            if (!_conveyorSpawnPending) return;
            _conveyorSpawnDelay--;
            // With the delay set to 5, the build runs on the fifth call after the scan that armed
            // it.
            if (_conveyorSpawnDelay > 0) return;

            // The flag is cleared before building, so a later scan can arm a fresh countdown.
            _conveyorSpawnPending = false;
            foreach (var pair in _pendingBridgePairs)
            {
                string key = $"{(int)pair.posA.x}_{(int)pair.posA.z}_{(int)pair.posB.x}_{(int)pair.posB.z}";
                // The key is recorded before any spawn is tried, so a pair whose spawns all fail
                // is not retried while its bridge is still found.
                _spawnedBridgeKeys.Add(key);

                // Snapshot transport IDs before spawning; the diff gives the IDs of what was spawned
                var beforeIds = new HashSet<int>(_entitiesManager.GetAllEntitiesOfType<Transport>().Select(t => t.Id.Value));

                // Trajectory from pair.posA (profile index 0) to pair.posB (profile index size-1)
                int aX = (int)pair.posA.x;
                int aZ = (int)pair.posA.z;
                int bX = (int)pair.posB.x;
                int bZ = (int)pair.posB.z;
                int gh = pair.groundHeight;

                // Each end's direction points toward its nearest segment, so at the far end it
                // points back into the bridge.
                var dirA = GetEntranceDirection(aX, aZ);
                int dx1 = dirA.dx;
                int dz1 = dirA.dy;
                var dirB = GetEntranceDirection(bX, bZ);
                int dx2 = dirB.dx;
                int dz2 = dirB.dy;
                // The two ends rotate their directions in opposite senses so both perpendiculars
                // land on the same world side. For example, A's direction (1, 0) gives (0, −1),
                // and B's direction (−1, 0) gives (0, −1) as well.
                int perpDx = dz1, perpDz = -dx1;        // lane beside entrance A
                int perpDx2 = -dz2, perpDz2 = dx2;      // lane beside entrance B

                int groupId = pair.groupId;

                // Skip if old transports are still in the entrance span; just track them for cleanup
                int prevTransports = FindTransportsWithPivotInBridgeSpan(aX, aZ, bX, bZ, gh, 2).Count;
                if (prevTransports > 0)
                {
                    var snap = FindTransportsInBridgeArea(aX, aZ, bX, bZ, gh, 14);
                    _bridgeSpawnedEntityIds[key] = snap.Select(t => t.Id.Value).ToList();
                    continue;
                }

                // Ground lane 0: A → B, with ground belts at both entrances
                TrySpawnBridgeConveyor(aX, aZ, bX, bZ, gh,
                    0, 0, 0, 0, dx1, dz1, dx2, dz2, groupId, false, 0);
                // Each entrance stub is a level ground belt 9 tiles long. With aX at 100 and
                // direction (1, 0), the belt at A runs from 93 to 102, toward the bridge. The belt
                // at B runs from 2 tiles inside B to 7 tiles beyond it.
                SpawnSimpleBelt(aX - dx1 * 7, aZ - dz1 * 7, aX + dx1 * 2, aZ + dz1 * 2, pair.groundHeight, false);
                SpawnSimpleBelt(bX + dx2 * 2, bZ + dz2 * 2, bX - dx2 * 7, bZ - dz2 * 7, pair.groundHeight, false);

                // Ground lane 1: B → A on the perpendicular lanes, with ground belts at both entrances
                TrySpawnBridgeConveyor(bX, bZ, aX, aZ, gh,
                    perpDx2, perpDz2, perpDx, perpDz, dx2, dz2, dx1, dz1, groupId, false, 0);
                // Lane 1 repeats the same pattern in reverse, from B to A, with every point
                // shifted one tile along the perpendiculars.
                SpawnSimpleBelt(bX - dx2 * 7 + perpDx2, bZ - dz2 * 7 + perpDz2, bX + dx2 * 2 + perpDx2, bZ + dz2 * 2 + perpDz2, pair.groundHeight, false);
                SpawnSimpleBelt(aX + dx1 * 2 + perpDx, aZ + dz1 * 2 + perpDz, aX - dx1 * 7 + perpDx, aZ - dz1 * 7 + perpDz, pair.groundHeight, false);

                // Pipe lane 0: 7 tiles to the perpendicular side
                int uA0DX = perpDx * 7;
                // The pipe lanes pass these sideways shifts as their start and end offsets, so the
                // whole path, segment chain included, moves 7 tiles to the perpendicular side.
                int uA0DZ = perpDz * 7;
                int uB0DX = perpDx2 * 7;
                int uB0DZ = perpDz2 * 7;
                TrySpawnBridgeConveyor(aX, aZ, bX, bZ, gh,
                    uA0DX, uA0DZ, uB0DX, uB0DZ, dx1, dz1, dx2, dz2, groupId, true, 0);
                // Its entrance stubs run as lane 0's belt stubs do, shifted onto the pipe lane.
                SpawnSimpleBelt(aX - dx1 * 7 + uA0DX, aZ - dz1 * 7 + uA0DZ, aX + dx1 * 2 + uA0DX, aZ + dz1 * 2 + uA0DZ, pair.groundHeight, true);
                SpawnSimpleBelt(bX + dx2 * 2 + uB0DX, bZ + dz2 * 2 + uB0DZ, bX - dx2 * 7 + uB0DX, bZ - dz2 * 7 + uB0DZ, pair.groundHeight, true);

                // Pipe lane 1: 6 tiles to the opposite side
                int uA1DX = perpDx * -6;
                // The negative factor puts this lane 6 tiles on the side opposite pipe lane 0.
                int uA1DZ = perpDz * -6;
                int uB1DX = perpDx2 * -6;
                int uB1DZ = perpDz2 * -6;
                TrySpawnBridgeConveyor(aX, aZ, bX, bZ, gh,
                    uA1DX, uA1DZ, uB1DX, uB1DZ, dx1, dz1, dx2, dz2, groupId, true, 0);
                SpawnSimpleBelt(aX - dx1 * 7 + uA1DX, aZ - dz1 * 7 + uA1DZ, aX + dx1 * 2 + uA1DX, aZ + dz1 * 2 + uA1DZ, pair.groundHeight, true);
                SpawnSimpleBelt(bX + dx2 * 2 + uB1DX, bZ + dz2 * 2 + uB1DZ, bX - dx2 * 7 + uB1DX, bZ - dz2 * 7 + uB1DZ, pair.groundHeight, true);

                // Collect ALL transport entity IDs that were newly created
                // Save the IDs of bridge transports for future cleanup
                // We trust these are the bridge transports since we're in the bridge spawn path
                _bridgeSpawnedEntityIds[key] = _entitiesManager.GetAllEntitiesOfType<Transport>().Select(t => t.Id.Value).Where(id => !beforeIds.Contains(id)).ToList();
            }
        }

        private UnityEngine.Vector3 GetEntityPosition(IEntity entity)
        {
            // Use CenterTile property
            try
            {
                // Reads CenterTile by reflection and returns it as (X, Z, Y), so the vector's y is
                // height and its z the second horizontal axis; without a Z field the height is 0.
                // An absent property or field returns the zero vector silently, and only
                // exceptions are logged.
                var centerTileProp = entity.GetType().GetProperty("CenterTile",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (centerTileProp != null)
                {
                    var centerTile = centerTileProp.GetValue(entity);
                    var xField = centerTile.GetType().GetField("X",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    var yField = centerTile.GetType().GetField("Y",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    var zField = centerTile.GetType().GetField("Z",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                    if (xField != null && yField != null)
                    {
                        // Convert.ToSingle accepts whichever numeric type the tile fields use.
                        float x = Convert.ToSingle(xField.GetValue(centerTile));
                        float y = Convert.ToSingle(yField.GetValue(centerTile));
                        float z = zField != null ? Convert.ToSingle(zField.GetValue(centerTile)) : 0f;
                        return new UnityEngine.Vector3(x, z, y);
                    }
                }
            }
            catch (Exception ex) { UnityEngine.Debug.Log($"[GP++] BridgeConveyorManager.GetEntityPosition EXCEPTION: {ex}"); }
            return UnityEngine.Vector3.zero;
        }
    }
}
