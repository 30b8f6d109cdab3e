/*
 * Keeps idle excavators, tree planters and tree harvesters parked inside registered HQ buildings,
 * refuels them there and lowers their maintenance while they are parked. Tick drives the per-HQ
 * passes in order: the construction check, pulling the nearest idle vehicles into free slots, and
 * releasing queued vehicles one at a time. It then observes every tracked vehicle, runs idle
 * recalls and priority rebalancing, refuels parked vehicles and sends returned empty batteries
 * away. UpdateApproach moves inbound vehicles from the door to the inside tile and keeps each
 * door's state. All state is static and shared: s_hqs holds each HQ's slot array, and s_parked
 * maps each tracked vehicle to its HQ and slot, which must stay in step with InboundCount.
 * Initialize must run first, and SetSaveName clears the previous save's state and loads the text
 * files that SaveNow writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mafi;
using Mafi.Base;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static;
using Mafi.Core.Prototypes;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Jobs;
using Mafi.Core.PathFinding.Goals;
using Mafi.Core.Vehicles.Excavators;
using Mafi.Core.Vehicles.TreeHarvesters;
using Mafi.Core.Vehicles.TreePlanters;
using UnityEngine;

namespace GameplayPP
{
    /// <summary>
    /// Every field and method is static, so the process holds one set of HQs and one set of tracked
    /// vehicles.
    /// </summary>
    public class ExcavatorParkingManager
    {
        /// <summary>
        /// Cached FieldInfo for the vehicle queue field of StorageBase. ResolveStorageQueue looks
        /// it up once and reuses it for every HQ; if no type in the chain has the field, it stays
        /// null and HQs get no queue.
        /// </summary>
        private static FieldInfo s_storageQueueField;
        /// <summary>
        /// In PumpQueue, the longest wait, in ticks, behind a released vehicle that has not parked
        /// yet.
        /// </summary>
        private const int QUEUE_RELEASE_DEADLOCK_TICKS = 30;
        /// <summary>
        /// Minimum gap, in ticks, between two releases in PumpQueue. It applies even when the
        /// previously released vehicle has already parked.
        /// </summary>
        private const int QUEUE_RELEASE_COOLDOWN_TICKS = 2;
        private const float QUEUE_CLEAR_DIST_SQ = 90f;

        /// <summary>
        /// Capacity, in product units, of each fuel buffer per HQ. It is also the upper clamp for
        /// fuel amounts read back from the settings file, and half of it (400) is the quantity
        /// handed to the fuel priority strategy.
        /// </summary>
        public const int FUEL_CAPACITY = 100 * 8;
        /// <summary>
        /// Most fuel that RefuelParkedExcavators moves from an HQ buffer into one parked vehicle in
        /// one tick.
        /// </summary>
        public const int FUEL_REFUEL_RATE_PER_TICK = 5;

        // Relative positions read from the vanilla T3 vehicle depot prototype.
        public static float VanillaT3DespawnRelX;
        public static float VanillaT3DespawnRelY;
        public static float VanillaT3InsideRelX;
        public static float VanillaT3InsideRelY;
        public static float VanillaT3SpawnRelX;
        public static float VanillaT3SpawnRelY;
        public static float VanillaT3SpawnDriveRelX;
        public static float VanillaT3SpawnDriveRelY;
        /// <summary>
        /// Set once ReadVanillaT3DepotTile has read the depot prototype without an exception. It is
        /// set even if some of the four fields were missing, and their pairs then keep their
        /// earlier values.
        /// </summary>
        public static bool VanillaT3PositionsLoaded;

        /// <summary>
        /// Registry through which trucks find input buffers; HQ fuel buffers are added to it and
        /// removed from it. When it is null, buffers still exist in s_hqFuel for refuelling but are
        /// not offered to trucks.
        /// </summary>
        private static IVehicleBuffersRegistry s_vbReg;
        private static VehicleQueueJobFactory s_queueJobFactory;

        /// <summary>
        /// Fuel product prototypes resolved in ResolveFuelProtos. A null entry means the database
        /// lacks that product, and the matching HQ buffer and port product are then not created.
        /// </summary>
        private static ProductProto s_dieselProto;
        private static ProductProto s_syntDieselProto;
        private static ProductProto s_hydrogenProto;
        private static ProductProto s_batteryProto;
        private static ProductProto s_emptyBatteryProto;

        /// <summary>
        /// Fallback priority for fuel buffers whose HQ accepts input. The strategy is built from
        /// the shown arguments, the quantity being FUEL_CAPACITY / 2, i.e. 400.
        /// </summary>
        private static readonly Mafi.Core.Vehicles.StaticPriorityProvider s_fuelPriorityProvider =
            new Mafi.Core.Vehicles.StaticPriorityProvider(
                new Mafi.Core.Vehicles.BufferStrategy(
                    8,
                    new Mafi.Quantity(FUEL_CAPACITY / 2)));

        /// <summary>
        /// Maps each registered fuel buffer back to its HQ entity id, so GetFuelInputPriority can
        /// look up that HQ's logistics setting. RegisterFuelBuffers fills it, and UnregisterBuffers
        /// and SetSaveName prune it. It is kept across UnregisterAllFromVehicleRegistry, so
        /// re-registration needs no new entries.
        /// </summary>
        private static readonly Dictionary<IProductBuffer, int> s_fuelBufferOwner = new Dictionary<IProductBuffer, int>();

        /// <summary>
        /// Returns Ignore only when the owning HQ still exists and reports logistics input
        /// disabled; every other case uses the static strategy. An unknown buffer, a missing entity
        /// or an exception during the lookup all fall through to the static strategy.
        /// </summary>
        public static Mafi.Core.Vehicles.BufferStrategy GetFuelInputPriority(IProductBuffer buffer, Mafi.Quantity pendingQuantity)
        {
            try
            {
                int hqId;
                if (buffer != null && s_fuelBufferOwner.TryGetValue(buffer, out hqId)
                    && s_entitiesManager != null)
                {
                    Mafi.Option<Mafi.Core.Entities.IEntity> entityOpt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(hqId));
                    if (entityOpt.HasValue)
                    {
                        IEntityWithSimpleLogisticsControl logistics = entityOpt.Value as IEntityWithSimpleLogisticsControl;
                        if (logistics != null && logistics.IsLogisticsInputDisabled)
                            return Mafi.Core.Vehicles.BufferStrategy.Ignore;
                    }
                }
            }
            catch { }
            return s_fuelPriorityProvider.GetInputPriority(buffer, pendingQuantity);
        }

        /// <summary>
        /// Stores the game services in static fields and must run before Tick or any HQ
        /// registration. Negative percent, kW and worker settings are raised to zero. The eligible
        /// set, the fuel protos and the depot positions are built from the database given here, and
        /// the removal handler is attached last.
        /// </summary>
        public static void Initialize(IEntitiesManager entitiesManager, IVehiclesManager vehiclesManager,
            VehicleGoalsFactory goalsFactory, NavigateToJob.Factory navJobFactory, ProtosDb protosDb,
            IVehicleBuffersRegistry vbReg, VehicleQueueJobFactory queueJobFactory,
            int serviceMaxPct, int servicePowerPerPctKw, int serviceWorkersPerStep)
        {
            s_entitiesManager = entitiesManager;
            s_vehiclesManager = vehiclesManager;
            s_goalsFactory = goalsFactory;
            s_navJobFactory = navJobFactory;
            s_protosDb = protosDb;
            s_vbReg = vbReg;
            s_queueJobFactory = queueJobFactory;
            s_serviceMaxPct = Math.Max(0, serviceMaxPct);
            s_servicePowerPerPctKw = Math.Max(0, servicePowerPerPctKw);
            s_serviceWorkersPerStep = Math.Max(0, serviceWorkersPerStep);

            // BuildEligibleSet reads s_protosDb, so it has to follow the assignment above.
            BuildEligibleSet();
            ResolveFuelProtos(protosDb);
            ReadVanillaT3DepotTile(protosDb);

            try
            {
                // A fresh object serves as the subscription owner. If subscribing throws, the
                // error is swallowed, and removed vehicles then leave their slots only through the
                // missing-entity check in ObserveExcavator.
                s_entitiesManager.EntityRemoved.AddNonSaveable(new object(), OnAnyEntityRemoved);
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Reads the spawn / despawn positions of the vanilla T3 vehicle depot via reflection.
        /// </summary>
        private static void ReadVanillaT3DepotTile(ProtosDb db)
        {
            try
            {
                if (db == null) return;
                // GetOrThrow throws if the T3 depot prototype is missing. The catch below then
                // leaves VanillaT3PositionsLoaded false and every position at its previous value.
                VehicleDepotProto depot = db.GetOrThrow<VehicleDepotProto>(Ids.Buildings.VehiclesDepotT3);

                // The four position fields live on a base class, so the type chain is walked by
                // simple name until VehicleDepotBaseProto is reached. If no class in the chain has
                // that name, nothing is read and the flag stays false.
                Type baseType = depot.GetType();
                while (baseType != null && baseType.Name != "VehicleDepotBaseProto")
                    baseType = baseType.BaseType;
                if (baseType == null) return;

                FieldInfo despawnDriveField = baseType.GetField("DespawnDriveTargetPosition", BindingFlags.Public | BindingFlags.Instance);
                FieldInfo despawnField = baseType.GetField("DespawnPosition", BindingFlags.Public | BindingFlags.Instance);
                FieldInfo spawnField = baseType.GetField("SpawnPosition", BindingFlags.Public | BindingFlags.Instance);
                FieldInfo spawnDriveField = baseType.GetField("SpawnDriveTargetPosition", BindingFlags.Public | BindingFlags.Instance);

                // DespawnDriveTargetPosition feeds the Despawn pair and DespawnPosition feeds the
                // Inside pair. An absent field is skipped, and its pair keeps its previous value.
                if (despawnDriveField != null)
                    ReadRelativePosition(despawnDriveField.GetValue(depot), out VanillaT3DespawnRelX, out VanillaT3DespawnRelY);
                if (despawnField != null)
                    ReadRelativePosition(despawnField.GetValue(depot), out VanillaT3InsideRelX, out VanillaT3InsideRelY);
                if (spawnField != null)
                    ReadRelativePosition(spawnField.GetValue(depot), out VanillaT3SpawnRelX, out VanillaT3SpawnRelY);
                if (spawnDriveField != null)
                    ReadRelativePosition(spawnDriveField.GetValue(depot), out VanillaT3SpawnDriveRelX, out VanillaT3SpawnDriveRelY);

                VanillaT3PositionsLoaded = true;
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Reads public X and Y fields of the boxed position as Fix32 and converts them to float. A
        /// missing field or a different field type throws, and the caller's catch absorbs it.
        /// </summary>
        private static void ReadRelativePosition(object position, out float x, out float y)
        {
            Type t = position.GetType();
            x = ((Fix32)t.GetField("X").GetValue(position)).ToFloat();
            y = ((Fix32)t.GetField("Y").GetValue(position)).ToFloat();
        }

        private static void ResolveFuelProtos(ProtosDb db)
        {
            try
            {
                ProductProto proto;
                // Each product is looked up on its own, so a missing id leaves only its own field
                // unchanged (null on the first run).
                if (db.TryGetProto<ProductProto>(Ids.Products.Diesel, out proto))
                    s_dieselProto = proto;
                if (db.TryGetProto<ProductProto>(Ids.Products.Hydrogen, out proto))
                    s_hydrogenProto = proto;
                if (db.TryGetProto<ProductProto>(new ProductProto.ID("SyntheticDiesel"), out proto))
                    s_syntDieselProto = proto;
                if (db.TryGetProto<ProductProto>(new ProductProto.ID("Product_Battery18650Charged"), out proto))
                    s_batteryProto = proto;
                if (db.TryGetProto<ProductProto>(new ProductProto.ID("Product_Battery18650Empty"), out proto))
                    s_emptyBatteryProto = proto;
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Live fuel buffers per HQ entity id. RegisterFuelBuffers creates them lazily on the first
        /// tick that finds the HQ constructed.
        /// </summary>
        private static readonly Dictionary<int, HQFuelState> s_hqFuel = new Dictionary<int, HQFuelState>();
        /// <summary>
        /// Fuel amounts read by LoadAll, keyed by HQ id and then by the names SaveFuelFile writes.
        /// Each HQ's entry is consumed once, when its buffers are created.
        /// </summary>
        private static readonly Dictionary<int, Dictionary<string, int>> s_pendingLoadedFuel = new Dictionary<int, Dictionary<string, int>>();

        /// <summary>
        /// Current service percentage per HQ, in [0, s_serviceMaxPct]. InitServiceConfig creates
        /// entries at HQ registration, and SetServicePct creates them on demand.
        /// </summary>
        private static readonly Dictionary<int, int> s_hqServicePct = new Dictionary<int, int>();
        /// <summary>
        /// Saved percentages waiting for their HQ to register; InitServiceConfig consumes them.
        /// </summary>
        private static readonly Dictionary<int, int> s_pendingLoadedServicePct = new Dictionary<int, int>();
        /// <summary>
        /// Defaults in force until Initialize replaces them with the configured values.
        /// </summary>
        private static int s_serviceMaxPct = 30;
        private static int s_servicePowerPerPctKw = 60;
        private static int s_serviceWorkersPerStep = 22;

        public static int GetServiceMaxPct() => s_serviceMaxPct;

        /// <summary>
        /// An unknown HQ reports 0%, the same as service switched off.
        /// </summary>
        public static int GetServicePct(int hqEntityId)
        {
            if (!s_hqServicePct.TryGetValue(hqEntityId, out int v)) return 0;
            return v;
        }

        /// <summary>
        /// Clamps the value; for example, 45 with the default maximum of 30 becomes 30. The garage
        /// patch is notified and parked vehicles are updated only when the stored value actually
        /// changes. Inbound vehicles pick the value up when they arrive.
        /// </summary>
        public static void SetServicePct(int hqEntityId, int value)
        {
            int clamped = Mathf.Clamp(value, 0, s_serviceMaxPct);
            int previous = GetServicePct(hqEntityId);
            s_hqServicePct[hqEntityId] = clamped;
            if (clamped != previous)
            {
                ServiceGaragePatch.OnServicePctChanged();
                ReapplyServiceToParkedExcavators(hqEntityId);
            }
        }

        /// <summary>
        /// Workers needed for the HQ's current percentage, rounded up. With 10% and 22 workers per
        /// step, 10 × 22 × 1.5 / 10 = 33. Zero percent, or a zero per-step setting, needs no
        /// workers.
        /// </summary>
        public static int GetServiceWorkerCount(int hqEntityId)
        {
            int pct = GetServicePct(hqEntityId);
            if (pct <= 0 || s_serviceWorkersPerStep <= 0) return 0;
            return (int)System.Math.Ceiling((double)pct * s_serviceWorkersPerStep * 1.5 / 10.0);
        }

        /// <summary>
        /// Power demand grows linearly with the percentage; for example, 30% at 60 kW per percent
        /// is 1800 kW.
        /// </summary>
        public static int GetServiceKw(int hqEntityId) => GetServicePct(hqEntityId) * s_servicePowerPerPctKw;

        /// <summary>
        /// Pushes the service section's power and worker demand through ServiceGaragePatch.
        /// </summary>
        public static void PumpServicePower()
        {
            ServiceGaragePatch.PumpExcavatorParkingPower();
        }

        /// <summary>
        /// Sums worker demand over every HQ with a service entry. HQs at 0% are included and add
        /// nothing.
        /// </summary>
        public static int GetServiceTotalWorkers()
        {
            int sum = 0;
            foreach (KeyValuePair<int, int> kv in s_hqServicePct)
                sum += GetServiceWorkerCount(kv.Key);
            return sum;
        }

        /// <summary>
        /// Runs once per HQ registration. An HQ that already has an entry keeps its value and is
        /// not registered with the garage patch again.
        /// </summary>
        private static void InitServiceConfig(int entityId)
        {
            if (s_hqServicePct.ContainsKey(entityId)) return;

            // Service starts at 0% unless a saved value is pending for this HQ.
            int pct = 0;
            if (s_pendingLoadedServicePct.TryGetValue(entityId, out int savedPct))
            {
                pct = Mathf.Clamp(savedPct, 0, s_serviceMaxPct);
                s_pendingLoadedServicePct.Remove(entityId);
            }
            s_hqServicePct[entityId] = pct;
            ServiceGaragePatch.RegisterGarage(entityId, ExcavatorParkingData.ExcavatorParkingId.Value);
        }

        /// <summary>
        /// Reapplies the current percentage only to vehicles marked IsParked at this HQ. Inbound or
        /// queued vehicles get it later, when they park.
        /// </summary>
        private static void ReapplyServiceToParkedExcavators(int hqEntityId)
        {
            try
            {
                if (s_entitiesManager == null) return;
                foreach (KeyValuePair<int, ParkedState> kv in s_parked)
                {
                    ParkedState st = kv.Value;
                    if (st == null || !st.IsParked || st.HQEntityId != hqEntityId) continue;

                    Vehicle ex = null;
                    try
                    {
                        Mafi.Option<Mafi.Core.Entities.IEntity> entOpt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(kv.Key));
                        if (entOpt.HasValue) ex = entOpt.Value as Vehicle;
                    }
                    catch { }
                    if (ex != null) ApplyServiceReduction(ex, hqEntityId);
                }
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// The multiplier is (100 - pct) percent; for example, 20% service gives 80%. A percentage
        /// of zero hands over to RemoveServiceReduction instead.
        /// </summary>
        private static void ApplyServiceReduction(Vehicle ex, int hqEntityId)
        {
            try
            {
                int pct = GetServicePct(hqEntityId);
                if (pct <= 0)
                {
                    RemoveServiceReduction(ex);
                    return;
                }
                // The service percentage lowers the maintenance multiplier to (100 - pct)%.
                try { ex.Maintenance?.SetDynamicExtraMultiplier((100 - pct).Percent()); } catch { }
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Called when a vehicle leaves its slot by eviction or reassignment, and whenever the HQ's
        /// service is at zero.
        /// </summary>
        private static void RemoveServiceReduction(Vehicle ex)
        {
            try
            {
                if (ex == null) return;
                // Back to the neutral multiplier.
                try { ex.Maintenance?.SetDynamicExtraMultiplier(Percent.Hundred); } catch { }
            }
            catch (System.Exception) { }
        }
        /// <summary>
        /// Called on every tick for every constructed HQ. After the first call, RegisterFuelBuffers
        /// returns at once on its dictionary check.
        /// </summary>
        private static void EnsureBuffersRegistered(int entityId)
        {
            // Registers the fuel buffers of this HQ if they are not registered yet.
            RegisterFuelBuffers(entityId);
        }

        /// <summary>
        /// Creates a ProductBuffer for each eligible fuel type and registers it
        /// with the VehicleBuffersRegistry so trucks can path-find to this HQ
        /// and deliver fuel via priority-based input buffer competition.
        /// Restores persisted amounts from s_pendingLoadedFuel if present.
        /// </summary>
        private static void RegisterFuelBuffers(int entityId)
        {
            try
            {
                // One fuel state per HQ; this early return is what keeps the per-tick call cheap.
                if (s_hqFuel.ContainsKey(entityId)) return;
                if (s_entitiesManager == null) return;

                Mafi.Option<Mafi.Core.Entities.IEntity> entOpt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(entityId));
                if (!entOpt.HasValue) return;
                // The registry needs a static entity as the buffer owner. Anything else leaves the
                // HQ without fuel buffers, and the next tick tries again.
                IStaticEntity entity = entOpt.Value as IStaticEntity;
                if (entity == null) return;

                HQFuelState state = new HQFuelState();
                Quantity cap = new Quantity(FUEL_CAPACITY);

                if (s_dieselProto != null)
                    state.Diesel = new Mafi.Core.Entities.Static.ProductBuffer(cap, s_dieselProto);
                if (s_syntDieselProto != null)
                    state.SyntDiesel = new Mafi.Core.Entities.Static.ProductBuffer(cap, s_syntDieselProto);
                if (s_hydrogenProto != null)
                    state.Hydrogen = new Mafi.Core.Entities.Static.ProductBuffer(cap, s_hydrogenProto);
                if (s_batteryProto != null)
                    state.Battery = new Mafi.Core.Entities.Static.ProductBuffer(cap, s_batteryProto);
                // Empties are created only together with the charged-battery buffer, because
                // battery refuelling is what feeds them. They hold EMPTY_BUFFER_CAP units and are
                // not offered to trucks.
                if (s_batteryProto != null && s_emptyBatteryProto != null)
                    state.Empties = new Mafi.Core.Entities.Static.ProductBuffer(new Quantity(EMPTY_BUFFER_CAP), s_emptyBatteryProto);

                // Restore persisted amounts if pending.
                Dictionary<string, int> pending;
                // The keys match the names SaveFuelFile writes, and zero or missing amounts leave
                // a buffer empty. The pending entry is dropped afterwards, so a buffer re-created
                // later starts empty.
                if (s_pendingLoadedFuel.TryGetValue(entityId, out pending))
                {
                    int dieselAmt, syntAmt, hydroAmt, battAmt, emptiesAmt;
                    if (state.Diesel != null && pending.TryGetValue("Diesel", out dieselAmt) && dieselAmt > 0)
                        state.Diesel.StoreAsMuchAs(new Quantity(dieselAmt));
                    if (state.SyntDiesel != null && pending.TryGetValue("SyntheticDiesel", out syntAmt) && syntAmt > 0)
                        state.SyntDiesel.StoreAsMuchAs(new Quantity(syntAmt));
                    if (state.Hydrogen != null && pending.TryGetValue("Hydrogen", out hydroAmt) && hydroAmt > 0)
                        state.Hydrogen.StoreAsMuchAs(new Quantity(hydroAmt));
                    if (state.Battery != null && pending.TryGetValue("Battery", out battAmt) && battAmt > 0)
                        state.Battery.StoreAsMuchAs(new Quantity(battAmt));
                    if (state.Empties != null && pending.TryGetValue("Empties", out emptiesAmt) && emptiesAmt > 0)
                        state.Empties.StoreAsMuchAs(new Quantity(emptiesAmt));
                    s_pendingLoadedFuel.Remove(entityId);
                }

                // Stored before registration, so a registration that throws still leaves the
                // buffers reachable through GetFuelState and refuelling.
                s_hqFuel[entityId] = state;

                if (s_vbReg != null)
                {
                    // Only the four fuel buffers are registered as truck inputs;
                    // DrainEmptiesToShipyard empties the fifth buffer instead.
                    if (state.Diesel != null)
                    {
                        s_fuelBufferOwner[state.Diesel] = entityId;
                        s_vbReg.TryRegisterInputBuffer(entity, state.Diesel,
                            ExcavatorFuelPriorityProvider.Shared, true, false, false, false);
                    }
                    if (state.SyntDiesel != null)
                    {
                        s_fuelBufferOwner[state.SyntDiesel] = entityId;
                        s_vbReg.TryRegisterInputBuffer(entity, state.SyntDiesel,
                            ExcavatorFuelPriorityProvider.Shared, true, false, false, false);
                    }
                    if (state.Hydrogen != null)
                    {
                        s_fuelBufferOwner[state.Hydrogen] = entityId;
                        s_vbReg.TryRegisterInputBuffer(entity, state.Hydrogen,
                            ExcavatorFuelPriorityProvider.Shared, true, false, false, false);
                    }
                    if (state.Battery != null)
                    {
                        s_fuelBufferOwner[state.Battery] = entityId;
                        s_vbReg.TryRegisterInputBuffer(entity, state.Battery,
                            ExcavatorFuelPriorityProvider.Shared, true, false, false, false);
                    }
                }
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Unregisters fuel buffers from the VehicleBuffersRegistry for a given
        /// HQ (used on unload/unregister cleanup).
        /// </summary>
        private static void UnregisterBuffers(int entityId)
        {
            // The HQ's fuel state is discarded together with its contents. If the HQ later becomes
            // constructed again, RegisterFuelBuffers builds new, empty buffers, because the saved
            // amounts were consumed when the buffers were first created.
            try
            {
                HQFuelState state;
                if (s_hqFuel.TryGetValue(entityId, out state))
                {
                    try
                    {
                        if (s_vbReg != null)
                        {
                            if (state.Diesel != null)
                            { s_vbReg.TryUnregisterInputBuffer(state.Diesel, false); s_fuelBufferOwner.Remove(state.Diesel); }
                            if (state.SyntDiesel != null)
                            { s_vbReg.TryUnregisterInputBuffer(state.SyntDiesel, false); s_fuelBufferOwner.Remove(state.SyntDiesel); }
                            if (state.Hydrogen != null)
                            { s_vbReg.TryUnregisterInputBuffer(state.Hydrogen, false); s_fuelBufferOwner.Remove(state.Hydrogen); }
                            if (state.Battery != null)
                            { s_vbReg.TryUnregisterInputBuffer(state.Battery, false); s_fuelBufferOwner.Remove(state.Battery); }
                        }
                    }
                    catch { }
                    // Removed even if the registry calls above threw.
                    s_hqFuel.Remove(entityId);
                }
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Temporarily removes all HQ fuel buffers from the VehicleBuffersRegistry
        /// so vanilla input-port transfers cannot route products into them.
        /// UI and mod access remain on <see cref="s_hqFuel"/>; call
        /// <see cref="ReregisterAllWithVehicleRegistry"/> after vanilla transfers.
        /// </summary>
        public static void UnregisterAllFromVehicleRegistry()
        {
            // The owner entries in s_fuelBufferOwner and the buffers in s_hqFuel stay as they are,
            // so ReregisterAllWithVehicleRegistry restores the same buffer objects.
            if (s_vbReg == null) return;
            try
            {
                foreach (HQFuelState state in s_hqFuel.Values)
                {
                    if (state == null) continue;
                    if (state.Diesel != null) s_vbReg.TryUnregisterInputBuffer(state.Diesel, false);
                    if (state.SyntDiesel != null) s_vbReg.TryUnregisterInputBuffer(state.SyntDiesel, false);
                    if (state.Hydrogen != null) s_vbReg.TryUnregisterInputBuffer(state.Hydrogen, false);
                    if (state.Battery != null) s_vbReg.TryUnregisterInputBuffer(state.Battery, false);
                }
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Re-registers fuel buffers after a vanilla transfer pass (see
        /// <see cref="UnregisterAllFromVehicleRegistry"/>).
        /// </summary>
        public static void ReregisterAllWithVehicleRegistry()
        {
            // An HQ whose entity is gone or is not static is skipped and stays off the registry.
            if (s_vbReg == null || s_entitiesManager == null) return;
            try
            {
                foreach (KeyValuePair<int, HQFuelState> kv in s_hqFuel)
                {
                    HQFuelState state = kv.Value;
                    if (state == null) continue;

                    Mafi.Option<Mafi.Core.Entities.IEntity> entOpt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(kv.Key));
                    IStaticEntity ent = entOpt.HasValue ? entOpt.Value as IStaticEntity : null;
                    if (ent == null) continue;

                    if (state.Diesel != null)
                        s_vbReg.TryRegisterInputBuffer(ent, state.Diesel,
                            ExcavatorFuelPriorityProvider.Shared, true, false, false, false);
                    if (state.SyntDiesel != null)
                        s_vbReg.TryRegisterInputBuffer(ent, state.SyntDiesel,
                            ExcavatorFuelPriorityProvider.Shared, true, false, false, false);
                    if (state.Hydrogen != null)
                        s_vbReg.TryRegisterInputBuffer(ent, state.Hydrogen,
                            ExcavatorFuelPriorityProvider.Shared, true, false, false, false);
                    if (state.Battery != null)
                        s_vbReg.TryRegisterInputBuffer(ent, state.Battery,
                            ExcavatorFuelPriorityProvider.Shared, true, false, false, false);
                }
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Evicts all excavators parked at an HQ. Used when the HQ construction
        /// state changes or the HQ is paused/destroyed.
        /// </summary>
        private static void EvictAllFromHq(HQSlotData data)
        {
            // Each occupied slot is passed to EvictExcavator in index order. That call zeroes the
            // slot, removes the tracking entry, and lowers InboundCount for a vehicle that had not
            // parked yet.
            try
            {
                for (int i = 0; i < data.Slots.Length; i++)
                {
                    int vid = data.Slots[i];
                    if (vid != 0)
                    {
                        EvictExcavator(data, i, vid);
                    }
                }
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Handles an HQ that is not fully constructed: evicts parked excavators
        /// and unregisters its fuel buffers.
        /// </summary>
        private static void HandleNotConstructed(HQSlotData data)
        {
            // Runs on every tick while the HQ is unconstructed. With its slots empty, eviction
            // finds nothing, and buffer removal has nothing to remove after the first time.
            EvictAllFromHq(data);
            UnregisterBuffers(data.EntityId);
        }

        /// <summary>
        /// Tears down everything kept for an HQ. The slots are evicted while the HQ data still
        /// exists, so the vehicles first get their evict-tile orders and exit tracking. The saved
        /// MaxAllowed and per-type settings are kept, and the garage patch recomputes after the
        /// garage is removed.
        /// </summary>
        public static void UnregisterHQ(int entityId)
        {
            try
            {
                HQSlotData data;
                if (!s_hqs.TryGetValue(entityId, out data)) return;

                EvictAllFromHq(data);

                for (int i = 0; i < data.Slots.Length; i++)
                {
                    int vid = data.Slots[i];
                    if (vid != 0) s_parked.Remove(vid);
                }

                s_hqs.Remove(entityId);
                RemovePendingInsideRestoreForHQ(entityId);
                UnregisterBuffers(entityId);
                s_hqServicePct.Remove(entityId);
                ServiceGaragePatch.UnregisterGarage(entityId);
                ServiceGaragePatch.OnServicePctChanged();
            }
            catch (System.Exception) { }
        }

        // ---- Fuel helpers ---------------------------------------------------

        /// <summary>
        /// Gets the fuel state for an HQ, or null if not registered.
        /// </summary>
        public static HQFuelState GetFuelState(int hqEntityId)
        {
            HQFuelState state;
            return s_hqFuel.TryGetValue(hqEntityId, out state) ? state : null;
        }

        /// <summary>
        /// Gets the ProductProto for a fuel type key ("Diesel", "SyntheticDiesel",
        /// "Hydrogen", "Battery").
        /// </summary>
        public static ProductProto GetFuelProto(string key)
        {
            // The keys are the strings used in the fuel settings file. Any other key, including
            // "Empties", gives null.
            switch (key)
            {
                case "Diesel": return s_dieselProto;
                case "SyntheticDiesel": return s_syntDieselProto;
                case "Hydrogen": return s_hydrogenProto;
                case "Battery": return s_batteryProto;
                default: return null;
            }
        }

        // ---- Storage / port overrides (called from Harmony patches) ----------

        /// <summary>
        /// Vanilla StorageBase.ReceiveProducts patch: stores eligible fuel into
        /// the per-HQ fuel buffer instead of the portable storage. Non-fuel
        /// products return the provided pq.Quantity to indicate failure.
        /// </summary>
        public static bool HandlePortReceive(Storage storage, ProductQuantity pq, ref Quantity result)
        {
            // The return value follows the Harmony prefix rule: false skips the vanilla method and
            // keeps result, while true lets vanilla run. A disabled storage, and a fuel product
            // whose buffer has room, are answered here. Everything else, including batteries, full
            // buffers and exceptions, sets result to the full quantity and falls through to
            // vanilla.
            try
            {
                if (!storage.IsEnabled) { result = pq.Quantity; return false; }
                int entityId = storage.Id.Value;

                HQFuelState state;
                // Products are compared by prototype reference, so a fuel proto that failed to
                // resolve matches nothing.
                if (pq.Product == s_dieselProto)
                {
                    if (s_hqFuel.TryGetValue(entityId, out state) && state.Diesel != null && state.Diesel.Quantity < state.Diesel.Capacity)
                    {
                        // The buffer's return value becomes the result and vanilla is skipped, so
                        // the product goes into the HQ buffer instead of the storage.
                        result = state.Diesel.StoreAsMuchAs(pq.Quantity);
                        return false;
                    }
                }
                else if (pq.Product == s_syntDieselProto)
                {
                    if (s_hqFuel.TryGetValue(entityId, out state) && state.SyntDiesel != null && state.SyntDiesel.Quantity < state.SyntDiesel.Capacity)
                    {
                        result = state.SyntDiesel.StoreAsMuchAs(pq.Quantity);
                        return false;
                    }
                }
                else if (pq.Product == s_hydrogenProto)
                {
                    if (s_hqFuel.TryGetValue(entityId, out state) && state.Hydrogen != null && state.Hydrogen.Quantity < state.Hydrogen.Capacity)
                    {
                        result = state.Hydrogen.StoreAsMuchAs(pq.Quantity);
                        return false;
                    }
                }

                result = pq.Quantity;
                return true;
            }
            catch
            {
                result = pq.Quantity;
                return true;
            }
        }

        /// <summary>
        /// Vanilla StorageBase.CouldPotentiallyReceiveNew patch: returns true
        /// if fuel buffers have capacity for new products.
        /// </summary>
        public static bool HandlePortCouldReceive(Storage storage, ref bool result)
        {
            // Answers for the storage in every normal case: true only while at least one of the
            // three port-fed buffers has room, and false when the storage is disabled, has no fuel
            // state or is full. Only an exception hands the decision back to vanilla.
            try
            {
                if (!storage.IsEnabled) { result = false; return false; }
                int entityId = storage.Id.Value;

                HQFuelState state;
                if (s_hqFuel.TryGetValue(entityId, out state))
                {
                    if (state.Diesel != null && state.Diesel.Quantity < state.Diesel.Capacity) { result = true; return false; }
                    if (state.SyntDiesel != null && state.SyntDiesel.Quantity < state.SyntDiesel.Capacity) { result = true; return false; }
                    if (state.Hydrogen != null && state.Hydrogen.Quantity < state.Hydrogen.Capacity) { result = true; return false; }
                }

                result = false;
                return false;  // don't delegate to vanilla portable storage behavior
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Vanilla StorageBase.GetAllowedInputsFromPort patch: returns the
        /// single fuel product allowed for the given port based on its name
        /// (A=Diesel, B=SyntheticDiesel, C=Hydrogen).
        /// </summary>
        public static bool GetPortProducts(Storage storage, IoPort port, ref ImmutableArray<ProductProto> result)
        {
            // Ports are matched by their single-character name. A port other than A, B or C, or
            // one whose fuel proto is missing, gets an empty list, and vanilla is skipped in those
            // cases too.
            try
            {
                switch (port.Name)
                {
                    case 'A':
                        if (s_dieselProto != null)
                        {
                            result = ImmutableArray.Create(s_dieselProto);
                            return false;
                        }
                        break;
                    case 'B':
                        if (s_syntDieselProto != null)
                        {
                            result = ImmutableArray.Create(s_syntDieselProto);
                            return false;
                        }
                        break;
                    case 'C':
                        if (s_hydrogenProto != null)
                        {
                            result = ImmutableArray.Create(s_hydrogenProto);
                            return false;
                        }
                        break;
                }

                result = ImmutableArray<ProductProto>.Empty;
                return false;
            }
            catch
            {
                return true;
            }
        }

        // ---- HQ capacity management (NativeHQ panel controls) -----------------

        /// <summary>
        /// Gets the maximum allowed excavators for an HQ. Falls back to 30 if
        /// no HQ data is registered.
        /// </summary>
        public static int GetMaxAllowed(int hqEntityId)
        {
            // A registered HQ answers from its live data. An unregistered one answers from the
            // saved setting, so a value set before registration is still reported.
            HQSlotData data;
            if (s_hqs.TryGetValue(hqEntityId, out data)) return data.MaxAllowed;
            int saved;
            if (s_savedMaxAllowed.TryGetValue(hqEntityId, out saved)) return saved;
            return ExcavatorParkingData.MAX_CAPACITY;
        }

        /// <summary>
        /// Counts only vehicles marked IsParked. Reserved slots of inbound or queued vehicles are
        /// occupied but are not counted here, unlike the occupancy that MaxAllowed is enforced
        /// against.
        /// </summary>
        public static int GetParkedCount(int hqEntityId)
        {
            HQSlotData data;
            if (!s_hqs.TryGetValue(hqEntityId, out data)) return 0;
            int count = 0;
            for (int i = 0; i < data.Slots.Length; i++)
            {
                int slot = data.Slots[i];
                ParkedState state;
                if (slot != 0 && s_parked.TryGetValue(slot, out state) && state.IsParked) count++;
            }
            return count;
        }

        /// <summary>
        /// Sets the maximum allowed excavators for an HQ. Clamped to [0, 30].
        /// If reduced, evicts excess excavators.
        /// </summary>
        public static void SetMaxAllowed(int hqEntityId, int value)
        {
            // Stored in the saved map even for an HQ that is not registered yet, so RegisterHQ can
            // apply it. Lowering the value evicts at once, and every call rewrites the max file.
            int clamped = Mathf.Clamp(value, 0, ExcavatorParkingData.MAX_CAPACITY);
            s_savedMaxAllowed[hqEntityId] = clamped;

            HQSlotData data;
            if (s_hqs.TryGetValue(hqEntityId, out data))
            {
                data.MaxAllowed = clamped;
                EvictExcessExcavators(data, clamped);
            }
            SaveMaxAllowedFile();
        }

        /// <summary>Evicts the most recently filled slots until at most maxAllowed remain occupied.</summary>
        private static void EvictExcessExcavators(HQSlotData data, int maxAllowed)
        {
            // Counts every occupied slot, inbound reservations included, and evicts from the
            // highest index down. For example, with slots 0, 2, 5 and 7 occupied and maxAllowed 2,
            // it evicts slot 7 and then slot 5.
            try
            {
                var occupiedSlots = new List<int>();
                for (int i = 0; i < data.Slots.Length; i++)
                {
                    if (data.Slots[i] != 0) occupiedSlots.Add(i);
                }
                int toEvict = occupiedSlots.Count - maxAllowed;
                if (toEvict <= 0) return;
                for (int i = occupiedSlots.Count - 1; i >= 0 && toEvict > 0; i--)
                {
                    int slot = occupiedSlots[i];
                    int vid = data.Slots[slot];
                    if (vid == 0) continue;
                    EvictExcavator(data, slot, vid);
                    toEvict--;
                }
            }
            catch (System.Exception) { }
        }

        // ---- Per-excavator-type controls (group caps + priority logistics) ----

        public const int PRIORITY_DEFAULT = 2;
        /// <summary>
        /// Priorities run from PRIORITY_MIN to PRIORITY_MAX, and the higher number wins in
        /// IsBlockedByHigherPriorityHq. Groups with no stored value use PRIORITY_DEFAULT.
        /// </summary>
        public const int PRIORITY_MIN = 0;
        public const int PRIORITY_MAX = 4;

        /// <summary>
        /// Per-HQ, per-group cap on slots; a missing entry means MAX_CAPACITY.
        /// </summary>
        private static readonly Dictionary<int, Dictionary<string, int>> s_perTypeMax = new Dictionary<int, Dictionary<string, int>>();
        /// <summary>
        /// Per-HQ, per-group priority; a missing entry means PRIORITY_DEFAULT.
        /// </summary>
        private static readonly Dictionary<int, Dictionary<string, int>> s_perTypePriority = new Dictionary<int, Dictionary<string, int>>();
        /// <summary>
        /// Global switch for priority sharing across all HQs. SetZonePriority turns it off whenever
        /// it enables zone priority on any HQ.
        /// </summary>
        private static bool s_priorityEnabled;
        /// <summary>
        /// HQs with zone-scoped priority. SetZonePriority adds only HQs with a non-default mask,
        /// while LoadAll adds whatever the file lists.
        /// </summary>
        private static readonly Dictionary<int, bool> s_zonePriorityByHq = new Dictionary<int, bool>();
        /// <summary>
        /// Reflection cache of the ZoneMask property per entity type. It also caches null for types
        /// without the property, so the lookup is not repeated.
        /// </summary>
        private static readonly Dictionary<Type, PropertyInfo> s_zoneMaskPropByType = new Dictionary<Type, PropertyInfo>();

        // ---- Eligible type groups (variants folded into base) ----

        private static readonly string[] s_eligibleStringIds = new string[]
        {
            "ExcavatorT1","ExcavatorT1H","ExcavatorT2","ExcavatorT2H","ExcavatorT3","ExcavatorT3H",
            "ExcavatorAmphibious","ExcavatorAmphibiousH","ExcavatorHuge","ExcavatorHugeH","ExcavatorHugeS",
            "ExcavatorHugeBattery","TreePlanterT1","TreePlanterT1H","TreeHarvesterT1","TreeHarvesterT2","TreeHarvesterT2H"
        };
        /// <summary>
        /// Suffixes are tried in this order when folding variants, and the first one whose base id
        /// is itself eligible decides the group. For example, "ExcavatorHugeBattery" matches
        /// "Battery" and joins "ExcavatorHuge", while "ExcavatorHuge" matches none and forms its
        /// own group.
        /// </summary>
        private static readonly string[] s_fuelSuffixes = new string[] { "SD", "Battery", "H", "S" };
        /// <summary>
        /// Id strings of the prototypes found in the database, used for the membership check in
        /// IsEligibleForParking.
        /// </summary>
        private static readonly HashSet<string> s_eligibleProtoIds = new HashSet<string>();
        /// <summary>
        /// Prototypes in the order of s_eligibleStringIds, minus any ids the database lacks.
        /// ServeHq rotates through this list.
        /// </summary>
        private static readonly List<DynamicEntityProto> s_eligibleProtos = new List<DynamicEntityProto>();
        /// <summary>
        /// The group tables built by BuildGroupMap: prototype id to group key, group key to its
        /// members, groups in first-seen order, and one representative prototype per group.
        /// </summary>
        private static readonly Dictionary<string, string> s_protoToGroup = new Dictionary<string, string>();
        private static readonly Dictionary<string, List<DynamicEntityProto>> s_groupToProtos = new Dictionary<string, List<DynamicEntityProto>>();
        private static readonly List<string> s_groupOrder = new List<string>();
        private static readonly Dictionary<string, DynamicEntityProto> s_groupRepresentative = new Dictionary<string, DynamicEntityProto>();

        /// <summary>
        /// Rebuilt at Initialize and on every SetSaveName, so the set reflects the current
        /// database. Without a database, both lists stay empty and Tick returns early.
        /// </summary>
        private static void BuildEligibleSet()
        {
            s_eligibleProtoIds.Clear();
            s_eligibleProtos.Clear();
            if (s_protosDb == null) return;

            foreach (string stringId in s_eligibleStringIds)
            {
                try
                {
                    DynamicEntityProto proto;
                    // A lookup failure for one id is swallowed, so the remaining ids are still
                    // tried.
                    if (s_protosDb.TryGetProto<DynamicEntityProto>(new DynamicEntityProto.ID(stringId), out proto))
                    {
                        s_eligibleProtoIds.Add(proto.Id.Value);
                        s_eligibleProtos.Add(proto);
                    }
                }
                catch { }
            }
            BuildGroupMap();
        }

        /// <summary>
        /// Folds fuel variants (e.g. "ExcavatorT1H") into their base type when the base type is eligible.
        /// </summary>
        private static void BuildGroupMap()
        {
            // Folding is one level deep and only onto a base that is itself eligible. For example,
            // "ExcavatorT2H" joins "ExcavatorT2", but if the database lacked "ExcavatorT2",
            // "ExcavatorT2H" would stay its own group.
            s_protoToGroup.Clear();
            s_groupToProtos.Clear();
            s_groupOrder.Clear();
            s_groupRepresentative.Clear();

            foreach (DynamicEntityProto proto in s_eligibleProtos)
            {
                string id = proto.Id.Value;
                string group = id;
                foreach (string suffix in s_fuelSuffixes)
                {
                    // The length check stops an id that equals a suffix from folding onto an empty
                    // base id.
                    if (id.Length > suffix.Length && id.EndsWith(suffix))
                    {
                        string baseId = id.Substring(0, id.Length - suffix.Length);
                        if (s_eligibleProtoIds.Contains(baseId))
                        {
                            group = baseId;
                            break;
                        }
                    }
                }
                s_protoToGroup[id] = group;

                List<DynamicEntityProto> members;
                if (!s_groupToProtos.TryGetValue(group, out members))
                {
                    members = new List<DynamicEntityProto>();
                    s_groupToProtos[group] = members;
                    s_groupOrder.Add(group);
                }
                members.Add(proto);
                // The base prototype becomes the group's representative when it is present.
                if (id == group) s_groupRepresentative[group] = proto;
            }

            // A group without its base prototype takes its first member as representative.
            foreach (KeyValuePair<string, List<DynamicEntityProto>> kv in s_groupToProtos)
            {
                if (!s_groupRepresentative.ContainsKey(kv.Key) && kv.Value.Count > 0)
                    s_groupRepresentative[kv.Key] = kv.Value[0];
            }
        }

        /// <summary>
        /// Ids outside the map, such as those of non-eligible vehicles, form a group of their own.
        /// </summary>
        private static string GroupOf(string protoId)
        {
            string g;
            return s_protoToGroup.TryGetValue(protoId, out g) ? g : protoId;
        }

        public static IReadOnlyList<string> GetEligibleGroupKeys() => s_groupOrder;

        public static DynamicEntityProto GetGroupRepresentative(string groupKey)
        {
            DynamicEntityProto p;
            return s_groupRepresentative.TryGetValue(groupKey, out p) ? p : null;
        }

        /// <summary>
        /// Without a stored cap, a group is limited only by the HQ's slots and MaxAllowed.
        /// </summary>
        public static int GetTypeMax(int hqId, string groupKey)
        {
            Dictionary<string, int> m;
            int v;
            if (s_perTypeMax.TryGetValue(hqId, out m) && m.TryGetValue(groupKey, out v)) return v;
            return ExcavatorParkingData.MAX_CAPACITY;
        }

        public static int GetTypePriority(int hqId, string groupKey)
        {
            Dictionary<string, int> m;
            int v;
            if (s_perTypePriority.TryGetValue(hqId, out m) && m.TryGetValue(groupKey, out v)) return v;
            return PRIORITY_DEFAULT;
        }

        /// <summary>
        /// Clamped to [0, MAX_CAPACITY]. Lowering a cap evicts the group's excess at once, counting
        /// reserved inbound slots too, and every call rewrites the per-type file.
        /// </summary>
        public static void SetTypeMax(int hqId, string groupKey, int value)
        {
            int clamped = Mathf.Clamp(value, 0, ExcavatorParkingData.MAX_CAPACITY);
            Dictionary<string, int> m;
            if (!s_perTypeMax.TryGetValue(hqId, out m)) { m = new Dictionary<string, int>(); s_perTypeMax[hqId] = m; }
            m[groupKey] = clamped;

            // Evict excess excavators of this group.
            HQSlotData data;
            if (s_hqs.TryGetValue(hqId, out data))
                EvictExcessOfType(data, groupKey, clamped);

            SavePerTypeFile();
        }

        public static void SetTypePriority(int hqId, string groupKey, int value)
        {
            // Priority never evicts.
            int clamped = Mathf.Clamp(value, PRIORITY_MIN, PRIORITY_MAX);
            Dictionary<string, int> m;
            if (!s_perTypePriority.TryGetValue(hqId, out m)) { m = new Dictionary<string, int>(); s_perTypePriority[hqId] = m; }
            m[groupKey] = clamped;
            SavePerTypeFile();
        }

        public static bool IsPriorityEnabled() => s_priorityEnabled;

        /// <summary>
        /// Setting the current value again does nothing, not even a save. Switching it on
        /// rebalances at once instead of waiting for the next tenth tick.
        /// </summary>
        public static void SetPriorityEnabled(bool value)
        {
            if (s_priorityEnabled == value) return;
            s_priorityEnabled = value;
            SavePerTypeFile();
            if (s_priorityEnabled) RebalanceByPriority();
        }

        public static bool GetZonePriority(int hqId)
        {
            bool v;
            return s_zonePriorityByHq.TryGetValue(hqId, out v) && v;
        }

        /// <summary>
        /// Enabling is silently refused for an HQ on the default zone mask. Enabling also switches
        /// off global priority sharing for every HQ, and evicts vehicles whose zone mask shares no
        /// bit with the HQ's mask. Disabling only drops the flag.
        /// </summary>
        public static void SetZonePriority(int hqId, bool value)
        {
            if (value && !HqHasCustomLogisticsZone(hqId))
                return;

            if (value)
            {
                s_zonePriorityByHq[hqId] = true;
                SetPriorityEnabled(false);
                HQSlotData data;
                if (s_hqs.TryGetValue(hqId, out data))
                    EvictExcavatorsFailingZoneMask(data, GetHqZoneMask(hqId));
            }
            else
            {
                s_zonePriorityByHq.Remove(hqId);
            }

            SavePerTypeFile();
        }

        /// <summary>
        /// An HQ counts as zoned when its reflected mask differs from the default; a missing entity
        /// or property reads as the default.
        /// </summary>
        public static bool HqHasCustomLogisticsZone(int hqId) =>
            GetHqZoneMask(hqId) != LogisticsZone.DEFAULT_ZONE_MASK;

        private static bool AnyZonePriorityHq()
        {
            foreach (KeyValuePair<int, bool> kv in s_zonePriorityByHq)
                if (kv.Value) return true;
            return false;
        }

        /// <summary>
        /// A property value that is not a ulong is treated as the default mask.
        /// </summary>
        private static ulong ReadZoneMaskFromEntity(IEntity entity)
        {
            if (entity == null) return LogisticsZone.DEFAULT_ZONE_MASK;
            Type t = entity.GetType();
            PropertyInfo prop;
            if (!s_zoneMaskPropByType.TryGetValue(t, out prop))
            {
                prop = t.GetProperty("ZoneMask", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                s_zoneMaskPropByType[t] = prop;
            }
            if (prop == null) return LogisticsZone.DEFAULT_ZONE_MASK;
            object o = prop.GetValue(entity);
            return o is ulong ? (ulong)o : LogisticsZone.DEFAULT_ZONE_MASK;
        }

        /// <summary>
        /// A missing entity or a failed lookup is reported as the default mask, which the callers
        /// treat as having no custom zone.
        /// </summary>
        private static ulong GetHqZoneMask(int hqId)
        {
            if (s_entitiesManager == null) return LogisticsZone.DEFAULT_ZONE_MASK;
            try
            {
                Mafi.Option<Mafi.Core.Entities.IEntity> hqOpt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(hqId));
                if (!hqOpt.HasValue) return LogisticsZone.DEFAULT_ZONE_MASK;
                return ReadZoneMaskFromEntity(hqOpt.Value);
            }
            catch { return LogisticsZone.DEFAULT_ZONE_MASK; }
        }

        /// <summary>Counts parked excavators at this HQ whose prototype maps to the given group key.</summary>
        private static int CountParkedOfGroup(HQSlotData data, string groupKey, bool withInbound = false)
        {
            // Only vehicles with IsParked set count, unless withInbound also counts the reserved
            // slots of inbound vehicles.
            int n = 0;
            // Each occupied slot costs one entity lookup. For example, with three slots of the
            // group, two parked and one inbound, the count is 2 by default and 3 with withInbound.
            for (int i = 0; i < data.Slots.Length; i++)
            {
                int vid = data.Slots[i];
                if (vid == 0 || s_entitiesManager == null) continue;
                try
                {
                    Mafi.Option<Mafi.Core.Entities.IEntity> vent = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(vid));
                    if (!vent.HasValue) continue;
                    Vehicle ex = vent.Value as Vehicle;
                    if (ex == null) continue;
                    ParkedState ps;
                    if (!s_parked.TryGetValue(vid, out ps) || !(ps.IsParked || withInbound)) continue;
                    if (GroupOf(ex.Prototype.Id.Value) == groupKey) n++;
                }
                catch { }
            }
            return n;
        }

        /// <summary>Evicts the excavators of a group that exceed its cap at this HQ.</summary>
        private static void EvictExcessOfType(HQSlotData data, string groupKey, int typeMax)
        {
            // Unlike the parked-only default of CountParkedOfGroup, this list takes every occupied
            // slot of the group regardless of IsParked, so inbound reservations can be evicted
            // too.
            try
            {
                var parkedOfGroup = new List<int>();
                for (int i = 0; i < data.Slots.Length; i++)
                {
                    int vid = data.Slots[i];
                    if (vid == 0) continue;
                    Vehicle ex = null;
                    try
                    {
                        Mafi.Option<Mafi.Core.Entities.IEntity> o = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(vid));
                        if (o.HasValue) ex = o.Value as Vehicle;
                    }
                    catch { }
                    if (ex == null) continue;
                    if (GroupOf(ex.Prototype.Id.Value) != groupKey) continue;
                    parkedOfGroup.Add(i);
                }
                int toEvict = parkedOfGroup.Count - typeMax;
                if (toEvict <= 0) return;
                // evict from the end of the list (latest parked) inward
                for (int i = parkedOfGroup.Count - 1; i >= 0 && toEvict > 0; i--)
                {
                    int slot = parkedOfGroup[i];
                    int vid = data.Slots[slot];
                    if (vid == 0) continue;
                    EvictExcavator(data, slot, vid);
                    toEvict--;
                }
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Counts occupied slots, reserved inbound ones included, which is the same measure ServeHq
        /// compares with MaxAllowed.
        /// </summary>
        private static int CountTotalParked(HQSlotData data)
        {
            int n = 0;
            for (int i = 0; i < data.Slots.Length; i++) if (data.Slots[i] != 0) n++;
            return n;
        }

        /// <summary>True if another HQ with a higher priority for this group
        /// still has room for it.</summary>
        private static bool IsBlockedByHigherPriorityHq(HQSlotData data, string groupKey, bool zoneScoped, ulong hqMask)
        {
            // Example: this HQ has priority 2 for the group, and a peer has 3, holds 12 of its
            // MaxAllowed 20 and has 1 parked member of the group under a cap of 30; this HQ is
            // then blocked. Peers at equal or lower priority never block, and a zone-scoped check
            // skips peers whose mask shares no bit with this HQ's mask.
            int myPriority = GetTypePriority(data.EntityId, groupKey);
            foreach (HQSlotData other in s_hqs.Values)
            {
                if (other.EntityId == data.EntityId) continue;
                // Zone priority: higher-priority peers must share at least one HQ zone mask.
                if (zoneScoped)
                {
                    ulong omask = GetHqZoneMask(other.EntityId);
                    if ((hqMask & omask) == 0UL) continue;
                }
                // look at higher priorities only
                if (GetTypePriority(other.EntityId, groupKey) <= myPriority) continue;
                // that HQ still has room: its total parked < its MaxAllowed
                if (CountTotalParked(other) >= other.MaxAllowed) continue;
                // and it has room for this group too (type-wise)
                int otherGroupParked = CountParkedOfGroup(other, groupKey);
                // The peer's group count leaves out its inbound vehicles, while its total count
                // above includes them.
                int otherTypeMax = GetTypeMax(other.EntityId, groupKey);
                if (otherGroupParked < otherTypeMax) return true;
            }
            return false;
        }

        /// <summary>Periodic rebalance when priority sharing is on: evicts parked excavators
        /// for which a higher-priority HQ has room.</summary>
        private static void RebalanceByPriority()
        {
            try
            {
                // Runs every tenth tick while global or any zone priority is on, and once when
                // global priority is switched on. For each parked vehicle, it repeats the test of
                // IsBlockedByHigherPriorityHq. An evicted vehicle is ineligible for 8 ticks; after
                // that, the higher-priority HQ's TryPullOne can take it, while the same test
                // blocks this HQ from pulling it back.
                if (s_entitiesManager == null) return;
                foreach (HQSlotData data in s_hqs.Values)
                {
                    // Zone priority, when set for this HQ, takes precedence over the global
                    // switch. An HQ with neither is skipped, and so is a zoned HQ on the default
                    // mask.
                    bool zoneScoped = GetZonePriority(data.EntityId);
                    ulong hqMask = GetHqZoneMask(data.EntityId);
                    bool defaultZoneMask = hqMask == LogisticsZone.DEFAULT_ZONE_MASK;
                    // Zone-scoped peers can be blocked only when the HQ has an explicit mask.
                    if (zoneScoped && defaultZoneMask) continue;
                    if (!zoneScoped && !s_priorityEnabled) continue;
                    for (int i = 0; i < data.Slots.Length; i++)
                    {
                        int vid = data.Slots[i];
                        ParkedState ps;
                        // Only parked vehicles are moved; inbound ones keep their reservations.
                        if (vid == 0 || !s_parked.TryGetValue(vid, out ps) || ps == null || !ps.IsParked) continue;
                        Vehicle ex = null;
                        try
                        {
                            Mafi.Option<Mafi.Core.Entities.IEntity> o = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(vid));
                            if (o.HasValue) ex = o.Value as Vehicle;
                        }
                        catch { }
                        if (ex == null) continue;

                        string groupKey = GroupOf(ex.Prototype.Id.Value);
                        int myPriority = GetTypePriority(data.EntityId, groupKey);
                        bool blockedHere = false;
                        foreach (HQSlotData other in s_hqs.Values)
                        {
                            if (other.EntityId == data.EntityId) continue;
                            if (zoneScoped)
                            {
                                ulong omask = GetHqZoneMask(other.EntityId);
                                if ((hqMask & omask) == 0UL) continue;
                            }
                            if (GetTypePriority(other.EntityId, groupKey) <= myPriority) continue;
                            if (CountTotalParked(other) >= other.MaxAllowed) continue;
                            int otherGroupParked = CountParkedOfGroup(other, groupKey);
                            int otherTypeMax = GetTypeMax(other.EntityId, groupKey);
                            if (otherGroupParked < otherTypeMax)
                            {
                                blockedHere = true;
                                break;
                            }
                        }
                        // Evict so the higher-priority HQ can pull it.
                        if (blockedHere)
                            EvictExcavator(data, i, vid);
                    }
                }
            }
            catch (System.Exception) { }
        }

        private static void EvictExcavatorsFailingZoneMask(HQSlotData data, ulong hqMask)
        {
            try
            {
                // A default mask means no zone restriction, so nothing is evicted. Slots are
                // collected first and evicted afterwards, and each slot is read again in case it
                // changed.
                if (s_entitiesManager == null) return;
                if (hqMask == LogisticsZone.DEFAULT_ZONE_MASK) return;
                var evict = new List<int>();
                for (int i = 0; i < data.Slots.Length; i++)
                {
                    int vid = data.Slots[i];
                    if (vid == 0) continue;
                    Vehicle ex = null;
                    try
                    {
                        Mafi.Option<Mafi.Core.Entities.IEntity> o = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(vid));
                        if (o.HasValue) ex = o.Value as Vehicle;
                    }
                    catch { }
                    if (ex == null) continue;
                    // A vehicle stays if it shares any zone bit with the HQ; for example, masks
                    // 0b0110 and 0b0100 overlap.
                    if ((ex.ZoneMask & hqMask) != 0UL) continue;
                    evict.Add(i);
                }
                foreach (int slot in evict)
                {
                    int vid = data.Slots[slot];
                    if (vid != 0) EvictExcavator(data, slot, vid);
                }
            }
            catch (System.Exception) { }
        }

        private static void SavePerTypeFile()
        {
            try
            {
                // Writes the whole per-type state in one file: one __PRIORITY_ENABLED line, one
                // __ZONE_PRIORITY line per zoned HQ, then M (cap) and P (priority) lines as
                // kind:hqId:groupKey:value, e.g. "M:1234:ExcavatorT1:5". Nothing is written until
                // SetSaveName has chosen a folder.
                if (string.IsNullOrEmpty(s_configDir)) return;
                string path = System.IO.Path.Combine(s_configDir, "excavator_parking_per_type.txt");
                var lines = new List<string>();
                lines.Add(string.Format("__PRIORITY_ENABLED:{0}", s_priorityEnabled ? 1 : 0));
                foreach (KeyValuePair<int, bool> zp in s_zonePriorityByHq)
                {
                    if (zp.Value) lines.Add(string.Format("__ZONE_PRIORITY:{0}:1", zp.Key));
                }
                foreach (KeyValuePair<int, Dictionary<string, int>> hq in s_perTypeMax)
                {
                    foreach (KeyValuePair<string, int> kv in hq.Value)
                        lines.Add(string.Format("M:{0}:{1}:{2}", hq.Key, kv.Key, kv.Value));
                }
                foreach (KeyValuePair<int, Dictionary<string, int>> hq in s_perTypePriority)
                {
                    foreach (KeyValuePair<string, int> kv in hq.Value)
                        lines.Add(string.Format("P:{0}:{1}:{2}", hq.Key, kv.Key, kv.Value));
                }
                System.IO.File.WriteAllLines(path, lines);
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Switches to the settings folder of the given save: re-resolves the eligible
        /// types, clears the previous save's state and loads this save's settings.
        /// </summary>
        public static void SetSaveName(string gameName, ProtosDb protosDb)
        {
            // Has to run before a save's HQs register. It clears every slot, tracking entry, fuel
            // buffer and service entry of the previous save. LoadAll then fills the pending maps
            // that RegisterHQ, RegisterFuelBuffers and InitServiceConfig consume.
            try
            {
                // Re-resolve the eligible types against the loaded save and clear the
                // previous save's slots and caches so they don't bleed across saves.
                s_protosDb = protosDb;
                BuildEligibleSet();

                // Clear all in-memory state from the previous save.
                s_parked.Clear();
                s_hqs.Clear();
                s_recentlyExited.Clear();
                s_exitingExcavators.Clear();
                s_exitLastDistSq.Clear();
                s_perTypeMax.Clear();
                s_perTypePriority.Clear();
                s_zonePriorityByHq.Clear();
                s_priorityEnabled = false;
                // The tick counter and the pull rotation restart at zero for the new save.
                s_tickCount = 0;
                s_rotation = 0;

                // Fuel
                foreach (var kv in s_hqFuel)
                {
                    // Buffers are taken off the vehicle registry before the map is cleared, so
                    // trucks stop delivering to buffers that no longer belong to any HQ.
                    try
                    {
                        if (s_vbReg != null)
                        {
                            var s = kv.Value;
                            if (s.Diesel != null) { s_vbReg.TryUnregisterInputBuffer(s.Diesel, false); s_fuelBufferOwner.Remove(s.Diesel); }
                            if (s.SyntDiesel != null) { s_vbReg.TryUnregisterInputBuffer(s.SyntDiesel, false); s_fuelBufferOwner.Remove(s.SyntDiesel); }
                            if (s.Hydrogen != null) { s_vbReg.TryUnregisterInputBuffer(s.Hydrogen, false); s_fuelBufferOwner.Remove(s.Hydrogen); }
                            if (s.Battery != null) { s_vbReg.TryUnregisterInputBuffer(s.Battery, false); s_fuelBufferOwner.Remove(s.Battery); }
                        }
                    }
                    catch { }
                }
                s_hqFuel.Clear();
                s_pendingLoadedFuel.Clear();

                // Service config
                s_hqServicePct.Clear();
                s_pendingLoadedServicePct.Clear();
                ServiceGaragePatch.ClearExcavatorGarages();

                // Settings live in a per-save folder under the user's application data folder.
                // CreateDirectory has no effect when the folder already exists.
                string modCfg = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Captain of Industry", "Bradelin++ Saved settings", "Gameplay++ Saved settings");
                string safeName = SanitizeFolderName(gameName);
                s_configDir = System.IO.Path.Combine(modCfg, safeName);
                System.IO.Directory.CreateDirectory(s_configDir);
                LoadAll();
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Replaces each character the platform forbids in file names with '_'; for example, "Base:
        /// 2" becomes "Base_ 2" on Windows. A null or empty name maps to "default".
        /// </summary>
        private static string SanitizeFolderName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "default";
            char[] invalid = System.IO.Path.GetInvalidFileNameChars();
            foreach (char c in invalid) name = name.Replace(c, '_');
            return name;
        }

        public static void SaveNow()
        {
            try
            {
                // Only parked vehicles are written, as "hqId:slot=vehicleId". Inbound and queued
                // reservations are left out, so they are not restored on load. The other three
                // files are rewritten on every call.
                if (string.IsNullOrEmpty(s_configDir)) return;

                string path = System.IO.Path.Combine(s_configDir, "excavator_parking_slots.txt");
                var lines = new List<string>();
                foreach (KeyValuePair<int, ParkedState> kv in s_parked)
                {
                    if (kv.Value.IsParked)
                        lines.Add(string.Format("{0}:{1}={2}", kv.Value.HQEntityId, kv.Value.SlotIndex, kv.Key));
                }
                System.IO.File.WriteAllLines(path, lines);

                SaveMaxAllowedFile();
                SaveFuelFile();
                SaveServiceFile();
            }
            catch (System.Exception) { }
        }

        private static void SaveServiceFile()
        {
            try
            {
                // One "hqId:percent" line per HQ with a service entry, zero percentages included.
                if (string.IsNullOrEmpty(s_configDir)) return;
                string path = System.IO.Path.Combine(s_configDir, "excavator_parking_service.txt");
                var lines = new List<string>();
                foreach (KeyValuePair<int, int> kv in s_hqServicePct)
                    lines.Add(string.Format("{0}:{1}", kv.Key, kv.Value));
                System.IO.File.WriteAllLines(path, lines);
            }
            catch (System.Exception) { }
        }

        private static void SaveMaxAllowedFile()
        {
            try
            {
                // Writes s_savedMaxAllowed, which holds every value set since load, including
                // values for HQs that have since been unregistered.
                if (string.IsNullOrEmpty(s_configDir)) return;
                string path = System.IO.Path.Combine(s_configDir, "excavator_parking_max.txt");
                var lines = new List<string>();
                foreach (KeyValuePair<int, int> kv in s_savedMaxAllowed)
                    lines.Add(string.Format("{0}:{1}", kv.Key, kv.Value));
                System.IO.File.WriteAllLines(path, lines);
            }
            catch (System.Exception) { }
        }

        private static void SaveFuelFile()
        {
            try
            {
                // Lines read "hqId:Name=amount", e.g. "1234:Diesel=400". Only buffers that exist
                // are written, so an HQ without a battery product has no Battery line.
                if (string.IsNullOrEmpty(s_configDir)) return;

                string path = System.IO.Path.Combine(s_configDir, "excavator_parking_fuel.txt");
                var lines = new List<string>();
                foreach (KeyValuePair<int, HQFuelState> kv in s_hqFuel)
                {
                    HQFuelState state = kv.Value;
                    if (state == null) continue;
                    if (state.Diesel != null)
                        lines.Add(string.Format("{0}:Diesel={1}", kv.Key, state.Diesel.Quantity.Value));
                    if (state.SyntDiesel != null)
                        lines.Add(string.Format("{0}:SyntheticDiesel={1}", kv.Key, state.SyntDiesel.Quantity.Value));
                    if (state.Hydrogen != null)
                        lines.Add(string.Format("{0}:Hydrogen={1}", kv.Key, state.Hydrogen.Quantity.Value));
                    if (state.Battery != null)
                        lines.Add(string.Format("{0}:Battery={1}", kv.Key, state.Battery.Quantity.Value));
                    if (state.Empties != null)
                        lines.Add(string.Format("{0}:Empties={1}", kv.Key, state.Empties.Quantity.Value));
                }
                System.IO.File.WriteAllLines(path, lines);
            }
            catch (System.Exception) { }
        }

        private static void LoadAll()
        {
            try
            {
                // Only these two maps are cleared here. SetSaveName empties the fuel and per-type
                // maps beforehand, and the service map is cleared further down. A missing file
                // leaves its maps empty, and lines with the wrong shape or non-numeric fields are
                // skipped.
                s_pendingLoadedSlots.Clear();
                s_savedMaxAllowed.Clear();
                if (string.IsNullOrEmpty(s_configDir)) return;

                string slotPath = System.IO.Path.Combine(s_configDir, "excavator_parking_slots.txt");
                if (System.IO.File.Exists(slotPath))
                {
                    string[] lines = System.IO.File.ReadAllLines(slotPath);
                    foreach (string line in lines)
                    {
                        // For example, "1234:3=5678" gives HQ 1234, slot 3 and vehicle 5678. The
                        // list is padded with zeros, so it reads [0, 0, 0, 5678].
                        string[] parts = line.Split('=');
                        if (parts.Length != 2) continue;
                        string[] cells = parts[0].Split(':');
                        int hqId, slot, vid;
                        if (cells.Length == 2 && int.TryParse(cells[0], out hqId) && int.TryParse(cells[1], out slot) && int.TryParse(parts[1], out vid))
                        {
                            List<int> slots;
                            if (!s_pendingLoadedSlots.TryGetValue(hqId, out slots))
                            {
                                slots = new List<int>();
                                s_pendingLoadedSlots[hqId] = slots;
                            }
                            while (slots.Count <= slot) slots.Add(0);
                            slots[slot] = vid;
                        }
                    }
                }

                string maxPath = System.IO.Path.Combine(s_configDir, "excavator_parking_max.txt");
                if (System.IO.File.Exists(maxPath))
                {
                    string[] lines = System.IO.File.ReadAllLines(maxPath);
                    foreach (string line in lines)
                    {
                        string[] parts = line.Split(':');
                        int hqId, max;
                        // Values are clamped on load, the same way they are on set.
                        if (parts.Length == 2 && int.TryParse(parts[0], out hqId) && int.TryParse(parts[1], out max))
                            s_savedMaxAllowed[hqId] = Mathf.Clamp(max, 0, ExcavatorParkingData.MAX_CAPACITY);
                    }
                }

                // Fuel loading: each line: "hqId:Product=amount"
                string fuelPath = System.IO.Path.Combine(s_configDir, "excavator_parking_fuel.txt");
                if (System.IO.File.Exists(fuelPath))
                {
                    string[] lines = System.IO.File.ReadAllLines(fuelPath);
                    foreach (string line in lines)
                    {
                        string[] parts = line.Split('=');
                        if (parts.Length != 2) continue;
                        string[] cells = parts[0].Split(':');
                        int hqId;
                        if (cells.Length == 2 && int.TryParse(cells[0], out hqId))
                        {
                            string product = cells[1];
                            int amt;
                            if (int.TryParse(parts[1], out amt))
                            {
                                Dictionary<string, int> pending;
                                if (!s_pendingLoadedFuel.TryGetValue(hqId, out pending))
                                {
                                    pending = new Dictionary<string, int>();
                                    s_pendingLoadedFuel[hqId] = pending;
                                }
                                // Each amount is clamped to [0, FUEL_CAPACITY]. Product names are
                                // kept as written and matched later in RegisterFuelBuffers.
                                pending[product] = Mathf.Clamp(amt, 0, FUEL_CAPACITY);
                            }
                        }
                    }
                }

                s_pendingLoadedServicePct.Clear();
                string servicePath = System.IO.Path.Combine(s_configDir, "excavator_parking_service.txt");
                if (System.IO.File.Exists(servicePath))
                {
                    string[] lines = System.IO.File.ReadAllLines(servicePath);
                    foreach (string line in lines)
                    {
                        string[] parts = line.Split(':');
                        int hqId, pct;
                        // Clamped to the maximum in force at load time, so a lower configured
                        // maximum also lowers saved values.
                        if (parts.Length == 2 && int.TryParse(parts[0], out hqId) && int.TryParse(parts[1], out pct))
                            s_pendingLoadedServicePct[hqId] = Mathf.Clamp(pct, 0, s_serviceMaxPct);
                    }
                }

                string perTypePath = System.IO.Path.Combine(s_configDir, "excavator_parking_per_type.txt");
                if (System.IO.File.Exists(perTypePath))
                {
                    string[] lines = System.IO.File.ReadAllLines(perTypePath);
                    foreach (string line in lines)
                    {
                        // Zone lines read "__ZONE_PRIORITY:hqId:1"; any other trailing value
                        // leaves the HQ unzoned.
                        if (line.StartsWith("__ZONE_PRIORITY:"))
                        {
                            string[] zparts = line.Substring("__ZONE_PRIORITY:".Length).Split(':');
                            int hqZ;
                            if (zparts.Length == 2 && int.TryParse(zparts[0].Trim(), out hqZ) && zparts[1].Trim() == "1")
                                s_zonePriorityByHq[hqZ] = true;
                            continue;
                        }
                        if (line.StartsWith("__PRIORITY_ENABLED:"))
                        {
                            // Only set the flag here; SetPriorityEnabled() would save and rebalance.
                            s_priorityEnabled = line.Substring("__PRIORITY_ENABLED:".Length) == "1";
                            continue;
                        }
                        string[] p = line.Split(':');
                        // format: "M:hqId:groupKey:value" or "P:hqId:groupKey:value"
                        int hq, val;
                        // Lines of any other shape, or with a kind other than M or P, are ignored.
                        if (p.Length == 4 && int.TryParse(p[1], out hq))
                        {
                            var key = p[2];
                            if (int.TryParse(p[3], out val))
                            {
                                if (p[0] == "M")
                                {
                                    Dictionary<string, int> m;
                                    if (!s_perTypeMax.TryGetValue(hq, out m)) { m = new Dictionary<string, int>(); s_perTypeMax[hq] = m; }
                                    m[key] = Mathf.Clamp(val, 0, ExcavatorParkingData.MAX_CAPACITY);
                                }
                                else if (p[0] == "P")
                                {
                                    Dictionary<string, int> m;
                                    if (!s_perTypePriority.TryGetValue(hq, out m)) { m = new Dictionary<string, int>(); s_perTypePriority[hq] = m; }
                                    m[key] = Mathf.Clamp(val, PRIORITY_MIN, PRIORITY_MAX);
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Registers an HQ with its drive tile just outside the door, its inside tile and its evict
        /// tile. The saved MaxAllowed, the storage's vehicle queue, the service settings and the
        /// saved slots are applied here. Each saved vehicle is either placed inside at once or
        /// queued for ProcessPendingInsideRestore. A second call for the same id is ignored.
        /// </summary>
        public static void RegisterHQ(int entityId, Mafi.Tile2f anchor, Mafi.Tile2i driveTile, Mafi.Tile2i insideTile, Mafi.Tile2i evictDriveTile, UnityEngine.GameObject go)
        {
            try
            {
                if (s_hqs.ContainsKey(entityId)) return;
                HQSlotData data = new HQSlotData { EntityId = entityId, AnchorPosition = anchor, DriveTile = driveTile, InsideTile = insideTile, EvictDriveTile = evictDriveTile, GameObject = go };

                int savedMax;
                if (s_savedMaxAllowed.TryGetValue(entityId, out savedMax))
                    data.MaxAllowed = Mathf.Clamp(savedMax, 0, ExcavatorParkingData.MAX_CAPACITY);

                // The queue is read from the storage entity by reflection and may be null.
                data.Queue = ResolveStorageQueue(entityId);

                s_hqs[entityId] = data;
                data.LastTransitTick = s_tickCount;
                InitServiceConfig(entityId);

                List<int> loadedSlots;
                if (s_pendingLoadedSlots.TryGetValue(entityId, out loadedSlots))
                {
                    // Saved slots beyond the HQ's slot array are dropped.
                    for (int i = 0; i < loadedSlots.Count && i < data.Slots.Length; i++)
                    {
                        int vid = loadedSlots[i];
                        if (vid == 0) continue;
                        data.Slots[i] = vid;
                        // TicksSinceEnter starts at 0, so the approach timeouts in ObserveExcavator
                        // count from the load and the queued restore retries end before them.
                        ParkedState ps = new ParkedState { HQEntityId = entityId, SlotIndex = i, IsParked = false, TicksSinceEnter = 0, ApproachedEntry = false, ParkedTick = s_tickCount };
                        s_parked[vid] = ps;
                        // A restored entry counts as inbound until it parks or is dropped, as every
                        // removal of an unparked entry lowers InboundCount.
                        data.InboundCount++;

                        // Reserve the slot now; if the excavator cannot be placed inside
                        // yet, ProcessPendingInsideRestore retries later.
                        if (!TryRestoreParkedExcavatorOnLoad(data, vid, ps))
                            EnqueuePendingInsideRestore(entityId, vid, i);
                    }
                    s_pendingLoadedSlots.Remove(entityId);
                }
            }
            catch (System.Exception) { }
        }

        public static bool IsConstructed(int hqId)
        {
            // A missing or non-static entity counts as not constructed, which makes Tick evict the
            // HQ's vehicles and drop its fuel buffers.
            try
            {
                if (s_entitiesManager == null) return false;
                Mafi.Option<Mafi.Core.Entities.IEntity> entOpt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(hqId));
                if (entOpt.HasValue)
                {
                    IStaticEntity stat = entOpt.Value as IStaticEntity;
                    if (stat != null) return stat.IsConstructed;
                }
            }
            catch { }
            return false;
        }

        public static bool IsPaused(int hqId)
        {
            // A missing or non-static entity counts as not paused.
            try
            {
                if (s_entitiesManager == null) return false;
                Mafi.Option<Mafi.Core.Entities.IEntity> entOpt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(hqId));
                if (entOpt.HasValue)
                {
                    IStaticEntity stat = entOpt.Value as IStaticEntity;
                    if (stat != null) return stat.IsPaused;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// The vehicle prototypes that can be parked.
        /// </summary>
        public static IReadOnlyList<DynamicEntityProto> GetEligibleProtos()
        {
            return s_eligibleProtos;
        }

        public static void Tick()
        {
            // The rotation offset moves by one on each call so that ServeHq starts at a different
            // prototype; with 17 eligible prototypes it cycles 1, 2 … 16, 0. HQ ids and tracked
            // ids are copied to lists first, because the passes below remove entries from
            // s_parked, and the lookups inside the loops tolerate entries that vanished meanwhile.
            try
            {
                if (s_entitiesManager == null || s_vehiclesManager == null) return;
                if (s_eligibleProtos.Count == 0) return;
                s_rotation = (s_rotation + 1) % Math.Max(s_eligibleProtos.Count, 1);
                s_tickCount++;

                List<int> hqIds = s_hqs.Keys.ToList();
                for (int h = 0; h < hqIds.Count; h++)
                {
                    HQSlotData data;
                    if (!s_hqs.TryGetValue(hqIds[h], out data)) continue;
                    if (!IsConstructed(hqIds[h])) { HandleNotConstructed(data); continue; }
                    EnsureBuffersRegistered(hqIds[h]);
                    // ServeHq runs before PumpQueue, so a vehicle pulled this tick is still
                    // navigating and is not released until it has stopped.
                    ServeHq(data);
                    PumpQueue(data);
                }

                // Observe tracked excavators (no anchoring).
                List<int> parkedIds = s_parked.Keys.ToList();
                for (int i = 0; i < parkedIds.Count; i++)
                {
                    ParkedState st;
                    if (!s_parked.TryGetValue(parkedIds[i], out st)) continue;
                    ObserveExcavator(parkedIds[i], st);
                }

                // Idle eligible vehicles are sent to the nearest HQ with room.
                if (s_tickCount % IDLE_RECALL_SCAN_INTERVAL_TICKS == 0)
                    RecallIdleExcavators();

                // Every tenth tick, and only while some priority mode is on.
                if (s_tickCount % 10 == 0)
                {
                    if (s_priorityEnabled || AnyZonePriorityHq())
                        RebalanceByPriority();
                }

                // Refuelling and empty-battery draining run on every tick for all HQs, after the
                // slot changes above.
                RefuelParkedExcavators();
                DrainEmptiesToShipyard();
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Sends one vehicle to the nearest unpaused HQ with a free slot under its MaxAllowed. A
        /// vehicle already tracked reports success with no action. Per-type caps are consulted;
        /// priorities are not.
        /// </summary>
        public static bool ForceRecallExcavator(Vehicle ex)
        {
            try
            {
                // Returns false when no HQ qualifies or the drive order throws; no slot is
                // reserved in either case.
                if (ex == null || s_entitiesManager == null) return false;
                if (s_parked.ContainsKey(ex.Id.Value)) return true;

                HQSlotData best = null;
                int bestSlot = -1;
                float bestDistSq = float.MaxValue;
                Tile2f s = ex.Position2f;
                float sx = s.X.ToFloat();
                float sy = s.Y.ToFloat();

                ulong exZone = ex.ZoneMask;
                foreach (KeyValuePair<int, HQSlotData> kv in s_hqs)
                {
                    HQSlotData data = kv.Value;
                    if (data == null || IsPaused(data.EntityId)) continue;

                    int occupied = 0;
                    int emptyIdx = -1;
                    for (int i = 0; i < data.Slots.Length; i++)
                    {
                        if (data.Slots[i] != 0) { occupied++; continue; }
                        if (emptyIdx < 0) emptyIdx = i;
                    }

                    // An HQ is skipped when it has no empty slot, or when its occupied slots,
                    // inbound ones included, already reach MaxAllowed. MAX_INBOUND_PER_HQ is not
                    // checked on this path.
                    if (emptyIdx < 0 || occupied >= data.MaxAllowed)
                        continue;
                    // The per-type cap is a hard cap, as in TryPullOne.
                    string groupKey = GroupOf(ex.Prototype.Id.Value);
                    if (CountParkedOfGroup(data, groupKey, withInbound: true) >= GetTypeMax(data.EntityId, groupKey))
                        continue;

                    // The zone filter applies only to HQs with zone priority and a custom mask.
                    if (GetZonePriority(data.EntityId))
                    {
                        ulong hqMask = GetHqZoneMask(data.EntityId);
                        if (hqMask != LogisticsZone.DEFAULT_ZONE_MASK && (hqMask & exZone) == 0UL)
                            continue;
                    }

                    // Squared distance to the HQ anchor is enough for the comparison; on a tie,
                    // the HQ met first is kept.
                    float dx = data.AnchorPosition.X.ToFloat() - sx;
                    float dy = data.AnchorPosition.Y.ToFloat() - sy;
                    float distSq = dx * dx + dy * dy;
                    if (distSq < bestDistSq)
                    {
                        bestDistSq = distSq;
                        best = data;
                        bestSlot = emptyIdx;
                    }
                }

                if (best == null) return false;

                try
                {
                    ex.GoTo(best.DriveTile, s_goalsFactory, s_navJobFactory);
                }
                catch (System.Exception) { return false; }

                // The slot is reserved only after the drive order succeeded. The vehicle starts in
                // the queue state so that PumpQueue releases it, and its recent-exit mark is
                // cleared.
                best.Slots[bestSlot] = ex.Id.Value;
                s_parked[ex.Id.Value] = new ParkedState { HQEntityId = best.EntityId, SlotIndex = bestSlot, IsParked = false, TicksSinceEnter = 0, InQueue = true };
                best.InboundCount++;
                s_recentlyExited.Remove(ex.Id.Value);
                return true;
            }
            catch (System.Exception) { return false; }
        }

        /// <summary>
        /// Snapshot of all excavators, tree planters and tree harvesters, built at most
        /// once per sim tick since several passes per tick scan the whole fleet.
        /// </summary>
        private static int s_eligibleSnapshotTick = -1;
        private static readonly List<Vehicle> s_eligibleSnapshot = new List<Vehicle>();

        /// <summary>
        /// Rebuilds the list only when the tick count has moved on. Callers must not hold the list
        /// across ticks, because the next rebuild clears it in place. An exception while
        /// enumerating leaves a partial list, which is still stamped for this tick.
        /// </summary>
        private static List<Vehicle> GetAllEligibleVehicleEntities()
        {
            if (s_eligibleSnapshotTick == s_tickCount)
                return s_eligibleSnapshot;

            s_eligibleSnapshot.Clear();
            try
            {
                if (s_entitiesManager != null)
                {
                    foreach (Excavator ex in s_entitiesManager.GetAllEntitiesOfType<Excavator>())
                        s_eligibleSnapshot.Add(ex);
                    foreach (TreePlanter tp in s_entitiesManager.GetAllEntitiesOfType<TreePlanter>())
                        s_eligibleSnapshot.Add(tp);
                    foreach (TreeHarvester th in s_entitiesManager.GetAllEntitiesOfType<TreeHarvester>())
                        s_eligibleSnapshot.Add(th);
                }
            }
            catch { }
            s_eligibleSnapshotTick = s_tickCount;
            return s_eligibleSnapshot;
        }

        /// <summary>
        /// Only eligible vehicles that are unassigned, have no job, are not tracked yet,
        /// did not just leave a depot and are not parked in a third-party slot qualify.
        /// </summary>
        private static bool IsEligibleForParking(Vehicle ex)
        {
            if (ex == null) return false;
            if (!s_eligibleProtoIds.Contains(ex.Prototype.Id.Value)) return false;
            if (ex.AssignedTo.HasValue) return false;
            if (s_parked.ContainsKey(ex.Id.Value)) return false;
            if (ex.HasTrueJob) return false;

            int exit;
            if (s_recentlyExited.TryGetValue(ex.Id.Value, out exit))
            {
                // A vehicle that left a slot at tick 100 is refused through tick 107 and accepted
                // from tick 108, when its exit mark is dropped.
                if (s_tickCount - exit < 8) return false;
                s_recentlyExited.Remove(ex.Id.Value);
            }

            if (TruckParkingCompat.IsVehicleParkedInThirdPartySlot(ex)) return false;
            return true;
        }

        /// <summary>
        /// If no transit has refreshed LastTransitTick for this many ticks, the door closes at once
        /// and HoldDoorOpen stops extending it. It is also how long an exiting vehicle is tracked
        /// after its exit.
        /// </summary>
        private const int DOOR_FAILSAFE_IDLE_TICKS = 5;
        /// <summary>
        /// Caps how many recalls one scan may issue, which spreads a large idle fleet over several
        /// scans.
        /// </summary>
        private const int MAX_IDLE_RECALLS_PER_SCAN = 4;
        /// <summary>
        /// Tick at which RecallIdleExcavators first saw each eligible vehicle idle.
        /// </summary>
        private static readonly Dictionary<int, int> s_idleSince = new Dictionary<int, int>();

        private static void RecallIdleExcavators()
        {
            try
            {
                if (s_entitiesManager == null) return;
                // With no HQs there is nowhere to send vehicles, so the idle records are dropped.
                if (s_hqs.Count == 0) { s_idleSince.Clear(); return; }

                int recalled = 0;
                List<Vehicle> all = GetAllEligibleVehicleEntities();
                foreach (Vehicle ex in all)
                {
                    if (ex == null || !IsEligibleForParking(ex)) continue;
                    int id = ex.Id.Value;
                    int since;
                    // A vehicle must be seen idle on two scans at least IDLE_RECALL_DWELL_TICKS
                    // apart: first seen at tick 10, skipped at 12, recalled at 14. The record is
                    // kept while the vehicle is busy, so an older sighting still counts once it is
                    // idle again.
                    if (!s_idleSince.TryGetValue(id, out since))
                    {
                        s_idleSince[id] = s_tickCount;
                        continue;
                    }
                    if ((s_tickCount - since) < IDLE_RECALL_DWELL_TICKS) continue;
                    // Once the cap is reached, the remaining vehicles are still visited, so newly
                    // idle ones get their first-seen tick recorded.
                    if (recalled >= MAX_IDLE_RECALLS_PER_SCAN) continue;
                    if (!ForceRecallExcavator(ex)) continue;

                    s_idleSince.Remove(id);
                    recalled++;
                }

                // Entries whose vehicle is now tracked, no longer exists or is not a vehicle
                // are pruned.
                if (s_idleSince.Count > 0)
                {
                    List<int> stale = new List<int>();
                    foreach (int vid in s_idleSince.Keys)
                    {
                        if (s_parked.ContainsKey(vid))
                        { stale.Add(vid); continue; }
                        bool gone = true;
                        try
                        {
                            Mafi.Option<Mafi.Core.Entities.IEntity> gOpt = s_entitiesManager.GetEntity(
                                new Mafi.Core.EntityId(vid));
                            gone = !gOpt.HasValue || !(gOpt.Value is Vehicle);
                        }
                        catch { }
                        if (gone) stale.Add(vid);
                    }
                    foreach (int vid in stale) s_idleSince.Remove(vid);
                }
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Tick at which each vehicle last left a slot. IsEligibleForParking uses it for an 8-tick
        /// cooldown, and UpdateApproach uses it to end exit tracking.
        /// </summary>
        private static readonly Dictionary<int, int> s_recentlyExited = new Dictionary<int, int>();
        /// <summary>
        /// Vehicles driving out of an HQ, mapped to that HQ's id, so UpdateApproach can keep the
        /// door open while they leave.
        /// </summary>
        private static readonly Dictionary<int, int> s_exitingExcavators = new Dictionary<int, int>();
        /// <summary>
        /// Last squared distance to the drive tile for each exiting vehicle, used to tell whether
        /// it is still moving.
        /// </summary>
        private static readonly Dictionary<int, float> s_exitLastDistSq = new Dictionary<int, float>();
        /// <summary>
        /// A squared distance of 30 tiles. Beyond it, an exiting vehicle stops holding the door,
        /// and an inbound vehicle without a job counts as far from the door.
        /// </summary>
        private const float DOOR_EXIT_TRACK_DIST_SQ = 900f;
        /// <summary>
        /// A move under this squared distance, about 1.22 tiles, counts as standing still.
        /// </summary>
        private const float SETTLE_MOVE_EPSILON_SQ = 1.5f;
        /// <summary>
        /// Seconds of standing still after entry that count as having parked.
        /// </summary>
        private const float SETTLE_SEC = 2f;

        /// <summary>
        /// Tracking entry for one vehicle that holds a slot. It exists from the moment a slot is
        /// reserved, so IsParked false means inbound or queued. InQueue means the vehicle waits
        /// near the drive tile for PumpQueue, and TicksSinceEnter drives both the approach timeouts
        /// and the queue order.
        /// </summary>
        public class ParkedState
        {
            public int HQEntityId;
            public int SlotIndex;
            public bool IsParked;
            public int TicksSinceEnter;
            /// <summary>
            /// Tick at which the vehicle parked, or at which a saved entry was restored.
            /// </summary>
            public int ParkedTick;
            /// <summary>
            /// Set once the vehicle has been sent from the door to the inside tile; arrival is only
            /// checked after that.
            /// </summary>
            public bool ApproachedEntry;
            public bool InQueue;
            /// <summary>Seconds spent inbound without a job away from the door — abandon to free the slot.</summary>
            public float InboundNoJobAccumSec;
            /// <summary>Last position sample for settling detection.</summary>
            public bool HasLastPos;
            public float LastPosX;
            public float LastPosY;
            /// <summary>Seconds spent without moving more than SETTLE_MOVE_EPSILON_SQ.</summary>
            public float StationarySec;
        }
        /// <summary>
        /// Vehicle id to tracking entry. Each path that frees a slot also removes the vehicle's
        /// entry here.
        /// </summary>
        private static readonly Dictionary<int, ParkedState> s_parked = new Dictionary<int, ParkedState>();
        // Drive tile: just outside the door. Inside tile: inside the building, where
        // excavators park and are restored to on load.
        private static readonly List<int> s_exitScratch = new List<int>();
        /// <summary>
        /// Scratch lists reused by UpdateApproach to copy keys and entries before iterating, since
        /// the loops remove entries from the maps they walk.
        /// </summary>
        private static readonly List<KeyValuePair<int, ParkedState>> s_approachScratch = new List<KeyValuePair<int, ParkedState>>();
        private static readonly Dictionary<int, HQSlotData> s_hqs = new Dictionary<int, HQSlotData>();
        /// <summary>
        /// Saved slot arrays per HQ id, filled by LoadAll and consumed once by RegisterHQ.
        /// </summary>
        private static readonly Dictionary<int, List<int>> s_pendingLoadedSlots = new Dictionary<int, List<int>>();
        /// <summary>
        /// MaxAllowed values per HQ id, kept whether or not the HQ is registered; the max file is
        /// written from this map.
        /// </summary>
        private static readonly Dictionary<int, int> s_savedMaxAllowed = new Dictionary<int, int>();

        /// <summary>
        /// An inbound vehicle that has left the queue and still has not parked once TicksSinceEnter
        /// passes this value is abandoned. The count starts at the reservation, not at the release.
        /// </summary>
        private const int INBOUND_APPROACH_TIMEOUT_TICKS = 90;
        /// <summary>
        /// Seconds, in UpdateApproach's 0.1-second steps, that an idle inbound vehicle may stay far
        /// from the HQ: about 25 calls.
        /// </summary>
        private const float INBOUND_ABANDON_NO_JOB_SEC = 2.5f;
        /// <summary>
        /// 12 tiles squared: within this distance of the drive tile, an inbound vehicle keeps the
        /// door open.
        /// </summary>
        private const float DOOR_HOLD_DIST_SQ = 12f * 12f;
        /// <summary>
        /// 8 tiles squared: reaching it sends an inbound vehicle on to the inside tile.
        /// </summary>
        private const float ENTRY_APPROACH_DIST_SQ = 8f * 8f;
        /// <summary>
        /// 10 tiles squared around the inside tile, which counts as inside for arrival, for restore
        /// and for the far-away test.
        /// </summary>
        private const float INSIDE_RESTORE_DIST_SQ = 100f;
        /// <summary>
        /// Failed restore retries allowed before the saved slot is dropped.
        /// </summary>
        private const int INSIDE_RESTORE_MAX_ATTEMPTS = 120;
        /// <summary>
        /// Most pulls ServeHq issues per HQ in one tick.
        /// </summary>
        private const int MAX_PULLS_PER_TICK = 6;
        /// <summary>
        /// Most reserved but unparked slots an HQ may have before ServeHq stops pulling for it.
        /// </summary>
        private const int MAX_INBOUND_PER_HQ = 12;
        /// <summary>
        /// Ticks an HQ waits after a vehicle leaves before it may pull again.
        /// </summary>
        private const int PULL_COOLDOWN_AFTER_RELEASE = 1;
        /// <summary>
        /// Ticks after reservation at which any unparked entry, queued or not, is dropped.
        /// </summary>
        private const int QUEUE_PHANTOM_TIMEOUT_TICKS = 180;
        /// <summary>
        /// Idle recalls are scanned on every second tick.
        /// </summary>
        private const int IDLE_RECALL_SCAN_INTERVAL_TICKS = 2;
        /// <summary>
        /// Ticks a vehicle must have been idle since it was first seen before it is recalled.
        /// </summary>
        private const int IDLE_RECALL_DWELL_TICKS = 3;

        /// <summary>
        /// Offset into s_eligibleProtos that rotates the pull order; reset for each save.
        /// </summary>
        private static int s_rotation;
        /// <summary>
        /// Tick counter advanced by Tick; every tick-based timer here compares against it.
        /// </summary>
        private static int s_tickCount;

        private static ProtosDb s_protosDb;
        private static string s_configDir;
        private static IEntitiesManager s_entitiesManager;
        private static IVehiclesManager s_vehiclesManager;
        private static VehicleGoalsFactory s_goalsFactory;
        private static NavigateToJob.Factory s_navJobFactory;

        /// <summary>
        /// Per-HQ state: the positions given at registration and the slot array of vehicle ids,
        /// where 0 means empty. The counters track reservations, door timing and queue releases.
        /// </summary>
        public class HQSlotData
        {
            public int EntityId;
            public Tile2f AnchorPosition;
            public Tile2i DriveTile;
            public Tile2i InsideTile;
            public Tile2i EvictDriveTile;
            public UnityEngine.GameObject GameObject;
            // Exactly 30 slots, initialized to 0 (empty)
            public int[] Slots = new int[ExcavatorParkingData.MAX_CAPACITY];
            // Default MaxAllowed = 30
            public int MaxAllowed = ExcavatorParkingData.MAX_CAPACITY;
            /// <summary>
            /// Slots reserved for vehicles not yet parked. Each path that parks or drops an
            /// unparked vehicle lowers it by one, and it is kept from going below zero.
            /// </summary>
            public int InboundCount;
            /// <summary>
            /// Counts departures by eviction or reassignment; nothing here lowers it.
            /// </summary>
            public int OutboundCount;
            /// <summary>
            /// Door timer in UpdateApproach steps: raised to at least 1.5 and lowered by 0.1 per
            /// call, so about 15 calls, unless the failsafe closes it sooner.
            /// </summary>
            public float DoorOpenTicks;
            /// <summary>
            /// Last tick a vehicle moved through the door. The door closes once this is
            /// DOOR_FAILSAFE_IDLE_TICKS old.
            /// </summary>
            public int LastTransitTick;
            public int LastQueueReleaseTick = -1000;
            /// <summary>
            /// ServeHq does not pull before this tick; it is set one tick ahead when a vehicle
            /// leaves.
            /// </summary>
            public int NextPullEligibleTick;
            public VehicleQueue<Vehicle, IStaticEntity> Queue;
            /// <summary>
            /// Vehicle that PumpQueue released most recently. It is 0 until the first release,
            /// which skips the hold checks.
            /// </summary>
            public int LastQueueReleasedVehicleId;
        }

        /// <summary>
        /// Per-HQ fuel storage for the ExcavatorParking modular depot:
        /// one buffer per fuel type plus returned empty batteries.
        /// </summary>
        public sealed class HQFuelState
        {
            public Mafi.Core.Entities.Static.ProductBuffer Diesel;        // slot 1
            public Mafi.Core.Entities.Static.ProductBuffer SyntDiesel;    // slot 2
            public Mafi.Core.Entities.Static.ProductBuffer Hydrogen;      // slot 3
            public Mafi.Core.Entities.Static.ProductBuffer Battery;
            public Mafi.Core.Entities.Static.ProductBuffer Empties;
            /// <summary>
            /// Fractional empty batteries still owed, carried between refuels so that rounding
            /// loses nothing.
            /// </summary>
            public double EmptyAccum;
        }

        /// <summary>
        /// A saved vehicle whose placement inside its HQ is still being retried; Attempts counts
        /// the failed retries.
        /// </summary>
        private sealed class PendingInsideRestoreEntry
        {
            public int HQEntityId;
            public int VehicleId;
            public int SlotIndex;
            public int Attempts;
        }

        /// <summary>
        /// Retry list for ProcessPendingInsideRestore, holding at most one entry per vehicle id.
        /// </summary>
        private static readonly List<PendingInsideRestoreEntry> s_pendingInsideRestore = new List<PendingInsideRestoreEntry>();

        private static VehicleQueue<Vehicle, IStaticEntity> ResolveStorageQueue(int entityId)
        {
            try
            {
                if (s_entitiesManager == null) return null;
                Mafi.Option<Mafi.Core.Entities.IEntity> entOpt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(entityId));
                if (!entOpt.HasValue) return null;
                StorageBase storage = entOpt.Value as StorageBase;
                if (storage == null) return null;
                // The field is searched from StorageBase upward, including non-public fields, and
                // the result is cached for all later HQs. An entity that is not a StorageBase gets
                // no queue.
                if (s_storageQueueField == null)
                {
                    Type t = typeof(StorageBase);
                    while (t != null && s_storageQueueField == null)
                    {
                        s_storageQueueField = t.GetField("m_vehicleQueue", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        t = t.BaseType;
                    }
                }
                if (s_storageQueueField == null) return null;
                return s_storageQueueField.GetValue(storage) as VehicleQueue<Vehicle, IStaticEntity>;
            }
            catch (System.Exception) { return null; }
        }

        /// <summary>
        /// Hands the accumulated empty batteries of every HQ to the shipyard.
        /// </summary>
        private static void DrainEmptiesToShipyard()
        {
            if (s_entitiesManager == null) return;
            // A cheap scan comes first, so the shipyard is resolved only on ticks when some HQ
            // holds empties.
            bool hasEmpties = false;
            foreach (HQFuelState state in s_hqFuel.Values)
            {
                if (state != null && state.Empties != null && state.Empties.Quantity.IsPositive) { hasEmpties = true; break; }
            }
            if (!hasEmpties) return;

            try
            {
                object shipObj;
                MethodInfo storeMethod;
                // If ShipyardResolver.TryGet fails, the empties stay and the next tick tries
                // again.
                if (!ShipyardResolver.TryGet(s_entitiesManager, out shipObj, out storeMethod)) return;

                foreach (HQFuelState state in s_hqFuel.Values)
                {
                    if (state == null || state.Empties == null) continue;
                    Mafi.Quantity avail = state.Empties.Quantity;
                    if (avail.IsNotPositive) continue;
                    Mafi.Core.ProductQuantity stock = new Mafi.Core.ProductQuantity(state.Empties.Product, avail);
                    try
                    {
                        // The store method is called by reflection with the whole amount. Once it
                        // returns without throwing, the same amount is taken out of the buffer; if
                        // it throws, the buffer is left unchanged.
                        storeMethod.Invoke(shipObj, new object[] { stock });
                        state.Empties.RemoveAsMuchAs(avail);
                    }
                    catch (System.Exception) { }
                }
            }
            catch (System.Exception) { }
        }

        /// <summary>Share of refuelled batteries that comes back as empty batteries.</summary>
        private const double EMPTY_RETURN_RATE = 0.7;
        private const int EMPTY_BUFFER_CAP = 500; // capacity of the empty-battery buffer

        private static void RefuelParkedExcavators()
        {
            try
            {
                // For each HQ with fuel state, every parked vehicle with a fuel tank gets up to
                // FUEL_REFUEL_RATE_PER_TICK units per tick from the buffer holding its own fuel
                // product. Vehicles whose fuel has no buffer here are skipped.
                if (s_entitiesManager == null) return;

                foreach (KeyValuePair<int, HQFuelState> kv in s_hqFuel)
                {
                    int hqId = kv.Key;
                    HQFuelState state = kv.Value;
                    if (state == null) continue;

                    HQSlotData data;
                    if (!s_hqs.TryGetValue(hqId, out data)) continue;

                    for (int i = 0; i < data.Slots.Length; i++)
                    {
                        int vid = data.Slots[i];
                        if (vid == 0) continue;
                        ParkedState ps;
                        if (!s_parked.TryGetValue(vid, out ps) || !ps.IsParked) continue;

                        Vehicle ex = null;
                        try
                        {
                            Mafi.Option<Mafi.Core.Entities.IEntity> vent = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(vid));
                            if (vent.HasValue) ex = vent.Value as Vehicle;
                        }
                        catch { }
                        if (ex == null) continue;
                        if (ex.FuelTank.IsNone) continue;  // non-fuel vehicle (e.g. tree planter)

                        ProductProto exFuelProduct = ex.FuelTank.Value.Proto.Product;

                        // Determine which buffer to pull from based on what this excavator needs
                        Mafi.Core.Entities.Static.ProductBuffer buf = null;
                        if (state.Diesel != null && exFuelProduct == state.Diesel.Product) buf = state.Diesel;
                        else if (state.SyntDiesel != null && exFuelProduct == state.SyntDiesel.Product) buf = state.SyntDiesel;
                        else if (state.Hydrogen != null && exFuelProduct == state.Hydrogen.Product) buf = state.Hydrogen;
                        else if (state.Battery != null && exFuelProduct == state.Battery.Product) buf = state.Battery;

                        if (buf == null || buf.IsEmpty) continue;

                        // Batteries are only handed out while the empties buffer exists and has room.
                        bool isBattery = (buf == state.Battery);
                        // This keeps the empties buffer from overfilling. A battery vehicle waits
                        // while the empties buffer is full, until DrainEmptiesToShipyard clears
                        // it.
                        if (isBattery && (state.Empties == null || state.Empties.Quantity >= state.Empties.Capacity)) continue;

                        // For example, a buffer holding 3 units gives at most 3. AddFuelAsMuchAs
                        // returns what the vehicle could not take, and only the difference leaves
                        // the buffer.
                        Quantity transfer = new Quantity(FUEL_REFUEL_RATE_PER_TICK).Min(buf.Quantity);
                        if (transfer.Value <= 0) continue;
                        Quantity notAdded = ex.AddFuelAsMuchAs(buf.Product.WithQuantity(transfer));
                        Quantity added = transfer - notAdded;
                        if (added.IsPositive) buf.RemoveExactly(added);

                        if (isBattery && added.IsPositive && state.Empties != null)
                        {
                            // Worked example: adding 5 batteries gives 5 × 0.7 = 3.5, so 3 empties
                            // are stored and 0.5 is kept. The next 5 bring the total to 4.0, and 4
                            // are stored.
                            state.EmptyAccum += added.Value * EMPTY_RETURN_RATE;
                            int emptyAmt = (int)state.EmptyAccum;
                            if (emptyAmt > 0)
                            {
                                state.EmptyAccum -= emptyAmt;
                                state.Empties.StoreAsMuchAs(new Quantity(emptyAmt));
                            }
                        }
                    }
                }
            }
            catch (System.Exception) { }
        }

        private static void HoldDoorOpen(HQSlotData data)
        {
            // Extends the door only while a transit happened within the last
            // DOOR_FAILSAFE_IDLE_TICKS ticks. Otherwise it leaves the timer alone, so the failsafe
            // can close the door.
            if (s_tickCount - data.LastTransitTick < DOOR_FAILSAFE_IDLE_TICKS)
                data.DoorOpenTicks = Math.Max(data.DoorOpenTicks, 1.5f);
        }

        /// <summary>
        /// An unregistered HQ reports a closed door.
        /// </summary>
        public static bool IsDoorOpen(int entityId)
        {
            HQSlotData data;
            return s_hqs.TryGetValue(entityId, out data) && data.DoorOpenTicks > 0f;
        }

        public static bool TryGetEntryTile(int entityId, out Tile2i tile)
        {
            HQSlotData data;
            if (s_hqs.TryGetValue(entityId, out data) && data != null)
            { tile = data.DriveTile; return true; }
            tile = default(Tile2i);
            return false;
        }

        /// <summary>
        /// Called separately from Tick, and each call counts as a tenth of a second for the
        /// second-based counters. It makes three passes: decay or failsafe-close every door, keep
        /// doors open for vehicles driving out, then move each unparked vehicle from queue to door
        /// to inside, marking it parked on arrival.
        /// </summary>
        public static void UpdateApproach()
        {
            try
            {
                foreach (HQSlotData data in s_hqs.Values)
                {
                    if (data.DoorOpenTicks > 0f)
                    {
                        // With no transit for DOOR_FAILSAFE_IDLE_TICKS ticks, the door shuts at
                        // once instead of counting down.
                        if (s_tickCount - data.LastTransitTick >= DOOR_FAILSAFE_IDLE_TICKS)
                            data.DoorOpenTicks = 0f;
                        else
                            data.DoorOpenTicks = Mathf.Max(0f, data.DoorOpenTicks - 0.1f);
                    }
                }

                if (s_exitingExcavators.Count > 0)
                {
                    s_exitScratch.Clear();
                    foreach (KeyValuePair<int, int> kv in s_exitingExcavators)
                        s_exitScratch.Add(kv.Key);
                    for (int ei = 0; ei < s_exitScratch.Count; ei++)
                    {
                        int vid = s_exitScratch[ei];
                        int hqId;
                        if (!s_exitingExcavators.TryGetValue(vid, out hqId)) continue;
                        HQSlotData data;
                        // Exit tracking ends when the HQ is gone, the exit is
                        // DOOR_FAILSAFE_IDLE_TICKS ticks old, the vehicle no longer exists, or it
                        // is 30 tiles from the door.
                        if (!s_hqs.TryGetValue(hqId, out data))
                        {
                            s_exitingExcavators.Remove(vid);
                            s_exitLastDistSq.Remove(vid);
                            continue;
                        }
                        int exitTick;
                        if (s_recentlyExited.TryGetValue(vid, out exitTick) &&
                            (s_tickCount - exitTick) >= DOOR_FAILSAFE_IDLE_TICKS)
                        {
                            s_exitingExcavators.Remove(vid);
                            s_exitLastDistSq.Remove(vid);
                            continue;
                        }
                        Vehicle ex = null;
                        try
                        {
                            Mafi.Option<Mafi.Core.Entities.IEntity> entOpt = s_entitiesManager.GetEntity(
                                new Mafi.Core.EntityId(vid));
                            if (entOpt.HasValue) ex = entOpt.Value as Vehicle;
                        }
                        catch { }
                        if (ex == null)
                        {
                            s_exitingExcavators.Remove(vid);
                            s_exitLastDistSq.Remove(vid);
                            continue;
                        }
                        Tile2f pos = ex.Position2f;
                        float dx = pos.X.ToFloat() - data.DriveTile.X;
                        float dy = pos.Y.ToFloat() - data.DriveTile.Y;
                        float distSq = dx * dx + dy * dy;
                        if (distSq >= DOOR_EXIT_TRACK_DIST_SQ)
                        {
                            data.LastTransitTick = s_tickCount;
                            s_exitingExcavators.Remove(vid);
                            s_exitLastDistSq.Remove(vid);
                            continue;
                        }
                        float prevDist;
                        // The first sample counts as movement. After that, only a change in
                        // squared distance above SETTLE_MOVE_EPSILON_SQ refreshes the transit
                        // tick, so a vehicle standing near the door stops holding it after the
                        // failsafe interval.
                        bool moved = !s_exitLastDistSq.TryGetValue(vid, out prevDist)
                            || Mathf.Abs(distSq - prevDist) > SETTLE_MOVE_EPSILON_SQ;
                        s_exitLastDistSq[vid] = distSq;
                        if (moved)
                            data.LastTransitTick = s_tickCount;
                        HoldDoorOpen(data);
                    }
                }

                // With no tracked vehicles there is nothing inbound to move.
                if (s_parked.Count == 0) return;

                // Gate timestamps come from LastTransitTick (all excavator transit refreshes it).
                s_approachScratch.Clear();
                foreach (KeyValuePair<int, ParkedState> kv in s_parked)
                    s_approachScratch.Add(kv);

                for (int idx = 0; idx < s_approachScratch.Count; idx++)
                {
                    KeyValuePair<int, ParkedState> e = s_approachScratch[idx];
                    ParkedState state = e.Value;
                    // Only inbound and queued vehicles are handled; parked ones stay where they
                    // are.
                    if (state.IsParked) continue;
                    HQSlotData data;
                    if (!s_hqs.TryGetValue(state.HQEntityId, out data)) continue;

                    Vehicle ex = null;
                    try
                    {
                        Mafi.Option<Mafi.Core.Entities.IEntity> entOpt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(e.Key));
                        if (entOpt.HasValue) ex = entOpt.Value as Vehicle;
                    }
                    catch { }
                    if (ex == null) continue;

                    Tile2f pos = ex.Position2f;
                    float dx = pos.X.ToFloat() - data.DriveTile.X;
                    float dy = pos.Y.ToFloat() - data.DriveTile.Y;
                    float distSq = dx * dx + dy * dy;
                    float inDx = pos.X.ToFloat() - data.InsideTile.X;
                    float inDy = pos.Y.ToFloat() - data.InsideTile.Y;
                    float inDistSq = inDx * inDx + inDy * inDy;

                    // A queued vehicle only waits at the drive tile. It holds the door while
                    // within 12 tiles, and if it goes idle more than 4 tiles away it is sent back.
                    // The rest of the loop is skipped until PumpQueue clears InQueue.
                    if (state.InQueue)
                    {
                        if (distSq < DOOR_HOLD_DIST_SQ)
                            HoldDoorOpen(data);
                        if (!ex.AssignedTo.HasValue && !ex.HasTrueJob && !ex.IsNavigating && distSq > 16f)
                        {
                            try { ex.GoTo(data.DriveTile, s_goalsFactory, s_navJobFactory); }
                            catch { }
                        }
                        continue;
                    }

                    // Settling detection: count time spent without moving.
                    float curX = pos.X.ToFloat();
                    float curY = pos.Y.ToFloat();
                    if (!state.HasLastPos)
                    {
                        state.HasLastPos = true;
                        state.LastPosX = curX;
                        state.LastPosY = curY;
                        state.StationarySec = 0f;
                    }
                    else
                    {
                        // The reference point moves only when the vehicle gets farther than the
                        // epsilon from it. Slow creeping in small steps therefore still counts as
                        // standing still until it crosses that distance.
                        float ddx = curX - state.LastPosX;
                        float ddy = curY - state.LastPosY;
                        if (ddx * ddx + ddy * ddy < SETTLE_MOVE_EPSILON_SQ)
                            state.StationarySec += 0.1f;
                        else
                        {
                            state.StationarySec = 0f;
                            state.LastPosX = curX;
                            state.LastPosY = curY;
                        }
                    }

                    // An inbound excavator without a job, far from both the door and the
                    // inside tile, is abandoned after a short grace period.
                    if (!ex.HasTrueJob && !ex.AssignedTo.HasValue)
                    {
                        // For example, an idle vehicle 35 tiles from the door and 20 from the
                        // inside tile gains 0.1 per call and is abandoned after about 25 calls.
                        // Coming back within either range resets the count.
                        bool farFromDoorAndInside = distSq > DOOR_EXIT_TRACK_DIST_SQ && inDistSq > INSIDE_RESTORE_DIST_SQ;
                        if (farFromDoorAndInside)
                        {
                            state.InboundNoJobAccumSec += 0.1f;
                            if (state.InboundNoJobAccumSec >= INBOUND_ABANDON_NO_JOB_SEC)
                            {
                                AbandonInboundApproach(data, e.Key, state);
                                continue;
                            }
                        }
                        else
                            state.InboundNoJobAccumSec = 0f;
                    }
                    else
                        state.InboundNoJobAccumSec = 0f;

                    if (distSq < DOOR_HOLD_DIST_SQ)
                    {
                        // A vehicle near the door refreshes the transit tick only while it has
                        // been still for under a second, so a vehicle that stops near the door
                        // lets the failsafe close it.
                        if (state.StationarySec < 1f)
                            data.LastTransitTick = s_tickCount;
                        HoldDoorOpen(data);
                    }

                    // Send inside once the excavator is at the door, or close by and
                    // not navigating / standing still.
                    if (!state.ApproachedEntry)
                    {
                        // There are two triggers: being within 8 tiles of the drive tile, or being
                        // unassigned within 30 tiles and either not navigating or still for a
                        // second. Jobs are cancelled before the GoTo so that nothing overrides the
                        // inside order.
                        bool doorApproach = distSq < ENTRY_APPROACH_DIST_SQ;
                        bool nearJobCommit = !ex.AssignedTo.HasValue
                            && distSq < DOOR_EXIT_TRACK_DIST_SQ
                            && (!ex.IsNavigating || state.StationarySec >= 1f);
                        if (doorApproach || nearJobCommit)
                        {
                            state.ApproachedEntry = true;
                            PrepareExcavatorForApproach(ex);
                            try { ex.GoTo(data.InsideTile, s_goalsFactory, s_navJobFactory); }
                            catch (System.Exception) { }
                        }
                    }

                    // Arrived: inside the building, or standing still after entering.
                    bool arrived = state.ApproachedEntry && inDistSq < INSIDE_RESTORE_DIST_SQ
                        || (state.ApproachedEntry && !ex.AssignedTo.HasValue && state.StationarySec >= SETTLE_SEC)
                        || (state.ApproachedEntry && !ex.AssignedTo.HasValue && distSq < DOOR_HOLD_DIST_SQ && state.StationarySec >= SETTLE_SEC);
                    // Arrival needs ApproachedEntry plus either being within 10 tiles of the
                    // inside tile or, while unassigned, two seconds of standing still. Parking
                    // lowers InboundCount, stamps the transit tick and applies the service
                    // reduction.
                    if (arrived)
                    {
                        state.IsParked = true;
                        state.ParkedTick = s_tickCount;
                        data.LastTransitTick = s_tickCount;
                        state.InboundNoJobAccumSec = 0f;
                        data.InboundCount = Math.Max(0, data.InboundCount - 1);
                        ApplyServiceReduction(ex, data.EntityId);
                    }
                }
            }
            catch (System.Exception) { }
        }

        /// <summary>Cancels the excavator's jobs so the approach to the HQ takes over.</summary>
        private static void PrepareExcavatorForApproach(Vehicle ex)
        {
            // A failure to cancel is ignored, and the caller's GoTo is still issued.
            if (ex == null) return;
            try { ex.CancelAllJobsAndResetState(); }
            catch { }
        }

        /// <summary>Frees the slot of an inbound excavator that stalled and sends it to the evict tile.</summary>
        private static void AbandonInboundApproach(HQSlotData data, int vehicleId, ParkedState state)
        {
            // The slot and tracking entry are cleared whether or not the vehicle still exists, and
            // before the drive order, so a failing GoTo still frees the slot. No recent-exit mark
            // is set, so the vehicle is eligible again at once.
            Vehicle ex = null;
            try
            {
                if (s_entitiesManager != null)
                {
                    Mafi.Option<Mafi.Core.Entities.IEntity> entOpt = s_entitiesManager.GetEntity(
                        new Mafi.Core.EntityId(vehicleId));
                    if (entOpt.HasValue) ex = entOpt.Value as Vehicle;
                }
            }
            catch { }

            data.Slots[state.SlotIndex] = 0;
            data.InboundCount = Math.Max(0, data.InboundCount - 1);
            state.InboundNoJobAccumSec = 0f;
            s_parked.Remove(vehicleId);

            if (ex != null && s_goalsFactory != null && s_navJobFactory != null)
            {
                try { ex.GoTo(data.EvictDriveTile, s_goalsFactory, s_navJobFactory); }
                catch { }
            }
        }

        // Releases ONE queued excavator of this HQ: the longest-waiting one that is
        // not navigating, has no job and is unassigned, and sends it to the door.
        private static void PumpQueue(HQSlotData data)
        {
            try
            {
                // ONE excavator at a time: only promote the next queued excavator once the
                // previously promoted one has parked, or after a cooldown.
                if (data.LastQueueReleasedVehicleId != 0)
                {
                    if (s_tickCount - data.LastQueueReleaseTick < QUEUE_RELEASE_COOLDOWN_TICKS) return;  // hard min gap

                    // While the last promoted excavator is still on its way in, hold the line.
                    ParkedState waiting;
                    // Timeline for a release at tick 100: at tick 101 the cooldown returns early;
                    // from tick 102 to 129 the line is held while that vehicle is tracked and
                    // unparked; from tick 130 the next vehicle goes even if the first has not
                    // parked. A released vehicle that has left tracking also ends the hold.
                    if (s_tickCount - data.LastQueueReleaseTick < QUEUE_RELEASE_DEADLOCK_TICKS
                        && s_parked.TryGetValue(data.LastQueueReleasedVehicleId, out waiting)
                        && waiting != null && !waiting.IsParked)
                        return;  // still waiting → hold everyone behind it
                }

                int bestQueuedVid = 0;
                int bestQueuedTickAge = -1;
                foreach (KeyValuePair<int, ParkedState> e in s_parked)
                {
                    ParkedState state = e.Value;
                    // Candidates are this HQ's queued, unparked entries whose vehicle has stopped:
                    // not navigating, no job and unassigned. The highest TicksSinceEnter wins, and
                    // on a tie the first found is kept.
                    if (state == null || !state.InQueue || state.IsParked || state.HQEntityId != data.EntityId) continue;
                    Vehicle ex = null;
                    try
                    {
                        Mafi.Option<Mafi.Core.Entities.IEntity> vent = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(e.Key));
                        if (vent.HasValue) ex = vent.Value as Vehicle;
                    }
                    catch { }
                    if (ex == null) continue;
                    if (ex.IsNavigating || ex.HasTrueJob) continue;

                    if (ex.AssignedTo.HasValue || state.TicksSinceEnter <= bestQueuedTickAge)
                        continue;
                    bestQueuedTickAge = state.TicksSinceEnter;
                    bestQueuedVid = e.Key;
                }
                if (bestQueuedVid == 0) return;

                Vehicle bestEx = null;
                try
                {
                    Mafi.Option<Mafi.Core.Entities.IEntity> vent = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(bestQueuedVid));
                    if (vent.HasValue) bestEx = vent.Value as Vehicle;
                }
                catch { }
                if (bestEx == null) return;

                ParkedState bestState;
                if (s_parked.TryGetValue(bestQueuedVid, out bestState) && bestState != null)
                {
                    // Leaving the queue resets the approach and settling state, so UpdateApproach
                    // treats the vehicle as newly inbound.
                    bestState.InQueue = false;
                    bestState.ApproachedEntry = false;
                    bestState.HasLastPos = false;
                    bestState.StationarySec = 0f;
                }

                PrepareExcavatorForApproach(bestEx);
                try { bestEx.GoTo(data.DriveTile, s_goalsFactory, s_navJobFactory); }
                catch (System.Exception) { }

                // Release bookkeeping raises the door timer to at least 1.5 and stamps the transit
                // tick, so the door stays open for the approach.
                data.LastQueueReleaseTick = s_tickCount;
                data.LastQueueReleasedVehicleId = bestQueuedVid;
                data.LastTransitTick = s_tickCount;
                data.DoorOpenTicks = Math.Max(data.DoorOpenTicks, 1.5f);
            }
            catch (System.Exception) { }
        }

        // Keeps the HQ filled: pulls eligible vehicles while there is room.
        private static void ServeHq(HQSlotData data)
        {
            // Paused HQs are shutdown stations: no lane inflow and no deficit pulls.
            if (IsPaused(data.EntityId))
            {
                EvictAllFromHq(data);
                return;
            }

            // The inbound cap and the pull cooldown are checked once up front, and the cap again
            // in every round, since each pull adds one inbound.
            if (data.InboundCount >= MAX_INBOUND_PER_HQ) return;
            if (s_tickCount < data.NextPullEligibleTick) return;

            // round advances only on a successful pull. A round that pulls nothing ends the HQ's
            // turn, so there are at most MAX_PULLS_PER_TICK pulls.
            for (int round = 0; round < MAX_PULLS_PER_TICK; )
            {
                if (data.InboundCount >= MAX_INBOUND_PER_HQ) return;

                int occupied = 0;
                int emptySlots = 0;
                for (int i = 0; i < data.Slots.Length; i++)
                {
                    if (data.Slots[i] != 0) occupied++;
                    else emptySlots++;
                }

                if (emptySlots == 0)
                    return;

                // Enforced cap: the HQ is full when occupied slots reach MaxAllowed.
                if (occupied >= data.MaxAllowed)
                    return;

                bool pulled = false;
                for (int k = 0; k < s_eligibleProtos.Count; k++)
                {
                    // Starting at s_rotation spreads pulls over the prototypes; with rotation 5,
                    // the order is 5, 6, … and then wraps to 0.
                    DynamicEntityProto proto = s_eligibleProtos[(s_rotation + k) % s_eligibleProtos.Count];
                    if (TryPullOne(data, proto))
                    {
                        pulled = true;
                        round++;
                        break;
                    }
                }

                // If no deficit type can be pulled, stop this HQ's round.
                if (!pulled) return;
            }
        }

        private static bool TryPullOne(HQSlotData data, DynamicEntityProto proto)
        {
            try
            {
                string groupKey = GroupOf(proto.Id.Value);

                // ---- Per-type MAX enforcement (hard cap, independent of priority / free room) ----
                int groupParked = CountParkedOfGroup(data, groupKey, withInbound: true);
                int typeMax = GetTypeMax(data.EntityId, groupKey);
                // Vehicles of the group on their way in count toward this cap, as they do toward MaxAllowed.
                if (groupParked >= typeMax) return false;  // this type is at its cap

                // ---- Priority logistics gate ----
                bool zonePriority = GetZonePriority(data.EntityId);
                // Zone mode on an HQ with the default mask pulls nothing at all. Otherwise zone
                // mode checks only peers that share a zone bit, and global priority checks every
                // peer.
                ulong hqMask = GetHqZoneMask(data.EntityId);
                bool defaultZoneMask = hqMask == LogisticsZone.DEFAULT_ZONE_MASK;
                if (zonePriority && defaultZoneMask)
                {
                    return false; // zone mode but HQ has no custom mask
                }
                if (zonePriority)
                {
                    if (IsBlockedByHigherPriorityHq(data, groupKey, true, hqMask))
                        return false;
                }
                else if (s_priorityEnabled)
                {
                    if (IsBlockedByHigherPriorityHq(data, groupKey, false, 0UL))
                        return false;
                }

                // Find the nearest eligible vehicle of this prototype (fleet snapshot is cached per tick).
                Vehicle best = null;
                float bestDistSq = float.MaxValue;
                var all = GetAllEligibleVehicleEntities();
                float hqX = data.AnchorPosition.X.ToFloat();
                float hqY = data.AnchorPosition.Y.ToFloat();
                foreach (Vehicle candidate in all)
                {
                    // A candidate must match this exact prototype, not just its group, and in zone
                    // mode must share a zone bit with the HQ. The one nearest to the anchor wins.
                    if (candidate.Prototype.Id.Value != proto.Id.Value) continue;
                    if (!IsEligibleForParking(candidate)) continue;
                    if (zonePriority && (candidate.ZoneMask & hqMask) == 0UL)
                        continue;
                    Tile2f p = candidate.Position2f;
                    float dx = p.X.ToFloat() - hqX;
                    float dy = p.Y.ToFloat() - hqY;
                    float dsq = dx * dx + dy * dy;
                    if (dsq < bestDistSq) { bestDistSq = dsq; best = candidate; }
                }
                if (best == null) return false;

                // Final safety gate right before command send.
                if (!IsEligibleForParking(best)) return false;

                // Find an empty slot
                int placedSlot = -1;
                for (int s = 0; s < data.Slots.Length; s++)
                {
                    if (data.Slots[s] == 0) { placedSlot = s; break; }
                }
                // No fallback: never overwrite an occupied slot.
                if (placedSlot < 0) return false;

                // Send to the drive tile; it waits there in the queue until PumpQueue releases it.
                try { best.GoTo(data.DriveTile, s_goalsFactory, s_navJobFactory); } catch (System.Exception) { return false; }

                // Mark physical slot + global state
                data.Slots[placedSlot] = best.Id.Value;

                // Reached only after GoTo succeeded, so a throwing drive order leaves the slot
                // empty and reports no pull. The entry starts queued with TicksSinceEnter at 0,
                // and InboundCount rises with it.
                s_parked[best.Id.Value] = new ParkedState
                {
                    HQEntityId = data.EntityId,
                    SlotIndex = placedSlot,
                    IsParked = false,
                    TicksSinceEnter = 0,
                    InQueue = true,
                };
                data.InboundCount++;
                return true;
            }
            catch (System.Exception) { return false; }
        }

        /// <summary>
        /// Tracks an excavator without sending it anywhere, except to abandon a stalled
        /// approach. An excavator that got assigned elsewhere leaves its slot.
        /// </summary>
        private static void ObserveExcavator(int vehicleId, ParkedState state)
        {
            try
            {
                HQSlotData data;
                // An entry whose HQ is no longer registered is dropped without touching any slot
                // array.
                if (!s_hqs.TryGetValue(state.HQEntityId, out data))
                {
                    s_parked.Remove(vehicleId);
                    return;
                }

                Vehicle ex = null;
                try
                {
                    Mafi.Option<Mafi.Core.Entities.IEntity> entOpt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(vehicleId));
                    if (entOpt.HasValue) ex = entOpt.Value as Vehicle;
                }
                catch { }
                if (ex == null)
                {
                    // A vehicle that no longer exists frees its slot, and InboundCount drops if it
                    // had not parked.
                    data.Slots[state.SlotIndex] = 0;
                    if (!state.IsParked)
                        data.InboundCount = Math.Max(0, data.InboundCount - 1);
                    s_parked.Remove(vehicleId);
                    return;
                }

                state.TicksSinceEnter++;

                // Assignment elsewhere ends tracking. A parked vehicle opens the door and counts
                // as outbound, while an inbound one gives back its InboundCount. Either way the
                // slot is freed, the pull cooldown starts, exit tracking begins and the service
                // reduction is removed.
                if (ex.AssignedTo.HasValue)
                {
                    if (state.IsParked)
                    {
                        data.DoorOpenTicks = Math.Max(data.DoorOpenTicks, 1.5f);
                        data.OutboundCount++;
                    }
                    else
                    {
                        data.InboundCount = Math.Max(0, data.InboundCount - 1);
                    }
                    data.Slots[state.SlotIndex] = 0;
                    data.NextPullEligibleTick = s_tickCount + PULL_COOLDOWN_AFTER_RELEASE;
                    s_recentlyExited[vehicleId] = s_tickCount;
                    s_exitingExcavators[vehicleId] = state.HQEntityId;
                    data.LastTransitTick = s_tickCount;
                    RemoveServiceReduction(ex);
                    s_parked.Remove(vehicleId);
                    return;
                }

                // Two timeouts count from the reservation: a vehicle out of the queue has 90 ticks
                // to park, and any unparked vehicle, queued ones included, is dropped after 180.
                if (!state.IsParked && !state.InQueue && state.TicksSinceEnter > INBOUND_APPROACH_TIMEOUT_TICKS)
                {
                    AbandonInboundApproach(data, vehicleId, state);
                    return;
                }

                if (!state.IsParked && state.TicksSinceEnter > QUEUE_PHANTOM_TIMEOUT_TICKS)
                    AbandonInboundApproach(data, vehicleId, state);
            }
            catch (System.Exception) { }
        }

        private static void OnAnyEntityRemoved(IEntity entity)
        {
            try
            {
                // Removing a parking building unregisters its HQ. Any other removed entity that
                // holds a slot frees it. Entities without a prototype are ignored.
                if (entity == null || entity.Prototype == null) return;

                if (entity.Prototype.Id.Value == ExcavatorParkingData.ExcavatorParkingId.Value)
                {
                    UnregisterHQ(entity.Id.Value);
                    return;
                }

                int vid = entity.Id.Value;
                ParkedState state;
                if (s_parked.TryGetValue(vid, out state))
                {
                    HQSlotData data;
                    if (s_hqs.TryGetValue(state.HQEntityId, out data))
                    {
                        data.Slots[state.SlotIndex] = 0;
                        if (!state.IsParked)
                            data.InboundCount = Math.Max(0, data.InboundCount - 1);
                    }
                    s_parked.Remove(vid);
                }
            }
            catch (System.Exception) { }
        }

        public static IReadOnlyList<int> GetRegisteredHqIds()
        {
            // Returns a copy, so callers can keep it while HQs register or unregister.
            return s_hqs.Keys.ToList();
        }

        private static Tile2f GetInsideSpawnPos(HQSlotData data)
        {
            // Centre of the inside tile; tile (10, 4) gives (10.5, 4.5).
            return new Tile2f(
                Fix32.FromInt(data.InsideTile.X) + Fix32.FromFloat(0.5f),
                Fix32.FromInt(data.InsideTile.Y) + Fix32.FromFloat(0.5f));
        }

        private static bool IsExcavatorPhysicallyAtInside(Vehicle ex, HQSlotData data)
        {
            // Within 10 tiles of the inside tile's corner. A null vehicle or HQ, or a position
            // read that throws, counts as not inside.
            if (ex == null || data == null) return false;
            try
            {
                Tile2f pos = ex.Position2f;
                float dx = pos.X.ToFloat() - data.InsideTile.X;
                float dy = pos.Y.ToFloat() - data.InsideTile.Y;
                return dx * dx + dy * dy <= INSIDE_RESTORE_DIST_SQ;
            }
            catch { return false; }
        }

        private static void EnqueuePendingInsideRestore(int hqEntityId, int vehicleId, int slotIndex)
        {
            // A vehicle that is already listed keeps its existing entry and attempt count.
            for (int i = 0; i < s_pendingInsideRestore.Count; i++)
            {
                if (s_pendingInsideRestore[i].VehicleId == vehicleId) return;
            }
            s_pendingInsideRestore.Add(new PendingInsideRestoreEntry { HQEntityId = hqEntityId, VehicleId = vehicleId, SlotIndex = slotIndex, Attempts = 0 });
        }

        private static void CancelPendingInsideRestore(int vehicleId)
        {
            // Walks backwards, so removals do not shift entries not yet visited.
            for (int i = s_pendingInsideRestore.Count - 1; i >= 0; i--)
            {
                if (s_pendingInsideRestore[i].VehicleId == vehicleId)
                    s_pendingInsideRestore.RemoveAt(i);
            }
        }

        private static void RemovePendingInsideRestoreForHQ(int hqEntityId)
        {
            for (int i = s_pendingInsideRestore.Count - 1; i >= 0; i--)
            {
                if (s_pendingInsideRestore[i].HQEntityId == hqEntityId)
                    s_pendingInsideRestore.RemoveAt(i);
            }
        }

        /// <summary>Drops a slot whose excavator could not be restored after load.</summary>
        private static void ClearPhantomParkedSlot(HQSlotData data, int vehicleId, ParkedState state)
        {
            if (data == null || state == null) return;
            // Clears every slot holding this id, not just the recorded one, then lowers
            // InboundCount once, as for any unparked removal.
            for (int i = 0; i < data.Slots.Length; i++)
            {
                if (data.Slots[i] == vehicleId) data.Slots[i] = 0;
            }
            data.InboundCount = Math.Max(0, data.InboundCount - 1);
            state.InboundNoJobAccumSec = 0f;
            CancelPendingInsideRestore(vehicleId);
            s_parked.Remove(vehicleId);
        }

        private static void FinalizeExcavatorParkedInside(Vehicle ex, HQSlotData data, ParkedState state)
        {
            // Marks a restored vehicle parked without any approach. Setting ApproachedEntry keeps
            // UpdateApproach from sending it to the door again, and the pending retry entry is
            // removed here.
            state.IsParked = true;
            state.InQueue = false;
            state.ApproachedEntry = true;
            state.ParkedTick = s_tickCount;
            data.LastTransitTick = s_tickCount;
            state.InboundNoJobAccumSec = 0f;
            data.InboundCount = Math.Max(0, data.InboundCount - 1);
            CancelPendingInsideRestore(ex.Id.Value);
            ApplyServiceReduction(ex, data.EntityId);
        }

        /// <summary>
        /// Retries placing excavators restored from the settings file inside their HQ;
        /// gives up on a slot after INSIDE_RESTORE_MAX_ATTEMPTS tries.
        /// </summary>
        public static void ProcessPendingInsideRestore()
        {
            // Not called from Tick. The index advances only when an entry stays, because each
            // removal shifts the next entry into place. An entry is dropped when its HQ or
            // tracking entry is gone, when the restore succeeds, or on the 121st failure, which
            // also clears the slot.
            if (s_pendingInsideRestore.Count == 0 || s_entitiesManager == null) return;
            try
            {
                int i = 0;
                while (i < s_pendingInsideRestore.Count)
                {
                    PendingInsideRestoreEntry entry = s_pendingInsideRestore[i];
                    HQSlotData data;
                    ParkedState state;
                    if (!s_hqs.TryGetValue(entry.HQEntityId, out data))
                    {
                        s_pendingInsideRestore.RemoveAt(i);
                    }
                    else if (!s_parked.TryGetValue(entry.VehicleId, out state) || state == null)
                    {
                        s_pendingInsideRestore.RemoveAt(i);
                    }
                    else if (TryRestoreParkedExcavatorOnLoad(data, entry.VehicleId, state))
                    {
                        // A successful restore may already have removed the entry.
                        s_pendingInsideRestore.Remove(entry);
                    }
                    else
                    {
                        entry.Attempts++;
                        if (entry.Attempts > INSIDE_RESTORE_MAX_ATTEMPTS)
                        {
                            ClearPhantomParkedSlot(data, entry.VehicleId, state);
                            s_pendingInsideRestore.Remove(entry);
                        }
                        else
                        {
                            i++;
                        }
                    }
                }
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Places a restored excavator inside its HQ: accepts it if it is already there,
        /// otherwise respawns it on the inside tile, and as a last resort drives it in.
        /// </summary>
        private static bool TryRestoreParkedExcavatorOnLoad(HQSlotData data, int vehicleId, ParkedState state)
        {
            if (data == null || state == null || s_entitiesManager == null) return false;

            Vehicle ex = null;
            try
            {
                Mafi.Option<Mafi.Core.Entities.IEntity> entOpt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(vehicleId));
                if (entOpt.HasValue) ex = entOpt.Value as Vehicle;
            }
            catch { }
            if (ex == null) return false;

            // A vehicle already within 10 tiles of the inside tile is simply marked parked.
            if (IsExcavatorPhysicallyAtInside(ex, data))
            {
                FinalizeExcavatorParkedInside(ex, data, state);
                return true;
            }

            Tile2f insidePos = GetInsideSpawnPos(data);
            bool placed = false;
            try
            {
                // Respawning on the inside tile keeps the vehicle's facing. Success is judged by
                // the resulting position, not by the calls returning.
                ex.Despawn();
                ex.Spawn(insidePos, ex.Direction);
                placed = IsExcavatorPhysicallyAtInside(ex, data);
            }
            catch (System.Exception) { }
            if (placed)
            {
                FinalizeExcavatorParkedInside(ex, data, state);
                return true;
            }

            // Last resort: the vehicle is driven to the inside tile with ApproachedEntry set, so
            // UpdateApproach can mark it parked on arrival. A false result keeps the entry in the
            // retry list, and the next retry starts again with the inside check.
            if (s_goalsFactory != null && s_navJobFactory != null)
            {
                PrepareExcavatorForApproach(ex);
                state.ApproachedEntry = true;
                state.InQueue = false;
                state.IsParked = false;
                try { ex.GoTo(data.InsideTile, s_goalsFactory, s_navJobFactory); }
                catch { return false; }
                return IsExcavatorPhysicallyAtInside(ex, data);
            }
            return false;
        }

        /// <summary>
        /// Frees the excavator's slot, clears its service bonus and sends it out to the
        /// HQ's evict tile. Every removal decrements InboundCount at most once, and only
        /// for excavators that had not parked yet.
        /// </summary>
        private static void EvictExcavator(HQSlotData data, int slotIdx, int vid)
        {
            // The tracking entry is read before it is removed, because InboundCount may drop only
            // for a vehicle that had not parked. The door, transit tick, pull cooldown and exit
            // marks are set even when the vehicle no longer exists.
            data.Slots[slotIdx] = 0;
            // Open the door for the excavator driving out.
            data.DoorOpenTicks = Math.Max(data.DoorOpenTicks, 1.5f);
            data.LastTransitTick = s_tickCount;
            data.OutboundCount++;
            data.NextPullEligibleTick = s_tickCount + PULL_COOLDOWN_AFTER_RELEASE;
            s_recentlyExited[vid] = s_tickCount;
            s_exitingExcavators[vid] = data.EntityId;
            ParkedState evictedState;
            if (s_parked.TryGetValue(vid, out evictedState) && evictedState != null && !evictedState.IsParked)
            {
                data.InboundCount = Math.Max(0, data.InboundCount - 1);
            }
            s_parked.Remove(vid);
            Vehicle ex = null;
            try
            {
                Mafi.Option<Mafi.Core.Entities.IEntity> entOpt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(vid));
                if (entOpt.HasValue) ex = entOpt.Value as Vehicle;
            }
            catch { }
            // A vehicle that still exists loses its service reduction and is sent to the evict
            // tile. A failing GoTo leaves it where it is, but the slot stays free.
            if (ex != null)
            {
                RemoveServiceReduction(ex);
                try { ex.GoTo(data.EvictDriveTile, s_goalsFactory, s_navJobFactory); }
                catch (System.Exception) { }
            }
        }
    }
}
