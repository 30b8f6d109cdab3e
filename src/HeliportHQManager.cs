using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Mafi;
using Mafi.Base;
using Mafi.Core;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Trucks;

namespace GameplayPP
{
    /// <summary>
    /// Tracks each HeliportHQ entity and exposes its diesel ProductBuffer to the
    /// vehicle-buffer registry. Soft-dependency: all calls wrapped in try/catch.
    /// </summary>
    public static class HeliportHQManager
    {
        public const int FUEL_CAPACITY = 800;

        // How many units of diesel a landed heli takes per sim tick.
        public const int FUEL_REFUEL_RATE_PER_TICK = 5;

        // Max distance (tiles) from HQ center for a landed heli to be counted, refuelled and serviced.
        private const float REFUEL_RADIUS_TILES = 66f;

        // HeliLandingState.Landed == 2 (avoids compile-time dependency on the enum name)
        private const int LANDED_STATE = 2;

        // Pull priority: 0-4 scale, default 2.
        public const int DEFAULT_PRIORITY = 2;
        public const int PRIORITY_MIN = 0;
        public const int PRIORITY_MAX = 4;

        // ---- Stand capacity + service repair ------------------------------------

        // Landing stands per HQ (fixed; not upgradable).
        public const int STAND_CAPACITY = 40;

        // Rehoming: at most this many home reassignments and parked-heli releases per sim tick.
        private const int REHOME_PER_TICK = 2;

        // Stranded-heli recall: an idle landed heli away from its home HQ gets recalled
        // after this many consecutive ticks.
        private const int RECALL_IDLE_TICKS = 8;
        // After a recall attempt is refused the idle counter restarts at this value.
        private const int RECALL_RETRY_BACKOFF_TICKS = 4;
        // Max recall dispatch calls per sim tick (matches the rehome batch).
        private const int RECALL_PER_TICK = 2;
        // A heli within this many tiles of its home HQ is not stranded.
        private const float RECALL_HOME_RADIUS_TILES = 12f;

        public static void Initialize(IEntitiesManager entitiesManager, IVehicleBuffersRegistry vbReg, ProtosDb protosDb, int serviceMaxPct, int servicePowerPerPctKw, int serviceWorkersPerStep)
        {
            s_entitiesManager = entitiesManager;
            s_vbReg = vbReg;
            // The cap is kept at least 1 so the clamp range in SetServicePct is never empty.
            s_serviceMaxPct = Math.Max(1, serviceMaxPct);
            s_servicePowerPerPctKw = servicePowerPerPctKw;
            s_serviceWorkersPerStep = serviceWorkersPerStep;
            try
            {
                // The proto is reset before lookup so a failed lookup on a later Initialize leaves
                // null, not the previous save's proto.
                s_dieselProto = null;
                ProductProto pp;
                if (protosDb != null && protosDb.TryGetProto<ProductProto>(Mafi.Base.Ids.Products.Diesel, out pp))
                    s_dieselProto = pp;
                if (s_dieselProto == null) Log.Warning("[GP++] HeliportHQ: Diesel product not resolved");

                // Tiers that fail to resolve are simply absent, and GetHeliProto returns null for
                // them.
                s_heliProtos.Clear();
                if (protosDb != null)
                {
                    foreach (string id in HeliTierIds)
                    {
                        TruckProto tp;
                        if (protosDb.TryGetProto<TruckProto>(new Proto.ID(id), out tp))
                            s_heliProtos[id] = tp;
                    }
                }
            }
            catch (Exception) { }
        }

        public static void SetSaveName(string gameName)
        {
            try
            {
                // All per-save state is cleared before the new file is read, so values from the
                // previous save cannot carry over.
                s_hqs.Clear();
                s_pendingLoadedFuel.Clear();
                s_fuelBufferOwner.Clear();
                s_hqPriority.Clear();
                s_refuelEnabled.Clear();
                s_landedSnapshot.Clear();
                s_hqServicePct.Clear();
                s_pendingLoadedServicePct.Clear();
                s_servicedHelis.Clear();
                s_strandedTicks.Clear();
                s_typeMax.Clear();
                s_typePriority.Clear();
                s_flowLogged.Clear();
                s_tickCounter = 0L;
                ServiceGaragePatch.ClearHeliportGarages();

                // Global (cross-game) base: %AppData%\Captain of Industry\Bradelin++ Saved settings\Gameplay++ Saved settings
                string baseSavedSettings = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Captain of Industry", "Bradelin++ Saved settings", "Gameplay++ Saved settings");
                // Null or empty names map to "default". Names that differ only in invalid
                // characters share one folder.
                string safe = SanitizeFolderName(gameName);
                s_configDir = System.IO.Path.Combine(baseSavedSettings, safe);
                System.IO.Directory.CreateDirectory(s_configDir);
                // The directory exists before loading. Fuel and service values only go to pending
                // maps here, because HQ buffers are created later in RegisterHq.
                LoadFuelFile();
            }
            catch (Exception) { }
        }

        private static string SanitizeFolderName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "default";
            char[] invalid = System.IO.Path.GetInvalidFileNameChars();
            // Each invalid file-name character becomes '_'.
            foreach (char c in invalid) name = name.Replace(c, '_');
            return name;
        }

