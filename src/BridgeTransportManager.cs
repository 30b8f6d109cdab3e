using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Mafi;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Prototypes;
using Mafi.Core.Products;
using UnityEngine;

namespace GameplayPP
{
    /// <summary>
    /// Real bridge-chain logistics ticker.
    ///
    /// Topology: chains of 1×N “bridge concrete” segments. Only the two end segments
    /// are entrances; intermediates must not be entrances.
    ///
    /// Transit: 10-tick release, 50-unit per-segment cap per channel, 4 separate
    /// channel buffers, save round-trip.
    ///
    /// Hosts bound to the entrance at each end of a chain are paired; each side drains
    /// its storage into the chain and receives what arrives from the other end.
    /// </summary>
    public class BridgeTransportManager
    {
        private const int TICKS_PER_SEGMENT = 10;
        private const int CHANNEL_CAPACITY_PER_SEGMENT = 50;

        private readonly IEntitiesManager _entitiesManager;

        // Tick counters are static so all instances share the same clock; transits
        // released on the same tick from different host IO updates are independent
        // because each entity has its own buffers.
        private static long s_currentTick;
        private int _discoverCooldown;

        private readonly Dictionary<int, SegmentState> _segments = new Dictionary<int, SegmentState>();

        // Per-host-building budget accounting, keyed by the host storage entity id.
        //
        // budget = min(budget + rate * dt, rate * dt + 1); if budget >= 1 and items are available:
        //   remove up to floor(budget) units, append one transit, budget -= removed
        private readonly Dictionary<int, double> _beltBudgetByHost = new Dictionary<int, double>();
        private readonly Dictionary<int, double> _pipeBudgetByHost = new Dictionary<int, double>();
        private double _beltUnitsPerSecond;  // set by InitRateLimits
        private double _pipeUnitsPerSecond;

        // Loaded save data waiting for DiscoverBridges to apply it. Indexed by
        // segment id.
        private readonly Dictionary<int, Dictionary<Channel, List<TransitItem>>> _pendingLoad =
            new Dictionary<int, Dictionary<Channel, List<TransitItem>>>();

        private string _configDir;
        private ProtosDb _protosDb;

        // Bridge footprint caching for nearest-entrance search.
        private readonly HubFootprintCache _footprints = new HubFootprintCache();

        // Cached references to the host (junction) and barrier (entrance segment)
        // entities so the per-tick host-IO loop doesn't do N+M LINQ scans of
        // _entitiesManager.GetAllEntitiesOfType every tick. Filled by
        // StartEntityTracking; OnEntityAdded / OnEntityRemoved keep them fresh.
        private readonly Dictionary<int, IStaticEntity> _hostEntitiesById =
            new Dictionary<int, IStaticEntity>();
        private readonly Dictionary<int, IEntity> _segmentEntitiesById =
            new Dictionary<int, IEntity>();
        private bool _entityTrackingStarted;

        /// <summary>
        /// This cache is static, so every manager instance shares it.
        /// </summary>
        private static readonly Dictionary<ProductProto, bool> s_isFluidCache = new Dictionary<ProductProto, bool>();

        // Hosts paired to chains. Key = host entity id.
        public class HostState
        {
            public int HostEntityId;
            public int EntranceSegmentId;     // SegmentState.EntityId of the entrance barrier
            public int BridgeKey;             // copied from entrance SegmentState; group key for pairing
            public int EntranceChainIndex;    // 0 = A-end entrance, ChainLength-1 = B-end
            public bool IsAEnd;               // true if this host is 'A' of its pair
            public bool IsPaired;             // true iff at least two hosts share the bridge
        }
        private readonly Dictionary<int, HostState> _hosts = new Dictionary<int, HostState>();

        // Group chains by bridge (segments of the same physical bridge are spatially
        // adjacent; we walk the CoI connection graph to discover them).
        //
        // bridgeKey = the smallest entity id in the connected group. Stable across ticks.
        // Cache for Advance — rebuilt only when _bridgeGroupsDirty.
        private readonly Dictionary<int, List<SegmentState>> _byBridgeCache = new Dictionary<int, List<SegmentState>>();
        private bool _bridgeGroupsDirty = true;

        public BridgeTransportManager(IEntitiesManager entitiesManager)
        {
            _entitiesManager = entitiesManager;
        }

