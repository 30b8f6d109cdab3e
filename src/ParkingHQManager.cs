/*
 * Parks idle eligible trucks inside registered parking HQ buildings, refuels them there, and
 * routes loaded trucks that cannot deliver to an HQ. Tick does most of the work: it pulls the
 * nearest idle truck of each eligible prototype into a free slot, checks every tracked truck,
 * releases those that got work, recalls stranded loaded trucks, refuels parked trucks and empties
 * sink buffers into the shipyard. UpdateApproach holds doors and teleports arriving trucks inside,
 * and the two ProcessPending methods finish teleports that did not verify at once. All state is
 * static and keyed by entity id, and is only meaningful after Initialize and SetSaveName.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;
using Mafi;
using Mafi.Base;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Transports;
using Mafi.Core.PathFinding.Goals;
using Mafi.Core.Ports.Io;
using Mafi.Core.Prototypes;
using Mafi.Core.Products;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Jobs;
using Mafi.Core.Vehicles.Trucks;
using UnityEngine;

namespace GameplayPP {

/// <summary>
/// Every member is static, so there is one set of HQ, truck and buffer state for the whole process;
/// SetSaveName is what clears it between games.
/// </summary>
public class ParkingHQManager {

    private const float SETTLE_MOVE_EPSILON_SQ = 1.5f;
    private const float SETTLE_SEC = 2.0f;
    /// <summary>
    /// Squared tile distance: a truck within 10 tiles of InsideTile counts as physically inside for
    /// IsTruckPhysicallyAtInside.
    /// </summary>
    private const float PARK_INSIDE_DIST_SQ = 100.0f;
    /// <summary>
    /// Ticks a finalized park must last before ObserveVehicle lets a true job take the truck back
    /// out.
    /// </summary>
    private const int ENTRY_LOCK_TICKS = 15;
    /// <summary>
    /// Squared distance of 4, so a teleport is accepted when the truck sits within 2 tiles of the
    /// expected inside position.
    /// </summary>
    private const float TELEPORT_VERIFY_DIST_SQ_MAX = 4.0f;
    /// <summary>
    /// Late checks a pending teleport may fail in ProcessPendingTeleportPark; the test is
    /// FramesWaited &gt; 24, so the 25th failed check rolls it back.
    /// </summary>
    private const int TELEPORT_VERIFY_MAX_LATE_FRAMES = 24;
    /// <summary>
    /// Retries of a load-time restore in ProcessPendingInsideRestore before the reservation is
    /// rolled back.
    /// </summary>
    private const int INSIDE_RESTORE_MAX_ATTEMPTS = 120;
    /// <summary>
    /// ObserveVehicle adds one to TicksSinceEnter per Tick; an inbound truck whose count exceeds 55
    /// is abandoned.
    /// </summary>
    private const int INBOUND_APPROACH_TIMEOUT_TICKS = 55;
    private const float INBOUND_ABANDON_NO_JOB_SEC = 1.15f;

    /// <summary>
    /// Capacity of each per-HQ fuel buffer; loaded fuel amounts are clamped to it.
    /// </summary>
    public const int FUEL_CAPACITY = 800;
    /// <summary>
    /// Most a single parked truck can take from a fuel buffer in one RefuelParkedTrucks pass.
    /// </summary>
    public const int FUEL_REFUEL_RATE_PER_TICK = 5;
    /// <summary>
    /// Fraction of accepted charged batteries returned as empties; fractions below one carry over
    /// in HQFuelState.EmptyAccum.
    /// </summary>
    private const double EMPTY_RETURN_RATE = 0.7;
    /// <summary>
    /// Capacity of the empties buffer; while it is full, RefuelParkedTrucks hands out no batteries.
    /// </summary>
    private const int EMPTY_BUFFER_CAP = 500;
    /// <summary>
    /// Capacity of each stuck-cargo sink buffer created by GetOrCreateSinkBuffer.
    /// </summary>
    public const int CARGO_SINK_CAPACITY = 10000;
    /// <summary>
    /// Squared distance of 625, i.e. 25 tiles, from the drive or inside tile within which an
    /// inbound truck holds the entry door.
    /// </summary>
    private const float ENTRY_DOOR_HOLD_DIST_SQ = 625f;
    /// <summary>
    /// Hold value for exit doors, counted down by 0.1 per UpdateApproach call, so a fresh 1.5 lasts
    /// 15 calls.
    /// </summary>
    private const float EXIT_DOOR_HOLD_SEC = 1.5f;

    /// <summary>
    /// Game services handed over by Initialize; they are null until then, and most methods check
    /// that before doing anything.
    /// </summary>
    private static IVehicleBuffersRegistry s_vbReg;
    private static VehicleQueueJobFactory s_queueJobFactory;
    /// <summary>
    /// Optional; while null, TryEnqueueStuckCargoDelivery always returns false.
    /// </summary>
    private static CargoDeliveryJob.Factory s_deliveryJobFactory;

    /// <summary>
    /// Resolved by ResolveFuelProtos; a product missing from the prototype database stays null, and
    /// RegisterFuelBuffers then builds no buffer for it.
    /// </summary>
    private static ProductProto s_dieselProto;
    private static ProductProto s_syntDieselProto;
    private static ProductProto s_hydrogenProto;
    private static ProductProto s_batteryProto;
    private static ProductProto s_emptyBatteryProto;
    private static ProductProto s_cp3Proto;
    private static ProductProto s_cp4Proto;

    /// <summary>
    /// Parameterless void method found on Truck by TryCacheInvalidateNavGoals; null when none of
    /// the tried names exist.
    /// </summary>
    private static MethodInfo s_truckInvalidateNavGoals;

    /// <summary>
    /// Depot despawn offsets read by reflection in ReadVanillaDespawnTile; they stay 0 when the
    /// fields are not found.
    /// </summary>
    public static float VanillaDespawnRelX;
    public static float VanillaDespawnRelY;
    public static float VanillaInsideRelX;
    public static float VanillaInsideRelY;

    private static IEntitiesManager s_entitiesManager;
    private static IVehiclesManager s_vehiclesManager;
    private static VehicleGoalsFactory s_goalsFactory;
    private static NavigateToJob.Factory s_navJobFactory;
    private static ProtosDb s_protosDb;
    /// <summary>
    /// Per-save settings folder set by SetSaveName; while it is empty every save method returns
    /// without writing.
    /// </summary>
    private static string s_configDir;

    /// <summary>
    /// Tracking record for one truck in s_parked. IsParked false means a reserved slot whose truck
    /// is still driving in or still being restored after a load; true means
    /// FinalizeParkedInsideState has run for it.
    /// </summary>
    public class ParkedState {
        public int HQEntityId;
        public int SlotIndex;
        public bool IsParked;
        /// <summary>
        /// Only the inbound timeout in ObserveVehicle reads this counter.
        /// </summary>
        public int TicksSinceEnter;
        public Renderer[] Renderers;
        /// <summary>
        /// Set by UpdateApproach for inbound trucks near the doors and reset every Tick by
        /// ObserveVehicle.
        /// </summary>
        public bool NearEntryDoor;
        public bool NearExitDoor;
        /// <summary>
        /// Tick of the finalized park; ObserveVehicle measures ENTRY_LOCK_TICKS from it.
        /// FinalizeParkedInsideState overwrites whatever value the reservation started with.
        /// </summary>
        public int ParkedTick;
        public float InboundNoJobAccumSec;
        public bool ApproachedEntry;
        public bool HasLastPos;
        public float LastPosX;
        public float LastPosY;
        public float StationarySec;
    }

    /// <summary>
    /// A teleport whose position check failed right after the respawn; ProcessPendingTeleportPark
    /// re-checks it against ExpectedInsidePos on each call.
    /// </summary>
    private sealed class PendingTeleportParkEntry {
        public int VehicleId;
        public int HQEntityId;
        public int SlotIndex;
        public Mafi.Tile2f ExpectedInsidePos;
        /// <summary>
        /// Late checks so far, compared against TELEPORT_VERIFY_MAX_LATE_FRAMES.
        /// </summary>
        public int FramesWaited;
        /// <summary>
        /// True when restoring a park from a saved game; cargo is then not offloaded on finalize.
        /// </summary>
        public bool SkipOffload;
    }

    /// <summary>
    /// Holds at most one entry per vehicle, because EnqueueTeleportVerifyPending cancels any
    /// earlier entry before adding.
    /// </summary>
    private static readonly List<PendingTeleportParkEntry> s_pendingTeleportPark = new List<PendingTeleportParkEntry>();

    /// <summary>
    /// A restored park whose truck could not be found or respawned when its HQ registered; retried
    /// by ProcessPendingInsideRestore.
    /// </summary>
    private sealed class PendingInsideRestoreEntry {
        public int HQEntityId;
        public int VehicleId;
        public int SlotIndex;
        public int Attempts;
    }

    /// <summary>
    /// EnqueuePendingInsideRestore keeps at most one entry per vehicle.
    /// </summary>
    private static readonly List<PendingInsideRestoreEntry> s_pendingInsideRestore = new List<PendingInsideRestoreEntry>();

    /// <summary>
    /// Runtime state of one registered HQ. Slots holds vehicle ids, 0 meaning free, and a slot is
    /// taken both by inbound reservations and by finalized parks.
    /// </summary>
    public class HQSlotData {
        public int EntityId;
        /// <summary>
        /// Point used for every nearest-HQ and nearest-truck distance comparison.
        /// </summary>
        public Tile2f AnchorPosition;
        /// <summary>
        /// Tile inbound trucks are sent to; within 4 tiles of it UpdateApproach teleports them
        /// inside.
        /// </summary>
        public Tile2i DriveTile;
        /// <summary>
        /// Tile whose center trucks are respawned on, and against which physical presence inside is
        /// measured.
        /// </summary>
        public Tile2i InsideTile;
        /// <summary>
        /// Tile every released or evicted truck is sent to; the inside-to-evict distance also sets
        /// how far an exiting truck must get before its exit door hold ends.
        /// </summary>
        public Tile2i EvictDriveTile;
        public GameObject GameObject;
        /// <summary>
        /// 100 entries, but pulls stop at GetEffectiveParkingCap, which is MaxAllowed (0 to 50)
        /// bounded by 100.
        /// </summary>
        public int[] Slots = new int[100];
        /// <summary>
        /// Player limit, clamped to 0..50 wherever it is set or loaded.
        /// </summary>
        public int MaxAllowed = 50;
        /// <summary>
        /// Reservations not yet finalized. Every path that drops an unfinalized entry lowers it,
        /// never below 0, and ServeHq stops pulling at MAX_INBOUND_PER_HQ.
        /// </summary>
        public int InboundCount;
        public int OutboundCount;
        /// <summary>
        /// Door holds counted down by 0.1 per UpdateApproach call; a door counts as open while its
        /// value is above 0.
        /// </summary>
        public float EntryDoorHoldTicks;
        public float ExitDoorHoldTicks;
        public int LastExitReleaseTick = -1000;
        public int LastExitReleasedVehicleId;
        /// <summary>
        /// ServeHq pulls nothing for this HQ until s_tickCount reaches this; each release sets it
        /// PULL_COOLDOWN_AFTER_RELEASE ticks ahead.
        /// </summary>
        public int NextPullEligibleTick;
    }

    /// <summary>
    /// Per-HQ fuel buffers created by RegisterFuelBuffers; each is null when its product prototype
    /// did not resolve, and Empties exists only when both battery prototypes did.
    /// </summary>
    public sealed class HQFuelState {
        public ProductBuffer Diesel;
        public ProductBuffer SyntDiesel;
        public ProductBuffer Hydrogen;
        public ProductBuffer Battery;
        public ProductBuffer Empties;
        /// <summary>
        /// Empties owed from earlier refuels; after each conversion it is below 1.
        /// </summary>
        public double EmptyAccum;
    }

    /// <summary>
    /// Initial values; Initialize replaces them with the configured values clamped to at least 0.
    /// </summary>
    private static int s_serviceMaxPct = 30;
    private static int s_servicePowerPerPctKw = 60;
    private static int s_serviceWorkersPerStep = 22;
    /// <summary>
    /// Compared directly with the tick gap since a truck became idle, in IsEligibleForParkingPull.
    /// </summary>
    private static int s_recallIdleSeconds = 20;

    /// <summary>
    /// Tick when an untracked truck was first seen idle, unassigned and empty; removed as soon as
    /// it no longer is.
    /// </summary>
    private static readonly Dictionary<int, int> s_idleSinceTick = new Dictionary<int, int>();

    /// <summary>Tick when a truck outside the HQ stopped being idle and empty.</summary>
    private static readonly Dictionary<int, int> s_busySinceTick = new Dictionary<int, int>();

    /// <summary>Vehicle ids that have left the HQ to chase work since their last park. They are not pulled
    /// back in until they have been busy for at least <see cref="REAL_WORK_FORGIVE_TICKS"/>.</summary>
    private static readonly HashSet<int> s_leftForWork = new HashSet<int>();

    /// <summary>Busy time (in ticks) after which a truck that left for work may be pulled in again.</summary>
    private const int REAL_WORK_FORGIVE_TICKS = 30;

    /// <summary>
    /// Service slider per registered HQ, in 0..s_serviceMaxPct.
    /// </summary>
    private static readonly Dictionary<int, int> s_hqServicePct = new Dictionary<int, int>();
    /// <summary>
    /// Values read from disk, waiting for RegisterHQ; each is consumed when its HQ registers.
    /// </summary>
    private static readonly Dictionary<int, int> s_pendingLoadedServicePct = new Dictionary<int, int>();
    private static readonly Dictionary<int, Dictionary<string, int>> s_pendingLoadedCp = new Dictionary<int, Dictionary<string, int>>();

    /// <summary>
    /// Every truck this manager is moving in, holding or restoring, keyed by vehicle id; a truck
    /// absent here is free of any HQ.
    /// </summary>
    private static readonly Dictionary<int, ParkedState> s_parked = new Dictionary<int, ParkedState>();
    /// <summary>
    /// Registered HQs keyed by entity id.
    /// </summary>
    private static readonly Dictionary<int, HQSlotData> s_hqs = new Dictionary<int, HQSlotData>();
    /// <summary>
    /// Slot lists from parking_slots.txt, indexed by slot with 0 for empty; consumed by RegisterHQ.
    /// </summary>
    private static readonly Dictionary<int, List<int>> s_pendingLoadedSlots = new Dictionary<int, List<int>>();
    /// <summary>
    /// Max per HQ id, kept even for HQs not registered this session so GetMaxAllowed can answer and
    /// SaveMaxAllowedFile can write them.
    /// </summary>
    private static readonly Dictionary<int, int> s_savedMaxAllowed = new Dictionary<int, int>();

    /// <summary>
    /// Reused lists so UpdateApproach can change s_exitingTrucks and s_parked while walking a copy
    /// of them.
    /// </summary>
    private static readonly List<int> s_exitScratch = new List<int>();
    private static readonly List<KeyValuePair<int, ParkedState>> s_approachScratch = new List<KeyValuePair<int, ParkedState>>();

    // ===== Fuel buffer state =====
    private static readonly StaticPriorityProvider s_fuelPriorityProvider =
        new StaticPriorityProvider(new BufferStrategy(8, new Quantity(400)));

    /// <summary>Maps fuel buffer → owning HQ entity ID, so the HQ's logistics-input toggle can be checked.</summary>
    private static readonly Dictionary<IProductBuffer, int> s_fuelBufferOwner =
        new Dictionary<IProductBuffer, int>();

    /// <summary>
    /// Fuel state per HQ; presence here is what keeps RegisterFuelBuffers from building buffers
    /// twice.
    /// </summary>
    private static readonly Dictionary<int, HQFuelState> s_hqFuel = new Dictionary<int, HQFuelState>();
    private static readonly Dictionary<int, Dictionary<string, int>> s_pendingLoadedFuel = new Dictionary<int, Dictionary<string, int>>();

    /// <summary>
    /// Prototype ids tried by BuildEligibleSet; ids missing from the database are skipped, so the
    /// eligible set can be smaller than this list.
    /// </summary>
    private static readonly string[] s_eligibleStringIds = new string[] {
        "TruckT1", "TruckT2", "TruckT2H", "TruckT2S", "TruckT2Battery",
        "TruckT3Loose", "TruckT3LooseH", "TruckT3LooseSD", "TruckT3LooseBattery",
        "TruckT3Fluid", "TruckT3FluidH", "TruckT3FluidSD", "TruckT3FluidBattery",
        "TruckHeavyHauler", "TruckHeavyHaulerH", "TruckHeavyHaulerS", "TruckHeavyHaulerBattery",
        "TruckAmphibious", "TruckAmphibiousH"
    };
    /// <summary>
    /// Suffixes that mark a fuel variant; BuildGroupMap strips the first one whose remaining base
    /// id is itself eligible.
    /// </summary>
    private static readonly string[] s_fuelSuffixes = new string[] { "SD", "Battery", "H", "S" };

    /// <summary>
    /// Ids of eligible prototypes, tested by IsEligibleProto.
    /// </summary>
    private static readonly HashSet<string> s_eligibleProtoIds = new HashSet<string>();
    private static readonly List<DynamicEntityProto> s_eligibleProtos = new List<DynamicEntityProto>();
    /// <summary>
    /// Prototype id to group key; per-type max and priority are stored per group.
    /// </summary>
    private static readonly Dictionary<string, string> s_protoToGroup = new Dictionary<string, string>();
    private static readonly Dictionary<string, List<DynamicEntityProto>> s_groupToProtos = new Dictionary<string, List<DynamicEntityProto>>();
    /// <summary>
    /// Group keys in first-seen order, handed out by GetEligibleGroupKeys.
    /// </summary>
    private static readonly List<string> s_groupOrder = new List<string>();
    private static readonly Dictionary<string, DynamicEntityProto> s_groupRepresentative = new Dictionary<string, DynamicEntityProto>();

    /// <summary>Ignores fuel for HQs whose logistics input is disabled; otherwise uses the static fuel priority.</summary>
    public static BufferStrategy GetFuelInputPriority(IProductBuffer buffer, Quantity pendingQuantity) {
        // Any lookup failure falls through to the strategy of s_fuelPriorityProvider.
        try {
            // Only buffers recorded in s_fuelBufferOwner by RegisterFuelBuffers are checked
            // against their HQ; any other buffer gets the static strategy directly.
            if (buffer != null && s_fuelBufferOwner.TryGetValue(buffer, out int ownerId) && s_entitiesManager != null) {
                var opt = s_entitiesManager.GetEntity(new EntityId(ownerId));
                if (opt.HasValue) {
                    var slc = opt.Value as IEntityWithSimpleLogisticsControl;
                    if (slc != null && slc.IsLogisticsInputDisabled) {
                        return BufferStrategy.Ignore; // HQ owner has input disabled -> no fuel intake
                    }
                }
            }
        } catch { }
        return s_fuelPriorityProvider.GetInputPriority(buffer, pendingQuantity);
    }

    /// <summary>
    /// Must run before Tick and the other entry points. Stores the game services, clamps the four
    /// configured numbers to at least 0, and builds the eligible-prototype, depot-offset,
    /// fuel-product and navigation-reset lookups from the prototype database.
    /// </summary>
    public static void Initialize(IEntitiesManager entitiesManager, IVehiclesManager vehiclesManager,
            VehicleGoalsFactory goalsFactory, NavigateToJob.Factory navJobFactory, ProtosDb protosDb,
            IVehicleBuffersRegistry vbReg, VehicleQueueJobFactory queueJobFactory,
            int serviceMaxPct, int servicePowerPerPctKw, int serviceWorkersPerStep, int recallIdleSeconds,
            CargoDeliveryJob.Factory deliveryJobFactory = null) {
        s_entitiesManager = entitiesManager;
        s_vehiclesManager = vehiclesManager;
        s_goalsFactory = goalsFactory;
        s_navJobFactory = navJobFactory;
        s_protosDb = protosDb;
        s_vbReg = vbReg;
        s_queueJobFactory = queueJobFactory;
        s_deliveryJobFactory = deliveryJobFactory;
        s_serviceMaxPct = Math.Max(0, serviceMaxPct);
        s_servicePowerPerPctKw = Math.Max(0, servicePowerPerPctKw);
        s_serviceWorkersPerStep = Math.Max(0, serviceWorkersPerStep);
        s_recallIdleSeconds = Math.Max(0, recallIdleSeconds);
        // Each of these steps catches its own failures, so a missing prototype or field leaves
        // only its own part inactive.
        BuildEligibleSet();
        ReadVanillaDespawnTile(protosDb);
        ResolveFuelProtos(protosDb);
        TryCacheInvalidateNavGoals();
        try {
            // Subscribes OnAnyEntityRemoved so removed HQs and vehicles are cleaned up as they
            // disappear; a failure to subscribe is ignored.
            s_entitiesManager.EntityRemoved.AddNonSaveable(new object(), OnAnyEntityRemoved);
        } catch (Exception) {
        }
    }

    /// <summary>
    /// Resolves each product by id; one that is missing leaves its field null, and no buffer or
    /// port mapping is then offered for it.
    /// </summary>
    private static void ResolveFuelProtos(ProtosDb db) {
        try {
            if (db.TryGetProto<ProductProto>(Ids.Products.Diesel, out var diesel)) {
                s_dieselProto = diesel;
            }
            if (db.TryGetProto<ProductProto>(Ids.Products.Hydrogen, out var hydrogen)) {
                s_hydrogenProto = hydrogen;
            }
            var syntDieselId = new ProductProto.ID("SyntheticDiesel");
            if (db.TryGetProto<ProductProto>(syntDieselId, out var syntDiesel)) {
                s_syntDieselProto = syntDiesel;
            }
            var batteryId = new ProductProto.ID("Product_Battery18650Charged");
            if (db.TryGetProto<ProductProto>(batteryId, out var battery)) {
                s_batteryProto = battery;
            }
            var emptyBatteryId = new ProductProto.ID("Product_Battery18650Empty");
            if (db.TryGetProto<ProductProto>(emptyBatteryId, out var emptyBattery)) {
                s_emptyBatteryProto = emptyBattery;
            }
            if (db.TryGetProto<ProductProto>(Ids.Products.ConstructionParts3, out var cp3)) {
                s_cp3Proto = cp3;
            }
            if (db.TryGetProto<ProductProto>(Ids.Products.ConstructionParts4, out var cp4)) {
                s_cp4Proto = cp4;
            }
        } catch (Exception) {
        }
    }

    /// <summary>
    /// Reads the depot prototype's public DespawnDriveTargetPosition and DespawnPosition fields by
    /// reflection; each holds Fix32 X and Y fields, stored here as floats. If the drive field is
    /// missing nothing is set.
    /// </summary>
    private static void ReadVanillaDespawnTile(ProtosDb db) {
        try {
            var depotProto = db.GetOrThrow<VehicleDepotProto>(Ids.Buildings.VehiclesDepot);
            System.Type baseType = depotProto.GetType();
            // Climbs base types until the name matches; if none does, baseType ends null and the
            // ?. lookups below give null.
            while (baseType != null && baseType.Name != "VehicleDepotBaseProto") {
                baseType = baseType.BaseType;
            }
            FieldInfo driveField = baseType?.GetField("DespawnDriveTargetPosition", BindingFlags.Instance | BindingFlags.Public);
            if (driveField == null) {
                return;
            }
            object drive = driveField.GetValue(depotProto);
            FieldInfo xField = drive.GetType().GetField("X");
            FieldInfo yField = drive.GetType().GetField("Y");
            VanillaDespawnRelX = ((Fix32)xField.GetValue(drive)).ToFloat();
            VanillaDespawnRelY = ((Fix32)yField.GetValue(drive)).ToFloat();
            FieldInfo insideField = baseType?.GetField("DespawnPosition", BindingFlags.Instance | BindingFlags.Public);
            if (insideField != null) {
                object inside = insideField.GetValue(depotProto);
                VanillaInsideRelX = ((Fix32)xField.GetValue(inside)).ToFloat();
                VanillaInsideRelY = ((Fix32)yField.GetValue(inside)).ToFloat();
            }
        } catch (Exception) {
        }
    }

    /// <summary>
    /// Rebuilds the eligible prototype list and then the group map; with no ProtosDb the list stays
    /// empty, which makes Tick return at once.
    /// </summary>
    private static void BuildEligibleSet() {
        s_eligibleProtoIds.Clear();
        s_eligibleProtos.Clear();
        if (s_protosDb == null) {
            return;
        }
        // Each id is tried on its own, so one failing id does not stop the rest.
        foreach (string idStr in s_eligibleStringIds) {
            try {
                var id = new DynamicEntityProto.ID(idStr);
                if (s_protosDb.TryGetProto<DynamicEntityProto>(id, out var proto)) {
                    s_eligibleProtoIds.Add(proto.Id.Value);
                    s_eligibleProtos.Add(proto);
                }
            } catch {
            }
        }
        BuildGroupMap();
    }

    /// <summary>
    /// Puts fuel variants in their base truck's group: an id ending in a suffix from s_fuelSuffixes
    /// joins the group of the id without it, if that base id is itself eligible. TruckT2H and
    /// TruckT2Battery both land in TruckT2 and TruckT3FluidSD in TruckT3Fluid; an id whose base is
    /// not eligible keeps its own id as group.
    /// </summary>
    private static void BuildGroupMap() {
        s_protoToGroup.Clear();
        s_groupToProtos.Clear();
        s_groupOrder.Clear();
        s_groupRepresentative.Clear();
        foreach (var proto in s_eligibleProtos) {
            string id = proto.Id.Value;
            string group = id;
            foreach (string suffix in s_fuelSuffixes) {
                // The length check keeps an id that is only the suffix from producing an empty
                // base id.
                if (id.Length > suffix.Length && id.EndsWith(suffix)) {
                    string baseId = id.Substring(0, id.Length - suffix.Length);
                    if (s_eligibleProtoIds.Contains(baseId)) {
                        group = baseId;
                        break;
                    }
                }
            }
            s_protoToGroup[id] = group;
            if (!s_groupToProtos.TryGetValue(group, out var list)) {
                list = new List<DynamicEntityProto>();
                s_groupToProtos[group] = list;
                s_groupOrder.Add(group);
            }
            list.Add(proto);
            // The base prototype represents its group; groups without one fall back to their first
            // member in the loop below.
            if (id == group) {
                s_groupRepresentative[group] = proto;
            }
        }
        foreach (var kv in s_groupToProtos) {
            if (!s_groupRepresentative.ContainsKey(kv.Key) && kv.Value.Count > 0) {
                s_groupRepresentative[kv.Key] = kv.Value[0];
            }
        }
    }

    /// <summary>
    /// Ids outside the map are their own group.
    /// </summary>
    private static string GroupOf(string protoId) {
        return s_protoToGroup.TryGetValue(protoId, out string group) ? group : protoId;
    }

    /// <summary>
    /// Live list; BuildGroupMap clears and refills it.
    /// </summary>
    public static IReadOnlyList<string> GetEligibleGroupKeys() {
        return s_groupOrder;
    }

    /// <summary>
    /// Null for unknown group keys.
    /// </summary>
    public static DynamicEntityProto GetGroupRepresentative(string groupKey) {
        return s_groupRepresentative.TryGetValue(groupKey, out var proto) ? proto : null;
    }

    /// <summary>
    /// Called for each loaded game: takes that game's prototypes, drops all runtime state (tracked
    /// trucks, HQs, fuel and sink buffers, timers, service settings) and reads the save's settings
    /// files. HQs must then register again through RegisterHQ, which is where the loaded values are
    /// applied.
    /// </summary>
    public static void SetSaveName(string gameName, ProtosDb protosDb) {
        try {
            s_protosDb = protosDb;
            BuildEligibleSet();
            s_parked.Clear();
            s_hqs.Clear();
            // Exit tracking, recall timers and s_tickCount restart together, since they are all
            // measured in ticks of this counter.
            s_recentlyExited.Clear();
            s_exitingTrucks.Clear();
            s_stuckLoadedSince.Clear();
            s_zonePriorityByHq.Clear();
            s_hudSnapshot = new List<ParkingHudRow>();
            s_tickCount = 0;
            s_rotation = 0;
            try {
                ParkingHQFreezePatch.LockedTrucks.Clear();
            } catch {
            }
            // Fuel buffers are taken out of the vehicle registry before s_hqFuel is cleared, since
            // afterwards nothing here refers to them.
            foreach (var fuel in s_hqFuel.Values) {
                try {
                    if (s_vbReg != null) {
                        if (fuel.Diesel != null) {
                            s_vbReg.TryUnregisterInputBuffer(fuel.Diesel);
                        }
                        if (fuel.SyntDiesel != null) {
                            s_vbReg.TryUnregisterInputBuffer(fuel.SyntDiesel);
                        }
                        if (fuel.Hydrogen != null) {
                            s_vbReg.TryUnregisterInputBuffer(fuel.Hydrogen);
                        }
                        if (fuel.Battery != null) {
                            s_vbReg.TryUnregisterInputBuffer(fuel.Battery);
                        }
                    }
                } catch {
                }
            }
            s_hqServicePct.Clear();
            s_pendingLoadedServicePct.Clear();
            s_pendingLoadedCp.Clear();
            // ServiceGaragePatch keeps its own per-garage state, cleared so it matches the emptied
            // s_hqServicePct.
            ServiceGaragePatch.ClearAll();
            s_hqFuel.Clear();
            s_fuelBufferOwner.Clear();
            s_hqCargoSink.Clear();
            s_registeredSinkBuffers.Clear();
            s_pendingLoadedFuel.Clear();
            s_idleSinceTick.Clear();
            s_busySinceTick.Clear();
            s_leftForWork.Clear();
            // Settings live in one folder per save name under the user's application data folder,
            // created if missing.
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Captain of Industry", "Bradelin++ Saved settings", "Gameplay++ Saved settings");
            s_configDir = Path.Combine(root, SanitizeFolderName(gameName));
            Directory.CreateDirectory(s_configDir);
            // Runs last, after the folder exists, and fills the maps just cleared above.
            LoadAll();
        } catch (Exception) {
        }
    }

    /// <summary>
    /// Replaces each character that Path.GetInvalidFileNameChars lists with an underscore, so on a
    /// platform where ':' is invalid My:Save becomes My_Save; null or empty names become default.
    /// </summary>
    private static string SanitizeFolderName(string name) {
        if (string.IsNullOrEmpty(name)) {
            return "default";
        }
        foreach (char c in Path.GetInvalidFileNameChars()) {
            name = name.Replace(c, '_');
        }
        return name;
    }

    /// <summary>
    /// Writes only finalized parks, as lines HQ:slot=vehicle such as 7:3=42, then the fuel and
    /// service files. Inbound reservations are not written, so after a load only parked trucks are
    /// restored.
    /// </summary>
    public static void SaveNow() {
        try {
            if (string.IsNullOrEmpty(s_configDir)) {
                return;
            }
            string path = Path.Combine(s_configDir, "parking_slots.txt");
            var lines = new List<string>();
            foreach (var kv in s_parked) {
                if (kv.Value.IsParked) {
                    lines.Add($"{kv.Value.HQEntityId}:{kv.Value.SlotIndex}={kv.Key}");
                }
            }
            // Each save replaces the whole file.
            File.WriteAllLines(path, lines);
            SaveFuelFile();
            SaveServiceFile();
        } catch (Exception) {
        }
    }

    /// <summary>
    /// One line per existing buffer, HQ:key=amount, using the keys RegisterFuelBuffers looks up
    /// when restoring.
    /// </summary>
    private static void SaveFuelFile() {
        try {
            if (string.IsNullOrEmpty(s_configDir)) {
                return;
            }
            string path = Path.Combine(s_configDir, "parking_fuel.txt");
            var lines = new List<string>();
            foreach (var kv in s_hqFuel) {
                var fs = kv.Value;
                if (fs == null) {
                    continue;
                }
                if (fs.Diesel != null) {
                    lines.Add($"{kv.Key}:Diesel={fs.Diesel.Quantity.Value}");
                }
                if (fs.SyntDiesel != null) {
                    lines.Add($"{kv.Key}:SyntheticDiesel={fs.SyntDiesel.Quantity.Value}");
                }
                if (fs.Hydrogen != null) {
                    lines.Add($"{kv.Key}:Hydrogen={fs.Hydrogen.Quantity.Value}");
                }
                if (fs.Battery != null) {
                    lines.Add($"{kv.Key}:Battery={fs.Battery.Quantity.Value}");
                }
                if (fs.Empties != null) {
                    lines.Add($"{kv.Key}:Empties={fs.Empties.Quantity.Value}");
                }
            }
            File.WriteAllLines(path, lines);
        } catch (Exception) {
        }
    }

    /// <summary>
    /// One HQ:pct line per HQ with a service setting.
    /// </summary>
    private static void SaveServiceFile() {
        try {
            if (string.IsNullOrEmpty(s_configDir)) {
                return;
            }
            string path = Path.Combine(s_configDir, "parking_service.txt");
            var lines = new List<string>();
            foreach (var kv in s_hqServicePct) {
                lines.Add($"{kv.Key}:{kv.Value}");
            }
            File.WriteAllLines(path, lines);
        } catch (Exception) {
        }
    }

    /// <summary>
    /// Reads every settings file into the pending maps or, for per-type settings, into live state.
    /// Malformed lines are skipped, and values are clamped to the ranges the setters use: max
    /// 0..50, fuel 0..FUEL_CAPACITY, service 0..s_serviceMaxPct, priority
    /// PRIORITY_MIN..PRIORITY_MAX. CP amounts are kept as read.
    /// </summary>
    private static void LoadAll() {
        try {
            s_pendingLoadedSlots.Clear();
            s_savedMaxAllowed.Clear();
            if (string.IsNullOrEmpty(s_configDir)) {
                return;
            }
            string slotsPath = Path.Combine(s_configDir, "parking_slots.txt");
            if (File.Exists(slotsPath)) {
                foreach (string line in File.ReadAllLines(slotsPath)) {
                    // A line must split into exactly two parts on '='; anything else is skipped.
                    string[] kv = line.Split('=');
                    if (kv.Length != 2) {
                        continue;
                    }
                    string[] key = kv[0].Split(':');
                    // The key must be HQ:slot, and the HQ, slot and vehicle id must all parse as
                    // integers.
                    if (key.Length == 2 && int.TryParse(key[0], out int hqId)
                            && int.TryParse(key[1], out int slot) && int.TryParse(kv[1], out int vid)) {
                        if (!s_pendingLoadedSlots.TryGetValue(hqId, out var list)) {
                            list = new List<int>();
                            s_pendingLoadedSlots[hqId] = list;
                        }
                        // Pads with zeros so the slot index exists; 7:3=42 on a new list gives
                        // [0,0,0,42] for HQ 7.
                        while (list.Count <= slot) {
                            list.Add(0);
                        }
                        list[slot] = vid;
                    }
                }
            }
            // parking_max.txt holds HQ:max lines.
            string maxPath = Path.Combine(s_configDir, "parking_max.txt");
            if (File.Exists(maxPath)) {
                foreach (string line in File.ReadAllLines(maxPath)) {
                    string[] parts = line.Split(':');
                    if (parts.Length == 2 && int.TryParse(parts[0], out int hqId) && int.TryParse(parts[1], out int max)) {
                        s_savedMaxAllowed[hqId] = Mathf.Clamp(max, 0, 50);
                    }
                }
            }
            string fuelPath = Path.Combine(s_configDir, "parking_fuel.txt");
            if (File.Exists(fuelPath)) {
                foreach (string line in File.ReadAllLines(fuelPath)) {
                    string[] kv = line.Split('=');
                    if (kv.Length != 2) {
                        continue;
                    }
                    string[] key = kv[0].Split(':');
                    if (key.Length == 2 && int.TryParse(key[0], out int hqId) && int.TryParse(kv[1], out int amount)) {
                        if (!s_pendingLoadedFuel.TryGetValue(hqId, out var fuel)) {
                            fuel = new Dictionary<string, int>();
                            s_pendingLoadedFuel[hqId] = fuel;
                        }
                        // A later line with the same HQ and key overwrites an earlier one.
                        fuel[key[1]] = Mathf.Clamp(amount, 0, FUEL_CAPACITY);
                    }
                }
            }
            s_pendingLoadedCp.Clear();
            string cpPath = Path.Combine(s_configDir, "parking_cp.txt");
            if (File.Exists(cpPath)) {
                foreach (string line in File.ReadAllLines(cpPath)) {
                    string[] kv = line.Split('=');
                    if (kv.Length != 2) {
                        continue;
                    }
                    string[] key = kv[0].Split(':');
                    if (key.Length == 2 && int.TryParse(key[0], out int hqId) && int.TryParse(kv[1], out int amount)) {
                        if (!s_pendingLoadedCp.TryGetValue(hqId, out var cp)) {
                            cp = new Dictionary<string, int>();
                            s_pendingLoadedCp[hqId] = cp;
                        }
                        // Kept unclamped; MigrateLegacyCp consumes these when the HQ registers.
                        cp[key[1]] = amount;
                    }
                }
            }
            s_pendingLoadedServicePct.Clear();
            string servicePath = Path.Combine(s_configDir, "parking_service.txt");
            if (File.Exists(servicePath)) {
                foreach (string line in File.ReadAllLines(servicePath)) {
                    string[] parts = line.Split(':');
                    if (parts.Length == 2 && int.TryParse(parts[0], out int hqId) && int.TryParse(parts[1], out int pct)) {
                        // Clamped with the current s_serviceMaxPct, so a lowered configured
                        // maximum also cuts values read from disk.
                        s_pendingLoadedServicePct[hqId] = Mathf.Clamp(pct, 0, s_serviceMaxPct);
                    }
                }
            }
            // Per-type settings are live rather than pending, so they are reset here and filled
            // for all HQs at once.
            s_perTypeMax.Clear();
            s_perTypePriority.Clear();
            s_zonePriorityByHq.Clear();
            s_priorityEnabled = false;
            string perTypePath = Path.Combine(s_configDir, "parking_per_type.txt");
            if (File.Exists(perTypePath)) {
                foreach (string line in File.ReadAllLines(perTypePath)) {
                    // Marker lines: __ZONE_PRIORITY:HQ:1 turns zone priority on for that HQ and
                    // __PRIORITY_ENABLED:1 turns the global policy on; other values leave them
                    // off.
                    if (line.StartsWith("__ZONE_PRIORITY:")) {
                        string[] parts = line.Substring("__ZONE_PRIORITY:".Length).Split(':');
                        if (parts.Length == 2 && int.TryParse(parts[0].Trim(), out int hqId) && parts[1].Trim() == "1") {
                            s_zonePriorityByHq[hqId] = true;
                        }
                    } else if (line.StartsWith("__PRIORITY_ENABLED:")) {
                        s_priorityEnabled = line.Substring("__PRIORITY_ENABLED:".Length) == "1";
                    } else {
                        // Data lines are kind:HQ:group:value, with M for a per-type max and P for
                        // a priority.
                        string[] parts = line.Split(':');
                        if (parts.Length == 4 && int.TryParse(parts[1], out int hqId) && int.TryParse(parts[3], out int value)) {
                            string groupKey = parts[2];
                            if (parts[0] == "M") {
                                if (!s_perTypeMax.TryGetValue(hqId, out var d)) {
                                    d = new Dictionary<string, int>();
                                    s_perTypeMax[hqId] = d;
                                }
                                // Same 0..50 range SetTypeMax uses.
                                d[groupKey] = Mathf.Clamp(value, 0, 50);
                            } else if (parts[0] == "P") {
                                if (!s_perTypePriority.TryGetValue(hqId, out var d)) {
                                    d = new Dictionary<string, int>();
                                    s_perTypePriority[hqId] = d;
                                }
                                d[groupKey] = Mathf.Clamp(value, PRIORITY_MIN, PRIORITY_MAX);
                            }
                        }
                    }
                }
            }
        } catch (Exception) {
        }
    }

    // ===== CP cargo sink state (per HQ, per product key) =====
    private static readonly Dictionary<int, HQCargoSinkState> s_hqCargoSink = new Dictionary<int, HQCargoSinkState>();
    /// <summary>
    /// Sink buffers currently registered, so IsRegisteredSinkBuffer can tell them from any other
    /// buffer.
    /// </summary>
    private static readonly HashSet<IProductBuffer> s_registeredSinkBuffers = new HashSet<IProductBuffer>();

    /// <summary>
    /// One HQ's sink buffers, keyed by product id string.
    /// </summary>
    public sealed class HQCargoSinkState {
        public readonly Dictionary<string, ParkingHQCargoSinkBuffer> Buffers =
            new Dictionary<string, ParkingHQCargoSinkBuffer>();
    }

    /// <summary>
    /// One HUD line per parking building, built by BuildHudSnapshot.
    /// </summary>
    public struct ParkingHudRow {
        public int Id;
        public bool IsExcavator;
        public string Title;
        public int Parked;
        public int EffMax;
        public Tile2f Center;
    }

    /// <summary>
    /// Set after the first snapshot is built; the snapshot list itself is always replaced whole,
    /// never changed in place.
    /// </summary>
    public static volatile bool s_hudSnapshotBuilt;
    public static volatile List<ParkingHudRow> s_hudSnapshot = new List<ParkingHudRow>();

    /// <summary>
    /// Null for an HQ with no fuel state yet, for example before the first Tick after RegisterHQ.
    /// </summary>
    public static HQFuelState GetFuelState(int hqEntityId) {
        return s_hqFuel.TryGetValue(hqEntityId, out var f) ? f : null;
    }
    /// <summary>
    /// Keys match those in parking_fuel.txt; Empties and unknown keys give null.
    /// </summary>
    public static ProductProto GetFuelProto(string key) {
        switch (key) {
            case "Diesel": return s_dieselProto;
            case "SyntheticDiesel": return s_syntDieselProto;
            case "Hydrogen": return s_hydrogenProto;
            case "Battery": return s_batteryProto;
            default: return null;
        }
    }

    public static int GetServiceMaxPct() {
        return s_serviceMaxPct;
    }

    /// <summary>
    /// HQs without a setting read as 0, meaning service off.
    /// </summary>
    public static int GetServicePct(int hqEntityId) {
        return s_hqServicePct.TryGetValue(hqEntityId, out int v) ? v : 0;
    }

    /// <summary>
    /// Clamps to 0..s_serviceMaxPct; the service patch is told and parked trucks updated only when
    /// the stored value actually changes.
    /// </summary>
    public static void SetServicePct(int hqEntityId, int value) {
        int clamped = Mathf.Clamp(value, 0, s_serviceMaxPct);
        int prev = GetServicePct(hqEntityId);
        s_hqServicePct[hqEntityId] = clamped;
        // Notify the service patch and update parked trucks when the value changes.
        if (clamped != prev) {
            ServiceGaragePatch.OnServicePctChanged();
            ReapplyServiceToParkedTrucks(hqEntityId);
        }
    }

    /// <summary>
    /// Re-apply (or remove) the service maintenance reduction on every truck currently
    /// parked at this HQ. Called when the player changes the service-pct slider so the
    /// effect takes hold immediately instead of waiting for the next park event.
    /// </summary>
    private static void ReapplyServiceToParkedTrucks(int hqEntityId) {
        // Only finalized parks at this HQ are updated; inbound trucks get the reduction when
        // FinalizeParkedInsideState runs.
        try {
            if (s_entitiesManager == null) return;
            foreach (var kv in s_parked) {
                var state = kv.Value;
                if (state == null || !state.IsParked || state.HQEntityId != hqEntityId) continue;
                Truck truck = null;
                try {
                    var opt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(kv.Key));
                    if (opt.HasValue) truck = opt.Value as Truck;
                } catch { }
                if (truck != null) ApplyServiceReduction(truck, hqEntityId);
            }
        } catch (Exception) { }
    }

    /// <summary>
    /// Sets the truck's maintenance multiplier to (100 - pct) percent, e.g. 30 gives 70%; a pct of
    /// 0 puts it back at 100% instead.
    /// </summary>
    private static void ApplyServiceReduction(Truck truck, int hqEntityId) {
        try {
            int pct = GetServicePct(hqEntityId);
            if (pct <= 0) { RemoveServiceReduction(truck); return; }
            var maintenance = truck.Maintenance;
            if (maintenance != null) {
                maintenance.SetDynamicExtraMultiplier((100 - pct).Percent());
            }
        } catch (Exception) { }
    }

    /// <summary>
    /// Puts the multiplier back at 100%; every release and eviction path calls this.
    /// </summary>
    private static void RemoveServiceReduction(Truck truck) {
        try {
            if (truck == null) return;
            var maintenance = truck.Maintenance;
            if (maintenance != null) {
                maintenance.SetDynamicExtraMultiplier(Percent.Hundred);
            }
        } catch (Exception) { }
    }

    /// <summary>
    /// Port intake for an HQ storage. A disabled storage takes nothing; an HQ with fuel state
    /// stores a matching fuel into its buffer when that buffer has room, with result taken from
    /// StoreAsMuchAs. Returns false once result is set here; returns true with the full quantity as
    /// result when there is no fuel state, no matching buffer, no room, or an exception.
    /// </summary>
    public static bool HandlePortReceive(Storage storage, ProductQuantity pq, ref Quantity result) {
        try {
            if (!storage.IsEnabled) {
                result = pq.Quantity;
                return false;
            }
            int id = storage.Id.Value;
            if (s_hqFuel.TryGetValue(id, out var fs)) {
                ProductBuffer target = null;
                if (pq.Product == s_dieselProto) {
                    target = fs.Diesel;
                } else if (pq.Product == s_syntDieselProto) {
                    target = fs.SyntDiesel;
                } else if (pq.Product == s_hydrogenProto) {
                    target = fs.Hydrogen;
                } else if (pq.Product == s_batteryProto) {
                    target = fs.Battery;
                }
                // A full buffer falls through to the true path with the whole quantity as result.
                if (target != null && target.Quantity < target.Capacity) {
                    result = target.StoreAsMuchAs(pq.Quantity);
                    return false;
                }
            }
            result = pq.Quantity;
            return true;
        } catch {
            result = pq.Quantity;
            return true;
        }
    }

    /// <summary>
    /// Result is true only for an enabled storage with fuel state and at least one buffer below
    /// capacity; the return is false in both cases. Only an exception returns true, with result
    /// left as passed in.
    /// </summary>
    public static bool HandlePortCouldReceive(Storage storage, ref bool result) {
        try {
            if (!storage.IsEnabled) {
                result = false;
                return false;
            }
            int id = storage.Id.Value;
            if (s_hqFuel.TryGetValue(id, out var fs)) {
                if ((fs.Diesel != null && fs.Diesel.Quantity < fs.Diesel.Capacity)
                        || (fs.SyntDiesel != null && fs.SyntDiesel.Quantity < fs.SyntDiesel.Capacity)
                        || (fs.Hydrogen != null && fs.Hydrogen.Quantity < fs.Hydrogen.Capacity)
                        || (fs.Battery != null && fs.Battery.Quantity < fs.Battery.Capacity)) {
                    result = true;
                    return false;
                }
            }
            result = false;
            return false;
        } catch {
            return true;
        }
    }

    /// <summary>
    /// Fixed mapping from port name to product: A diesel, B synthetic diesel, C hydrogen, D charged
    /// battery. Any other port, or a letter whose product did not resolve, gets an empty array.
    /// </summary>
    public static bool GetPortProducts(Storage storage, IoPort port, ref ImmutableArray<ProductProto> result) {
        try {
            ProductProto proto = null;
            switch (port.Name) {
                case 'A': proto = s_dieselProto; break;
                case 'B': proto = s_syntDieselProto; break;
                case 'C': proto = s_hydrogenProto; break;
                case 'D': proto = s_batteryProto; break;
            }
            if (proto != null) {
                result = ImmutableArray.Create(proto);
                return false;
            }
            result = ImmutableArray<ProductProto>.Empty;
            return false;
        } catch {
            return true;
        }
    }

    /// <summary>
    /// Workers needed for the active service allowance (0 when off).
    /// </summary>
    public static int GetServiceWorkerCount(int hqEntityId) {
        // Rounds up pct × workers per step × 1.5 / 10: with 30% and 22 per step that is 99
        // workers, and 5% gives 16.5, rounded up to 17.
        int pct = GetServicePct(hqEntityId);
        // Service off, or zero workers per step configured, needs nobody.
        if (pct <= 0 || s_serviceWorkersPerStep <= 0) return 0;
        return (int)Math.Ceiling(pct * s_serviceWorkersPerStep * 1.5 / 10.0);
    }

    /// <summary>
    /// Electricity demand for the current slider (pct × kW per 1%).
    /// </summary>
    public static int GetServiceKw(int hqEntityId) {
        // With the initial defaults, 30% × 60 kW gives 1800 kW; Initialize may replace the
        // per-percent figure.
        return GetServicePct(hqEntityId) * s_servicePowerPerPctKw;
    }

    /// <summary>
    /// Hands the power step to ServiceGaragePatch.
    /// </summary>
    public static void PumpServicePower() {
        ServiceGaragePatch.PumpParkingHQPower();
    }

    /// <summary>
    /// Sums GetServiceWorkerCount over every HQ that has a service setting.
    /// </summary>
    public static int GetServiceTotalWorkers() {
        int total = 0;
        foreach (var kv in s_hqServicePct) total += GetServiceWorkerCount(kv.Key);
        return total;
    }

    /// <summary>
    /// Runs once per HQ: a loaded percentage is clamped, consumed and stored, otherwise 0 is
    /// stored, and the HQ is registered as a garage with ServiceGaragePatch under the parking HQ
    /// prototype id.
    /// </summary>
    private static void InitServiceConfig(int entityId) {
        if (s_hqServicePct.ContainsKey(entityId)) return;
        int pct = 0;
        if (s_pendingLoadedServicePct.TryGetValue(entityId, out int loaded)) {
            pct = Mathf.Clamp(loaded, 0, s_serviceMaxPct);
            s_pendingLoadedServicePct.Remove(entityId);
        }
        s_hqServicePct[entityId] = pct;
        ServiceGaragePatch.RegisterGarage(entityId, ParkingHouseData.ParkingHQId.Value);
    }

    /// <summary>
    /// Pushes CP3 and CP4 amounts read from parking_cp.txt into the shipyard entity that
    /// ShipyardResolver finds, through its store method. The pending entry is removed before the
    /// shipyard lookup, so this is attempted at most once per HQ; zero amounts store nothing.
    /// </summary>
    private static void MigrateLegacyCp(int entityId) {
        try {
            if (!s_pendingLoadedCp.TryGetValue(entityId, out var cp)) return;
            s_pendingLoadedCp.Remove(entityId);
            int cp3 = cp.TryGetValue("CP3", out int a) ? a : 0;
            int cp4 = cp.TryGetValue("CP4", out int b) ? b : 0;
            if (cp3 <= 0 && cp4 <= 0) return;
            if (!ShipyardResolver.TryGet(s_entitiesManager, out object shipyardEntity, out MethodInfo storeMethod)) return;
            if (cp3 > 0 && s_cp3Proto != null)
                storeMethod.Invoke(shipyardEntity, new object[] { new ProductQuantity(s_cp3Proto, new Quantity(cp3)) });
            if (cp4 > 0 && s_cp4Proto != null)
                storeMethod.Invoke(shipyardEntity, new object[] { new ProductQuantity(s_cp4Proto, new Quantity(cp4)) });
        } catch (Exception) { }
    }

    /// <summary>
    /// Global per-type priority policy; when on, a group prefers the HQ with the higher
    /// GetTypePriority for it.
    /// </summary>
    private static bool s_priorityEnabled = false;
    /// <summary>
    /// Per HQ, per group max in 0..50, meant for a 50-slot HQ and scaled by ScaledPerTypeMax.
    /// </summary>
    private static readonly Dictionary<int, Dictionary<string, int>> s_perTypeMax = new Dictionary<int, Dictionary<string, int>>();
    /// <summary>
    /// Per HQ, per group priority in PRIORITY_MIN..PRIORITY_MAX; missing entries read as
    /// PRIORITY_DEFAULT.
    /// </summary>
    private static readonly Dictionary<int, Dictionary<string, int>> s_perTypePriority = new Dictionary<int, Dictionary<string, int>>();
    /// <summary>HQ ids that should only hold trucks in the same <see cref="LogisticsZone"/> as the building.</summary>
    private static readonly Dictionary<int, bool> s_zonePriorityByHq = new Dictionary<int, bool>();
    /// <summary>Cached ZoneMask property per entity type.</summary>
    private static readonly Dictionary<System.Type, PropertyInfo> s_zoneMaskPropByType = new Dictionary<System.Type, PropertyInfo>();
    /// <summary>
    /// Start offset into s_eligibleProtos for ServeHq, advanced by one each Tick so the same
    /// prototype is not always tried first.
    /// </summary>
    private static int s_rotation;
    public const int PRIORITY_DEFAULT = 2;
    public const int PRIORITY_MIN = 0;
    public const int PRIORITY_MAX = 4;

    // Exit cooldown: trucks that just left a HQ are briefly locked from being pulled
    // back in by the rotation pull. Maps vehicle id -> tick when it left.
    private static readonly Dictionary<int, int> s_recentlyExited = new Dictionary<int, int>();

    // Exit hold: while a truck leaves the HQ, keep the exit door held every tick.
    // Maps vehicle id -> HQ id; cleared once the truck is clear of the inside tile.
    private static readonly Dictionary<int, int> s_exitingTrucks = new Dictionary<int, int>();

    // Off by default.
    public static bool EnableStuckCargoDelivery = false;

    /// <summary>
    /// Dwell before ScanStuckLoadedTrucksAndSendToHq sends a truck; with scans every 2 ticks, a
    /// truck first seen on one scan is sent on the next.
    /// </summary>
    private const int STUCK_LOADED_GOTO_DWELL_TICKS = 2;
    private const int STUCK_LOADED_GOTO_SCAN_INTERVAL_TICKS = 2;
    /// <summary>
    /// After a send, the same truck is not sent again for 8 ticks.
    /// </summary>
    private const int STUCK_LOADED_RESEND_COOLDOWN_TICKS = 8;
    /// <summary>
    /// Cap on successful sends per scan.
    /// </summary>
    private const int MAX_STUCK_GOTO_PER_SCAN = 8;

    /// <summary>
    /// Tick each truck was first seen eligible by the scan.
    /// </summary>
    private static readonly Dictionary<int, int> s_stuckLoadedDwellSince = new Dictionary<int, int>();
    /// <summary>
    /// Tick of the last send per truck, for the resend cooldown.
    /// </summary>
    private static readonly Dictionary<int, int> s_stuckLoadedLastSent = new Dictionary<int, int>();

    /// <summary>Tick when a loaded truck first became eligible for recall.</summary>
    private static readonly Dictionary<int, int> s_stuckLoadedSince = new Dictionary<int, int>();

    /// <summary>
    /// Tick the cached truck list belongs to; -1 forces the first fill.
    /// </summary>
    private static int s_truckSnapshotTick = -1;
    private static readonly List<Truck> s_truckSnapshot = new List<Truck>();

    private static int s_tickCount = 0;
    /// <summary>
    /// Cap on pulls for one HQ in one ServeHq call.
    /// </summary>
    private const int MAX_PULLS_PER_TICK = 25;
    /// <summary>
    /// ServeHq stops pulling for an HQ with this many trucks still inbound.
    /// </summary>
    private const int MAX_INBOUND_PER_HQ = 45;
    /// <summary>
    /// Ticks an HQ waits after a release before ServeHq pulls again; with 1, pulling resumes on the
    /// next tick.
    /// </summary>
    private const int PULL_COOLDOWN_AFTER_RELEASE = 1;

    // Stuck-loaded recall: how often we scan and the thresholds for "delivery gave up".
    private const int STUCK_LOADED_SCAN_INTERVAL_TICKS = 2;
    /// <summary>
    /// A loaded truck's first eligible sighting only records the tick, so with a dwell of 1 it is
    /// recalled on the following scan.
    /// </summary>
    private const int STUCK_LOADED_DWELL_TICKS = 1;
    /// <summary>
    /// Cap on successful recalls per scan.
    /// </summary>
    private const int MAX_STUCK_RECALLS_PER_SCAN = 8;

    /// <summary>
    /// Sets every slot to 0, meaning free.
    /// </summary>
    private static void ClearSlots(HQSlotData data) {
        for (int i = 0; i < data.Slots.Length; i++) {
            data.Slots[i] = 0;
        }
    }

    /// <summary>
    /// Walks from Truck up its base types and caches the first public or non-public, parameterless,
    /// void method with one of the four names; if none exists the cache stays null.
    /// </summary>
    private static void TryCacheInvalidateNavGoals() {
        s_truckInvalidateNavGoals = null;
        for (System.Type t = typeof(Truck); t != null && s_truckInvalidateNavGoals == null; t = t.BaseType) {
            foreach (string name in new string[] { "InvalidateNavigationGoals", "AbortNavigationGoals", "ClearNavigationGoals", "InvalidateCurrentNavigation" }) {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                    null, System.Type.EmptyTypes, null);
                if (m != null && m.ReturnType == typeof(void)) {
                    s_truckInvalidateNavGoals = m;
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Does nothing when the truck is null or no method was cached; an exception from the call is
    /// ignored.
    /// </summary>
    private static void TryInvalidateTruckNavigate(Truck truck) {
        if (truck == null) {
            return;
        }
        try {
            if (s_truckInvalidateNavGoals != null) {
                s_truckInvalidateNavGoals.Invoke(truck, null);
            }
        } catch {
        }
    }

    /// <summary>
    /// True only for finalized parks, not for inbound reservations.
    /// </summary>
    private static bool IsVehicleParkedInside(int vid) {
        return s_parked.TryGetValue(vid, out var s) && s != null && s.IsParked;
    }

    /// <summary>
    /// Linear scan of the pending teleport list.
    /// </summary>
    private static bool IsPendingTeleportVerify(int vehicleId) {
        for (int i = 0; i < s_pendingTeleportPark.Count; i++) {
            if (s_pendingTeleportPark[i].VehicleId == vehicleId) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Squared distance from the truck to InsideTile's integer coordinates, against
    /// PARK_INSIDE_DIST_SQ: a truck at (45,12) with InsideTile (40,12) gives 25, within the 100
    /// limit. Errors read as not inside.
    /// </summary>
    private static bool IsTruckPhysicallyAtInside(Truck truck, HQSlotData data) {
        if (truck == null || data == null) {
            return false;
        }
        try {
            Tile2f tpos = truck.Position2f;
            float tx = tpos.X.ToFloat();
            float ty = tpos.Y.ToFloat();
            float ddx = tx - (float)data.InsideTile.X;
            float ddy = ty - (float)data.InsideTile.Y;
            float distSq = ddx * ddx + ddy * ddy;
            return distSq <= PARK_INSIDE_DIST_SQ;
        } catch {
        }
        return false;
    }

    /// <summary>
    /// Clears every slot holding the vehicle id, not just state.SlotIndex, then drops all tracking.
    /// InboundCount is left alone because callers only pass finalized parks.
    /// </summary>
    private static void ClearPhantomParkedReservation(
        HQSlotData data, int vehicleId, ParkedState state, string reason) {
        if (data == null || state == null) {
            return;
        }
        for (int s = 0; s < data.Slots.Length; s++) {
            if (data.Slots[s] == vehicleId) {
                data.Slots[s] = 0;
            }
        }
        state.IsParked = false;
        ParkingHQFreezePatch.LockedTrucks.Remove(vehicleId);
        CancelPendingTeleportForVehicle(vehicleId);
        s_parked.Remove(vehicleId);
    }

    /// <summary>
    /// Drops parked-slot reservations whose physical truck is not at
    /// <see cref="HQSlotData.InsideTile"/> or no longer exists.
    /// </summary>
    public static void ReconcilePhysicallyParkedSlots() {
        // Only finalized parks are checked; inbound reservations are left to ObserveVehicle.
        if (s_entitiesManager == null || s_hqs.Count == 0) {
            return;
        }
        try {
            foreach (var hqKv in s_hqs) {
                var data = hqKv.Value;
                if (data == null) {
                    continue;
                }
                for (int s = 0; s < data.Slots.Length; s++) {
                    int vid = data.Slots[s];
                    if (vid == 0) {
                        continue;
                    }
                    if (!s_parked.TryGetValue(vid, out var state) || state == null || !state.IsParked) {
                        continue;
                    }
                    // A truck awaiting late teleport verification is skipped;
                    // ProcessPendingTeleportPark decides its fate.
                    if (IsPendingTeleportVerify(vid)) {
                        continue;
                    }
                    Truck truck = null;
                    try {
                        var opt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(vid));
                        if (opt.HasValue) {
                            truck = opt.Value as Truck;
                        }
                    } catch {
                    }
                    // A slot whose truck no longer exists is freed without any door hold or
                    // navigation.
                    if (truck == null) {
                        ClearPhantomParkedReservation(data, vid, state, "missingEntity");
                        continue;
                    }
                    // A parked truck that has been moved away from the inside tile loses its slot,
                    // all tracking and the service reduction, but is not given a new route.
                    if (!IsTruckPhysicallyAtInside(truck, data)) {
                        RemoveServiceReduction(truck);
                        ClearPhantomParkedReservation(data, vid, state, "notAtInside");
                    }
                }
            }
        } catch (Exception) {
        }
    }

    /// <summary>
    /// Inbound truck never reached the HQ within the approach window:
    /// clear the slot reservation and send it away from the building.
    /// </summary>
    private static void AbandonInboundApproach(
        HQSlotData data, int vehicleId, ParkedState state) {
        // The truck may already be gone; then only the bookkeeping is undone and no GoTo is
        // issued.
        Truck truck = null;
        try {
            if (s_entitiesManager != null) {
                var opt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(vehicleId));
                if (opt.HasValue) {
                    truck = opt.Value as Truck;
                }
            }
        } catch {
        }
        // Drops the truck's current navigation through the cached reflection method before the new
        // GoTo.
        TryInvalidateTruckNavigate(truck);
        // Frees the reserved slot and gives back the inbound count the pull took.
        data.Slots[state.SlotIndex] = 0;
        data.InboundCount = Math.Max(0, data.InboundCount - 1);
        state.InboundNoJobAccumSec = 0f;
        ParkingHQFreezePatch.LockedTrucks.Remove(vehicleId);
        CancelPendingTeleportForVehicle(vehicleId);
        s_parked.Remove(vehicleId);
        if (truck != null && s_goalsFactory != null && s_navJobFactory != null) {
            try {
                truck.GoTo(data.EvictDriveTile, s_goalsFactory, s_navJobFactory);
            } catch {
            }
        }
    }

    /// <summary>
    /// Live HQ value first, then the saved value, then the default of 50.
    /// </summary>
    public static int GetMaxAllowed(int hqEntityId) {
        if (s_hqs.TryGetValue(hqEntityId, out var data)) {
            return data.MaxAllowed;
        }
        if (s_savedMaxAllowed.TryGetValue(hqEntityId, out var saved)) {
            return saved;
        }
        return 50;
    }

    /// <summary>
    /// Counts only slots whose truck is finalized inside; CountTotalParked, by contrast, counts
    /// inbound reservations too.
    /// </summary>
    public static int GetParkedCount(int hqEntityId) {
        if (!s_hqs.TryGetValue(hqEntityId, out var data)) {
            return 0;
        }
        int count = 0;
        for (int i = 0; i < data.Slots.Length; i++) {
            int vid = data.Slots[i];
            if (vid != 0 && IsVehicleParkedInside(vid)) {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Builds a fresh list of HUD rows for every Storage whose prototype is the parking HQ or the
    /// excavator parking, and assigns it to s_hudSnapshot only once complete, so a reader holding a
    /// list never sees it half filled.
    /// </summary>
    public static void BuildHudSnapshot() {
        try {
            if (s_entitiesManager == null) {
                return;
            }
            var newSnapshot = new List<ParkingHudRow>();

            // ToList copies the entities before the loop walks them.
            var parkHouses = s_entitiesManager.GetAllEntitiesOfType<Storage>().ToList();
            foreach (var st in parkHouses) {
                if (st?.Prototype == null) {
                    continue;
                }
                string pid = st.Prototype.Id.Value;
                bool isExc;
                int parked;
                int effMax;
                if (pid == ParkingHouseData.ParkingHQId.Value) {
                    isExc = false;
                    int hid = st.Id.Value;
                    parked = GetParkedCount(hid);
                    // The HUD shows at most 100 for an HQ and 30 for excavator parking.
                    effMax = Math.Min(GetMaxAllowed(hid), 100);
                } else if (pid == ExcavatorParkingData.ExcavatorParkingId.Value) {
                    isExc = true;
                    int xid = st.Id.Value;
                    parked = ExcavatorParkingManager.GetParkedCount(xid);
                    effMax = Math.Min(ExcavatorParkingManager.GetMaxAllowed(xid), 30);
                } else {
                    continue;
                }

                int id = st.Id.Value;
                string title = null;
                try {
                    var entity = st as IEntity;
                    if (entity != null) {
                        string t = entity.GetTitle();
                        if (!string.IsNullOrWhiteSpace(t)) {
                            title = t;
                        }
                    }
                } catch {
                }
                // Falls back to a translated building name plus #id when the entity has no usable
                // title.
                if (title == null) {
                    title = ModTranslation.Get(isExc ? "Excavator Parking" : "Parking HQ") + " #" + id;
                }

                var tile = st.CenterTile;
                newSnapshot.Add(new ParkingHudRow {
                    Id = id,
                    IsExcavator = isExc,
                    Title = title,
                    Parked = parked,
                    EffMax = effMax,
                    Center = new Tile2f(new RelTile1f(tile.X), new RelTile1f(tile.Y)),
                });
            }
            s_hudSnapshot = newSnapshot;
            s_hudSnapshotBuilt = true;
        } catch (Exception) {
        }
    }

    /// <summary>
    /// Clamps to 0..50 and stores the value even for HQs not registered now; a registered HQ sheds
    /// excess trucks at once. parking_max.txt is rewritten either way.
    /// </summary>
    public static void SetMaxAllowed(int hqEntityId, int value) {
        int clamped = Mathf.Clamp(value, 0, 50);
        s_savedMaxAllowed[hqEntityId] = clamped;
        if (s_hqs.TryGetValue(hqEntityId, out var data)) {
            data.MaxAllowed = clamped;
            EvictExcessTrucks(data, GetEffectiveParkingCap(data));
        }
        SaveMaxAllowedFile();
    }

    /// <summary>
    /// Moves trucks out of an HQ when another HQ ranks their group higher. For each finalized park
    /// it looks for another HQ with a strictly higher type priority for the truck's group, total
    /// reservations below its cap, and finalized trucks of that group below its scaled per-type
    /// max. With zone priority on, only HQs whose zone mask shares a bit are compared. A truck with
    /// a better place is released to this HQ's EvictDriveTile, not sent to the other HQ.
    /// </summary>
    private static void RebalanceByPriority() {
        try {
            if (s_entitiesManager == null) {
                return;
            }
            foreach (var data in s_hqs.Values) {
                bool zonePri = GetZonePriority(data.EntityId);
                ulong mask = GetHqZoneMask(data.EntityId);
                // Zone priority on a default-zone HQ has nothing to compare against.
                if (zonePri && mask == LogisticsZone.DEFAULT_ZONE_MASK) {
                    continue;
                }
                // HQs with neither zone priority nor the global policy are left alone.
                if (!zonePri && !s_priorityEnabled) {
                    continue;
                }
                for (int s = 0; s < data.Slots.Length; s++) {
                    int vid = data.Slots[s];
                    if (vid == 0 || !s_parked.TryGetValue(vid, out var st) || st == null || !st.IsParked) {
                        continue;
                    }
                    Truck truck = null;
                    try {
                        var opt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(vid));
                        if (opt.HasValue) {
                            truck = opt.Value as Truck;
                        }
                    } catch {
                    }
                    if (truck == null) {
                        continue;
                    }
                    string g = GroupOf(truck.Prototype.Id.Value);
                    int myPri = GetTypePriority(data.EntityId, g);
                    bool someoneBetter = false;
                    foreach (var other in s_hqs.Values) {
                        if (other.EntityId == data.EntityId) {
                            continue;
                        }
                        if (zonePri) {
                            ulong omask = GetHqZoneMask(other.EntityId);
                            if ((mask & omask) == 0UL) {
                                continue;
                            }
                        } else if (!s_priorityEnabled) {
                            continue;
                        }
                        if (GetTypePriority(other.EntityId, g) > myPri && CountTotalParked(other) < GetEffectiveParkingCap(other)) {
                            int otherhas = CountParkedOfGroup(other, g);
                            int otherMax = ScaledPerTypeMax(other, GetTypeMax(other.EntityId, g));
                            if (otherhas < otherMax) {
                                someoneBetter = true;
                                break;
                            }
                        }
                    }
                    // Release steps shared with the eviction methods: free the slot, hold the exit
                    // door, start the pull cooldown and the exit cooldown, track the truck as
                    // exiting, unlock and forget it, remove the service discount, and drive it to
                    // the evict tile.
                    if (someoneBetter) {
                        data.Slots[s] = 0;
                        data.ExitDoorHoldTicks = Math.Max(data.ExitDoorHoldTicks, EXIT_DOOR_HOLD_SEC);
                        data.OutboundCount++;
                        data.NextPullEligibleTick = s_tickCount + PULL_COOLDOWN_AFTER_RELEASE;
                        s_recentlyExited[vid] = s_tickCount;
                        s_exitingTrucks[vid] = data.EntityId;
                        ParkingHQFreezePatch.LockedTrucks.Remove(vid);
                        CancelPendingTeleportForVehicle(vid);
                        s_parked.Remove(vid);
                        RemoveServiceReduction(truck);
                        try {
                            truck.GoTo(data.EvictDriveTile, s_goalsFactory, s_navJobFactory);
                        } catch (Exception) {
                        }
                    }
                }
            }
        } catch (Exception) {
        }
    }

    /// <summary>
    /// Frees slots from the highest occupied index down until only maxAllowed remain, counting
    /// inbound reservations as occupied. For example, 12 occupied slots with a max of 10 frees the
    /// two highest-indexed ones.
    /// </summary>
    private static void EvictExcessTrucks(HQSlotData data, int maxAllowed) {
        try {
            List<int> occupiedSlots = new List<int>();
            for (int i = 0; i < data.Slots.Length; i++) {
                if (data.Slots[i] != 0) {
                    occupiedSlots.Add(i);
                }
            }
            int excess = occupiedSlots.Count - maxAllowed;
            if (excess <= 0) {
                return;
            }
            for (int i = occupiedSlots.Count - 1; i >= 0 && excess > 0; i--) {
                int slot = occupiedSlots[i];
                int vid = data.Slots[slot];
                if (vid == 0) {
                    continue;
                }
                data.Slots[slot] = 0;
                data.ExitDoorHoldTicks = Math.Max(data.ExitDoorHoldTicks, EXIT_DOOR_HOLD_SEC);
                data.OutboundCount++;
                data.NextPullEligibleTick = s_tickCount + PULL_COOLDOWN_AFTER_RELEASE;
                s_recentlyExited[vid] = s_tickCount;
                s_exitingTrucks[vid] = data.EntityId;
                ParkingHQFreezePatch.LockedTrucks.Remove(vid);
                // A released truck that was still inbound gives back its InboundCount; this check
                // has to run before s_parked.Remove drops the state it reads.
                if (s_parked.TryGetValue(vid, out var state) && state != null && !state.IsParked) {
                    data.InboundCount = Math.Max(0, data.InboundCount - 1);
                }
                CancelPendingTeleportForVehicle(vid);
                s_parked.Remove(vid);

                Truck truck = null;
                try {
                    var opt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(vid));
                    if (opt.HasValue) {
                        truck = opt.Value as Truck;
                    }
                } catch {
                }
                if (truck != null) {
                    RemoveServiceReduction(truck);
                    try {
                        truck.GoTo(data.EvictDriveTile, s_goalsFactory, s_navJobFactory);
                    } catch (Exception) {
                    }
                }
                excess--;
            }
        } catch (Exception) {
        }
    }

    /// <summary>
    /// Writes every saved max, including those of HQs not registered this session.
    /// </summary>
    private static void SaveMaxAllowedFile() {
        try {
            if (string.IsNullOrEmpty(s_configDir)) {
                return;
            }
            string path = Path.Combine(s_configDir, "parking_max.txt");
            List<string> lines = new List<string>();
            foreach (var kv in s_savedMaxAllowed) {
                lines.Add($"{kv.Key}:{kv.Value}");
            }
            File.WriteAllLines(path, lines);
        } catch (Exception) {
        }
    }

    /// <summary>
    /// Live list; callers must not change it.
    /// </summary>
    public static IReadOnlyList<DynamicEntityProto> GetEligibleProtos() {
        return s_eligibleProtos;
    }

    public static bool IsPriorityEnabled() {
        return s_priorityEnabled;
    }

    #region Zone Priority

    public static bool GetZonePriority(int hqId) {
        return s_zonePriorityByHq.TryGetValue(hqId, out var v) && v;
    }

    /// <summary>
    /// Turning zone priority on is refused for an HQ in the default zone. When accepted, it
    /// switches the global policy off, so the two modes never run together, and evicts trucks
    /// outside the HQ's zone at once; turning it off only removes the entry.
    /// </summary>
    public static void SetZonePriority(int hqId, bool value) {
        if (value && !HqHasCustomLogisticsZone(hqId)) {
            return;
        }
        if (value) {
            s_zonePriorityByHq[hqId] = true;
            SetPriorityEnabled(false);
            if (s_hqs.TryGetValue(hqId, out var data)) {
                EvictTrucksFailingZoneMask(data, GetHqZoneMask(hqId));
            }
        } else {
            s_zonePriorityByHq.Remove(hqId);
        }
        SavePerTypeFile();
    }

    #endregion

    /// <summary>
    /// False when the entity is missing, is not a static entity, or the lookup throws.
    /// </summary>
    public static bool IsPaused(int hqId) {
        try {
            if (s_entitiesManager == null) {
                return false;
            }
            var opt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(hqId));
            if (opt.HasValue && opt.Value is IStaticEntity se) {
                return se.IsPaused;
            }
        } catch {
            // Entity lookup races / removal — treat as not paused.
        }
        return false;
    }

    /// <summary>
    /// A missing entity also reads as not constructed, so Tick empties that HQ and drops its
    /// buffers.
    /// </summary>
    public static bool IsConstructed(int hqId) {
        try {
            if (s_entitiesManager == null) {
                return false;
            }
            var opt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(hqId));
            if (opt.HasValue && opt.Value is IStaticEntity se) {
                return se.IsConstructed;
            }
        } catch {
        }
        return false;
    }

    /// <summary>
    /// Called every Tick for each constructed HQ; RegisterFuelBuffers returns at once when the HQ
    /// already has fuel state.
    /// </summary>
    private static void EnsureBuffersRegistered(int entityId) {
        RegisterFuelBuffers(entityId);
    }

    /// <summary>Removes the HQ's fuel and cargo-sink buffers from the vehicle registry and forgets them.</summary>
    private static void UnregisterBuffers(int entityId) {
        // Each buffer also leaves s_fuelBufferOwner or s_registeredSinkBuffers, so
        // GetFuelInputPriority and IsRegisteredSinkBuffer stop recognising it.
        try {
            if (s_hqFuel.TryGetValue(entityId, out var fuel)) {
                try {
                    if (s_vbReg != null) {
                        if (fuel.Diesel != null) {
                            s_vbReg.TryUnregisterInputBuffer(fuel.Diesel);
                            s_fuelBufferOwner.Remove(fuel.Diesel);
                        }
                        if (fuel.SyntDiesel != null) {
                            s_vbReg.TryUnregisterInputBuffer(fuel.SyntDiesel);
                            s_fuelBufferOwner.Remove(fuel.SyntDiesel);
                        }
                        if (fuel.Hydrogen != null) {
                            s_vbReg.TryUnregisterInputBuffer(fuel.Hydrogen);
                            s_fuelBufferOwner.Remove(fuel.Hydrogen);
                        }
                        if (fuel.Battery != null) {
                            s_vbReg.TryUnregisterInputBuffer(fuel.Battery);
                            s_fuelBufferOwner.Remove(fuel.Battery);
                        }
                    }
                } catch { }
                s_hqFuel.Remove(entityId);
            }
            if (s_hqCargoSink.TryGetValue(entityId, out var sink)) {
                try {
                    if (s_vbReg != null) {
                        foreach (var b in sink.Buffers.Values) {
                            if (b != null) {
                                s_vbReg.TryUnregisterInputBuffer(b);
                                s_registeredSinkBuffers.Remove(b);
                            }
                        }
                    }
                } catch { }
                s_hqCargoSink.Remove(entityId);
            }
        } catch (Exception) { }
    }

    /// <summary>Removes our fuel and cargo-sink buffers from the vehicle registry.</summary>
    public static void UnregisterAllFromVehicleRegistry() {
        // Leaves s_hqFuel and s_hqCargoSink intact, so ReregisterAllWithVehicleRegistry can put
        // the same buffers back later.
        if (s_vbReg == null) {
            return;
        }
        try {
            foreach (var fuel in s_hqFuel.Values) {
                if (fuel != null) {
                    if (fuel.Diesel != null) {
                        s_vbReg.TryUnregisterInputBuffer(fuel.Diesel);
                    }
                    if (fuel.SyntDiesel != null) {
                        s_vbReg.TryUnregisterInputBuffer(fuel.SyntDiesel);
                    }
                    if (fuel.Hydrogen != null) {
                        s_vbReg.TryUnregisterInputBuffer(fuel.Hydrogen);
                    }
                    if (fuel.Battery != null) {
                        s_vbReg.TryUnregisterInputBuffer(fuel.Battery);
                    }
                }
            }
        } catch (Exception) { }
        try {
            foreach (var sink in s_hqCargoSink.Values) {
                if (sink == null) {
                    continue;
                }
                foreach (var b in sink.Buffers.Values) {
                    if (b != null) {
                        s_vbReg.TryUnregisterInputBuffer(b);
                    }
                }
            }
        } catch (Exception) { }
    }

    /// <summary>Re-registers after a native <see cref="VehicleBuffersRegistry.Clear"/> or save load.</summary>
    public static void ReregisterAllWithVehicleRegistry() {
        // Uses the same providers as first registration: the fuel provider for fuel buffers and
        // the stuck-cargo provider for sink buffers. HQs whose entity is gone or not static are
        // skipped.
        if (s_vbReg == null || s_entitiesManager == null) {
            return;
        }
        try {
            foreach (var kv in s_hqFuel) {
                var fs = kv.Value;
                if (fs == null) {
                    continue;
                }
                var opt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(kv.Key));
                var staticEntity = opt.HasValue ? opt.Value as IStaticEntity : null;
                if (staticEntity == null) {
                    continue;
                }
                if (fs.Diesel != null) {
                    s_vbReg.TryRegisterInputBuffer(staticEntity, fs.Diesel, ParkingHqFuelPriorityProvider.Shared);
                }
                if (fs.SyntDiesel != null) {
                    s_vbReg.TryRegisterInputBuffer(staticEntity, fs.SyntDiesel, ParkingHqFuelPriorityProvider.Shared);
                }
                if (fs.Hydrogen != null) {
                    s_vbReg.TryRegisterInputBuffer(staticEntity, fs.Hydrogen, ParkingHqFuelPriorityProvider.Shared);
                }
                if (fs.Battery != null) {
                    s_vbReg.TryRegisterInputBuffer(staticEntity, fs.Battery, ParkingHqFuelPriorityProvider.Shared);
                }
            }
        } catch (Exception) { }
        try {
            foreach (var kv in s_hqCargoSink) {
                var sink = kv.Value;
                if (sink == null) {
                    continue;
                }
                var opt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(kv.Key));
                var se = opt.HasValue ? opt.Value as IStaticEntity : null;
                if (se == null) {
                    continue;
                }
                foreach (var b in sink.Buffers.Values) {
                    if (b != null) {
                        s_vbReg.TryRegisterInputBuffer(se, b, ParkingHqStuckCargoPriorityProvider.Shared);
                    }
                }
            }
        } catch (Exception) { }
    }

    /// <summary>
    /// The HQ stays in s_hqs; once it is constructed again, the next Tick rebuilds its fuel buffers
    /// through EnsureBuffersRegistered.
    /// </summary>
    private static void HandleNotConstructed(HQSlotData data) {
        EvictAllFromHq(data);
        UnregisterBuffers(data.EntityId);
    }

    #region Zone Priority Helpers

    /// <summary>True when the HQ's zone mask differs from the default logistics zone.</summary>
    public static bool HqHasCustomLogisticsZone(int hqId) {
        ulong m = ParkingHQManager.GetHqZoneMask(hqId);
        return m != LogisticsZone.DEFAULT_ZONE_MASK;
    }

    /// <summary>
    /// True when any HQ has zone priority on; Tick then rebalances every 10 ticks even with the
    /// global policy off.
    /// </summary>
    private static bool AnyZonePriorityHq() {
        foreach (var kv in s_zonePriorityByHq) {
            if (kv.Value) {
                return true;
            }
        }
        return false;
    }

    /// <summary>Reads the entity's <c>ZoneMask</c> property; falls back to the default zone.</summary>
    private static ulong ReadZoneMaskFromEntity(IEntity entity) {
        // The property is looked up once per runtime type, and a type without it is cached as null
        // so it is not searched again. A value that is not a ulong also gives the default mask.
        if (entity == null) {
            return LogisticsZone.DEFAULT_ZONE_MASK;
        }
        System.Type type = entity.GetType();
        if (!s_zoneMaskPropByType.TryGetValue(type, out var prop)) {
            prop = type.GetProperty("ZoneMask", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            s_zoneMaskPropByType[type] = prop;
        }
        if (prop == null) {
            return LogisticsZone.DEFAULT_ZONE_MASK;
        }
        object value = prop.GetValue(entity);
        if (value is ulong mask) {
            return mask;
        }
        return LogisticsZone.DEFAULT_ZONE_MASK;
    }

    /// <summary>
    /// Gives the default mask when the HQ is missing or the lookup throws, which callers treat as
    /// having no custom zone.
    /// </summary>
    private static ulong GetHqZoneMask(int hqId) {
        if (s_entitiesManager == null) {
            return LogisticsZone.DEFAULT_ZONE_MASK;
        }
        try {
            var opt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(hqId));
            if (!opt.HasValue) {
                return LogisticsZone.DEFAULT_ZONE_MASK;
            }
            return ReadZoneMaskFromEntity(opt.Value);
        } catch {
            return LogisticsZone.DEFAULT_ZONE_MASK;
        }
    }
    #endregion

    #region Per-Type Helpers

    /// <summary>Returns true if any OTHER parking HQ has higher priority for this type and capacity.</summary>
    private static bool IsBlockedByHigherPriorityHq(HQSlotData data, string groupKey, bool zoneScoped, ulong hqMask) {
        // Only strictly higher priorities block; equal ones do not. An HQ that is full overall, or
        // already holds its scaled maximum of the group, never blocks. With zoneScoped, HQs
        // sharing no bit with hqMask are ignored.
        int myPri = GetTypePriority(data.EntityId, groupKey);
        foreach (var other in s_hqs.Values) {
            if (other.EntityId == data.EntityId) {
                continue;
            }
            if (zoneScoped) {
                ulong omask = GetHqZoneMask(other.EntityId);
                if ((hqMask & omask) == 0UL) {
                    continue;
                }
            }
            if (GetTypePriority(other.EntityId, groupKey) <= myPri) {
                continue;
            }
            if (CountTotalParked(other) >= GetEffectiveParkingCap(other)) {
                continue;
            }
            int otherhas = CountParkedOfGroup(other, groupKey);
            int otherMax = ScaledPerTypeMax(other, GetTypeMax(other.EntityId, groupKey));
            if (otherhas < otherMax) {
                return true;
            }
        }
        return false;
    }

    /// <summary>Toggle the per-type priority policy.</summary>
    public static void SetPriorityEnabled(bool value) {
        // Setting the same value does nothing; switching it on saves and rebalances at once,
        // switching it off only saves.
        if (s_priorityEnabled == value) {
            return;
        }
        s_priorityEnabled = value;
        SavePerTypeFile();
        if (s_priorityEnabled) {
            RebalanceByPriority();
        }
    }

    /// <summary>
    /// Unset groups allow 50, the whole default HQ.
    /// </summary>
    public static int GetTypeMax(int hqId, string groupKey) {
        if (s_perTypeMax.TryGetValue(hqId, out var d) && d.TryGetValue(groupKey, out int v)) {
            return v;
        }
        return 50;
    }

    public static int GetTypePriority(int hqId, string groupKey) {
        if (s_perTypePriority.TryGetValue(hqId, out var d) && d.TryGetValue(groupKey, out int v)) {
            return v;
        }
        return PRIORITY_DEFAULT;
    }

    /// <summary>
    /// Clamps to 0..50 and, for a registered HQ, evicts this group's excess against the scaled
    /// value before saving.
    /// </summary>
    public static void SetTypeMax(int hqId, string groupKey, int value) {
        int clamped = Mathf.Clamp(value, 0, 50);
        if (!s_perTypeMax.TryGetValue(hqId, out var d)) {
            d = new Dictionary<string, int>();
            s_perTypeMax[hqId] = d;
        }
        d[groupKey] = clamped;
        if (s_hqs.TryGetValue(hqId, out var data)) {
            EvictExcessOfType(data, groupKey, ScaledPerTypeMax(data, clamped));
        }
        SavePerTypeFile();
    }

    /// <summary>
    /// Clamps and saves; an immediate rebalance happens only with the global policy on, while
    /// zone-priority HQs are rebalanced by Tick every 10 ticks.
    /// </summary>
    public static void SetTypePriority(int hqId, string groupKey, int value) {
        int clamped = Mathf.Clamp(value, PRIORITY_MIN, PRIORITY_MAX);
        if (!s_perTypePriority.TryGetValue(hqId, out var d)) {
            d = new Dictionary<string, int>();
            s_perTypePriority[hqId] = d;
        }
        d[groupKey] = clamped;
        SavePerTypeFile();
        if (s_priorityEnabled) {
            RebalanceByPriority();
        }
    }

    /// <summary>
    /// Finalized parks only.
    /// </summary>
    public static int GetParkedCountOfGroup(int hqId, string groupKey) {
        if (!s_hqs.TryGetValue(hqId, out var data)) {
            return 0;
        }
        return CountParkedOfGroup(data, groupKey);
    }

    /// <summary>
    /// Looks up each slot's entity and compares its group; slots whose entity is gone or not a
    /// Truck are not counted.
    /// </summary>
    private static int CountParkedOfGroup(HQSlotData data, string groupKey, bool withInbound = false) {
        int n = 0;
        for (int i = 0; i < data.Slots.Length; i++) {
            int vid = data.Slots[i];
            // Only slots whose truck is confirmed parked inside count here, unless withInbound
            // also counts the reservations still inbound.
            if (vid == 0 || s_entitiesManager == null) {
                continue;
            }
            try {
                var opt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(vid));
                if (!opt.HasValue) {
                    continue;
                }
                if (!(opt.Value is Truck t)) {
                    continue;
                }
                if (!withInbound && !IsVehicleParkedInside(vid)) {
                    continue;
                }
                if (GroupOf(t.Prototype.Id.Value) == groupKey) {
                    n++;
                }
            } catch { /* skip entity */ }
        }
        return n;
    }

    /// <summary>
    /// Counts every reserved slot, inbound or finalized; the capacity checks compare this against
    /// GetEffectiveParkingCap.
    /// </summary>
    private static int CountTotalParked(HQSlotData data) {
        int count = 0;
        for (int i = 0; i < data.Slots.Length; i++) {
            if (data.Slots[i] != 0) {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Rewrites the whole file: the global flag, zone markers, then the M and P lines in the
    /// formats LoadAll reads.
    /// </summary>
    private static void SavePerTypeFile() {
        try {
            if (string.IsNullOrEmpty(s_configDir)) {
                return;
            }
            string path = Path.Combine(s_configDir, "parking_per_type.txt");
            var lines = new List<string>();
            lines.Add($"__PRIORITY_ENABLED:{(s_priorityEnabled ? 1 : 0)}");
            foreach (var zp in s_zonePriorityByHq) {
                if (zp.Value) {
                    lines.Add($"__ZONE_PRIORITY:{zp.Key}:1");
                }
            }
            foreach (var kv in s_perTypeMax) {
                foreach (var t in kv.Value) {
                    lines.Add($"M:{kv.Key}:{t.Key}:{t.Value}");
                }
            }
            foreach (var kv in s_perTypePriority) {
                foreach (var t in kv.Value) {
                    lines.Add($"P:{kv.Key}:{t.Key}:{t.Value}");
                }
            }
            File.WriteAllLines(path, lines);
        } catch (Exception) {
        }
    }

    /// <summary>Evict excess trucks of a single group from a hq so its max_this_type is respected.</summary>
    private static void EvictExcessOfType(HQSlotData data, string groupKey, int typeMax) {
        // Counts every reserved slot of the group, inbound included, and frees the highest-indexed
        // ones first, with the same release steps as EvictExcessTrucks. A scaled max of 3 with 5
        // such slots releases the last two.
        try {
            List<int> candidates = new List<int>();
            for (int i = 0; i < data.Slots.Length; i++) {
                int vid = data.Slots[i];
                if (vid == 0) {
                    continue;
                }
                Truck t = null;
                try {
                    var opt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(vid));
                    if (opt.HasValue) {
                        t = opt.Value as Truck;
                    }
                } catch { }
                // Slots whose truck cannot be looked up are not candidates and stay reserved.
                if (t == null || GroupOf(t.Prototype.Id.Value) != groupKey) {
                    continue;
                }
                candidates.Add(i);
            }
            int excess = candidates.Count - typeMax;
            if (excess <= 0) {
                return;
            }
            for (int i = candidates.Count - 1; i >= 0 && excess > 0; i--) {
                int slot = candidates[i];
                int vid = data.Slots[slot];
                if (vid == 0) {
                    continue;
                }
                data.Slots[slot] = 0;
                data.ExitDoorHoldTicks = Math.Max(data.ExitDoorHoldTicks, EXIT_DOOR_HOLD_SEC);
                data.OutboundCount++;
                data.NextPullEligibleTick = s_tickCount + PULL_COOLDOWN_AFTER_RELEASE;
                s_recentlyExited[vid] = s_tickCount;
                s_exitingTrucks[vid] = data.EntityId;
                ParkingHQFreezePatch.LockedTrucks.Remove(vid);
                if (s_parked.TryGetValue(vid, out var state) && state != null && !state.IsParked) {
                    data.InboundCount = Math.Max(0, data.InboundCount - 1);
                }
                CancelPendingTeleportForVehicle(vid);
                s_parked.Remove(vid);

                Truck truck = null;
                try {
                    var opt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(vid));
                    if (opt.HasValue) {
                        truck = opt.Value as Truck;
                    }
                } catch { }
                if (truck != null) {
                    RemoveServiceReduction(truck);
                    try {
                        truck.GoTo(data.EvictDriveTile, s_goalsFactory, s_navJobFactory);
                    } catch (Exception) { }
                }
                excess--;
            }
        } catch (Exception) { }
    }

    /// <summary>Evicts parked trucks whose ZoneMask no longer intersects the building’s zone (priority mode).</summary>
    private static void EvictTrucksFailingZoneMask(HQSlotData data, ulong hqMask) {
        // Default-mask HQs are exempt. Slots are gathered first and released in a second pass, so
        // the array is not changed while it is scanned. A truck qualifies when its ZoneMask shares
        // no bit with the HQ's, e.g. HQ 0b0110 against truck 0b0001.
        try {
            if (s_entitiesManager == null) {
                return;
            }
            if (hqMask == LogisticsZone.DEFAULT_ZONE_MASK) {
                return;
            }
            List<int> slots = new List<int>();
            for (int i = 0; i < data.Slots.Length; i++) {
                int vid = data.Slots[i];
                if (vid == 0) {
                    continue;
                }
                Truck truck = null;
                try {
                    var opt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(vid));
                    if (opt.HasValue) {
                        truck = opt.Value as Truck;
                    }
                } catch {
                }
                if (truck == null) {
                    continue;
                }
                if ((truck.ZoneMask & hqMask) == 0UL) {
                    slots.Add(i);
                }
            }
            for (int k = 0; k < slots.Count; k++) {
                int slot = slots[k];
                int vid = data.Slots[slot];
                if (vid == 0) {
                    continue;
                }
                data.Slots[slot] = 0;
                data.ExitDoorHoldTicks = Math.Max(data.ExitDoorHoldTicks, EXIT_DOOR_HOLD_SEC);
                data.OutboundCount++;
                data.NextPullEligibleTick = s_tickCount + PULL_COOLDOWN_AFTER_RELEASE;
                s_recentlyExited[vid] = s_tickCount;
                s_exitingTrucks[vid] = data.EntityId;
                ParkingHQFreezePatch.LockedTrucks.Remove(vid);
                if (s_parked.TryGetValue(vid, out var state) && state != null && !state.IsParked) {
                    data.InboundCount = Math.Max(0, data.InboundCount - 1);
                }
                CancelPendingTeleportForVehicle(vid);
                s_parked.Remove(vid);
                Truck truck = null;
                try {
                    var opt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(vid));
                    if (opt.HasValue) {
                        truck = opt.Value as Truck;
                    }
                } catch {
                }
                if (truck != null) {
                    RemoveServiceReduction(truck);
                    try {
                        truck.GoTo(data.EvictDriveTile, s_goalsFactory, s_navJobFactory);
                    } catch (Exception) {
                    }
                }
            }
        } catch (Exception) {
        }
    }

    /// <summary>Evict every truck from a hq; used when the building disappears.</summary>
    private static void EvictAllFromHq(HQSlotData data) {
        // Releases every reserved slot, inbound or finalized, with the same steps as
        // EvictExcessTrucks; used when the HQ is paused, not constructed or unregistered.
        try {
            if (s_entitiesManager == null) {
                return;
            }
            List<int> occupiedSlots = new List<int>();
            for (int i = 0; i < data.Slots.Length; i++) {
                if (data.Slots[i] != 0) {
                    occupiedSlots.Add(i);
                }
            }
            for (int k = 0; k < occupiedSlots.Count; k++) {
                int slot = occupiedSlots[k];
                int vid = data.Slots[slot];
                if (vid == 0) {
                    continue;
                }
                data.Slots[slot] = 0;
                data.ExitDoorHoldTicks = Math.Max(data.ExitDoorHoldTicks, EXIT_DOOR_HOLD_SEC);
                data.OutboundCount++;
                data.NextPullEligibleTick = s_tickCount + PULL_COOLDOWN_AFTER_RELEASE;
                s_recentlyExited[vid] = s_tickCount;
                s_exitingTrucks[vid] = data.EntityId;
                ParkingHQFreezePatch.LockedTrucks.Remove(vid);
                if (s_parked.TryGetValue(vid, out var state) && state != null && !state.IsParked) {
                    data.InboundCount = Math.Max(0, data.InboundCount - 1);
                }
                CancelPendingTeleportForVehicle(vid);
                s_parked.Remove(vid);

                Truck truck = null;
                try {
                    var opt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(vid));
                    if (opt.HasValue) {
                        truck = opt.Value as Truck;
                    }
                } catch { }
                if (truck != null) {
                    RemoveServiceReduction(truck);
                    try {
                        truck.GoTo(data.EvictDriveTile, s_goalsFactory, s_navJobFactory);
                    } catch (Exception) { }
                }
            }
        } catch (Exception) { }
    }

    #endregion

    /// <summary>
    /// True while at least one HQ is registered.
    /// </summary>
    public static bool HasAnyHq => s_hqs.Count > 0;

    public static bool IsEntryDoorOpen(int entityId) {
        return s_hqs.TryGetValue(entityId, out var d) && d.EntryDoorHoldTicks > 0;
    }

    /// <summary>
    /// Gives the HQ's DriveTile, the tile inbound trucks are sent to.
    /// </summary>
    public static bool TryGetEntryTile(int entityId, out Tile2i tile) {
        if (s_hqs.TryGetValue(entityId, out var d) && d != null) {
            tile = d.DriveTile;
            return true;
        }
        tile = default;
        return false;
    }

    public static bool IsExitDoorOpen(int entityId) {
        return s_hqs.TryGetValue(entityId, out var d) && d.ExitDoorHoldTicks > 0;
    }

    /// <summary>
    /// Ticks counted by Tick since the last SetSaveName.
    /// </summary>
    public static int CurrentTick => s_tickCount;

    /// <summary>
    /// Membership test on the prototype id; a lookup error reads as not eligible.
    /// </summary>
    public static bool IsEligibleProto(Truck truck) {
        if (truck == null) {
            return false;
        }
        try {
            return s_eligibleProtoIds.Contains(truck.Prototype.Id.Value);
        } catch {
            return false;
        }
    }

    /// <summary>
    /// A cargo read error reads as empty.
    /// </summary>
    public static bool TruckHasCargo(Truck truck) {
        if (truck == null) {
            return false;
        }
        try {
            return !truck.Cargo.IsEmpty;
        } catch {
            return false;
        }
    }

    /// <summary>Truck is assigned to an owner entity — not free for HQ parking.</summary>
    private static bool IsTruckAssignedToOwner(Truck truck) {
        // A read error on the owner assignment reads as unassigned.
        if (truck == null) {
            return false;
        }
        try {
            return truck.AssignedTo.HasValue;
        } catch {
            return false;
        }
    }

    /// <summary>Idle unassigned truck ready for HQ pull / park-in rotation.</summary>
    private static bool IsIdleUnassignedForHq(Truck truck) {
        // A free idle truck: eligible prototype, not tracked in s_parked, no owner, no layout
        // entity, no true job and not navigating. Cargo is not checked here; callers add that
        // test.
        if (truck == null || !IsEligibleProto(truck)) {
            return false;
        }
        if (s_parked.ContainsKey(truck.Id.Value)) {
            return false;
        }
        if (IsTruckAssignedToOwner(truck)) {
            return false;
        }
        if (truck.LayoutEntity.HasValue) {
            return false;
        }
        if (truck.HasTrueJob) {
            return false;
        }
        if (truck.IsNavigating) {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Committed means in the freeze patch's lock list, or reserved and still inbound; a finalized
    /// park no longer counts.
    /// </summary>
    public static bool IsTruckCommittedToHq(int vehicleId) {
        if (ParkingHQFreezePatch.LockedTrucks.Contains(vehicleId)) {
            return true;
        }
        return s_parked.TryGetValue(vehicleId, out var st)
               && st != null
               && !st.IsParked;
    }

    public static bool IsTruckCommittedToHq(Truck truck) {
        if (truck == null) {
            return false;
        }
        return IsTruckCommittedToHq(truck.Id.Value);
    }

    /// <summary>
    /// Same test as IsEligibleForLoadedRecall, offered to callers outside this class.
    /// </summary>
    public static bool ShouldReserveLoadedTruckForParking(Truck truck) {
        return IsEligibleForLoadedRecall(truck);
    }

    /// <summary>Loaded eligible truck that lost its job (e.g. storage deliver rejected / shelf full).</summary>
    private static bool IsLoadedStrandedTruck(Truck truck) {
        // Unlike the idle checks, the truck may still have a job or be moving; the active
        // cannot-deliver notification is what marks it stranded.
        if (!IsEligibleProto(truck)) {
            return false;
        }
        if (s_parked.ContainsKey(truck.Id.Value)) {
            return false;
        }
        if (IsTruckAssignedToOwner(truck)) {
            return false;
        }
        if (truck.LayoutEntity.HasValue) {
            return false;
        }
        if (!TruckHasCargo(truck)) {
            return false;
        }
        try {
            return truck.IsCannotDeliverNotificationActive;
        } catch {
            return false;
        }
    }

    /// <summary>Eligible truck with no owner, no job and no navigation — may enter the HQ.</summary>
    private static bool IsTruckReadyToEnterPark(Truck truck) {
        // Same checks as IsIdleUnassignedForHq minus the s_parked test, because a truck reserved
        // for an HQ is in s_parked while it drives in.
        if (!IsEligibleProto(truck)) {
            return false;
        }
        if (IsTruckAssignedToOwner(truck)) {
            return false;
        }
        if (truck.LayoutEntity.HasValue) {
            return false;
        }
        if (truck.HasTrueJob) {
            return false;
        }
        if (truck.IsNavigating) {
            return false;
        }
        return true;
    }

    /// <summary>
    /// A loaded truck qualifies either by being fully idle or by being stranded with a
    /// cannot-deliver notification.
    /// </summary>
    private static bool IsEligibleForLoadedRecall(Truck truck) {
        return (IsIdleUnassignedForHq(truck) && TruckHasCargo(truck)) || IsLoadedStrandedTruck(truck);
    }

    /// <summary>
    /// Only a truck that still passes one of these checks has its jobs cancelled, so one that
    /// picked up work since it was chosen keeps it; a prepared truck also loses its exit-cooldown
    /// record.
    /// </summary>
    private static void PrepareTruckForHqTransit(Truck truck) {
        if (!IsIdleUnassignedForHq(truck) && !IsLoadedStrandedTruck(truck)) {
            return;
        }
        try {
            truck.CancelAllJobsAndResetState();
        } catch {
        }
        s_recentlyExited.Remove(truck.Id.Value);
    }

    /// <summary>
    /// Walks the tick's truck snapshot. An idle, empty truck records the first tick it became so
    /// and drops its busy timer; any other truck drops its idle timer and, unless tracked in
    /// s_parked, gets a busy timer from the first tick it was seen busy.
    /// </summary>
    private static void UpdateIdleTracking() {
        try {
            foreach (var truck in GetTruckSnapshot()) {
                if (truck == null) {
                    continue;
                }
                int vid = truck.Id.Value;
                if (IsIdleUnassignedForHq(truck) && !TruckHasCargo(truck)) {
                    if (!s_idleSinceTick.ContainsKey(vid)) {
                        s_idleSinceTick[vid] = s_tickCount;
                        // A truck that left an HQ for work is forgiven once it turns idle after at
                        // least REAL_WORK_FORGIVE_TICKS busy. Busy from tick 101 and idle at 140
                        // gives 39, so it may be pulled again; idle at 120 gives 19, so it stays
                        // excluded and its busy timer restarts on its next busy spell.
                        if (s_leftForWork.Contains(vid)
                            && s_busySinceTick.TryGetValue(vid, out int leftAt)
                            && s_tickCount - leftAt >= REAL_WORK_FORGIVE_TICKS) {
                            s_leftForWork.Remove(vid);
                        }
                    }
                    s_busySinceTick.Remove(vid);
                } else {
                    s_idleSinceTick.Remove(vid);
                    // Trucks tracked by an HQ keep no busy timer, so the timer only measures time
                    // spent outside after leaving.
                    if (s_parked.ContainsKey(vid)) {
                        s_busySinceTick.Remove(vid);
                    } else {
                        if (!s_busySinceTick.ContainsKey(vid)) {
                            s_busySinceTick[vid] = s_tickCount;
                        }
                    }
                }
            }
        } catch (Exception) {
        }
    }

    /// <summary>
    /// On top of IsIdleUnassignedForHq: empty cargo, not excluded after leaving for work, at least
    /// 5 ticks since its last exit, idle for at least s_recallIdleSeconds ticks, and not in a slot
    /// reported by TruckParkingCompat. With 20, a truck idle since tick 100 becomes pullable at
    /// tick 120.
    /// </summary>
    private static bool IsEligibleForParkingPull(Truck truck) {
        if (!IsIdleUnassignedForHq(truck)) {
            return false;
        }
        if (TruckHasCargo(truck)) {
            return false;
        }
        if (s_leftForWork.Contains(truck.Id.Value)) {
            return false;
        }
        if (s_recentlyExited.TryGetValue(truck.Id.Value, out int exited)
            && s_tickCount - exited < 5) {
            return false;
        }
        if (!s_idleSinceTick.TryGetValue(truck.Id.Value, out int idleSince)
            || s_tickCount - idleSince < s_recallIdleSeconds) {
            return false;
        }
        if (TruckParkingCompat.IsVehicleParkedInThirdPartySlot(truck)) {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Per-tick driver. Idle tracking runs before ServeHq reads idle times; serving and rebalancing
    /// reserve or free slots before ObserveVehicle checks tracked trucks; RecallStuckLoadedTrucks
    /// runs before ScanStuckLoadedTrucksAndSendToHq, so trucks it reserves are skipped by the scan.
    /// </summary>
    public static void Tick() {
        try {
            if (s_entitiesManager == null || s_vehiclesManager == null) {
                return;
            }
            // Without eligible prototypes there is nothing to pull, and ServeHq's rotation would
            // have no list to index.
            if (s_eligibleProtos.Count == 0) {
                return;
            }
            // With 5 eligible prototypes the start offset cycles 0, 1, 2, 3, 4.
            s_rotation = (s_rotation + 1) % Math.Max(s_eligibleProtos.Count, 1);
            s_tickCount++;
            UpdateIdleTracking();

            // Iterate copies of HQ ids because ServeHq and NotConstructed handlers may
            // change HQ state while we're walking the dictionary.
            foreach (int hqid in s_hqs.Keys.ToList()) {
                if (!s_hqs.TryGetValue(hqid, out var hqdata)) {
                    continue;
                }
                // An HQ that is not constructed, or whose entity cannot be found, is emptied and
                // loses its buffers instead of being served.
                if (!IsConstructed(hqid)) {
                    HandleNotConstructed(hqdata);
                    continue;
                }
                EnsureBuffersRegistered(hqid);
                ServeHq(hqdata);
            }

            // Rebalance every 10 ticks when priority or zone priority is on.
            if (s_tickCount % 10 == 0) {
                if (s_priorityEnabled || AnyZonePriorityHq()) {
                    RebalanceByPriority();
                }
            }

            // Keys are copied because ObserveVehicle may remove entries.
            foreach (int vid in s_parked.Keys.ToList()) {
                if (!s_parked.TryGetValue(vid, out var state)) {
                    continue;
                }
                ObserveVehicle(vid, state);
            }

            if (s_tickCount % STUCK_LOADED_SCAN_INTERVAL_TICKS == 0) {
                RecallStuckLoadedTrucks();
            }

            RefuelParkedTrucks();
            DrainCargoSinks();
            if (s_tickCount % STUCK_LOADED_GOTO_SCAN_INTERVAL_TICKS == 0) {
                ScanStuckLoadedTrucksAndSendToHq();
            }
        } catch (Exception) {
        }
    }

    /// <summary>
    /// Tops up parked trucks from the HQ fuel buffers, a small chunk per tick.
    /// Charged batteries handed out are partly returned as empty batteries.
    /// </summary>
    private static void RefuelParkedTrucks() {
        // For each HQ with fuel state, each finalized park with a fuel tank is matched to the
        // buffer holding its fuel product and given up to FUEL_REFUEL_RATE_PER_TICK; only what the
        // truck accepts leaves the buffer.
        try {
            if (s_entitiesManager == null) {
                return;
            }
            foreach (var kv in s_hqFuel) {
                int hqId = kv.Key;
                var fs = kv.Value;
                if (fs == null) {
                    continue;
                }
                if (!s_hqs.TryGetValue(hqId, out var data)) {
                    continue;
                }
                for (int i = 0; i < data.Slots.Length; i++) {
                    int vid = data.Slots[i];
                    if (vid == 0) {
                        continue;
                    }
                    if (!s_parked.TryGetValue(vid, out var st) || !st.IsParked) {
                        continue;
                    }
                    Truck truck = null;
                    try {
                        var opt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(vid));
                        if (opt.HasValue) {
                            truck = opt.Value as Truck;
                        }
                    } catch { }
                    if (truck == null) {
                        continue;
                    }
                    if (truck.FuelTank.IsNone) {
                        continue;
                    }
                    var needed = truck.FuelTank.Value.Proto.Product;
                    ProductBuffer src = null;
                    if (fs.Diesel != null && needed == fs.Diesel.Product) {
                        src = fs.Diesel;
                    } else if (fs.SyntDiesel != null && needed == fs.SyntDiesel.Product) {
                        src = fs.SyntDiesel;
                    } else if (fs.Hydrogen != null && needed == fs.Hydrogen.Product) {
                        src = fs.Hydrogen;
                    } else if (fs.Battery != null && needed == fs.Battery.Product) {
                        src = fs.Battery;
                    }
                    if (src == null || src.IsEmpty) {
                        continue;
                    }
                    // Batteries are only handed out while the empties buffer exists and has room.
                    bool isBattery = src == fs.Battery;
                    if (isBattery && (fs.Empties == null || fs.Empties.Quantity >= fs.Empties.Capacity)) {
                        continue;
                    }
                    // Move a fixed chunk per pass.
                    var chunk = new Quantity(FUEL_REFUEL_RATE_PER_TICK).Min(src.Quantity);
                    if (chunk.Value <= 0) {
                        continue;
                    }
                    var notAccepted = truck.AddFuelAsMuchAs(src.Product.WithQuantity(chunk));
                    // AddFuelAsMuchAs returns what did not fit, so accepted is the difference.
                    var accepted = chunk - notAccepted;
                    if (accepted.IsPositive) {
                        src.RemoveExactly(accepted);
                    }
                    // Convert only the amount the truck actually accepted into empty batteries.
                    if (isBattery && accepted.IsPositive && fs.Empties != null) {
                        // Five accepted adds 3.5: 3 empties are stored and 0.5 carried; the next
                        // five bring the carry to 4.0 and store 4 more.
                        fs.EmptyAccum += (double)accepted.Value * EMPTY_RETURN_RATE;
                        int toAdd = (int)fs.EmptyAccum;
                        if (toAdd > 0) {
                            fs.EmptyAccum -= toAdd;
                            fs.Empties.StoreAsMuchAs(new Quantity(toAdd));
                        }
                    }
                }
            }
        } catch (Exception) { }
    }

    /// <summary>
    /// For a parked truck about to leave: holds the HQ's exit door and tracks the truck as exiting,
    /// so UpdateApproach keeps the door held while it drives out. Inbound and untracked trucks are
    /// ignored.
    /// </summary>
    public static void NotifyTruckLeavingHq(Truck truck) {
        try {
            if (truck == null || s_hqs.Count == 0) {
                return;
            }
            int vid = truck.Id.Value;
            if (s_parked.TryGetValue(vid, out var state) && state != null && state.IsParked) {
                if (s_hqs.TryGetValue(state.HQEntityId, out var data)) {
                    data.ExitDoorHoldTicks = Math.Max(data.ExitDoorHoldTicks, EXIT_DOOR_HOLD_SEC);
                    s_exitingTrucks[vid] = data.EntityId;
                }
            }
        } catch (Exception) {
        }
    }

    /// <summary>
    /// Counts door holds down by 0.1 per call, keeps exit doors held for trucks still near the
    /// inside tile, and moves inbound trucks the last stretch: near the drive tile they are
    /// teleported inside, farther out an idle one is sent to the drive tile again.
    /// </summary>
    public static void UpdateApproach() {
        try {
            foreach (var hq in s_hqs.Values) {
                if (hq.EntryDoorHoldTicks > 0) {
                    hq.EntryDoorHoldTicks = Mathf.Max(0f, hq.EntryDoorHoldTicks - 0.1f);
                }
                if (hq.ExitDoorHoldTicks > 0) {
                    hq.ExitDoorHoldTicks = Mathf.Max(0f, hq.ExitDoorHoldTicks - 0.1f);
                }
            }

            // An exiting truck stops holding the door once its distance from InsideTile reaches
            // the inside-to-evict distance. Inside (10,10) and evict (10,20) give 100; a truck at
            // (10,15) is at 25 and keeps the door held, at (10,21) it is at 121 and is dropped.
            if (s_exitingTrucks.Count > 0) {
                s_exitScratch.Clear();
                foreach (int vid in s_exitingTrucks.Keys) {
                    s_exitScratch.Add(vid);
                }
                foreach (int vid in s_exitScratch) {
                    if (!s_exitingTrucks.TryGetValue(vid, out int hqId)) {
                        continue;
                    }
                    if (!s_hqs.TryGetValue(hqId, out var hq)) {
                        s_exitingTrucks.Remove(vid);
                        continue;
                    }
                    Truck truck = null;
                    try {
                        var opt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(vid));
                        if (opt.HasValue) {
                            truck = opt.Value as Truck;
                        }
                    } catch { }
                    if (truck == null) {
                        s_exitingTrucks.Remove(vid);
                        continue;
                    }
                    // A truck that is parked again no longer needs the exit door.
                    if (s_parked.TryGetValue(vid, out var st) && st != null && st.IsParked) {
                        s_exitingTrucks.Remove(vid);
                        continue;
                    }
                    Tile2f pos = truck.Position2f;
                    float posX = pos.X.ToFloat();
                    float posY = pos.Y.ToFloat();
                    float insideDx = posX - hq.InsideTile.X;
                    float insideDy = posY - hq.InsideTile.Y;
                    float exitDx = hq.InsideTile.X - hq.EvictDriveTile.X;
                    float exitDy = hq.InsideTile.Y - hq.EvictDriveTile.Y;
                    float exitLaneSq = exitDx * exitDx + exitDy * exitDy;
                    float insideCenterSq = insideDx * insideDx + insideDy * insideDy;
                    if (insideCenterSq >= exitLaneSq) {
                        s_exitingTrucks.Remove(vid);
                        continue;
                    }
                    hq.ExitDoorHoldTicks = Math.Max(hq.ExitDoorHoldTicks, EXIT_DOOR_HOLD_SEC);
                }
            }

            if (s_parked.Count == 0) {
                return;
            }
            // Copies s_parked because TeleportToInsideAndPark can remove entries when it rolls
            // back.
            s_approachScratch.Clear();
            foreach (var kv in s_parked) {
                s_approachScratch.Add(kv);
            }
            foreach (var kv in s_approachScratch) {
                var state = kv.Value;
                if (!s_hqs.TryGetValue(state.HQEntityId, out var data)) {
                    continue;
                }
                Truck truck = null;
                try {
                    var opt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(kv.Key));
                    if (opt.HasValue) {
                        truck = opt.Value as Truck;
                    }
                } catch { }
                if (truck == null) {
                    continue;
                }
                Tile2f tpos = truck.Position2f;
                float tx = tpos.X.ToFloat();
                float ty = tpos.Y.ToFloat();
                // A parked truck that picked up a job, an owner or navigation gets the exit door
                // held before ObserveVehicle releases it.
                if (state.IsParked) {
                    bool hasJob = false;
                    try {
                        hasJob = truck.HasTrueJob || truck.AssignedTo.HasValue || truck.IsNavigating;
                    } catch {
                        hasJob = false;
                    }
                    if (hasJob) {
                        data.ExitDoorHoldTicks = Math.Max(data.ExitDoorHoldTicks, EXIT_DOOR_HOLD_SEC);
                        s_exitingTrucks[kv.Key] = state.HQEntityId;
                    }
                } else {
                    float ddx = tx - data.DriveTile.X;
                    float ddy = ty - data.DriveTile.Y;
                    float distSqDrive = ddx * ddx + ddy * ddy;
                    float idx = tx - data.InsideTile.X;
                    float idy = ty - data.InsideTile.Y;
                    float distSqInside = idx * idx + idy * idy;
                    // Within 25 tiles of the drive or inside tile the entry door is held at 1.5.
                    if (distSqDrive < ENTRY_DOOR_HOLD_DIST_SQ
                            || distSqInside < ENTRY_DOOR_HOLD_DIST_SQ) {
                        state.NearEntryDoor = true;
                        data.EntryDoorHoldTicks = Math.Max(data.EntryDoorHoldTicks, 1.5f);
                    } else {
                        state.NearEntryDoor = false;
                    }
                    // Within 4 tiles of the drive tile (squared 16) an idle truck is teleported
                    // inside; one that still has a job or is navigating waits.
                    if (distSqDrive < 16f) {
                        if (IsTruckReadyToEnterPark(truck)) {
                            TeleportToInsideAndPark(truck, data, kv.Key, state);
                        }
                    } else {
                        // A truck that stopped short of the drive tile without work is sent there
                        // again; the inbound timeout in ObserveVehicle bounds these retries.
                        if (IsTruckReadyToEnterPark(truck)) {
                            try {
                                truck.GoTo(data.DriveTile, s_goalsFactory, s_navJobFactory);
                            } catch (Exception) { }
                        }
                    }
                }
            }
        } catch (Exception) { }
    }

    /// <summary>
    /// Recovery for loaded trucks that lost their delivery: once they have stayed eligible for
    /// <see cref="STUCK_LOADED_DWELL_TICKS"/>, they are recalled to the nearest HQ with a free slot.
    /// </summary>
    private static void RecallStuckLoadedTrucks() {
        // Runs every STUCK_LOADED_SCAN_INTERVAL_TICKS. A loaded truck's first eligible sighting
        // records its tick; on a later scan past the dwell, ForceRecallTruck is tried, with at
        // most MAX_STUCK_RECALLS_PER_SCAN successes per scan. A truck that stops qualifying loses
        // its record.
        try {
            if (s_entitiesManager == null) {
                return;
            }
            // With no HQ there is nowhere to recall to, so every record is dropped.
            if (s_hqs.Count == 0) {
                s_stuckLoadedSince.Clear();
                return;
            }
            int sent = 0;
            foreach (var truck in GetTruckSnapshot()) {
                if (truck == null) {
                    continue;
                }
                bool hasCargo = TruckHasCargo(truck);
                int id = truck.Id.Value;
                if (!hasCargo || !IsEligibleForLoadedRecall(truck)) {
                    s_stuckLoadedSince.Remove(id);
                    continue;
                }
                if (!s_stuckLoadedSince.TryGetValue(id, out int since)) {
                    s_stuckLoadedSince[id] = s_tickCount;
                    continue;
                }
                if (s_tickCount - since >= STUCK_LOADED_DWELL_TICKS
                        && sent < MAX_STUCK_RECALLS_PER_SCAN
                        && ForceRecallTruck(truck)) {
                    s_stuckLoadedSince.Remove(id);
                    sent++;
                }
            }
            // Prunes records of trucks now tracked in s_parked or no longer existing as trucks.
            if (s_stuckLoadedSince.Count > 0) {
                List<int> gone = new List<int>();
                foreach (int id in s_stuckLoadedSince.Keys) {
                    if (s_parked.ContainsKey(id)) {
                        gone.Add(id);
                        continue;
                    }
                    bool alive = false;
                    try {
                        var entOpt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(id));
                        alive = entOpt.HasValue && entOpt.Value is Truck;
                    } catch { }
                    if (!alive) {
                        gone.Add(id);
                    }
                }
                foreach (int g in gone) {
                    s_stuckLoadedSince.Remove(g);
                }
            }
        } catch (Exception) {
        }
    }

    /// <summary>
    /// MaxAllowed is at most 50 wherever it is set, so the bound of 100 matches the slot array
    /// length.
    /// </summary>
    private static int GetEffectiveParkingCap(HQSlotData data) {
        return Math.Min(data.MaxAllowed, 100);
    }

    /// <summary>
    /// Scales a per-type max (set against a 50-slot HQ) to this HQ's effective capacity.
    /// </summary>
    private static int ScaledPerTypeMax(HQSlotData data, int typeMaxRaw) {
        // Scale is cap / 50, clamped to 0..4; the product is rounded up and clamped to 0..100. Cap
        // 25 with a raw max of 5 gives 2.5, rounded up to 3; cap 50 leaves the raw value
        // unchanged; a raw max of 0 always blocks the group.
        if (typeMaxRaw <= 0) {
            return 0;
        }
        int cap = GetEffectiveParkingCap(data);
        float baseline = Math.Max(50, 1);
        float scale = Mathf.Clamp(cap / baseline, 0f, 4f);
        return Mathf.Clamp(Mathf.CeilToInt(typeMaxRaw * scale), 0, 100);
    }

    /// <summary>One <c>GetAllEntitiesOfType</c> walk per tick, shared across <see cref="UpdateIdleTracking"/>,
    /// <see cref="RecallStuckLoadedTrucks"/>, <see cref="TryPullOne"/> and
    /// <see cref="ScanStuckLoadedTrucksAndSendToHq"/>. Callers must not mutate the returned list.</summary>
    private static List<Truck> GetTruckSnapshot() {
        // Callers within one tick share the list; it is refilled the first time it is asked for on
        // a new tick.
        if (s_truckSnapshotTick == s_tickCount) {
            return s_truckSnapshot;
        }
        s_truckSnapshot.Clear();
        if (s_entitiesManager != null) {
            foreach (var t in s_entitiesManager.GetAllEntitiesOfType<Truck>()) {
                s_truckSnapshot.Add(t);
            }
        }
        s_truckSnapshotTick = s_tickCount;
        return s_truckSnapshot;
    }

    /// <summary>
    /// Pulls trucks into one HQ; a paused HQ is emptied instead. Pulling stops at
    /// MAX_PULLS_PER_TICK, at MAX_INBOUND_PER_HQ inbound, when no slot is free, when reservations
    /// reach the effective cap, or when no prototype yields a truck. Each pass tries prototypes
    /// from the rotation offset and takes the first that pulls.
    /// </summary>
    private static void ServeHq(HQSlotData data) {
        if (IsPaused(data.EntityId)) {
            EvictAllFromHq(data);
            return;
        }
        if (data.InboundCount >= MAX_INBOUND_PER_HQ) {
            return;
        }
        // Holds off pulling on the tick of a release.
        if (s_tickCount < data.NextPullEligibleTick) {
            return;
        }
        int pullsThisTick = 0;
        while (pullsThisTick < MAX_PULLS_PER_TICK) {
            if (data.InboundCount >= MAX_INBOUND_PER_HQ) {
                break;
            }
            // Reservations and free slots are counted again each pass because every pull takes a
            // slot.
            int occupied = CountTotalParked(data);
            int free = 0;
            for (int i = 0; i < data.Slots.Length; i++) {
                if (data.Slots[i] == 0) {
                    free++;
                }
            }
            int effectiveCap = GetEffectiveParkingCap(data);
            if (free <= 0) {
                break;
            }
            if (occupied >= effectiveCap) {
                break;
            }
            bool pulled = false;
            for (int i = 0; i < s_eligibleProtos.Count; i++) {
                var proto = s_eligibleProtos[(s_rotation + i) % s_eligibleProtos.Count];
                if (TryPullOne(data, proto)) {
                    pulled = true;
                    pullsThisTick++;
                    break;
                }
            }
            if (!pulled) {
                break;
            }
        }
    }

    /// <summary>
    /// Reserves a slot for the nearest pullable truck of exactly this prototype. The group's cap
    /// counts inbound trucks; zone priority refuses default-zone HQs and skips trucks outside the
    /// HQ's zone; either priority mode lets a higher-priority HQ with room take the group first.
    /// GoTo runs before the slot, s_parked entry, lock and inbound count are recorded, so a failed
    /// GoTo leaves no reservation.
    /// </summary>
    private static bool TryPullOne(HQSlotData data, DynamicEntityProto proto) {
        try {
            string g = GroupOf(proto.Id.Value);

            // Trucks of the group on their way in count toward this cap, as they do toward MaxAllowed.
            if (CountParkedOfGroup(data, g, withInbound: true) >= ScaledPerTypeMax(data, GetTypeMax(data.EntityId, g))) {
                return false;
            }
            bool zonePri = GetZonePriority(data.EntityId);
            ulong hqMask = GetHqZoneMask(data.EntityId);
            if (zonePri && hqMask == LogisticsZone.DEFAULT_ZONE_MASK) {
                return false;
            }
            if (zonePri) {
                if (IsBlockedByHigherPriorityHq(data, g, zoneScoped: true, hqMask)) {
                    return false;
                }
            } else if (s_priorityEnabled) {
                if (IsBlockedByHigherPriorityHq(data, g, zoneScoped: false, 0UL)) {
                    return false;
                }
            }

            var truckSnap = GetTruckSnapshot();
            List<Truck> idle = new List<Truck>();
            foreach (var t in truckSnap) {
                if (t.Prototype.Id.Value != proto.Id.Value) {
                    continue;
                }
                if (!IsEligibleForParkingPull(t)) {
                    continue;
                }
                if (zonePri && (t.ZoneMask & hqMask) == 0UL) {
                    continue;
                }
                idle.Add(t);
            }

            if (idle.Count == 0) {
                return false;
            }

            // Nearest by squared distance to the anchor; on a tie the earlier truck in the list is
            // kept.
            Truck pick = null;
            float best = float.MaxValue;
            Tile2f anchorTile = data.AnchorPosition;
            float hqX = anchorTile.X.ToFloat();
            float hqY = anchorTile.Y.ToFloat();
            for (int i = 0; i < idle.Count; i++) {
                var t = idle[i];
                Tile2f tp = t.Position2f;
                float dx = tp.X.ToFloat() - hqX;
                float dy = tp.Y.ToFloat() - hqY;
                float d = dx * dx + dy * dy;
                if (d < best) {
                    best = d;
                    pick = t;
                }
            }

            if (pick == null) {
                return false;
            }

            // Checks the picked truck again before committing to it.
            if (!IsIdleUnassignedForHq(pick)) {
                return false;
            }

            // Takes the lowest free slot index.
            int free = -1;
            for (int i = 0; i < data.Slots.Length; i++) {
                if (data.Slots[i] == 0) {
                    free = i;
                    break;
                }
            }
            if (free < 0) {
                return false;
            }

            // Cancels the truck's jobs and clears its exit cooldown before the GoTo.
            PrepareTruckForHqTransit(pick);
            try {
                pick.GoTo(data.DriveTile, s_goalsFactory, s_navJobFactory);
            } catch (Exception) {
                return false;
            }

            data.Slots[free] = pick.Id.Value;
            s_parked[pick.Id.Value] = new ParkedState {
                HQEntityId = data.EntityId,
                SlotIndex = free,
                IsParked = false,
                TicksSinceEnter = 0
            };
            ParkingHQFreezePatch.LockedTrucks.Add(pick.Id.Value);
            data.InboundCount++;
            return true;
        } catch (Exception) {
            return false;
        }
    }

    private static bool IsEligibleForParking(Truck truck) {
        if (!IsIdleUnassignedForHq(truck)) {
            return false;
        }
        if (TruckHasCargo(truck)) {
            return false;
        }
        // Exit cooldown: a truck that just left a HQ is briefly locked from being pulled back in.
        if (s_recentlyExited.TryGetValue(truck.Id.Value, out int exited)) {
            if (s_tickCount - exited < 5) {
                return false;
            }
            s_recentlyExited.Remove(truck.Id.Value);
        }
        return true;
    }

    /// <summary>
    /// Per-tick check of one tracked truck. An entry whose HQ is gone is dropped; a missing truck
    /// frees its slot, and its inbound count if still inbound. A truck given an owner is released.
    /// An inbound truck past INBOUND_APPROACH_TIMEOUT_TICKS is abandoned. A parked truck inside for
    /// at least ENTRY_LOCK_TICKS with a true job is released and marked as left for work.
    /// </summary>
    private static void ObserveVehicle(int vehicleId, ParkedState state) {
        try {
            if (!s_hqs.TryGetValue(state.HQEntityId, out var data)) {
                CancelPendingTeleportForVehicle(vehicleId);
                s_parked.Remove(vehicleId);
                return;
            }
            Truck truck = null;
            try {
                var opt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(vehicleId));
                if (opt.HasValue) {
                    truck = opt.Value as Truck;
                }
            } catch { }
            if (truck == null) {
                data.Slots[state.SlotIndex] = 0;
                if (!state.IsParked) {
                    data.InboundCount = Math.Max(0, data.InboundCount - 1);
                }
                ParkingHQFreezePatch.LockedTrucks.Remove(vehicleId);
                CancelPendingTeleportForVehicle(vehicleId);
                s_parked.Remove(vehicleId);
                return;
            }

            state.TicksSinceEnter++;
            // Cleared here and set again by UpdateApproach.
            state.NearEntryDoor = false;
            state.NearExitDoor = false;

            if (truck.AssignedTo.HasValue) {
                if (state.IsParked) {
                    data.ExitDoorHoldTicks = Math.Max(data.ExitDoorHoldTicks, EXIT_DOOR_HOLD_SEC);
                    data.OutboundCount++;
                    s_leftForWork.Add(vehicleId);
                } else {
                    // An owner-assigned truck that was still inbound only gives back its inbound
                    // count: no outbound count and no left-for-work mark.
                    data.InboundCount = Math.Max(0, data.InboundCount - 1);
                }
                data.Slots[state.SlotIndex] = 0;
                data.NextPullEligibleTick = s_tickCount + PULL_COOLDOWN_AFTER_RELEASE;
                s_recentlyExited[vehicleId] = s_tickCount;
                s_exitingTrucks[vehicleId] = state.HQEntityId;
                ParkingHQFreezePatch.LockedTrucks.Remove(vehicleId);
                CancelPendingTeleportForVehicle(vehicleId);
                RemoveServiceReduction(truck);
                s_parked.Remove(vehicleId);
                return;
            }

            // Inbound trucks that do not make it inside within the approach window give up their slot.
            if (!state.IsParked && state.TicksSinceEnter > INBOUND_APPROACH_TIMEOUT_TICKS) {
                AbandonInboundApproach(data, vehicleId, state);
                return;
            }

            // Before ENTRY_LOCK_TICKS have passed since the park, a job does not release the
            // truck.
            if (state.IsParked
                    && s_tickCount - state.ParkedTick >= ENTRY_LOCK_TICKS
                    && truck.HasTrueJob) {
                s_leftForWork.Add(vehicleId);
                data.ExitDoorHoldTicks = Math.Max(data.ExitDoorHoldTicks, EXIT_DOOR_HOLD_SEC);
                data.Slots[state.SlotIndex] = 0;
                data.OutboundCount++;
                data.NextPullEligibleTick = s_tickCount + PULL_COOLDOWN_AFTER_RELEASE;
                s_recentlyExited[vehicleId] = s_tickCount;
                s_exitingTrucks[vehicleId] = state.HQEntityId;
                ParkingHQFreezePatch.LockedTrucks.Remove(vehicleId);
                CancelPendingTeleportForVehicle(vehicleId);
                RemoveServiceReduction(truck);
                s_parked.Remove(vehicleId);
                return;
            }
        } catch (Exception) { }
    }

    // Offload toggle from the Tweaks++ mod, looked up once by reflection so there is no hard dependency.
    private static FieldInfo s_offloadToggleField;
    /// <summary>
    /// The lookup happens once per process; after that only the cached field is read.
    /// </summary>
    private static bool s_offloadToggleLookedUp;
    /// <summary>
    /// Reads a public static bool field from another loaded assembly, found by assembly and type
    /// name. When the assembly, type or field is missing, or the read fails, offloading counts as
    /// enabled.
    /// </summary>
    private static bool IsShipyardOffloadEnabled() {
        if (!s_offloadToggleLookedUp) {
            s_offloadToggleLookedUp = true;
            try {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()) {
                    if (asm.GetName().Name != "Tweaks++") {
                        continue;
                    }
                    var mgr = asm.GetType("TweaksPP.TweaksPPManager");
                    if (mgr == null) {
                        break;
                    }
                    s_offloadToggleField = mgr.GetField("ParkingHqOffloadToShipyardEnabled", BindingFlags.Public | BindingFlags.Static);
                    break;
                }
            } catch (Exception) {
            }
        }
        if (s_offloadToggleField != null) {
            try {
                return (bool)s_offloadToggleField.GetValue(null);
            } catch (Exception) {
                // fall through to "enabled by default" if reflection read fails
            }
        }
        return true;
    }

    /// <summary>
    /// Moves all of a truck's cargo into the shipyard through ShipyardResolver's store method, then
    /// clears the cargo without reporting it. Nothing happens when offload is off, the truck is
    /// empty or no shipyard is found; an exception while storing skips the clear.
    /// </summary>
    private static void OffloadCargoToShipyard(Truck truck) {
        try {
            if (!IsShipyardOffloadEnabled()) {
                return;
            }
            if (truck.Cargo.IsEmpty) {
                return;
            }
            // Collect cargo before clear.
            var collected = new Mafi.Collections.Lyst<ProductQuantity>();
            truck.Cargo.GetCargoProducts(collected);
            if (collected.Count == 0) {
                return;
            }
            object shipyardEntity;
            System.Reflection.MethodInfo storeMethod;
            if (!ShipyardResolver.TryGet(s_entitiesManager, out shipyardEntity, out storeMethod)) {
                return;
            }
            // Store into shipyard.
            foreach (var pq in collected) {
                storeMethod.Invoke(shipyardEntity, new object[] { pq });
            }
            // Clear truck cargo silently (no report/sound). After this Truck.Cargo.IsEmpty == true.
            (truck.Cargo as VehicleCargo)?.ClearAllProductsDoNotReport();
        } catch (Exception) {
        }
    }

    /// <summary>
    /// Removes every pending teleport check for the vehicle, walking backwards so RemoveAt does not
    /// skip entries.
    /// </summary>
    private static void CancelPendingTeleportForVehicle(int vehicleId) {
        for (int i = s_pendingTeleportPark.Count - 1; i >= 0; i--) {
            if (s_pendingTeleportPark[i].VehicleId == vehicleId) {
                s_pendingTeleportPark.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Same backward removal, by HQ.
    /// </summary>
    private static void RemovePendingTeleportsForHQ(int hqEntityId) {
        for (int i = s_pendingTeleportPark.Count - 1; i >= 0; i--) {
            if (s_pendingTeleportPark[i].HQEntityId == hqEntityId) {
                s_pendingTeleportPark.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Center of InsideTile: InsideTile (40,12) gives (40.5,12.5).
    /// </summary>
    private static Tile2f GetInsideSpawnPos(HQSlotData data) {
        return new Tile2f(
            Fix32.FromInt(data.InsideTile.X) + Fix32.FromFloat(0.5f),
            Fix32.FromInt(data.InsideTile.Y) + Fix32.FromFloat(0.5f));
    }

    /// <summary>
    /// Squared distance against TELEPORT_VERIFY_DIST_SQ_MAX, so up to 2 tiles off passes; errors
    /// read as not verified.
    /// </summary>
    private static bool TryVerifyTeleportPosition(Truck truck, Tile2f insidePos) {
        if (truck == null) {
            return false;
        }
        try {
            Tile2f pos = truck.Position2f;
            float dx = pos.X.ToFloat() - insidePos.X.ToFloat();
            float dy = pos.Y.ToFloat() - insidePos.Y.ToFloat();
            return dx * dx + dy * dy <= TELEPORT_VERIFY_DIST_SQ_MAX;
        } catch {
            return false;
        }
    }

    /// <summary>
    /// A vehicle already in the queue is not added twice.
    /// </summary>
    private static void EnqueuePendingInsideRestore(int hqEntityId, int vehicleId, int slotIndex) {
        for (int i = 0; i < s_pendingInsideRestore.Count; i++) {
            if (s_pendingInsideRestore[i].VehicleId == vehicleId) {
                return;
            }
        }
        s_pendingInsideRestore.Add(new PendingInsideRestoreEntry {
            HQEntityId = hqEntityId,
            VehicleId = vehicleId,
            SlotIndex = slotIndex,
            Attempts = 0
        });
    }

    private static void CancelPendingInsideRestore(int vehicleId) {
        for (int i = s_pendingInsideRestore.Count - 1; i >= 0; i--) {
            if (s_pendingInsideRestore[i].VehicleId == vehicleId) {
                s_pendingInsideRestore.RemoveAt(i);
            }
        }
    }

    private static void RemovePendingInsideRestoreForHQ(int hqEntityId) {
        for (int i = s_pendingInsideRestore.Count - 1; i >= 0; i--) {
            if (s_pendingInsideRestore[i].HQEntityId == hqEntityId) {
                s_pendingInsideRestore.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Retries each queued restore once per call. Entries whose HQ or tracking is gone are dropped;
    /// a success, including one handed on to teleport verification, removes the entry; after
    /// INSIDE_RESTORE_MAX_ATTEMPTS failures the reservation is rolled back. The index only advances
    /// when the current entry stays.
    /// </summary>
    public static void ProcessPendingInsideRestore() {
        if (s_pendingInsideRestore.Count == 0 || s_entitiesManager == null) {
            return;
        }
        try {
            for (int i = 0; i < s_pendingInsideRestore.Count;) {
                var ent = s_pendingInsideRestore[i];
                if (!s_hqs.TryGetValue(ent.HQEntityId, out var data)) {
                    s_pendingInsideRestore.RemoveAt(i);
                    continue;
                }
                if (!s_parked.TryGetValue(ent.VehicleId, out var state) || state == null) {
                    s_pendingInsideRestore.RemoveAt(i);
                    continue;
                }
                if (TryRestoreParkedTruckOnLoad(data, ent.VehicleId, state)) {
                    s_pendingInsideRestore.RemoveAt(i);
                    continue;
                }
                ent.Attempts++;
                if (ent.Attempts > INSIDE_RESTORE_MAX_ATTEMPTS) {
                    RollbackFailedTeleportPark(data, ent.VehicleId, state);
                    s_pendingInsideRestore.RemoveAt(i);
                    continue;
                }
                i++;
            }
        } catch (Exception) {
        }
    }

    /// <summary>
    /// Returns true when the truck is already inside and finalized at once, when it was respawned
    /// at the inside center and verified, or when it was respawned and verification is deferred to
    /// ProcessPendingTeleportPark. Returns false only when the truck cannot be found or the respawn
    /// throws. Cargo is never offloaded on this path.
    /// </summary>
    private static bool TryRestoreParkedTruckOnLoad(
            HQSlotData data, int vehicleId, ParkedState state) {
        if (data == null || state == null || s_entitiesManager == null) {
            return false;
        }
        Truck truck = null;
        try {
            var opt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(vehicleId));
            if (opt.HasValue) {
                truck = opt.Value as Truck;
            }
        } catch {
        }
        if (truck == null) {
            return false;
        }
        if (IsTruckPhysicallyAtInside(truck, data)) {
            FinalizeParkedInsideState(truck, data, vehicleId, state, offloadCargo: false);
            return true;
        }
        Tile2f insidePos = GetInsideSpawnPos(data);
        try {
            if (truck.HasTrueJob || truck.IsNavigating) {
                truck.CancelAllJobsAndResetState();
            }
        } catch {
        }
        try {
            // Despawning and spawning at the inside center keeps the truck's current heading.
            truck.Despawn();
            truck.Spawn(insidePos, truck.Direction);
        } catch (Exception) {
            return false;
        }
        if (TryVerifyTeleportPosition(truck, insidePos)) {
            FinalizeParkedInsideState(truck, data, vehicleId, state, offloadCargo: false);
            return true;
        }
        EnqueueTeleportVerifyPending(vehicleId, data.EntityId, state.SlotIndex,
                insidePos, skipOffload: true);
        return true;
    }

    /// <summary>
    /// Marks the park final: the inbound count drops because the reservation is no longer inbound,
    /// the lock is released and any pending restore is cancelled. Cargo goes to the shipyard only
    /// when offloadCargo is true, which is the case for trucks that drove in rather than load-time
    /// restores.
    /// </summary>
    private static void FinalizeParkedInsideState(
            Truck truck, HQSlotData data, int vehicleId, ParkedState state, bool offloadCargo) {
        if (offloadCargo) {
            OffloadCargoToShipyard(truck);
        }
        state.IsParked = true;
        state.ParkedTick = s_tickCount;
        state.InboundNoJobAccumSec = 0f;
        data.InboundCount = Math.Max(0, data.InboundCount - 1);
        ParkingHQFreezePatch.LockedTrucks.Remove(vehicleId);
        CancelPendingInsideRestore(vehicleId);
        // The service discount is applied only on finalize. Every path that releases or evicts a
        // parked truck calls RemoveServiceReduction.
        ApplyServiceReduction(truck, data.EntityId);
    }

    /// <summary>
    /// Finalize for a truck that drove in, so its cargo is offloaded.
    /// </summary>
    private static void FinalizeTeleportToInsideAndPark(Truck truck, HQSlotData data, int vehicleId, ParkedState state) {
        FinalizeParkedInsideState(truck, data, vehicleId, state, offloadCargo: true);
    }

    /// <summary>
    /// Give up on a teleport-park (spawn failure, missing truck or verify exhaustion):
    /// release the slot and forget the truck.
    /// </summary>
    private static void RollbackFailedTeleportPark(HQSlotData data, int vehicleId, ParkedState state) {
        // Clears every slot holding the id and gives back one inbound count, since a teleport-park
        // is not yet finalized.
        if (data == null || state == null) {
            return;
        }
        for (int s = 0; s < data.Slots.Length; s++) {
            if (data.Slots[s] == vehicleId) {
                data.Slots[s] = 0;
            }
        }
        data.InboundCount = Math.Max(0, data.InboundCount - 1);
        state.InboundNoJobAccumSec = 0f;
        ParkingHQFreezePatch.LockedTrucks.Remove(vehicleId);
        CancelPendingTeleportForVehicle(vehicleId);
        CancelPendingInsideRestore(vehicleId);
        s_parked.Remove(vehicleId);
    }

    /// <summary>
    /// Replaces any earlier pending check for the vehicle, keeping one per vehicle.
    /// </summary>
    private static void EnqueueTeleportVerifyPending(int vehicleId, int hqEntityId, int slotIndex,
            Tile2f insidePos, bool skipOffload = false) {
        CancelPendingTeleportForVehicle(vehicleId);
        s_pendingTeleportPark.Add(new PendingTeleportParkEntry {
            VehicleId = vehicleId,
            HQEntityId = hqEntityId,
            SlotIndex = slotIndex,
            ExpectedInsidePos = insidePos,
            FramesWaited = 0,
            SkipOffload = skipOffload
        });
    }

    /// <summary>
    /// Finalises teleport-parks whose position did not match InsideTile right after the teleport,
    /// rolling them back after too many late frames.
    /// </summary>
    public static void ProcessPendingTeleportPark() {
        // Entries are dropped when their HQ or tracking is gone, rolled back when the truck is
        // missing or after more than TELEPORT_VERIFY_MAX_LATE_FRAMES late checks, and finalized
        // once the position matches; SkipOffload decides whether the cargo is offloaded.
        if (s_pendingTeleportPark.Count == 0 || s_entitiesManager == null) {
            return;
        }
        try {
            for (int i = 0; i < s_pendingTeleportPark.Count;) {
                var ent = s_pendingTeleportPark[i];
                if (!s_hqs.TryGetValue(ent.HQEntityId, out var data)) {
                    s_pendingTeleportPark.RemoveAt(i);
                    continue;
                }
                if (!s_parked.TryGetValue(ent.VehicleId, out var state) || state == null) {
                    s_pendingTeleportPark.RemoveAt(i);
                    continue;
                }
                Truck truck = null;
                try {
                    var opt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(ent.VehicleId));
                    if (opt.HasValue) {
                        truck = opt.Value as Truck;
                    }
                } catch { }
                if (truck == null) {
                    RollbackFailedTeleportPark(data, ent.VehicleId, state);
                    s_pendingTeleportPark.RemoveAt(i);
                    continue;
                }
                if (TryVerifyTeleportPosition(truck, ent.ExpectedInsidePos)) {
                    FinalizeParkedInsideState(truck, data, ent.VehicleId, state, offloadCargo: !ent.SkipOffload);
                    s_pendingTeleportPark.RemoveAt(i);
                    continue;
                }
                ent.FramesWaited++;
                if (ent.FramesWaited > TELEPORT_VERIFY_MAX_LATE_FRAMES) {
                    RollbackFailedTeleportPark(data, ent.VehicleId, state);
                    s_pendingTeleportPark.RemoveAt(i);
                    continue;
                }
                i++;
            }
        } catch (Exception) {
        }
    }

    /// <summary>
    /// Called from UpdateApproach when an inbound truck reaches the drive tile; a truck with a job
    /// or navigation is left for now. The entry door is held, the truck respawned at the inside
    /// center with its heading, then finalized with cargo offload or queued for late verification.
    /// A spawn failure, or any other exception, rolls the reservation back.
    /// </summary>
    private static void TeleportToInsideAndPark(Truck truck, HQSlotData data, int vehicleId, ParkedState state) {
        try {
            if (truck == null) {
                return;
            }
            if (truck.HasTrueJob || truck.IsNavigating) {
                return;
            }

            Tile2f insidePos = GetInsideSpawnPos(data);

            AngleDegrees1f prevDir = truck.Direction;
            data.EntryDoorHoldTicks = Math.Max(data.EntryDoorHoldTicks, 1.5f);

            try {
                truck.Despawn();
                truck.Spawn(insidePos, prevDir);
            } catch (Exception) {
                RollbackFailedTeleportPark(data, vehicleId, state);
                return;
            }

            if (TryVerifyTeleportPosition(truck, insidePos)) {
                FinalizeTeleportToInsideAndPark(truck, data, vehicleId, state);
                return;
            }

            EnqueueTeleportVerifyPending(vehicleId, data.EntityId, state.SlotIndex, insidePos);
        } catch (Exception) {
            CancelPendingTeleportForVehicle(vehicleId);
            if (s_hqs.TryGetValue(state.HQEntityId, out var hqData)) {
                RollbackFailedTeleportPark(hqData, vehicleId, state);
            }
        }
    }

    /// <summary>
    /// Null entries are skipped.
    /// </summary>
    private static void SetRenderers(Renderer[] renderers, bool visible) {
        if (renderers == null) {
            return;
        }
        foreach (var r in renderers) {
            if (r != null) {
                r.enabled = visible;
            }
        }
    }

    /// <summary>
    /// Creates the runtime record for an HQ building and applies what LoadAll read for it; a second
    /// call for the same id does nothing. The saved max is applied, the service setting
    /// initialized, restored parks reserved again, legacy CP migrated, and trucks outside the zone
    /// evicted when zone priority is on.
    /// </summary>
    public static void RegisterHQ(int entityId, Tile2f anchor, Tile2i driveTile, Tile2i insideTile,
            Tile2i evictDriveTile, GameObject go) {
        try {
            if (s_hqs.ContainsKey(entityId)) {
                return;
            }
            var data = new HQSlotData {
                EntityId = entityId,
                AnchorPosition = anchor,
                DriveTile = driveTile,
                InsideTile = insideTile,
                EvictDriveTile = evictDriveTile,
                GameObject = go
            };
            ClearSlots(data);
            if (s_savedMaxAllowed.TryGetValue(entityId, out int sv)) {
                data.MaxAllowed = Mathf.Clamp(sv, 0, 50);
            }
            s_hqs[entityId] = data;
            InitServiceConfig(entityId);
            // Fuel buffers are registered from EnsureBuffersRegistered on the next Tick.
            // Restore parked trucks from a saved game.
            if (s_pendingLoadedSlots.TryGetValue(entityId, out var loadedSlots)) {
                for (int i = 0; i < loadedSlots.Count && i < data.Slots.Length; i++) {
                    int vid = loadedSlots[i];
                    if (vid == 0) {
                        continue;
                    }
                    // Restored trucks keep their saved slot indexes; saved entries beyond the
                    // 100-slot array are dropped.
                    data.Slots[i] = vid;
                    var state = new ParkedState {
                        HQEntityId = entityId,
                        SlotIndex = i,
                        IsParked = false,
                        TicksSinceEnter = 0,
                        ParkedTick = s_tickCount
                    };
                    s_parked[vid] = state;
                    // A restored park counts as inbound until it is finalized or dropped, as
                    // every removal of an unparked entry lowers InboundCount.
                    data.InboundCount++;
                    // Restoring is tried at once. Only when the truck cannot be found or respawned
                    // is it queued for retries in ProcessPendingInsideRestore; the approach window
                    // starts now, so those retries and a late teleport check end before it does.
                    if (!TryRestoreParkedTruckOnLoad(data, vid, state)) {
                        EnqueuePendingInsideRestore(entityId, vid, i);
                    }
                }
                s_pendingLoadedSlots.Remove(entityId);
            }
            MigrateLegacyCp(entityId);
            // Evict any parked trucks outside the HQ's zone when zone priority is on.
            if (GetZonePriority(entityId)) {
                ulong zoneMask = GetHqZoneMask(entityId);
                if (zoneMask != LogisticsZone.DEFAULT_ZONE_MASK) {
                    EvictTrucksFailingZoneMask(data, zoneMask);
                }
            }
        } catch (Exception) {
        }
    }

    /// <summary>
    /// Allocate and register fuel buffers for an HQ. Idempotent (early-exits if the HQ already has
    /// a state).
    /// </summary>
    private static void RegisterFuelBuffers(int entityId) {
        // Builds one FUEL_CAPACITY buffer per resolved fuel product, plus an EMPTY_BUFFER_CAP
        // empties buffer when both battery prototypes exist, fills them from any loaded amounts
        // and registers each fuel buffer with the vehicle registry under the HQ entity. The
        // empties buffer is not registered; DrainCargoSinks moves its contents to the shipyard.
        try {
            if (s_hqFuel.ContainsKey(entityId)) {
                return;
            }
            // Without the registry's entity, nothing is recorded, so the next Tick tries again.
            if (s_entitiesManager == null) {
                return;
            }
            var opt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(entityId));
            if (!opt.HasValue) {
                return;
            }
            var entity = opt.Value as IStaticEntity;
            if (entity == null) {
                return;
            }
            var fs = new HQFuelState();
            var cap = new Quantity(FUEL_CAPACITY);
            if (s_dieselProto != null) {
                fs.Diesel = new ProductBuffer(cap, s_dieselProto);
            }
            if (s_syntDieselProto != null) {
                fs.SyntDiesel = new ProductBuffer(cap, s_syntDieselProto);
            }
            if (s_hydrogenProto != null) {
                fs.Hydrogen = new ProductBuffer(cap, s_hydrogenProto);
            }
            if (s_batteryProto != null) {
                fs.Battery = new ProductBuffer(cap, s_batteryProto);
            }
            if (s_batteryProto != null && s_emptyBatteryProto != null) {
                fs.Empties = new ProductBuffer(new Quantity(EMPTY_BUFFER_CAP), s_emptyBatteryProto);
            }
            // Restore persisted fuel quantities, if any.
            if (s_pendingLoadedFuel.TryGetValue(entityId, out var q)) {
                if (fs.Diesel != null && q.TryGetValue("Diesel", out var d) && d > 0) {
                    fs.Diesel.StoreAsMuchAs(new Quantity(d));
                }
                if (fs.SyntDiesel != null && q.TryGetValue("SyntheticDiesel", out var sd) && sd > 0) {
                    fs.SyntDiesel.StoreAsMuchAs(new Quantity(sd));
                }
                if (fs.Hydrogen != null && q.TryGetValue("Hydrogen", out var h) && h > 0) {
                    fs.Hydrogen.StoreAsMuchAs(new Quantity(h));
                }
                if (fs.Battery != null && q.TryGetValue("Battery", out var b) && b > 0) {
                    fs.Battery.StoreAsMuchAs(new Quantity(b));
                }
                if (fs.Empties != null && q.TryGetValue("Empties", out var em) && em > 0) {
                    fs.Empties.StoreAsMuchAs(new Quantity(em));
                }
                // Consumed, so loaded amounts only go into the first buffers built for this HQ.
                s_pendingLoadedFuel.Remove(entityId);
            }
            // Stored before registering, so later Ticks do not rebuild the state even if
            // registration throws.
            s_hqFuel[entityId] = fs;

            if (s_vbReg != null) {
                if (fs.Diesel != null) {
                    // Lets GetFuelInputPriority find the owning HQ from the buffer.
                    s_fuelBufferOwner[fs.Diesel] = entityId;
                    s_vbReg.TryRegisterInputBuffer(entity, fs.Diesel, ParkingHqFuelPriorityProvider.Shared);
                }
                if (fs.SyntDiesel != null) {
                    s_fuelBufferOwner[fs.SyntDiesel] = entityId;
                    s_vbReg.TryRegisterInputBuffer(entity, fs.SyntDiesel, ParkingHqFuelPriorityProvider.Shared);
                }
                if (fs.Hydrogen != null) {
                    s_fuelBufferOwner[fs.Hydrogen] = entityId;
                    s_vbReg.TryRegisterInputBuffer(entity, fs.Hydrogen, ParkingHqFuelPriorityProvider.Shared);
                }
                if (fs.Battery != null) {
                    s_fuelBufferOwner[fs.Battery] = entityId;
                    s_vbReg.TryRegisterInputBuffer(entity, fs.Battery, ParkingHqFuelPriorityProvider.Shared);
                }
            }
        } catch (Exception) { }
    }

    /// <summary>
    /// Empties the HQ, then removes it and everything keyed by it: zone priority, pending teleport
    /// and restore entries, buffers, its service setting and its garage registration. The saved max
    /// and per-type settings stay.
    /// </summary>
    public static void UnregisterHQ(int entityId) {
        try {
            if (!s_hqs.TryGetValue(entityId, out var data)) {
                return;
            }
            EvictAllFromHq(data);
            for (int i = 0; i < data.Slots.Length; i++) {
                int vid = data.Slots[i];
                if (vid != 0) {
                    if (s_parked.TryGetValue(vid, out var st)) {
                        SetRenderers(st.Renderers, true);
                    }
                    ParkingHQFreezePatch.LockedTrucks.Remove(vid);
                    CancelPendingTeleportForVehicle(vid);
                    s_parked.Remove(vid);
                }
            }
            s_hqs.Remove(entityId);
            s_zonePriorityByHq.Remove(entityId);
            RemovePendingTeleportsForHQ(entityId);
            RemovePendingInsideRestoreForHQ(entityId);
            UnregisterBuffers(entityId);
            s_hqServicePct.Remove(entityId);
            ServiceGaragePatch.UnregisterGarage(entityId);
            // Tells the service patch after the HQ's service entry is gone.
            ServiceGaragePatch.OnServicePctChanged();
        } catch (Exception) {
        }
    }

    // ===== CP cargo sink registration + per-tick drain =====

    public static bool IsRegisteredSinkBuffer(IProductBuffer buffer) {
        return buffer != null && s_registeredSinkBuffers.Contains(buffer);
    }

    /// <summary>
    /// Returns the HQ's existing sink buffer for the product, or creates one of CARGO_SINK_CAPACITY
    /// and registers it with the stuck-cargo priority provider. Returns null when the registry, HQ
    /// or static entity is missing or registration fails; a buffer is only recorded after
    /// registration succeeds.
    /// </summary>
    private static ParkingHQCargoSinkBuffer GetOrCreateSinkBuffer(int hqEntityId, ProductProto product) {
        if (product == null || s_vbReg == null) {
            return null;
        }
        if (!s_hqs.TryGetValue(hqEntityId, out var hq)) {
            return null;
        }
        if (!s_entitiesManager.GetEntity(new Mafi.Core.EntityId(hqEntityId)).HasValue) {
            return null;
        }
        var ent = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(hqEntityId)).Value as IStaticEntity;
        if (ent == null) {
            return null;
        }
        if (!s_hqCargoSink.TryGetValue(hqEntityId, out var state)) {
            state = new HQCargoSinkState();
            s_hqCargoSink[hqEntityId] = state;
        }
        string key = product.Id.Value;
        if (state.Buffers.TryGetValue(key, out var existing) && existing != null) {
            return existing;
        }
        try {
            var buf = new ParkingHQCargoSinkBuffer(new Quantity(CARGO_SINK_CAPACITY), product);
            if (!s_vbReg.TryRegisterInputBuffer(ent, buf, ParkingHqStuckCargoPriorityProvider.Shared)) {
                return null;
            }
            state.Buffers[key] = buf;
            s_registeredSinkBuffers.Add(buf);
            return buf;
        } catch (Exception) {
            return null;
        }
    }

    /// <summary>
    /// Each tick, move cargo held in HQ sink buffers and returned empty batteries into the
    /// shipyard's storage, so the buffers stay empty between deliveries.
    /// </summary>
    private static void DrainCargoSinks() {
        // First checks whether any sink or empties buffer holds anything, so ShipyardResolver is
        // only asked when there is something to move. Each buffer's whole quantity is stored in
        // the shipyard and then removed; if storing throws, that buffer keeps its contents for the
        // next tick.
        if (s_entitiesManager == null) {
            return;
        }
        if (s_hqCargoSink.Count == 0 && s_hqFuel.Count == 0) {
            return;
        }
        try {
            bool any = false;
            foreach (var kv in s_hqCargoSink) {
                var sinkState = kv.Value;
                if (sinkState == null) {
                    continue;
                }
                foreach (var b in sinkState.Buffers.Values) {
                    if (b == null) {
                        continue;
                    }
                    if (b.Quantity.IsPositive) {
                        any = true;
                        break;
                    }
                }
                if (any) {
                    break;
                }
            }
            if (!any) {
                foreach (var fs in s_hqFuel.Values) {
                    if (fs != null && fs.Empties != null && fs.Empties.Quantity.IsPositive) {
                        any = true;
                        break;
                    }
                }
            }
            if (!any) {
                return;
            }

            object shipyardEntity;
            System.Reflection.MethodInfo storeMethod;
            if (!ShipyardResolver.TryGet(s_entitiesManager, out shipyardEntity, out storeMethod)) {
                return;
            }

            foreach (var kv in s_hqCargoSink) {
                var sinkState = kv.Value;
                if (sinkState == null) {
                    continue;
                }
                foreach (var b in sinkState.Buffers.Values) {
                    if (b == null) {
                        continue;
                    }
                    var q = b.Quantity;
                    if (q.IsNotPositive) {
                        continue;
                    }
                    var pq = new Mafi.Core.ProductQuantity(b.Product, q);
                    try {
                        storeMethod.Invoke(shipyardEntity, new object[] { pq });
                        b.RemoveAsMuchAs(q);
                    } catch (Exception) {
                    }
                }
            }
            foreach (var kv in s_hqFuel) {
                var fs = kv.Value;
                if (fs == null || fs.Empties == null) {
                    continue;
                }
                var q = fs.Empties.Quantity;
                if (q.IsNotPositive) {
                    continue;
                }
                var pq = new Mafi.Core.ProductQuantity(fs.Empties.Product, q);
                try {
                    storeMethod.Invoke(shipyardEntity, new object[] { pq });
                    fs.Empties.RemoveAsMuchAs(q);
                } catch (Exception) {
                }
            }
        } catch (Exception) {
        }
    }

    // ===== Stuck-cargo recovery =====

    /// <summary>
    /// Sends loaded trucks that stayed eligible for recall for a short dwell to the nearest HQ,
    /// with a resend cooldown and a cap per scan.
    /// </summary>
    private static void ScanStuckLoadedTrucksAndSendToHq() {
        // A truck's first eligible sighting records a tick; once STUCK_LOADED_GOTO_DWELL_TICKS
        // have passed and outside the resend cooldown, TrySendStuckTruckToHq is tried, with at
        // most MAX_STUCK_GOTO_PER_SCAN successes per scan. Trucks RecallStuckLoadedTrucks reserved
        // earlier in the tick are in s_parked and skipped.
        if (s_entitiesManager == null || s_hqs.Count == 0) {
            return;
        }
        try {
            var seen = new HashSet<int>();
            int sent = 0;
            foreach (var truck in GetTruckSnapshot()) {
                if (truck == null) {
                    continue;
                }
                int id = truck.Id.Value;
                seen.Add(id);
                if (!IsEligibleForLoadedRecall(truck) || s_parked.ContainsKey(id)) {
                    s_stuckLoadedDwellSince.Remove(id);
                    continue;
                }
                if (s_stuckLoadedLastSent.TryGetValue(id, out int lastSent)
                        && s_tickCount - lastSent < STUCK_LOADED_RESEND_COOLDOWN_TICKS) {
                    continue;
                }
                if (!s_stuckLoadedDwellSince.TryGetValue(id, out int since)) {
                    s_stuckLoadedDwellSince[id] = s_tickCount;
                    continue;
                }
                if (s_tickCount - since >= STUCK_LOADED_GOTO_DWELL_TICKS
                        && sent < MAX_STUCK_GOTO_PER_SCAN
                        && TrySendStuckTruckToHq(truck)) {
                    s_stuckLoadedLastSent[id] = s_tickCount;
                    s_stuckLoadedDwellSince.Remove(id);
                    sent++;
                }
            }
            // Records of trucks missing from this tick's snapshot are pruned.
            if (s_stuckLoadedDwellSince.Count > 0) {
                var gone = new List<int>();
                foreach (int id in s_stuckLoadedDwellSince.Keys) {
                    if (!seen.Contains(id)) {
                        gone.Add(id);
                    }
                }
                foreach (int id in gone) {
                    s_stuckLoadedDwellSince.Remove(id);
                }
            }
            if (s_stuckLoadedLastSent.Count > 0) {
                var gone = new List<int>();
                foreach (int id in s_stuckLoadedLastSent.Keys) {
                    if (!seen.Contains(id)) {
                        gone.Add(id);
                    }
                }
                foreach (int id in gone) {
                    s_stuckLoadedLastSent.Remove(id);
                }
            }
        } catch (Exception) {
        }
    }

    /// <summary>
    /// Picks the nearest unpaused HQ with a free slot and room under both its cap and the group's
    /// per-type max; for a zone-priority HQ with a custom zone, the truck's zone must share a bit.
    /// Unlike ForceRecallTruck it reserves before the GoTo and undoes the reservation if GoTo
    /// throws.
    /// </summary>
    private static bool TrySendStuckTruckToHq(Truck truck) {
        try {
            if (truck == null || s_hqs.Count == 0) {
                return false;
            }
            if (!IsEligibleForLoadedRecall(truck)) {
                return false;
            }
            HQSlotData pick = null;
            int pickSlot = -1;
            float best = float.MaxValue;
            Tile2f tp = truck.Position2f;
            float tx = tp.X.ToFloat();
            float ty = tp.Y.ToFloat();
            // A failed zone read leaves 0, which shares no bit with any custom zone, so
            // zone-priority HQs are then skipped.
            ulong truckZone = 0UL;
            try {
                truckZone = truck.ZoneMask;
            } catch {
            }
            foreach (var kv in s_hqs) {
                HQSlotData data = kv.Value;
                if (data == null || IsPaused(data.EntityId)) {
                    continue;
                }
                int free = -1;
                for (int s = 0; s < data.Slots.Length; s++) {
                    if (data.Slots[s] == 0) {
                        free = s;
                        break;
                    }
                }
                if (free < 0 || !HasRoomForRecall(data, truck)) {
                    continue;
                }
                if (GetZonePriority(data.EntityId)) {
                    ulong hqZone = GetHqZoneMask(data.EntityId);
                    if (hqZone != LogisticsZone.DEFAULT_ZONE_MASK && (hqZone & truckZone) == 0UL) {
                        continue;
                    }
                }
                float dx = data.AnchorPosition.X.ToFloat() - tx;
                float dy = data.AnchorPosition.Y.ToFloat() - ty;
                float dSq = dx * dx + dy * dy;
                if (dSq < best) {
                    best = dSq;
                    pick = data;
                    pickSlot = free;
                }
            }
            if (pick == null || pickSlot < 0) {
                return false;
            }
            PrepareTruckForHqTransit(truck);
            int vid = truck.Id.Value;
            pick.Slots[pickSlot] = vid;
            pick.InboundCount++;
            ParkingHQFreezePatch.LockedTrucks.Add(vid);
            s_parked[vid] = new ParkedState {
                HQEntityId = pick.EntityId,
                SlotIndex = pickSlot,
                IsParked = false,
                TicksSinceEnter = 0,
                Renderers = null,
                ParkedTick = -1,
                ApproachedEntry = false
            };
            try {
                truck.GoTo(pick.DriveTile, s_goalsFactory, s_navJobFactory);
            } catch (Exception) {
                pick.Slots[pickSlot] = 0;
                pick.InboundCount = Math.Max(0, pick.InboundCount - 1);
                ParkingHQFreezePatch.LockedTrucks.Remove(vid);
                CancelPendingTeleportForVehicle(vid);
                s_parked.Remove(vid);
                return false;
            }
            return true;
        } catch (Exception) {
            return false;
        }
    }

    /// <summary>
    /// Sends a loaded truck's cargo to a cargo-sink buffer at the nearest HQ with a free slot
    /// by enqueueing a delivery job.
    /// </summary>
    /// <returns>True if the delivery job was enqueued.</returns>
    public static bool TryEnqueueStuckCargoDelivery(Truck truck) {
        // Off unless EnableStuckCargoDelivery is set. Needs a jobless, eligible, loaded truck that
        // is neither committed nor tracked. The nearest HQ with any free slot is chosen, with zone
        // rules as in TrySendStuckTruckToHq but no cap checks, and a job is enqueued only if the
        // registry resolves the first cargo product at that HQ to this manager's sink buffer.
        if (!EnableStuckCargoDelivery) return false;
        try {
            if (truck == null || s_vbReg == null || s_deliveryJobFactory == null) {
                return false;
            }
            if (truck.HasTrueJob) {
                return false;
            }
            if (!IsEligibleProto(truck)) {
                return false;
            }
            if (!TruckHasCargo(truck)) {
                return false;
            }
            if (IsTruckCommittedToHq(truck)) {
                return false;
            }
            if (s_parked.ContainsKey(truck.Id.Value)) {
                return false;
            }
            if (s_hqs.Count == 0) {
                return false;
            }

            // Only the first cargo product and its quantity are delivered.
            ProductQuantity head = truck.Cargo.FirstOrPhantom;
            ProductProto product = head.Product;
            if (product == null || product.IsPhantom) {
                return false;
            }

            // Pick receiving HQ: one with a free parking slot, nearest by 2D distance.
            HQSlotData pick = null;
            float best = float.MaxValue;
            Tile2f tp = truck.Position2f;
            float tx = tp.X.ToFloat();
            float ty = tp.Y.ToFloat();
            ulong truckZone = truck.ZoneMask;
            foreach (var kv in s_hqs) {
                HQSlotData data = kv.Value;
                if (data == null) {
                    continue;
                }
                bool hasFreeSlot = false;
                for (int s = 0; s < data.Slots.Length; s++) {
                    if (data.Slots[s] == 0) {
                        hasFreeSlot = true;
                        break;
                    }
                }
                if (!hasFreeSlot) {
                    continue;
                }
                if (GetZonePriority(data.EntityId)) {
                    ulong hqZone = GetHqZoneMask(data.EntityId);
                    if (hqZone != LogisticsZone.DEFAULT_ZONE_MASK && (hqZone & truckZone) == 0UL) {
                        continue;
                    }
                }

                float dx = data.AnchorPosition.X.ToFloat() - tx;
                float dy = data.AnchorPosition.Y.ToFloat() - ty;
                float dSq = dx * dx + dy * dy;
                if (dSq < best) {
                    best = dSq;
                    pick = data;
                }
            }
            if (pick == null) {
                return false;
            }

            // Find / create the destination HQ buffer for the product.
            ParkingHQCargoSinkBuffer buffer = GetOrCreateSinkBuffer(pick.EntityId, product);
            if (buffer == null) {
                return false;
            }
            var opt = s_entitiesManager.GetEntity(new Mafi.Core.EntityId(pick.EntityId));
            if (!opt.HasValue) {
                return false;
            }
            var hqStatic = opt.Value as IStaticEntity;
            if (hqStatic == null) {
                return false;
            }
            var bufOpt = s_vbReg.TryGetInputBuffer(hqStatic, product);
            if (!bufOpt.HasValue || bufOpt.Value.Buffer != buffer) {
                return false;
            }
            RegisteredInputBuffer registered = bufOpt.Value;

            // Build the delivery job and enqueue it on the truck.
            ProductQuantity cargoTarget = new ProductQuantity(product, head.Quantity);
            try {
                // A truck without a true job may still hold other jobs; those are cancelled before
                // the delivery is enqueued.
                if (truck.HasJobs) {
                    try {
                        truck.CancelAllJobsAndResetState();
                    } catch (Exception) {
                        return false;
                    }
                }
                s_deliveryJobFactory.EnqueueJob(truck, cargoTarget, registered, null);
                // Clears the truck's cannot-deliver state once the job is enqueued.
                truck.DeactivateCannotDeliver();
                return true;
            } catch (Exception) {
                return false;
            }
        } catch (Exception) {
            return false;
        }
    }

    /// <summary>True while the HQ's reservations stay under its max and the truck's per-type max.</summary>
    private static bool HasRoomForRecall(HQSlotData data, Truck truck) {
        // Total reservations must be below the effective cap, and the group's reservations,
        // inbound included, below its scaled per-type max. With cap 25 and a raw type max of 5 the
        // scaled max is 3, so recalls of that group stop once 3 are reserved.
        string g = GroupOf(truck.Prototype.Id.Value);
        return CountTotalParked(data) < GetEffectiveParkingCap(data)
            && CountParkedOfGroup(data, g, withInbound: true) < ScaledPerTypeMax(data, GetTypeMax(data.EntityId, g));
    }

    /// <summary>
    /// An entity with the parking HQ prototype unregisters that HQ. Any other entity's id is looked
    /// up in s_parked, and pending teleport checks for that id are dropped either way.
    /// </summary>
    private static void OnAnyEntityRemoved(IEntity entity) {
        try {
            if (entity == null || entity.Prototype == null) {
                return;
            }
            if (entity.Prototype.Id.Value == ParkingHouseData.ParkingHQId.Value) {
                UnregisterHQ(entity.Id.Value);
                return;
            }
            int vid = entity.Id.Value;
            CancelPendingTeleportForVehicle(vid);
            if (s_parked.TryGetValue(vid, out var state)) {
                if (s_hqs.TryGetValue(state.HQEntityId, out var data)) {
                    // A removed vehicle frees its slot without any door hold. One still inbound
                    // gives back its inbound count.
                    data.Slots[state.SlotIndex] = 0;
                    if (!state.IsParked) {
                        data.InboundCount = Math.Max(0, data.InboundCount - 1);
                    }
                }
                ParkingHQFreezePatch.LockedTrucks.Remove(vid);
                s_parked.Remove(vid);
            }
        } catch (Exception) {
        }
    }

    /// <summary>
    /// Sends a loaded, stranded truck to the nearest unpaused HQ with a free slot.
    /// </summary>
    public static bool ForceRecallTruck(Truck truck) {
        // Returns true without doing anything when the truck is already tracked. Otherwise picks
        // the nearest unpaused HQ with a free slot and room per HasRoomForRecall, prepares the
        // truck and issues GoTo before recording the reservation, so a failed GoTo leaves nothing
        // reserved. Zone priority is not checked on this path.
        try {
            if (truck == null || s_entitiesManager == null) {
                return false;
            }
            if (IsTruckAssignedToOwner(truck)) {
                return false;
            }
            if (!IsEligibleForLoadedRecall(truck)) {
                return false;
            }
            if (s_parked.ContainsKey(truck.Id.Value)) {
                return true;
            }
            HQSlotData pick = null;
            int pickSlot = -1;
            float best = float.MaxValue;
            Tile2f tp = truck.Position2f;
            float tx = tp.X.ToFloat();
            float ty = tp.Y.ToFloat();
            foreach (var kv in s_hqs) {
                HQSlotData data = kv.Value;
                if (data == null || IsPaused(data.EntityId)) {
                    continue;
                }
                int free = -1;
                for (int s = 0; s < data.Slots.Length; s++) {
                    if (data.Slots[s] == 0) {
                        free = s;
                        break;
                    }
                }
                if (free < 0 || !HasRoomForRecall(data, truck)) {
                    continue;
                }
                float dx = data.AnchorPosition.X.ToFloat() - tx;
                float dy = data.AnchorPosition.Y.ToFloat() - ty;
                float dSq = dx * dx + dy * dy;
                if (dSq < best) {
                    best = dSq;
                    pick = data;
                    pickSlot = free;
                }
            }
            if (pick == null) {
                return false;
            }
            PrepareTruckForHqTransit(truck);
            try {
                truck.GoTo(pick.DriveTile, s_goalsFactory, s_navJobFactory);
            } catch (Exception) {
                return false;
            }
            pick.Slots[pickSlot] = truck.Id.Value;
            s_parked[truck.Id.Value] = new ParkedState {
                HQEntityId = pick.EntityId,
                SlotIndex = pickSlot,
                IsParked = false,
                TicksSinceEnter = 0
            };
            ParkingHQFreezePatch.LockedTrucks.Add(truck.Id.Value);
            pick.InboundCount++;
            s_recentlyExited.Remove(truck.Id.Value);
            return true;
        } catch (Exception) {
            return false;
        }
    }
}
}