        public static void SaveNow()
        {
            try
            {
                if (string.IsNullOrEmpty(s_configDir)) return;
                string fuelFile = System.IO.Path.Combine(s_configDir, "heliport_fuel.txt");
                var lines = new System.Collections.Generic.List<string>();
                // Each line has the form "hqId:Key=value", and only HQs in s_hqs are written. The
                // Diesel line is omitted for an HQ without a buffer. Type lines are written for
                // every tier even at defaults.
                foreach (var kv in s_hqs)
                {
                    if (kv.Value?.Diesel != null)
                        lines.Add($"{kv.Key}:Diesel={kv.Value.Diesel.Quantity.Value}");
                    lines.Add($"{kv.Key}:Priority={GetPriority(kv.Key)}");
                    lines.Add($"{kv.Key}:Refuel={(GetRefuelEnabled(kv.Key) ? 1 : 0)}");
                    lines.Add($"{kv.Key}:Service={GetServicePct(kv.Key)}");
                    foreach (string tid in HeliTierIds)
                    {
                        lines.Add($"{kv.Key}:TypeMax:{tid}={GetTypeMax(kv.Key, tid)}");
                        lines.Add($"{kv.Key}:TypePrio:{tid}={GetTypePriority(kv.Key, tid)}");
                    }
                }
                // WriteAllLines replaces the whole file, so only the HQs listed this time survive.
                System.IO.File.WriteAllLines(fuelFile, lines);
            }
            catch (Exception) { }
        }

        private static void LoadFuelFile()
        {
            try
            {
                if (string.IsNullOrEmpty(s_configDir)) return;
                string fuelFile = System.IO.Path.Combine(s_configDir, "heliport_fuel.txt");
                if (!System.IO.File.Exists(fuelFile)) return;
                foreach (string line in System.IO.File.ReadAllLines(fuelFile))
                {
                    var kv = line.Split('=');
                    // Lines without exactly one '=' or with non-integer id or value are skipped
                    // silently, and unknown keys are ignored.
                    if (kv.Length != 2) continue;
                    var parts = kv[0].Split(':');
                    if (parts.Length < 2 || !int.TryParse(parts[0], out int hqId) || !int.TryParse(kv[1], out int val)) continue;
                    // Diesel is clamped to 0..FUEL_CAPACITY. Priority, TypeMax and TypePrio are
                    // clamped by their setters, and Service is clamped at registration.
                    if (parts[1] == "Diesel") s_pendingLoadedFuel[hqId] = Math.Max(0, Math.Min(val, FUEL_CAPACITY));
                    else if (parts[1] == "Priority") s_hqPriority[hqId] = Math.Max(PRIORITY_MIN, Math.Min(PRIORITY_MAX, val));
                    else if (parts[1] == "Refuel") s_refuelEnabled[hqId] = (val != 0);
                    else if (parts[1] == "Service") s_pendingLoadedServicePct[hqId] = val;
                    else if (parts.Length >= 3 && parts[1] == "TypeMax") SetTypeMax(hqId, parts[2], val);
                    else if (parts.Length >= 3 && parts[1] == "TypePrio") SetTypePriority(hqId, parts[2], val);
                }
            }
            catch (Exception) { }
        }

        public static void Tick()
        {
            try
            {
                s_tickCounter++;
                // SyncHqs runs first so the steps below see HQs built or removed since the last
                // tick. Rehoming runs before recall, so recall uses this tick's home assignments.
                SyncHqs();
                RefuelLandedHelis();
                RehomeIdleHelis();
                RecallStrandedHelis();
            }
            catch (Exception) { }
        }

        // ---- Pull priority (0-4: Lowest..Highest) ------------------------------

        public static int GetPriority(int hqId)
        {
            int p; return s_hqPriority.TryGetValue(hqId, out p) ? p : DEFAULT_PRIORITY;
        }

        public static void SetPriority(int hqId, int priority)
        {
            s_hqPriority[hqId] = Math.Max(PRIORITY_MIN, Math.Min(PRIORITY_MAX, priority));
        }

        public static bool GetRefuelEnabled(int hqId)
        {
            // An HQ with no stored setting refuels.
            bool v; return !s_refuelEnabled.TryGetValue(hqId, out v) || v; // default ON
        }

        public static void SetRefuelEnabled(int hqId, bool enabled)
        {
            s_refuelEnabled[hqId] = enabled;
        }

        public static int GetLandedCount(int hqId)
        {
            int c; return s_landedSnapshot.TryGetValue(hqId, out c) ? c : 0;
        }

        /// <summary>How many helis alloc claims reference this HQ as their home right now.</summary>
        public static int GetHomedCount(int hqId)
        {
            System.Collections.Generic.IDictionary<int, int> home = DispatchBridge.HomeByHeli;
            // If enumeration throws partway, the count gathered so far is returned.
            if (home == null) return 0;
            int n = 0;
            try
            {
                foreach (var kv in home)
                    if (kv.Value == hqId) n++;
            }
            catch (Exception) { }
            return n;
        }

        public static ProductProto GetDieselProto() { return s_dieselProto; }

        /// <summary>True when the given entity id is one of our tracked HeliportHQ entities.</summary>
        public static bool IsOurHq(int entityId)
        {
            return s_hqs.ContainsKey(entityId);
        }

        /// <summary>Prototype of one heli tier, or null if not resolved.</summary>
        public static TruckProto GetHeliProto(string tierId)
        {
            TruckProto p;
            return s_heliProtos.TryGetValue(tierId, out p) ? p : null;
        }

        public static int GetServiceMaxPct() { return s_serviceMaxPct; }

        public static int GetServicePct(int hqId)
        {
            int v; return s_hqServicePct.TryGetValue(hqId, out v) ? v : 0;
        }