        /// <summary>
        /// Subscribe to entity add/remove events so _hostEntitiesById and
        /// _segmentEntitiesById stay populated between discovery cycles.
        /// </summary>
        public void StartEntityTracking()
        {
            // Repeat calls do nothing, so the handlers are never subscribed twice.
            if (_entityTrackingStarted) return;
            _entityTrackingStarted = true;

            try
            {
                // Existing entities are snapshotted with ToList before tracking, then add/remove
                // events keep the maps current.
                foreach (var e in _entitiesManager.GetAllEntitiesOfType<IStaticEntity>().ToList())
                    TrackEntity(e);

                _entitiesManager.EntityAdded.AddNonSaveable(this, OnEntityAdded);
                _entitiesManager.EntityRemoved.AddNonSaveable(this, OnEntityRemoved);
            }
            catch (Exception)
            {
            }
        }

        private void TrackEntity(IEntity e)
        {
            if (e?.Prototype == null) return;
            // Hosts are recognised by prototype id and return early, so a host is never also
            // tracked as a segment.
            if (e.Prototype.Id.Value == BridgePortHostData.BridgePortHostId.Value)
            {
                if (e is IStaticEntity se) _hostEntitiesById[e.Id.Value] = se;
                return;
            }
            if (IsBridgeSegment(e.Prototype))
            {
                _segmentEntitiesById[e.Id.Value] = e;
            }
        }

        private void OnEntityAdded(IEntity e)
        {
            TrackEntity(e);
        }

        private void OnEntityRemoved(IEntity e)
        {
            if (e == null) return;
            int id = e.Id.Value;
            _hostEntitiesById.Remove(id);
            _segmentEntitiesById.Remove(id);
            _hosts.Remove(id);
            // Groups are marked dirty only if the removed entity was a known segment.
            if (_segments.Remove(id))
            {
                _bridgeGroupsDirty = true;
            }
        }

        public void InitRateLimits(ProtosDb protosDb)
        {
            // 133.33… units/s is 400/3. At a deltaTime of 1/60 s each tick adds about 2.22 to the
            // budget.
            _beltUnitsPerSecond = 133.33333333333334;
            _pipeUnitsPerSecond = 133.33333333333334;
        }

        public SegmentState GetState(int entityId)
        {
            // Returns null until DiscoverBridges has walked the segment's chain.
            return _segments.TryGetValue(entityId, out var s) ? s : null;
        }

        public void Tick()
        {
            s_currentTick++;
            // Discovery runs every 120 ticks and first fires at tick 120. Until then no hosts are
            // bound and no pending save data is applied.
            if (++_discoverCooldown >= 120)
            {
                _discoverCooldown = 0;
                // Each phase has its own try, so a throw in one still lets the others run this
                // tick.
                try { DiscoverBridges(); } catch (Exception) { }
                try { DiscoverHosts(); } catch (Exception) { }
            }
            try { TickHostIO(); } catch (Exception) { }
            try { Advance(); } catch (Exception) { }
        }

        private void DiscoverHosts()
        {
            // Hosts are tracked through entity events. An id missing from this set means the
            // building was removed.
            var existingIds = new HashSet<int>(_hostEntitiesById.Values.Select(h => h.Id.Value));

            // Drop stale host states (entity destroyed or already accounted for).
            foreach (int k in _hosts.Keys.Where(k => !existingIds.Contains(k)).ToList())
                _hosts.Remove(k);

            // Drop host states whose entrance segment is gone.
            foreach (int k in _hosts.Where(kvp => !_segments.ContainsKey(kvp.Value.EntranceSegmentId)).Select(kvp => kvp.Key).ToList())
                _hosts.Remove(k);

            var mappedBarriers = new HashSet<int>(_hosts.Values.Select(hs => hs.EntranceSegmentId));

            // Try to resolve entrances for hosts that haven't been bound yet.
            foreach (var host in _hostEntitiesById.Values)
            {
                if (_hosts.ContainsKey(host.Id.Value)) continue;

                var entrance = ResolveBoundEntrance(host);
                if (entrance == null) continue;
                if (!_segments.TryGetValue(entrance.Id.Value, out var entSeg)) continue;
                // An entrance takes one host. The first unbound host reached in enumeration order
                // keeps it.
                if (mappedBarriers.Contains(entrance.Id.Value)) continue; // chain already has a host

                _hosts[host.Id.Value] = new HostState
                {
                    HostEntityId = host.Id.Value,
                    EntranceSegmentId = entrance.Id.Value,
                    BridgeKey = entSeg.BridgeKey,
                    EntranceChainIndex = entSeg.ChainIndex,
                };
                mappedBarriers.Add(entrance.Id.Value);
            }

            // Sync BridgeKey / EntranceChainIndex from each host's entrance segment.
            foreach (var hs in _hosts.Values)
            {
                if (_segments.TryGetValue(hs.EntranceSegmentId, out var entSeg))
                {
                    // DiscoverBridges can re-key or re-index segments when chains merge or split,
                    // so bound hosts copy the current values.
                    hs.BridgeKey = entSeg.BridgeKey;
                    hs.EntranceChainIndex = entSeg.ChainIndex;
                }
            }

            // Pair A/B by entrance position.
            var byBridge = new Dictionary<int, List<HostState>>();
            foreach (var hs in _hosts.Values)
            {
                if (!byBridge.TryGetValue(hs.BridgeKey, out var list))
                {
                    list = new List<HostState>();
                    byBridge[hs.BridgeKey] = list;
                }
                list.Add(hs);
            }
            foreach (var group in byBridge.Values)
            {
                if (group.Count < 2)
                {
                    // A lone host on a bridge is reset, so TickHostIO neither drains nor delivers
                    // for it.
                    foreach (var hs in group) { hs.IsAEnd = false; hs.IsPaired = false; }
                    continue;
                }
                // Only one host can bind each entrance, and only the chain ends are entrances, so
                // a group normally has two hosts. The lowest ChainIndex becomes A.
                group.Sort((a, b) => a.EntranceChainIndex.CompareTo(b.EntranceChainIndex));
                for (int i = 0; i < group.Count; i++)
                {
                    group[i].IsAEnd = (i == 0);
                    group[i].IsPaired = true;
                }
            }
        }

