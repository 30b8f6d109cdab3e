using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Core;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities;
using Mafi.Core.Factory.ElectricPower;
using UnityEngine;

namespace GameplayPP;

/// <summary>
/// Wires Parking HQ + Excavator Parking + Heliport service percentage into the game's power and worker systems.
///
/// Power: patches Storage.PowerRequired and VehicleDepotBase.PowerRequired (Harmony).
/// Workers: tracks total demand, withholds/returns delta on change.
/// </summary>
public static class ServiceGaragePatch
{
    /// <summary>
    /// This is the divisor for Storage power scaling. A garage at this pct draws its full base
    /// power.
    /// </summary>
    private static int s_serviceMaxPct = 30;

    // ── State ────────────────────────────────────────────────────────────
    private static readonly Dictionary<int, string> s_garageProto
        = new Dictionary<int, string>();

    // ── Memory cache for resolved consumers ──────────────────────────────
    private static readonly Dictionary<int, IElectricityConsumer> s_consumerCache
        = new Dictionary<int, IElectricityConsumer>();

    /// <summary>
    /// This scratch list is reused by every pump. It snapshots ids before calling into game code,
    /// which may change s_garageProto.
    /// </summary>
    private static readonly List<int> s_pumpScratch = new List<int>();

    // Shared Harmony instance — stored persistently so the PowerRequired patches
    // survive scene transitions. Created lazily on first Apply() call.
    private static HarmonyLib.Harmony s_persistentHarmony;
    private static bool s_patched;
    /// <summary>
    /// Patches are owned by this fixed-id instance, not the Harmony instance passed to Apply.
    /// </summary>
    private const string PERSISTENT_ID = "com.gameplay-plus-plus.service-garage";

    /// <summary>Sets the maximum service pct (default 30). Call before any pct lookups.</summary>
    public static void SetMaxPct(int maxPct)
    {
        // The value is clamped to at least 1, so the division in StoragePowerPostfix never divides
        // by zero.
        s_serviceMaxPct = Math.Max(1, maxPct);
    }