        /// <summary>Sets a depot's fraction of stands under repair (0..cap, %).</summary>
        public static void SetServicePct(int hqId, int value)
        {
            int clamped = Math.Max(0, Math.Min(s_serviceMaxPct, value));
            int old = GetServicePct(hqId);
            s_hqServicePct[hqId] = clamped;
            // Garage and power notifications fire only when the clamped value actually changes.
            if (clamped != old) { ServiceGaragePatch.OnServicePctChanged(); ServiceGaragePatch.NotifyDepotPowerChanged(hqId); }
        }

        /// <summary>Mechanics currently drawn by a depot's service repair, from the configured draw.</summary>
        public static int GetServiceWorkerCount(int hqId)
        {
            int pct = GetServicePct(hqId);
            if (pct <= 0 || s_serviceWorkersPerStep <= 0) return 0;
            // Example: at 30 % with 22 per step, 30 × 22 × 1.5 / 10 = 99 mechanics. At 5 %, 16.5
            // rounds up to 17.
            return (int)Math.Ceiling(pct * s_serviceWorkersPerStep * 1.5 / 10.0);
        }

        /// <summary>Electric power currently drawn by a depot's service repair (kW).</summary>
        public static int GetServiceKw(int hqId)
        {
            // Example: 30 % × 60 kW = 1800 kW.
            return GetServicePct(hqId) * s_servicePowerPerPctKw;
        }

        /// <summary>Total mechanics across all depots.</summary>
        public static int GetServiceTotalWorkers()
        {
            int total = 0;
            // s_hqServicePct holds only live HQs, since SyncHqs removes dead ones, so removed HQs
            // add no workers.
            foreach (var kv in s_hqServicePct) total += GetServiceWorkerCount(kv.Key);
            return total;
        }

        /// <summary>Re-evaluates the service power draw of all heliport HQ buildings.</summary>
        public static void PumpServicePower()
        {
            ServiceGaragePatch.PumpHeliportPower();
        }

        // ---- Per-type stand capacity + per-type priority -----------------------
        // Limits and priorities are per HQ per HELI TYPE (type 1/2/3). Rehoming moves a heli
        // to an HQ that ranks its type higher than its current home, within that HQ's
        // per-type limit. Higher value = higher priority.

        public static int GetTypeMax(int hqId, string tierId)
        {
            Dictionary<string, int> d;
            int v;
            // Without a per-type setting the limit is the full STAND_CAPACITY of 40.
            return (s_typeMax.TryGetValue(hqId, out d) && d.TryGetValue(tierId, out v)) ? v : STAND_CAPACITY;
        }
        public static void SetTypeMax(int hqId, string tierId, int value)
        {
            Dictionary<string, int> d;
            if (!s_typeMax.TryGetValue(hqId, out d)) { d = new Dictionary<string, int>(); s_typeMax[hqId] = d; }
            // Per-type limits are clamped to 0..STAND_CAPACITY.
            d[tierId] = Math.Max(0, Math.Min(STAND_CAPACITY, value));
        }

        public static int GetTypePriority(int hqId, string tierId)
        {
            Dictionary<string, int> d;
            int v;
            return (s_typePriority.TryGetValue(hqId, out d) && d.TryGetValue(tierId, out v)) ? v : DEFAULT_PRIORITY;
        }
        public static void SetTypePriority(int hqId, string tierId, int value)
        {
            Dictionary<string, int> d;
            if (!s_typePriority.TryGetValue(hqId, out d)) { d = new Dictionary<string, int>(); s_typePriority[hqId] = d; }
            d[tierId] = Math.Max(PRIORITY_MIN, Math.Min(PRIORITY_MAX, value));
        }