        /// <summary>Resolve the entrance barrier segment bound to a given host. Caches per-host.</summary>
        private IStaticEntity ResolveBoundEntrance(IStaticEntity host)
        {
            if (host == null) return null;
            try
            {
                int boundId = BridgePortHostData.GetHostBinding(host.Id.Value);
                // A bound id above 0 means a binding is stored.
                if (boundId > 0)
                {
                    // Look up the cached entrance entity instead of scanning the world.
                    if (_segmentEntitiesById.TryGetValue(boundId, out var ent)
                        && ent is IStaticEntity se
                        && !se.IsDestroyed
                        && IsEntranceProto(se.Prototype))
                    {
                        return se;
                    }
                    // Binding was stale; clear it so we can find a fresh neighbor.
                    BridgePortHostData.ClearHostBinding(host.Id.Value);
                }
                var found = FindAdjacentEntrance(host);
                if (found != null)
                    BridgePortHostData.SetHostBinding(host.Id.Value, found.Id.Value);
                return found;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private IStaticEntity FindAdjacentEntrance(IStaticEntity host)
        {
            // Iterate the cached entrance set rather than scanning the world.
            try
            {
                var entrances = new List<IStaticEntity>();
                foreach (var ent in _segmentEntitiesById.Values)
                {
                    if (!(ent is IStaticEntity se)) continue;
                    if (se.Prototype == null) continue;
                    if (!IsEntranceProto(se.Prototype)) continue;
                    entrances.Add(se);
                }
                // With no entrance segments tracked there is nothing to bind.
                if (entrances.Count == 0) return null;
                var hGeom = BridgeHubGeometry.BuildFor(host);
                return BridgeHubGeometry.FindNearestEntrance(entrances, hGeom, _footprints, out _);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void TickHostIO()
        {
            // Only paired hosts move items. The A-end drains into BeltForward/PipeForward
            // and receives from BeltReverse/PipeReverse; the B-end is mirrored.
            foreach (var hs in _hosts.Values)
            {
                // Unpaired hosts are skipped, so a storage is never drained into a chain with no
                // receiving end.
                if (!hs.IsPaired) continue;
                if (!_segments.TryGetValue(hs.EntranceSegmentId, out var entSeg)) continue;
                var hostEnt = FindEntityById(hs.HostEntityId);
                if (hostEnt == null) continue;
                DrainHostToChain(hostEnt, entSeg, hs.IsAEnd);
                DeliverChainToHost(hostEnt, entSeg, hs.IsAEnd);
            }
        }

        /// <summary>True iff the given product is fluid (ProductProto in subclass FluidProductProto).</summary>
        private static bool IsFluid(ProductProto product)
        {
            if (product == null) return false;
            if (s_isFluidCache.TryGetValue(product, out var cached)) return cached;
            bool fluid = false;
            try
            {
                // Walk type's base type chain looking for FluidProductProto by name.
                Type t = product.GetType();
                // The type is matched by name through the base chain, so any subclass of a type
                // named FluidProductProto counts as fluid.
                while (t != null && t != typeof(object))
                {
                    if (t.Name == "FluidProductProto")
                    {
                        fluid = true;
                        break;
                    }
                    t = t.BaseType;
                }
            }
            catch { }
            // Results, including failures cached as non-fluid, are kept per proto until
            // SetSaveName clears the cache.
            s_isFluidCache[product] = fluid;
            return fluid;
        }

        private void DrainHostToChain(IEntity host, SegmentState ent, bool isAEnd)
        {
            try
            {
                if (!(host is Storage storage)) return;
                TryDrainPrimary(storage, ent, isAEnd);
                TryDrainExtra0(storage, ent, isAEnd);
            }
            catch (Exception)
            {
            }
        }

        private void TryDrainPrimary(Storage storage, SegmentState ent, bool isAEnd)
        {
            Option<ProductProto> primary = storage.StoredProduct;
            if (!primary.HasValue) return;
            ProductProto product = primary.Value;
            Quantity primaryQty = storage.CurrentQuantity;
            if (primaryQty.IsNotPositive) return;
            TryDrainProduct(storage.Id.Value, product, primaryQty, ent, isAEnd,
                request => storage.RemoveAsMuchAs(request));
        }

        private void TryDrainExtra0(Storage storage, SegmentState ent, bool isAEnd)
        {
            var bufs = BridgePortHostData.GetAllExtraBuffers(storage.Id.Value);
            if (bufs == null || bufs.Length < 1 || bufs[0] == null) return;
            var buf = bufs[0];
            if (buf.Product == null || buf.Quantity.IsNotPositive) return;
            TryDrainProduct(storage.Id.Value, buf.Product, buf.Quantity, ent, isAEnd,
                request => buf.RemoveAsMuchAs(request));
        }

        /// <summary>
        /// Common drain path: materialize a Quantity(budget) request against
        /// removeFn, append the removed amount to the appropriate transit buffer.
        /// removeFn must return the actual removed Quantity.
        /// </summary>
        private void TryDrainProduct(int hostId, ProductProto product, Quantity qty,
                                     SegmentState ent, bool isAEnd, Func<Quantity, Quantity> removeFn)
        {
            bool fluid = IsFluid(product);

            // The A-end (lowest ChainIndex) feeds the forward channels, which advance toward
            // higher indices. The B-end feeds the reverse channels.
            var transit = isAEnd
                ? (fluid ? ent.PipeForward : ent.BeltForward)
                : (fluid ? ent.PipeReverse : ent.BeltReverse);
            // The cap counts TransitItem entries, not units; one entry can hold many units. The
            // check comes before accrual, so a full channel never banks budget.
            if (transit.Count >= CHANNEL_CAPACITY_PER_SEGMENT) return;

            double rate = fluid ? _pipeUnitsPerSecond : _beltUnitsPerSecond;
            // The budget is kept per host and per kind. The primary product and extra buffer 0
            // draw on the same map when both are the same kind.
            var budgetMap = fluid ? _pipeBudgetByHost : _beltBudgetByHost;
            budgetMap.TryGetValue(hostId, out double budget);
            if (rate > 0)
            {
                // Time.deltaTime is Unity's frame delta, so accrual follows real frame time rather
                // than the tick count. The budget holds at most one frame's accrual plus the
                // carried fraction, so budget unused while the host held little is not banked.
                budget = Math.Min(budget + rate * Time.deltaTime, rate * Time.deltaTime + 1);
            }
            else
            {
                // Unlimited rate — drain everything available this tick.
                budget = qty.Value;
            }

            // Truncation carries the fractional budget into later ticks. Example: at 133.33
            // units/s and deltaTime 0.02 s, 2.67 is added, 2 units are grabbed and 0.67 carries
            // over. The next tick reaches 3.33, so 3 units are grabbed.
            int grabable = (int)(budget);
            if (grabable <= 0) { budgetMap[hostId] = budget; return; }

            // The request never exceeds what the source holds. removeFn may still return less, and
            // only the returned amount is charged.
            var req = new Quantity(Math.Min(grabable, qty.Value));
            Quantity removed = removeFn(req);
            // When nothing was removed, the accrued budget is stored unchanged and no transit
            // entry is made.
            if (removed.IsNotPositive) { budgetMap[hostId] = budget; return; }
            budget -= removed.Value;
            budgetMap[hostId] = budget;
            transit.Add(new TransitItem
            {
                Product = product,
                Quantity = removed,
                ReleaseTick = s_currentTick + TICKS_PER_SEGMENT,
            });
        }

        private void DeliverChainToHost(IEntity host, SegmentState ent, bool isAEnd)
        {
            try
            {
                var beltBuffer = isAEnd ? ent.BeltReverse : ent.BeltForward;
                var pipeBuffer = isAEnd ? ent.PipeReverse : ent.PipeForward;

                DrainBufferToHost(beltBuffer, host, isPipe: false);
                DrainBufferToHost(pipeBuffer, host, isPipe: true);
            }
            catch (Exception)
            {
            }
        }

        private void DrainBufferToHost(List<TransitItem> buffer, IEntity host, bool isPipe)
        {
            // Iterate reversed so RemoveAt doesn't shift indices we'll hit on subsequent iterations.
            if (!(host is Storage storage)) return;
            for (int i = buffer.Count - 1; i >= 0; i--)
            {
                // Items still inside their 10-tick hold stay put. Delivery waits for the same
                // ReleaseTick that Advance uses.
                if (buffer[i].ReleaseTick > s_currentTick) continue;
                var t = buffer[i];
                Quantity accepted = DeliverToHost(storage, t.Product, t.Quantity);
                Quantity leftover = t.Quantity - accepted;
                if (leftover.IsNotPositive)
                {
                    // An entry leaves the buffer only when fully accepted. Otherwise the leftover
                    // stays with its old ReleaseTick and is retried every tick.
                    buffer.RemoveAt(i);
                }
                else
                {
                    // TransitItem is a struct, so the indexer returns a copy. The changed copy
                    // must be written back, or the quantity never shrinks.
                    var residual = t;
                    residual.Quantity = leftover;
                    buffer[i] = residual;
                }
            }
        }

        private Quantity DeliverToHost(Storage storage, ProductProto product, Quantity qty)
        {
            // Route delivery to the extra buffer matching product kind (belt=1, pipe=2);
            // lazy-init the buffer if the building doesn't have one yet.
            var slot = IsFluid(product) ? 2 : 1;
            var buf = BridgePortHostData.GetExtraBuffer(storage.Id.Value, slot);
            if (buf == null)
            {
                // The lazy init uses slot 1 for belt goods and slot 2 for fluids, with a capacity
                // of 200.
                BridgePortHostData.AssignExtraProduct(storage.Id.Value, slot, product, new Quantity(BridgePortHostData.CAPACITY));
                buf = BridgePortHostData.GetExtraBuffer(storage.Id.Value, slot);
                if (buf == null) return Quantity.Zero;
            }
            // A buffer already holding another product accepts nothing, and the item stays in
            // transit.
            if (buf.Product != product) return Quantity.Zero;
            Quantity notStored = buf.StoreAsMuchAs(qty);
            return qty - notStored;
        }

        private IEntity FindEntityById(int id)
        {
            // Host ids are checked before segment ids.
            if (_hostEntitiesById.TryGetValue(id, out var h)) return h;
            if (_segmentEntitiesById.TryGetValue(id, out var s)) return s;
            return null;
        }

        public void SetSaveName(string gameName, ProtosDb protosDb)
        {
            _protosDb = protosDb;
            // The cache is static and keyed by proto instance, so it is cleared when a game loads.
            s_isFluidCache.Clear();   // protos may have changed across loads
            string safe = SanitizeFolderName(gameName);
            _configDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Captain of Industry",
                "Bradelin++ Saved settings",
                "Gameplay++ Saved settings",
                safe);
            LoadAll();
        }

        public void SaveNow()
        {
            SaveAll();
        }

        // --- Save / Load ---
        // File format (single file):
        //   each line per transit:  segmentEntityId:channel:productId:quantity
        // Channel is 0..3 (BeltFwd, BeltRev, PipeFwd, PipeRev).

        private void SaveAll()
        {
            // Nothing is saved before SetSaveName has set the folder.
            if (string.IsNullOrEmpty(_configDir)) return;
            try
            {
                System.IO.Directory.CreateDirectory(_configDir);
                var lines = new List<string>();
                foreach (var kv in _segments)
                {
                    int segId = kv.Key;
                    var s = kv.Value;
                    foreach (var ch in new[] { Channel.BeltForward, Channel.BeltReverse, Channel.PipeForward, Channel.PipeReverse })
                    {
                        var list = s.Get(ch);
                        foreach (var item in list)
                        {
                            // DO NOT persist ReleaseTick. s_currentTick restarts at 0 on
                            // game load, so a saved future-relative ReleaseTick would
                            // hold every loaded item for thousands of ticks until the
                            // counter catches up. Items restored from save are immediately
                            // releasable; the per-segment cap (50/channel) caps the burst.
                            // Each line holds segment id, channel number, product id and integer
                            // quantity, separated by ':'.
                            lines.Add($"{segId}:{(int)ch}:{item.Product.Id.Value}:{item.Quantity.Value}");
                        }
                    }
                }
                // Loaded items whose bridge has not been discovered yet are kept as they were read.
                foreach (var pending in _pendingLoad)
                    foreach (var ch in pending.Value)
                        foreach (var item in ch.Value)
                            lines.Add($"{pending.Key}:{(int)ch.Key}:{item.Product.Id.Value}:{item.Quantity.Value}");
                // The file is rewritten whole on each save. With nothing in transit it is written
                // empty.
                System.IO.File.WriteAllLines(System.IO.Path.Combine(_configDir, "bridge_transit.txt"), lines);
            }
            catch (Exception)
            {
            }
        }

        private void LoadAll()
        {
            // Clearing happens before the early returns, so data from an earlier game never
            // carries into one with no file.
            _pendingLoad.Clear();
            if (string.IsNullOrEmpty(_configDir) || _protosDb == null) return;
            try
            {
                string path = System.IO.Path.Combine(_configDir, "bridge_transit.txt");
                if (!System.IO.File.Exists(path)) return;
                foreach (var line in System.IO.File.ReadAllLines(path))
                {
                    var p = line.Split(':');
                    // Malformed lines are skipped one at a time without dropping the rest of the
                    // file.
                    if (p.Length < 4) continue;
                    if (!int.TryParse(p[0], out int segId)) continue;
                    if (!int.TryParse(p[1], out int ch)) continue;
                    if (!Enum.IsDefined(typeof(Channel), ch)) continue;
                    var channel = (Channel)ch;
                    // Lines naming a product unknown to this ProtosDb are dropped.
                    if (!_protosDb.TryGetProto<ProductProto>(new ProductProto.ID(p[2]), out var product)) continue;
                    if (!int.TryParse(p[3], out int qty)) continue;
                    if (qty <= 0) continue;

                    if (!_pendingLoad.TryGetValue(segId, out var chainLoad))
                    {
                        chainLoad = new Dictionary<Channel, List<TransitItem>>();
                        _pendingLoad[segId] = chainLoad;
                    }
                    if (!chainLoad.TryGetValue(channel, out var list))
                    {
                        list = new List<TransitItem>();
                        chainLoad[channel] = list;
                    }
                    // ReleaseTick = 0: items are immediately releasable. See note in SaveAll.
                    list.Add(new TransitItem { Product = product, Quantity = new Quantity(qty), ReleaseTick = 0 });
                }
            }
            catch (Exception)
            {
            }
        }

        private static string SanitizeFolderName(string name)
        {
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name.Trim();
        }

        // --- Discovery ---

        private void DiscoverBridges()
        {
            // Walk the CoI connection graph via GetAllConnectedSegments(). The walk
            // returns the contiguous chain reachable from any starting segment.
            //
            // For an N-segment bridge (entrances + intermediates), the walk should
            // return N entities. We use the smallest entity id in the result as the
            // canonical bridge key. Visited ids go into seenIds so we don't process
            // the same chain twice.
            var seenIds = new HashSet<int>();

            // Snapshot the segment cache values rather than re-scanning the world.
            foreach (var ent in new List<IEntity>(_segmentEntitiesById.Values))
            {
                if (ent?.Prototype == null) continue;
                if (!IsBridgeSegment(ent.Prototype)) continue;
                // A chain is walked once, from whichever of its segments is met first.
                if (seenIds.Contains(ent.Id.Value)) continue;

                var chain = WalkChain(ent);
                if (chain == null || chain.Count == 0) continue;

                int chainLen = chain.Count;
                // Stable bridge key: smallest entity id in the group.
                int minId = int.MaxValue;
                for (int i = 0; i < chainLen; i++)
                    if (chain[i].Id.Value < minId) minId = chain[i].Id.Value;

                for (int i = 0; i < chainLen; i++)
                {
                    int id = chain[i].Id.Value;
                    seenIds.Add(id);
                    if (!_segments.TryGetValue(id, out var seg))
                    {
                        seg = new SegmentState { EntityId = id };
                        _segments[id] = seg;
                        _bridgeGroupsDirty = true;
                        // Apply pending save data.
                        if (_pendingLoad.TryGetValue(id, out var pending))
                        {
                            foreach (var kvp in pending)
                                seg.Get(kvp.Key).AddRange(kvp.Value);
                            _pendingLoad.Remove(id);
                        }
                    }
                    // The dirty flag is raised only on a real change, so Advance re-sorts groups
                    // only when needed.
                    if (seg.BridgeKey != minId || seg.ChainIndex != i || seg.ChainLength != chainLen)
                    {
                        seg.BridgeKey = minId;
                        seg.ChainIndex = i;
                        seg.ChainLength = chainLen;
                        _bridgeGroupsDirty = true;
                    }
                }
            }

            // Drop _segments entries that didn't appear in the walks (entity destroyed
            // or disconnected). This is what frees the bridge's transit buffers when a
            // bridge is deconstructed.
            if (seenIds.Count < _segments.Count)
            {
                var dead = _segments.Keys.Where(k => !seenIds.Contains(k)).ToList();
                foreach (int k in dead)
                    _segments.Remove(k);
                if (dead.Count > 0) _bridgeGroupsDirty = true;
            }
        }

        /// <summary>
        /// Walk the connection graph from <paramref name="start"/> via reflection. Returns
        /// the contiguous chain reachable from start. Returns null if the API isn't
        /// exposed on the entity.
        /// </summary>
        internal static List<IEntity> WalkChain(IEntity start)
        {
            try
            {
                var startType = start.GetType();
                var method = startType.GetMethod(
                    "GetAllConnectedSegments",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (method == null) return null;
                var result = method.Invoke(start, null);
                if (result == null) return null;

                var list = new List<IEntity>();
                var resultType = result.GetType();
                // Support either indexable containers or plain enumerables.
                var lengthProp = resultType.GetProperty("Length") ?? resultType.GetProperty("Count");
                if (lengthProp != null)
                {
                    int len = Convert.ToInt32(lengthProp.GetValue(result));
                    var indexer = resultType.GetProperty("Item", new[] { typeof(int) });
                    if (indexer != null)
                    {
                        for (int i = 0; i < len; i++)
                        {
                            var seg = indexer.GetValue(result, new object[] { i });
                            if (seg is IEntity e) list.Add(e);
                        }
                        return list;
                    }
                }
                // Generic enumerable fallback.
                var getEnum = resultType.GetMethod("GetEnumerator", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (getEnum != null)
                {
                    var enumerator = getEnum.Invoke(result, null);
                    var enumType = enumerator.GetType();
                    var mn = enumType.GetMethod("MoveNext", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    var curr = enumType.GetProperty("Current", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    if (mn != null && curr != null)
                    {
                        while ((bool)mn.Invoke(enumerator, null))
                        {
                            var seg = curr.GetValue(enumerator);
                            if (seg is IEntity e) list.Add(e);
                        }
                        return list;
                    }
                }
                // An empty list comes back when neither shape matches, and DiscoverBridges skips
                // empty chains.
                return list;
            }
            catch
            {
                // Any reflection failure yields null, which callers treat as no chain.
                return null;
            }
        }

        internal static bool IsBridgeSegment(IEntityProto proto)
        {
            try
            {
                var t = proto.GetType();
                // IsEntrance varies per proto instance (entrance vs intermediate). Any
                // bridge-region segment qualifies; the group ticker walks all of them.
                if (t.GetProperty("IsEntrance",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance) != null)
                {
                    return true;
                }
                if (t.GetField("IsEntrance",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance) != null)
                {
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        internal static bool IsEntranceProto(IEntityProto proto)
        {
            try
            {
                var t = proto.GetType();
                var p = t.GetProperty("IsEntrance",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (p != null)
                {
                    var val = p.GetValue(proto);
                    // Only a real bool true counts; a missing member or a non-bool value gives
                    // false.
                    return val is bool b && b;
                }
                var f = t.GetField("IsEntrance",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (f != null)
                {
                    var val = f.GetValue(proto);
                    return val is bool b && b;
                }
            }
            catch { }
            return false;
        }

        // --- Ticking ---

        private void RebuildBridgeGroups()
        {
            _byBridgeCache.Clear();
            foreach (var seg in _segments.Values)
            {
                if (!_byBridgeCache.TryGetValue(seg.BridgeKey, out var list))
                {
                    list = new List<SegmentState>();
                    _byBridgeCache[seg.BridgeKey] = list;
                }
                list.Add(seg);
            }
            foreach (var list in _byBridgeCache.Values)
            {
                // AdvanceChannel relies on list position matching ChainIndex order.
                list.Sort((a, b) => a.ChainIndex.CompareTo(b.ChainIndex));
            }
            _bridgeGroupsDirty = false;
        }

        private void Advance()
        {
            // The loop continues while the cache still holds groups, so a dirty rebuild can empty
            // it after the last segment is gone.
            if (_segments.Count == 0 && _byBridgeCache.Count == 0) return;
            if (_bridgeGroupsDirty) RebuildBridgeGroups();
            // Iterate the cached dictionary directly — no per-tick LINQ/ToList allocation.
            foreach (var bridge in _byBridgeCache.Values)
            {
                AdvanceChannel(bridge, Channel.BeltForward, +1);
                AdvanceChannel(bridge, Channel.PipeForward, +1);
                AdvanceChannel(bridge, Channel.BeltReverse, -1);
                AdvanceChannel(bridge, Channel.PipeReverse, -1);
            }
        }

        private void AdvanceChannel(List<SegmentState> bridge, Channel ch, int direction)
        {
            int n = bridge.Count;
            if (direction > 0)
            {
                // Iterate from far end downward so target segments process before source.
                for (int i = n - 1; i >= 0; i--)
                {
                    var src = bridge[i].Get(ch);
                    if (src.Count == 0) continue;
                    // Forward items stop at the last index. The B-end host reads them from its
                    // entrance segment's forward buffer.
                    if (i == n - 1) continue; // past the last segment, nothing to do (B-end host pulls these)
                    var dst = bridge[i + 1].Get(ch);
                    // Walking j downward keeps RemoveAt from shifting unvisited indices. Items
                    // that pass are appended to dst in the reverse of their order in src.
                    for (int j = src.Count - 1; j >= 0; j--)
                    {
                        if (src[j].ReleaseTick > s_currentTick) continue;
                        // The cap is checked per item, so once dst is full every remaining ready
                        // item in src waits for a later tick.
                        if (dst.Count >= CHANNEL_CAPACITY_PER_SEGMENT) continue;
                        var item = src[j];
                        // Each hop sets a fresh 10-tick hold, so a moved item cannot hop again in
                        // the same tick. Minimum travel on an N-segment chain is about 10 × N
                        // ticks: 10 at the entrance plus 10 per hop. For N = 5 that is 50 ticks.
                        item.ReleaseTick = s_currentTick + TICKS_PER_SEGMENT;
                        dst.Add(item);
                        src.RemoveAt(j);
                    }
                }
            }
            else
            {
                // Reverse: iterate from near end upward so target segments (lower index) process before source.
                for (int i = 0; i < n; i++)
                {
                    var src = bridge[i].Get(ch);
                    if (src.Count == 0) continue;
                    // Reverse items stop at index 0, where the A-end host reads them from its
                    // entrance segment's reverse buffer.
                    if (i == 0) continue; // past the first segment, A-end host pulls these
                    var dst = bridge[i - 1].Get(ch);
                    for (int j = src.Count - 1; j >= 0; j--)
                    {
                        if (src[j].ReleaseTick > s_currentTick) continue;
                        if (dst.Count >= CHANNEL_CAPACITY_PER_SEGMENT) continue;
                        var item = src[j];
                        item.ReleaseTick = s_currentTick + TICKS_PER_SEGMENT;
                        dst.Add(item);
                        src.RemoveAt(j);
                    }
                }
            }
        }

        public int CapacityPerSegment => CHANNEL_CAPACITY_PER_SEGMENT;

        // --- Types ---

        public enum Channel
        {
            BeltForward,
            BeltReverse,
            PipeForward,
            PipeReverse,
        }

        /// <summary>
        /// This is a value type, so lists hold copies and any edit must be stored back at its
        /// index.
        /// </summary>
        public struct TransitItem
        {
            public ProductProto Product;
            public Quantity Quantity;
            public long ReleaseTick;
        }

        public class SegmentState
        {
            public int EntityId;
            public int BridgeKey;
            public int ChainIndex;
            public int ChainLength;

            public List<TransitItem> Get(Channel ch)
            {
                // Any value outside the four channels falls back to BeltForward.
                return ch switch
                {
                    Channel.BeltForward => BeltForward,
                    Channel.BeltReverse => BeltReverse,
                    Channel.PipeForward => PipeForward,
                    Channel.PipeReverse => PipeReverse,
                    _ => BeltForward,
                };
            }

            public List<TransitItem> BeltForward = new List<TransitItem>();
            public List<TransitItem> BeltReverse = new List<TransitItem>();
            public List<TransitItem> PipeForward = new List<TransitItem>();
            public List<TransitItem> PipeReverse = new List<TransitItem>();
        }
    }
}