    /// <summary>Apply Harmony patches once. Survives scene loads.</summary>
    public static void Apply(HarmonyLib.Harmony harmony)
    {
        try
        {
            // s_patched is set only after both patch attempts. An exception before that point
            // leaves it false, so a later Apply tries again.
            if (s_patched) return;

            if (s_persistentHarmony == null)
                s_persistentHarmony = new HarmonyLib.Harmony(PERSISTENT_ID);

            var powerTarget = typeof(Storage)
                .GetProperty("PowerRequired", BindingFlags.Public | BindingFlags.Instance)
                ?.GetGetMethod();
            // If the getter is missing, the patch is skipped and Storage power stays vanilla.
            if (powerTarget != null)
            {
                s_persistentHarmony.Patch(powerTarget,
                    postfix: new HarmonyMethod(typeof(ServiceGaragePatch), nameof(StoragePowerPostfix)));
            }

            // VehicleDepotBase.PowerRequired postfix — adds the service kW of a registered
            // Heliport garage to its vehicle depot's power requirement.
            var depotPowerTarget = typeof(VehicleDepotBase)
                .GetProperty("PowerRequired", BindingFlags.Public | BindingFlags.Instance)
                ?.GetGetMethod();
            if (depotPowerTarget != null)
            {
                s_persistentHarmony.Patch(depotPowerTarget,
                    postfix: new HarmonyMethod(typeof(ServiceGaragePatch), nameof(DepotPowerPostfix)));
            }

            s_patched = true;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Register the entities manager so we can look up garage entities by id.
    /// </summary>
    public static void SetEntitiesManager(IEntitiesManager entitiesManager)
    {
        s_entitiesManager = entitiesManager;
    }

    /// <summary>
    /// Register the game's WorkersManager for worker withholding hooks.
    /// </summary>
    public static void SetWorkersManager(object workersManager)
    {
        try
        {
            s_workersManager = workersManager;
            // Passing null disables reconciliation, because ReconcileWorkers returns when the
            // manager is null.
            if (workersManager == null) return;
            var t = workersManager.GetType();
            s_withholdWorkers = t.GetMethod("WithholdWorkers", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(int) }, null);
            s_returnWithheldWorkers = t.GetMethod("ReturnWithheldWorkers", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(int) }, null);
            s_numberWithheld = t.GetProperty("NumberOfWorkersWithheld", BindingFlags.Public | BindingFlags.Instance);
            // The settlements manager comes from a private field. Without it there is no
            // population cap on withholding.
            var settlementsField = t.GetField("m_settlementsManager", BindingFlags.NonPublic | BindingFlags.Instance);
            s_settlementsManager = settlementsField?.GetValue(workersManager);
            if (s_settlementsManager != null)
                s_getTotalPop = s_settlementsManager.GetType().GetMethod("GetTotalPopulationWithoutHomeless", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
        }
        catch (Exception)
        {
        }
    }

    private static IEntitiesManager s_entitiesManager;
    private static object s_workersManager;
    private static MethodInfo s_withholdWorkers;
    private static MethodInfo s_returnWithheldWorkers;
    private static PropertyInfo s_numberWithheld;
    private static object s_settlementsManager;
    private static MethodInfo s_getTotalPop;

    // Cached field info for Storage's private IElectricityConsumer field (m_electricityConsumer).
    // Resolved lazily on first miss; Parking HQ and Excavator Parking garages are Storage entities.
    private static FieldInfo s_storageConsumerField;
    private static bool s_storageConsumerFieldResolved;

    // Cached field info for VehicleDepotBase's private consumer field, used for Heliport garages.
    private static FieldInfo s_depotConsumerField;
    private static bool s_depotConsumerFieldResolved;

    // ── Dynamic worker management ──────────────────────────────────────
    // Workers are allocated per garage based on its CURRENT service percentage.
    // When the player drags a service slider, OnServicePctChanged() reconciles
    // the delta against WorkersManager via WithholdWorkers / ReturnWithheldWorkers.
    private static int s_lastWorkerDemand = 0;

    /// <summary>Registers a garage entity under the given proto id.</summary>
    public static void RegisterGarage(int entityId, string protoId)
    {
        // Registering the same entity again replaces its proto id.
        s_garageProto[entityId] = protoId;
    }

    /// <summary>Removes a garage entity from the registry and its cached consumer.</summary>
    public static void UnregisterGarage(int entityId)
    {
        s_garageProto.Remove(entityId);
        // The cached consumer is dropped along with the entry, so a reused entity id never gets a
        // stale consumer.
        s_consumerCache.Remove(entityId);
    }

    /// <summary>
    /// Removes every Parking HQ garage from the registry.
    ///
    /// Also reconciles workers after clearing: otherwise s_garageProto keeps its entries
    /// and the next ReconcileWorkers() would keep workers withheld for garages that are gone.
    /// </summary>
    public static void ClearAll()
    {
        // Snapshot keys before mutating the dictionary
        var keys = new List<int>(s_garageProto.Keys);
        // Keys are copied first because a Dictionary cannot be modified while it is being
        // enumerated.
        foreach (var key in keys)
        {
            if (s_garageProto.TryGetValue(key, out var proto) && proto == ParkingHouseData.ParkingHQId.Value)
            {
                s_garageProto.Remove(key);
                s_consumerCache.Remove(key);
            }
        }
        ReconcileWorkers();
    }

    /// <summary>Removes every Excavator Parking garage. Counterpart of ClearAll for the excavator class.</summary>
    public static void ClearExcavatorGarages()
    {
        var keys = new List<int>(s_garageProto.Keys);
        foreach (var key in keys)
        {
            if (s_garageProto.TryGetValue(key, out var proto) && proto == ExcavatorParkingData.ExcavatorParkingId.Value)
            {
                s_garageProto.Remove(key);
                s_consumerCache.Remove(key);
            }
        }
        ReconcileWorkers();
    }

    /// <summary>Removes every Heliport garage. Counterpart of ClearAll for the heliport class.</summary>
    public static void ClearHeliportGarages()
    {
        var keys = new List<int>(s_garageProto.Keys);
        foreach (var key in keys)
        {
            if (s_garageProto.TryGetValue(key, out var proto) && proto == HeliportHQData.HeliportHQId.Value)
            {
                s_garageProto.Remove(key);
                s_consumerCache.Remove(key);
            }
        }
        ReconcileWorkers();
    }

    /// <summary>Call when any garage's service pct changes — reconcile worker withholding.</summary>
    public static void OnServicePctChanged()
    {
        ReconcileWorkers();
    }

    private static int ComputeTotalWorkerDemand()
    {
        int total = 0;
        // Each manager is queried separately. If one throws, it counts as zero demand and the
        // others are still counted.
        try { total += ParkingHQManager.GetServiceTotalWorkers(); } catch {}
        try { total += ExcavatorParkingManager.GetServiceTotalWorkers(); } catch {}
        try { total += HeliportHQManager.GetServiceTotalWorkers(); } catch {}
        return total;
    }

    private static void ReconcileWorkers()
    {
        try
        {
            if (s_workersManager == null || s_withholdWorkers == null || s_returnWithheldWorkers == null)
                return;
            int needed = ComputeTotalWorkerDemand();
            // If the withheld-count property is missing or throws, this falls back to the demand
            // recorded on the last reconcile.
            int withheld = s_lastWorkerDemand;
            if (s_numberWithheld != null)
            {
                try { withheld = (int)s_numberWithheld.GetValue(s_workersManager); }
                catch { withheld = s_lastWorkerDemand; }
            }
            // A positive diff means more workers are withheld. A negative diff means the surplus
            // is returned. Zero changes nothing.
            int diff = needed - withheld;
            if (diff > 0)
            {
                int cap = int.MaxValue;
                try
                {
                    if (s_getTotalPop != null && s_settlementsManager != null)
                        cap = (int)s_getTotalPop.Invoke(s_settlementsManager, null);
                }
                catch { cap = int.MaxValue; }
                // Withholding is capped by population. Example: population 100, 90 withheld, 20
                // more needed gives 10 withheld.
                int available = cap - withheld;
                int toWithhold = Math.Min(diff, available);
                if (toWithhold > 0)
                    s_withholdWorkers.Invoke(s_workersManager, new object[] { toWithhold });
            }
            else if (diff < 0)
            {
                s_returnWithheldWorkers.Invoke(s_workersManager, new object[] { -diff });
            }

            // The full demand is recorded even when withholding was capped, so the fallback count
            // can exceed what is actually withheld.
            s_lastWorkerDemand = needed;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Postfix on Storage.PowerRequired getter. For Parking HQ and Excavator Parking garages, returns
    /// the value scaled by (service_pct / max pct).
    /// </summary>
    public static void StoragePowerPostfix(object __instance, ref Electricity __result)
    {
        try
        {
            var entity = __instance as IEntity;
            if (entity == null) return;
            int id = entity.Id.Value;

            // Storages that are not registered keep their vanilla power requirement.
            if (!s_garageProto.ContainsKey(id))
                return;

            int pct;
            string proto = s_garageProto[id];
            if (proto == ParkingHouseData.ParkingHQId.Value)
            {
                pct = ParkingHQManager.GetServicePct(id);
            }
            else if (proto == ExcavatorParkingData.ExcavatorParkingId.Value)
            {
                pct = ExcavatorParkingManager.GetServicePct(id);
            }
            else
            {
                return;
            }
            if (s_serviceMaxPct <= 0)
            {
                __result = Electricity.Zero;
                return;
            }
            // The product is computed in long so large power values don't overflow before
            // dividing. Example: base 1000, pct 15, max 30 gives 500. A pct of 0 gives zero, and a
            // pct above max gives more than the base.
            long reduced = (long)__result.Value * pct / s_serviceMaxPct;
            __result = new Electricity((int)reduced);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Postfix on VehicleDepotBase.PowerRequired getter. Reads the entity's proto id from
    /// s_garageProto (registered by RegisterGarage) and, only for
    /// Heliport garages, returns the base value plus HeliportHQManager.GetServiceKw.
    /// All other depot types return the base unchanged.
    /// </summary>
    public static void DepotPowerPostfix(object __instance, ref Electricity __result)
    {
        try
        {
            var entity = __instance as IEntity;
            if (entity == null) return;
            int id = entity.Id.Value;
            // Only registered Heliport depots are changed. Every other depot keeps the value the
            // game computed.
            if (!s_garageProto.TryGetValue(id, out var proto)) return;
            if (proto != HeliportHQData.HeliportHQId.Value) return;

            int kw = HeliportHQManager.GetServiceKw(id);
            // Zero or negative extra power leaves the base value unchanged.
            if (kw <= 0) return;

            __result = __result + Mafi.ElectricityExtensions.Kw(kw);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Tells a Heliport garage's electricity consumer that its power requirement changed. Call
    /// whenever its service pct is set externally (slider drag, save load). Only
    /// OnPowerRequiredChanged is called here, not TryConsume.
    /// </summary>
    public static void NotifyDepotPowerChanged(int entityId)
    {
        try
        {
            if (s_entitiesManager == null) return;
            var entOpt = s_entitiesManager.GetEntity(new EntityId(entityId));
            if (!entOpt.HasValue) return;
            if (!(entOpt.Value is VehicleDepotBase depot)) return;

            // The field lookup is cached once, including a null result. The same cache is shared
            // with PumpHeliportPower.
            if (!s_depotConsumerFieldResolved)
            {
                s_depotConsumerField = typeof(VehicleDepotBase)
                    .GetField("m_electricityConsumer", BindingFlags.NonPublic | BindingFlags.Instance);
                s_depotConsumerFieldResolved = true;
            }
            if (s_depotConsumerField == null) return;
            var consumer = s_depotConsumerField.GetValue(depot) as IElectricityConsumer;
            if (consumer == null) return;

            consumer.OnPowerRequiredChanged();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Drive OnPowerRequiredChanged + TryConsume on every registered garage of one class, so the
    /// consumer's power requirement follows the current service pct without waiting for upstream events.
    /// </summary>
    public static void PumpParkingHQPower() => PumpPowerForProto(ParkingHouseData.ParkingHQId.Value);

    public static void PumpExcavatorParkingPower() => PumpPowerForProto(ExcavatorParkingData.ExcavatorParkingId.Value);

    /// <summary>
    /// Pump for Heliport garages. For each enabled VehicleDepotBase, calls OnPowerRequiredChanged +
    /// TryConsume on its consumer so vehicle-workshop activity restricted by the +kW can recover once
    /// grid power returns.
    /// </summary>
    public static void PumpHeliportPower()
    {
        try
        {
            // Nothing is done until an entities manager has been registered.
            if (s_entitiesManager == null || s_garageProto.Count == 0) return;

            s_pumpScratch.Clear();
            foreach (var kv in s_garageProto)
            {
                if (kv.Value != HeliportHQData.HeliportHQId.Value) continue;
                s_pumpScratch.Add(kv.Key);
            }
            if (s_pumpScratch.Count == 0) return;

            if (!s_depotConsumerFieldResolved)
            {
                s_depotConsumerField = typeof(VehicleDepotBase)
                    .GetField("m_electricityConsumer", BindingFlags.NonPublic | BindingFlags.Instance);
                s_depotConsumerFieldResolved = true;
            }
            if (s_depotConsumerField == null) return;

            foreach (var id in s_pumpScratch)
            {
                try
                {
                    var entOpt = s_entitiesManager.GetEntity(new EntityId(id));
                    if (!entOpt.HasValue) continue;
                    if (!(entOpt.Value is VehicleDepotBase depot)) continue;
                    // Disabled depots are not pumped.
                    if (depot.IsNotEnabled) continue;
                    var consumer = s_depotConsumerField.GetValue(depot) as IElectricityConsumer;
                    if (consumer == null) continue;

                    consumer.OnPowerRequiredChanged();
                    consumer.TryConsume(false);
                }
                catch (Exception)
                {
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Pump for the Storage-derived Parking HQ / Excavator Parking garages. For each garage with a
    /// positive service pct, resolves (or creates) its consumer (at 0 pct, the one it already has)
    /// and calls OnPowerRequiredChanged + TryConsume — analogous to the Heliport pump above.
    /// </summary>
    private static void PumpPowerForProto(string protoId)
    {
        try
        {
            if (s_entitiesManager == null || s_garageProto.Count == 0) return;

            s_pumpScratch.Clear();
            foreach (var kv in s_garageProto)
            {
                if (kv.Value != protoId) continue;
                s_pumpScratch.Add(kv.Key);
            }
            if (s_pumpScratch.Count == 0) return;

            foreach (var id in s_pumpScratch)
            {
                try
                {
                    int pct;
                    if (protoId == ParkingHouseData.ParkingHQId.Value)
                        pct = ParkingHQManager.GetServicePct(id);
                    else if (protoId == ExcavatorParkingData.ExcavatorParkingId.Value)
                        pct = ExcavatorParkingManager.GetServicePct(id);
                    else
                        continue;
                    // Garages at 0 pct get no new consumer, but the one they have is still told
                    // that their demand changed.
                    var consumer = pct > 0 ? ResolveOrCreateConsumer(id) : s_consumerCache.GetValueOrDefault(id);
                    if (consumer == null) continue;

                    consumer.OnPowerRequiredChanged();
                    consumer.TryConsume(false);
                }
                catch (Exception)
                {
                }
            }
        }
        catch (Exception)
        {
        }
    }

    private static IElectricityConsumer ResolveOrCreateConsumer(int entityId)
    {
        // A null cache entry falls through and is resolved again.
        if (s_consumerCache.TryGetValue(entityId, out var cached) && cached != null)
            return cached;

        var entOpt = s_entitiesManager.GetEntity(new EntityId(entityId));
        if (!entOpt.HasValue) return null;
        if (!(entOpt.Value is Storage storage)) return null;

        if (!s_storageConsumerFieldResolved)
        {
            s_storageConsumerField = typeof(Storage).GetField(
                "m_electricityConsumer",
                BindingFlags.NonPublic | BindingFlags.Instance);
            s_storageConsumerFieldResolved = true;
        }
        if (s_storageConsumerField == null) return null;

        var fieldVal = s_storageConsumerField.GetValue(storage);
        // The field holds an Option. An empty Option means the storage has no consumer yet, so one
        // is created below.
        if (fieldVal is Option<IElectricityConsumer> opt && opt.HasValue)
        {
            var resolved = opt.Value;
            s_consumerCache[entityId] = resolved;
            return resolved;
        }

        // Slot still empty. Build a fresh consumer through the entity's
        // own context factory, then swap it into the field.
        var ctx = ((Entity)storage).Context;
        if (ctx == null || ctx.ElectricityConsumerFactory == null) return null;

        var created = ctx.ElectricityConsumerFactory.CreateConsumer(storage);
        if (created == null) return null;

        // The created consumer is written back into the storage, so the storage and later lookups
        // use the same object the pump drives.
        s_storageConsumerField.SetValue(storage, Option<IElectricityConsumer>.Some(created));
        s_consumerCache[entityId] = created;
        return created;
    }
}