        /// <summary>Recalls idle landed helis that sit away from their home HQ. A consecutive-
        /// idle-tick debounce keeps it from firing on helis that are about to take a job; helis
        /// parked at a managed depot, emerging, busy or back near home reset their timer.</summary>
        private static void RecallStrandedHelis()
        {
            if (s_entitiesManager == null || s_hqs.Count == 0) return;
            if (!DispatchBridge.CanRecallHome) return;
            System.Collections.Generic.IDictionary<int, int> home = DispatchBridge.HomeByHeli;
            if (home == null) return;

            // HQ centers (same entity-position source as the refuel zone check)
            var hqCenter = new Dictionary<int, Mafi.Tile2f>();
            foreach (KeyValuePair<int, HqState> kv in s_hqs)
            {
                try
                {
                    Mafi.Option<IEntity> opt = s_entitiesManager.GetEntity(new EntityId(kv.Key));
                    if (!opt.HasValue) continue;
                    var se = opt.Value as Mafi.Core.Entities.Static.StaticEntity;
                    if (se != null) hqCenter[kv.Key] = se.Position2f;
                }
                catch (Exception) { }
            }
            if (hqCenter.Count == 0) return;

            int recallBudget = RECALL_PER_TICK;
            var seenThisTick = new HashSet<int>();
            foreach (var truck in s_entitiesManager.GetAllEntitiesOfType<Truck>())
            {
                try
                {
                    if (truck == null || !truck.IsSpawned) continue;
                    int heli = truck.Id.Value;
                    if (!HeliApiBridge.IsHelicopter(heli)) continue;

                    int homeHq;
                    try { if (!home.TryGetValue(heli, out homeHq)) continue; }
                    catch (Exception) { break; }
                    if (!s_hqs.ContainsKey(homeHq)) continue;

                    // Only idle landed helis count; parked at a managed depot, emerging,
                    // not landed or busy resets the timer.
                    Mafi.Tile2f hqPos;
                    int managedDepot;
                    if (DispatchBridge.TryGetManagedDepot(heli, out managedDepot))  // staged at a depot — dispatch-managed
                        { s_strandedTicks.Remove(heli); continue; }

                    if (HeliApiBridge.IsEmergingOrPending(heli))
                        { s_strandedTicks.Remove(heli); continue; }
                    if (HeliApiBridge.GetLandingState(heli) != LANDED_STATE) // 2 = Landed (reflection-free)
                        { s_strandedTicks.Remove(heli); continue; }
                    if (!truck.IsIdle)
                        { s_strandedTicks.Remove(heli); continue; }

                    // Covered again (reached its home HQ on its own) → reset
                    if (hqCenter.TryGetValue(homeHq, out hqPos))
                    {
                        Mafi.Tile2f hp = truck.Position2f;
                        float dx = (hp.X - hqPos.X).ToFloat(), dy = (hp.Y - hqPos.Y).ToFloat();
                        // Squared distances are compared to avoid a square root: 12 tiles gives
                        // 144.
                        if (dx * dx + dy * dy <= RECALL_HOME_RADIUS_TILES * RECALL_HOME_RADIUS_TILES)
                            { s_strandedTicks.Remove(heli); continue; }
                    }

                    // Stranded: count consecutive idle ticks away from home.
                    seenThisTick.Add(heli);
                    int ticks;
                    s_strandedTicks.TryGetValue(heli, out ticks);
                    ticks = ticks + 1;
                    s_strandedTicks[heli] = ticks;

                    if (ticks < RECALL_IDLE_TICKS) continue;
                    // Over budget, the counter keeps growing past RECALL_IDLE_TICKS, so the heli
                    // stays eligible on the next tick.
                    if (recallBudget <= 0) continue; // leave ticks accumulated; next tick retries
                    if (DispatchBridge.TryRecallHeliHome(homeHq, truck, heli))
                    {
                        s_strandedTicks.Remove(heli);
                        seenThisTick.Remove(heli);
                        recallBudget--;
                        Log.Info("[GP++] HeliportHQ: idle heli " + heli + " recalled to its home HQ " + homeHq);
                    }
                    else
                        s_strandedTicks[heli] = RECALL_RETRY_BACKOFF_TICKS; // retry soon (recall refused)
                }
                catch (Exception) { }
            }

            // prune entries for helis that weren't seen this tick
            if (s_strandedTicks.Count > 0)
            {
                System.Collections.Generic.List<int> drop = null;
                foreach (int k in s_strandedTicks.Keys)
                    if (!seenThisTick.Contains(k)) { if (drop == null) drop = new System.Collections.Generic.List<int>(); drop.Add(k); }
                if (drop != null) for (int i = 0; i < drop.Count; i++) s_strandedTicks.Remove(drop[i]);
            }
        }

        /// <summary>Unclaims homes at over-subscribed HQs, releases helis parked at another
        /// depot toward their home HQ, and moves helis to HQs with free stands that rank
        /// their type higher.</summary>
        private static void RehomeIdleHelis()
        {
            if (s_hqs.Count == 0 || s_entitiesManager == null) return;
            System.Collections.Generic.IDictionary<int, int> home = DispatchBridge.HomeByHeli;
            if (home == null) return;

            System.Collections.Generic.List<KeyValuePair<int, int>> snapshot;
            // The loops below remove and reassign entries in home, so they enumerate this copy
            // instead. Snapshot values can therefore be stale, which is why the release loop
            // re-reads the live home.
            try { snapshot = new System.Collections.Generic.List<KeyValuePair<int, int>>(home); }
            catch (Exception) { return; }
            var tierById = new Dictionary<int, string>();
            var tierCount = new Dictionary<int, Dictionary<string, int>>(); // hq -> tierId -> homed count
            var count = new Dictionary<int, int>();                          // hq -> total homed count

            foreach (var kv in snapshot)
            {
                Truck t = null;
                try
                {
                    Mafi.Option<IEntity> opt = s_entitiesManager.GetEntity(new EntityId(kv.Key));
                    if (opt.HasValue) t = opt.Value as Truck;
                }
                catch (Exception) { }
                if (t == null) continue;

                string tier = null;
                try { tier = t.Prototype.Id.Value; } catch (Exception) { }
                if (tier == null) continue;
                tierById[kv.Key] = tier;

                // tierById is filled before this check, so a heli whose home HQ is gone can still
                // be picked up by a new HQ in step 2.
                if (!s_hqs.ContainsKey(kv.Value)) continue; // home HQ is gone
                Dictionary<string, int> hqTier;
                if (!tierCount.TryGetValue(kv.Value, out hqTier)) { hqTier = new Dictionary<string, int>(); tierCount[kv.Value] = hqTier; }
                int tc; hqTier.TryGetValue(tier, out tc); hqTier[tier] = tc + 1;
                int total; count.TryGetValue(kv.Value, out total); count[kv.Value] = total + 1;
            }

            // 1) Unclaim over-subscription: per HQ, homed helis are unclaimed until the count
            //    drops back to STAND_CAPACITY. Helis parked at this HQ as their managed depot
            //    keep their claim.
            var hqIds = new List<int>(s_hqs.Keys);
            foreach (int hqId in hqIds)
            {
                int c;
                count.TryGetValue(hqId, out c);
                if (c <= STAND_CAPACITY) continue;

                foreach (var kv in snapshot)
                {
                    if (c <= STAND_CAPACITY) break;
                    if (kv.Value != hqId) continue;
                    int heliId = kv.Key;

                    int managedDepot;
                    // A heli parked at this HQ as its managed depot is never unclaimed here, so c
                    // can stay above STAND_CAPACITY after this loop.
                    if (DispatchBridge.TryGetManagedDepot(heliId, out managedDepot) && managedDepot == hqId)
                        continue;

                    try
                    {
                        // A failed Remove leaves c unchanged, so the loop only counts helis it
                        // actually unclaimed.
                        if (!home.Remove(heliId)) continue;
                        c--;
                        string tier;
                        if (tierById.TryGetValue(heliId, out tier)) DecrementTier(tierCount, hqId, tier);
                        Log.Info("[GP++] HeliportHQ: heli " + heliId + " unclaimed from over-subscribed HQ " + hqId + " (no stand available)");
                    }
                    catch (Exception) { break; }
                }
                count[hqId] = c;
            }

            // Release helis parked at another depot so they fly to their home HQ.
            // Capped per tick.
            int releaseBudget = REHOME_PER_TICK;
            foreach (var kv in snapshot)
            {
                if (releaseBudget <= 0) break;
                int heliId = kv.Key;
                int hqId = kv.Value;
                if (!s_hqs.ContainsKey(hqId)) continue;
                // Step 1 may have unclaimed this heli, so the live map must still point it at this
                // HQ.
                try { int h; if (!home.TryGetValue(heliId, out h) || h != hqId) continue; }
                catch (Exception) { break; }
                int managedDepot;
                // A release only happens when the heli is parked at a different depot and is not
                // emerging. Each successful release uses one of the REHOME_PER_TICK slots.
                if (DispatchBridge.TryGetManagedDepot(heliId, out managedDepot) && managedDepot != hqId
                    && !HeliApiBridge.IsEmergingOrPending(heliId))
                {
                    if (DispatchBridge.TryReleaseParkedHeli(heliId))
                    {
                        releaseBudget--;
                        Log.Info("[GP++] HeliportHQ: heli " + heliId + " released from depot " + managedDepot + " to fly to its home HQ " + hqId);
                    }
                }
            }

            // 2) Assign rehomes one heli at a time (cap REHOME_PER_TICK per tick): HQs still
            //    under capacity claim helis whose current home ranks their type lower.
            int rehomeLeft = REHOME_PER_TICK;

            foreach (var targetHq in hqIds)
            {
                // Once the rehome budget is spent, the rest of this tick's work is skipped.
                if (rehomeLeft <= 0) return;
                Dictionary<string, int> targetTiers;
                if (!tierCount.TryGetValue(targetHq, out targetTiers)) { targetTiers = new Dictionary<string, int>(); tierCount[targetHq] = targetTiers; }

                int homedCount;
                // The number of helis homed here, not free stands. The HQ counts as full once it
                // reaches STAND_CAPACITY (40).
                count.TryGetValue(targetHq, out homedCount);
                if (homedCount >= STAND_CAPACITY) continue;

                // Highest priority value first = first claim on free stands.
                var ordered = new System.Collections.Generic.List<KeyValuePair<int, int>>(snapshot);
                // The sort runs in descending type priority at this HQ, and tiers that cannot be
                // resolved rank as 0. List.Sort is unstable, so order among equal ranks is
                // arbitrary.
                ordered.Sort((x, y) =>
                {
                    string xt, yt;
                    tierById.TryGetValue(x.Key, out xt);
                    tierById.TryGetValue(y.Key, out yt);
                    int xp = xt != null ? GetTypePriority(targetHq, xt) : 0;
                    int yp = yt != null ? GetTypePriority(targetHq, yt) : 0;
                    return yp.CompareTo(xp);
                });

                foreach (var kv in ordered)
                {
                    if (rehomeLeft <= 0) break;
                    if (homedCount >= STAND_CAPACITY) break;  // stand-based: full at STAND_CAPACITY
                    int heliId = kv.Key;
                    int homeHq = kv.Value;
                    if (homeHq == targetHq) continue;

                    string tier;
                    if (!tierById.TryGetValue(heliId, out tier)) continue;

                    // Take this heli only if this HQ ranks its type strictly higher than its
                    // current home (or the home is gone), and this HQ's per-type limit isn't met.
                    if (s_hqs.ContainsKey(homeHq) && GetTypePriority(homeHq, tier) >= GetTypePriority(targetHq, tier))
                        continue;
                    if (HeliApiBridge.IsEmergingOrPending(heliId)) continue;

                    int tCount; targetTiers.TryGetValue(tier, out tCount);
                    if (tCount >= GetTypeMax(targetHq, tier)) continue;

                    try
                    {
                        // The home changes even if the release fails. The heli then switches on
                        // its next job cycle, as the log line states.
                        home[heliId] = targetHq;
                        bool released = DispatchBridge.TryReleaseParkedHeli(heliId);
                        rehomeLeft--;
                        targetTiers[tier] = tCount + 1;
                        homedCount++;
                        count[targetHq] = homedCount;
                        // The old home's counts drop here so that HQ sees the freed stand if it is
                        // visited later in this loop.
                        DecrementTier(tierCount, homeHq, tier);
                        DecrementTotal(count, homeHq);
                        Log.Info("[GP++] HeliportHQ: heli " + heliId + " home reassigned to HQ " + targetHq + (released ? "" : " (takes effect on next job cycle)"));
                    }
                    catch (Exception) { return; }
                }
            }
        }

        private static void DecrementTier(Dictionary<int, Dictionary<string, int>> counts, int hqId, string tier)
        {
            Dictionary<string, int> d;
            int c;
            // Missing entries are ignored and counts never go below zero.
            if (counts.TryGetValue(hqId, out d) && d.TryGetValue(tier, out c) && c > 0)
                d[tier] = c - 1;
        }

        private static void DecrementTotal(Dictionary<int, int> totals, int hqId)
        {
            int v;
            if (totals.TryGetValue(hqId, out v) && v > 0) totals[hqId] = v - 1;
        }

        private static void SyncHqs()
        {
            if (s_entitiesManager == null) return;

            var live = new HashSet<int>();
            foreach (VehicleDepot d in s_entitiesManager.GetAllEntitiesOfType<VehicleDepot>())
            {
                if (d == null || d.Prototype == null) continue;
                // HQs are recognised only by prototype id among all vehicle depots.
                if (d.Prototype.Id.Value != HeliportHQData.HeliportHQId.Value) continue;

                int id = d.Id.Value;
                live.Add(id);

                if (!s_hqs.ContainsKey(id))
                    RegisterHq(id, d);
            }

            // Drop HQ state for destroyed ones; their buffers go with them.
            List<int> dead = null;
            foreach (var kv in s_hqs)
            {
                if (!live.Contains(kv.Key))
                {
                    if (dead == null) dead = new List<int>();
                    dead.Add(kv.Key);
                }
            }
            if (dead != null)
            {
                // Only the buffers, service percentage and garage are dropped for a removed HQ.
                // Priority, refuel and per-type settings stay in memory, but SaveNow writes only
                // live HQs, so they vanish at the next save.
                foreach (int id in dead)
                {
                    UnregisterBuffers(s_hqs[id]);
                    s_hqs.Remove(id);
                    s_hqServicePct.Remove(id);
                    ServiceGaragePatch.UnregisterGarage(id);
                }
                ServiceGaragePatch.OnServicePctChanged();
            }
        }

        private static void RegisterHq(int entityId, VehicleDepot depot)
        {
            try
            {
                var state = new HqState { EntityId = entityId };

                // The service setting and garage are set up once per entity id. A loaded value is
                // consumed here and clamped to 0..s_serviceMaxPct, since LoadFuelFile stores it
                // unclamped.
                if (!s_hqServicePct.ContainsKey(entityId))
                {
                    int initPct = 0;
                    int pending;
                    if (s_pendingLoadedServicePct.TryGetValue(entityId, out pending))
                    {
                        initPct = Math.Max(0, Math.Min(s_serviceMaxPct, pending));
                        s_pendingLoadedServicePct.Remove(entityId);
                    }
                    s_hqServicePct[entityId] = initPct;
                    ServiceGaragePatch.RegisterGarage(entityId, HeliportHQData.HeliportHQId.Value);
                    ServiceGaragePatch.OnServicePctChanged();
                }

                // Without a resolved diesel product the HQ has no buffer, and the refuel and
                // pipe-receive paths return early for it.
                if (s_dieselProto != null)
                {
                    state.Diesel = new ProductBuffer(new Quantity(FUEL_CAPACITY), s_dieselProto);
                    int pending;
                    if (s_pendingLoadedFuel.TryGetValue(entityId, out pending) && pending > 0)
                        state.Diesel.StoreAsMuchAs(new Quantity(pending));
                    // A pending amount is consumed even when it is 0 or less, so it cannot reapply
                    // to a later registration.
                    s_pendingLoadedFuel.Remove(entityId);

                    if (s_vbReg != null)
                    {
                        // Reverse map lets the priority provider find the owning HQ entity.
                        s_fuelBufferOwner[state.Diesel] = entityId;
                        s_vbReg.TryRegisterInputBuffer(depot as IStaticEntity, state.Diesel,
                            HeliportHqFuelPriorityProvider.Shared, true, false, false, false);
                        state.Registered = true;
                    }
                }

                // The state is stored last. If anything above throws, the HQ stays out of s_hqs
                // and SyncHqs retries next tick. The s_hqServicePct guard then keeps the garage
                // from being registered twice.
                s_hqs[entityId] = state;
            }
            catch (Exception) { }
        }

        private static void UnregisterBuffers(HqState state)
        {
            try
            {
                if (state?.Diesel == null) return;
                if (s_vbReg != null && state.Registered)
                    s_vbReg.TryUnregisterInputBuffer(state.Diesel, false);
                s_fuelBufferOwner.Remove(state.Diesel);
                state.Registered = false;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Drops all HQ diesel buffers out of the vehicle-buffer registry;
        /// ReregisterAllWithVehicleRegistry adds them back. The HQ state is kept.
        /// </summary>
        public static void UnregisterAllFromVehicleRegistry()
        {
            try
            {
                // Unlike UnregisterBuffers, this keeps s_fuelBufferOwner entries. The priority
                // lookup therefore still resolves the owning HQ after
                // ReregisterAllWithVehicleRegistry.
                foreach (var kv in s_hqs)
                {
                    if (kv.Value?.Diesel != null && kv.Value.Registered)
                    {
                        if (s_vbReg != null) s_vbReg.TryUnregisterInputBuffer(kv.Value.Diesel, false);
                        kv.Value.Registered = false;
                    }
                }
            }
            catch (Exception) { }
        }

        public static void ReregisterAllWithVehicleRegistry()
        {
            try
            {
                if (s_vbReg == null || s_entitiesManager == null) return;
                foreach (var kv in s_hqs)
                {
                    HqState st = kv.Value;
                    // Buffers already registered are skipped, so calling this twice registers
                    // nothing twice.
                    if (st?.Diesel == null || st.Registered) continue;
                    Option<IEntity> opt = s_entitiesManager.GetEntity(new EntityId(kv.Key));
                    if (!opt.HasValue) continue;
                    var depot = opt.Value as IStaticEntity;
                    if (depot == null) continue;
                    s_vbReg.TryRegisterInputBuffer(depot, st.Diesel,
                        HeliportHqFuelPriorityProvider.Shared, true, false, false, false);
                    st.Registered = true;
                }
            }
            catch (Exception) { }
        }

        // ---------------------------------------------------------------------

        /// <summary>
        /// Diesel input priority for HQ buffers: ignored while the owning HQ has its
        /// logistics input disabled, otherwise a fixed strategy.
        /// </summary>
        public static BufferStrategy GetFuelInputPriority(IProductBuffer buffer, Quantity pendingQuantity)
        {
            // Resolve owning HQ → entity → logistics-input flag.
            try
            {
                // Only buffers registered through RegisterHq are in the owner map. Any other
                // buffer, or a failed lookup, gets the fixed strategy.
                if (buffer != null && s_fuelBufferOwner.TryGetValue(buffer, out var hqId)
                    && s_entitiesManager != null)
                {
                    Option<IEntity> opt = s_entitiesManager.GetEntity(new EntityId(hqId));
                    if (opt.HasValue && opt.Value is IEntityWithSimpleLogisticsControl ctrl && ctrl.IsLogisticsInputDisabled)
                        return BufferStrategy.Ignore;
                }
            }
            catch (Exception) { }

            return s_fuelPriorityProvider.GetInputPriority(buffer, pendingQuantity);
        }

        private static long s_tickCounter;
        private static IEntitiesManager s_entitiesManager;
        private static IVehicleBuffersRegistry s_vbReg;
        private static ProductProto s_dieselProto;
        private static string s_configDir;

        // ---- Diesel piping receiver ----
        // Diesel arriving at an HQ port is stored in the HQ's diesel buffer. StoreAsMuchAs
        // returns what did not fit, and that is reported back as the quantity not received.
        public static bool HandleDepotPortReceive(Mafi.Core.Buildings.VehicleDepots.VehicleDepotBase depot, Mafi.Core.ProductQuantity pq, ref Mafi.Quantity result)
        {
            try
            {
                // A disabled depot, non-diesel product or untracked HQ is left entirely to the
                // game's own receive path.
                if (depot == null || depot.IsNotEnabled) return true;
                if (s_dieselProto == null || pq.Product != s_dieselProto) return true;
                HqState state;
                if (!s_hqs.TryGetValue(depot.Id.Value, out state) || state?.Diesel == null) return true;

                Quantity stored = state.Diesel.StoreAsMuchAs(pq.Quantity);
                // Returning false skips the patched Harmony method and hands back result as the
                // amount not received; every return of true lets the game's own path run instead.
                if (stored == pq.Quantity) return true; // nothing fit: caller's default path

                if (s_flowLogged.Add(depot.Id.Value))   // once per HQ: confirm diesel flows via the pipe
                    Mafi.Log.Info("[GP++] HeliportHQ: diesel flowing via pipe at HQ " + depot.Id.Value);
                result = stored;
                return false;
            }
            catch (Exception) { return true; }
        }

        public static Quantity GetFuelQuantity(int hqId)
        {
            HqState state;
            if (s_hqs.TryGetValue(hqId, out state))
                if (state?.Diesel != null) return state.Diesel.Quantity;
            return Quantity.Zero;
        }

        /// <summary>Counts the landed helis within each HQ's radius, refuels them from that HQ's
        /// diesel and applies its service repair; helis no longer serviced get their
        /// maintenance multiplier restored.</summary>
        private static void RefuelLandedHelis()
        {
            if (s_entitiesManager == null || s_hqs.Count == 0) return;

            var hqCenter = new Dictionary<int, Mafi.Tile2f>();
            foreach (KeyValuePair<int, HqState> kv in s_hqs)
            {
                try
                {
                    Option<IEntity> opt = s_entitiesManager.GetEntity(new EntityId(kv.Key));
                    if (!opt.HasValue) continue;
                    var se = opt.Value as StaticEntity;
                    if (se != null) hqCenter[kv.Key] = se.Position2f;
                }
                catch (Exception) { }
            }
            if (hqCenter.Count == 0)
            {
                s_landedSnapshot.Clear();
                return;
            }

            var landed = new Dictionary<int, int>();
            var servicedNow = new HashSet<int>();
            foreach (var truck in s_entitiesManager.GetAllEntitiesOfType<Truck>())
            {
                try
                {
                    if (truck == null || !truck.IsSpawned) continue;
                    int heli = truck.Id.Value;
                    if (!HeliApiBridge.IsHelicopter(heli)) continue;
                    if (HeliApiBridge.GetLandingState(heli) != LANDED_STATE) continue;

                    // Each heli is counted, refuelled and serviced at the first HQ in range only,
                    // in s_hqs enumeration order. Both exits of the inner loop break, so
                    // overlapping radii never double-count or double-refuel a heli.
                    Mafi.Tile2f hp = truck.Position2f;
                    foreach (KeyValuePair<int, Mafi.Tile2f> hq in hqCenter)
                    {
                        float dx = (hp.X - hq.Value.X).ToFloat(), dy = (hp.Y - hq.Value.Y).ToFloat();
                        if (dx * dx + dy * dy > REFUEL_RADIUS_TILES * REFUEL_RADIUS_TILES) continue;

                        int n; landed.TryGetValue(hq.Key, out n); landed[hq.Key] = n + 1;
                        TryRefuelHeliAt(hq.Key, truck);
                        int pct = GetServicePct(hq.Key);
                        if (pct <= 0) break;
                        // The multiplier is 100 minus the service percentage, e.g. 30 % service
                        // gives 70 %.
                        try { truck.Maintenance?.SetDynamicExtraMultiplier((100 - pct).Percent()); }
                        catch (Exception) { }
                        servicedNow.Add(heli);
                        break;
                    }
                }
                catch (Exception) { }
            }

            // restore the multiplier of helis that left service
            if (s_servicedHelis.Count > 0)
            {
                List<int> restore = null;
                foreach (int id in s_servicedHelis)
                    if (!servicedNow.Contains(id)) { if (restore == null) restore = new List<int>(); restore.Add(id); }
                if (restore != null)
                {
                    foreach (int id in restore)
                    {
                        s_servicedHelis.Remove(id);
                        try
                        {
                            Option<IEntity> opt = s_entitiesManager.GetEntity(new EntityId(id));
                            if (!opt.HasValue) continue;
                            var t = opt.Value as Truck;
                            if (t != null) t.Maintenance?.SetDynamicExtraMultiplier(Percent.Hundred);
                        }
                        catch (Exception) { }
                    }
                }
            }
            foreach (int id in servicedNow) s_servicedHelis.Add(id);

            // Every tracked HQ gets an entry, 0 when nothing landed, so GetLandedCount never
            // reports a stale count for an HQ that emptied.
            foreach (KeyValuePair<int, HqState> kv in s_hqs)
            {
                int n;
                landed.TryGetValue(kv.Key, out n);
                s_landedSnapshot[kv.Key] = n;
            }
        }

        private static void TryRefuelHeliAt(int hqId, Truck truck)
        {
            try
            {
                if (s_dieselProto == null) return;
                if (!GetRefuelEnabled(hqId)) return;
                HqState state;
                if (!s_hqs.TryGetValue(hqId, out state) || state?.Diesel == null || state.Diesel.IsEmpty) return;
                if (truck.FuelTank.IsNone) return;
                // Helis whose tank holds another fuel are never refuelled from the diesel buffer.
                if (truck.FuelTank.Value.Proto.Product != s_dieselProto) return;

                // The offer is at most 5 per tick and never more than stored. If the HQ holds 3
                // and the tank takes 2, only 2 are removed from the buffer. A full 800 buffer
                // lasts 160 heli-ticks.
                Quantity amount = new Quantity(FUEL_REFUEL_RATE_PER_TICK).Min(state.Diesel.Quantity);
                if (amount.Value <= 0) return;
                Quantity notAdded = truck.AddFuelAsMuchAs(s_dieselProto.WithQuantity(amount));
                Quantity added = amount - notAdded;
                if (added.IsPositive) state.Diesel.RemoveExactly(added);
            }
            catch (Exception) { }
        }

        private static readonly Dictionary<int, HqState> s_hqs = new Dictionary<int, HqState>();
        private static readonly Dictionary<int, int> s_pendingLoadedFuel = new Dictionary<int, int>();
        private static readonly Dictionary<IProductBuffer, int> s_fuelBufferOwner = new Dictionary<IProductBuffer, int>();
        private static readonly Dictionary<int, int> s_hqPriority = new Dictionary<int, int>();
        private static readonly Dictionary<int, bool> s_refuelEnabled = new Dictionary<int, bool>();
        private static readonly ConcurrentDictionary<int, int> s_landedSnapshot = new ConcurrentDictionary<int, int>();

        // Service repair (per HeliportHQ entity id).
        private static readonly Dictionary<int, int> s_hqServicePct = new Dictionary<int, int>(); // live: % of stand CAPACITY kept repaired (0..max)
        private static readonly Dictionary<int, int> s_pendingLoadedServicePct = new Dictionary<int, int>(); // loaded before registration
        private static readonly HashSet<int> s_servicedHelis = new HashSet<int>();                 // helis we set a non-100% multiplier on, to restore
        // Per-heli consecutive-idle-tick counter for stranded detection (pruned every tick
        // for non-stranded helis; not persisted).
        private static readonly Dictionary<int, int> s_strandedTicks = new Dictionary<int, int>();
        // ---- Stand capacity + per-type priority ---------------------------------
        private static readonly Dictionary<int, Dictionary<string, int>> s_typeMax = new Dictionary<int, Dictionary<string, int>>();      // hq -> tierId -> max
        private static readonly Dictionary<int, Dictionary<string, int>> s_typePriority = new Dictionary<int, Dictionary<string, int>>(); // hq -> tierId -> priority
        // Heli prototypes per tier, resolved at init.
        private static readonly Dictionary<string, TruckProto> s_heliProtos = new Dictionary<string, TruckProto>();
        /// <summary>
        /// This order sets the order of type lines in the save file and of prototype resolution.
        /// </summary>
        public static readonly string[] HeliTierIds = { "CargoHelicopter", "CargoHelicopterT2", "CargoHelicopterT3" };

        // Service-repair config, set at init.
        private static int s_serviceMaxPct = 30;
        private static int s_servicePowerPerPctKw = 60;
        private static int s_serviceWorkersPerStep = 22;

        private static readonly StaticPriorityProvider s_fuelPriorityProvider = new StaticPriorityProvider(
            new BufferStrategy(8, new Quantity(400)));

        // Piping flow is reported once per HQ (first pipe transfer), not every second.
        private static readonly HashSet<int> s_flowLogged = new HashSet<int>();

        private class HqState
        {
            public int EntityId;
            public ProductBuffer Diesel;
            public bool Registered;
        }
    }
}
