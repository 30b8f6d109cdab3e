/*
 * Implements the game's IMod interface as a sequence of stages. The constructor writes the config
 * spec and copies the config values into static fields of the Truck HQ and Excavator HQ data
 * classes. RegisterPrototypes applies every Harmony patch once per process but registers prototype
 * data on every call. RegisterDependencies adds container registrations and hands ProtosDb to the
 * patches that edit prototypes. Initialize runs for each game session: it resolves services,
 * passes them to static setters, hooks save events, creates HUD and helper GameObjects, and
 * subscribes sim-loop and entity handlers that drive the managers during play. Most steps sit in
 * their own empty catch, so one failing feature leaves the rest running.
 */
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Collections;
using Mafi.Core.Entities;
using Mafi.Core.Game;
using Mafi.Core.GameLoop;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles.Jobs;
using Mafi.Core.PathFinding.Goals;
using Mafi.Core.SaveGame;
using Mafi.Core.Simulation;
using Mafi.Core.Vehicles;
using Mafi.Unity.Camera;
using Mafi.Unity.Entities;
using Mafi.Unity.InputControl;
using Mafi.Unity.Ui;
using Mafi.Unity.UiToolkit;
using Mafi.Core.Population;
using Mafi.Unity;
using Mafi.Unity.Terrain;
using UnityEngine;

namespace GameplayPP
{
    /// <summary>
    /// Gameplay++ mod entry point.
    /// 
    /// Ports:
    /// - Electric Serviced Garage
    /// - Heavy hauler + huge hydraulic excavator vehicle definitions for the
    ///   Truck HQ and Excavator HQ parking garages.
    /// </summary>
    public sealed class GameplayPPMod : IMod, IDisposable
    {
        // ── Static state (survives mod instance recreation) ──
        private static Harmony m_harmony;
        /// <summary>
        /// Static so it outlives a single mod instance: RegisterPrototypes can run more than once,
        /// and this flag limits patching to the first call. Dispose clears it, which lets a later
        /// RegisterPrototypes patch again.
        /// </summary>
        private static bool s_patchesApplied = false;
        /// <summary>
        /// Set in Initialize and read by OnAnyEntityRemoved, which passes it on to
        /// WarehouseData.OnWarehouseRemoved.
        /// </summary>
        private IEntitiesManager m_entitiesManager;
        /// <summary>
        /// Kept in a field because the drag-disable lambda registered with TweaksHudBridge reads it
        /// later, not at registration time.
        /// </summary>
        private ParkingHqHudOverlay m_parkingHqOverlay;

        // ── IMod required properties ──
        public string Name => "Gameplay++";
        /// <summary>
        /// Reported to the game as an integer. MigrateJsonConfig receives the saved version but
        /// does nothing with it.
        /// </summary>
        public int Version => 2;
        /// <summary>
        /// False because this mod registers prototypes and simulation handlers, not only UI.
        /// </summary>
        public bool IsUiOnly => false;
        public Option<IConfig> ModConfig { get; set; }
        public ModManifest Manifest { get; }
        public ModJsonConfig JsonConfig { get; }

        /// <summary>
        /// The four defaults below match the "default" entries in the written config spec. They
        /// stay in effect when reading the config throws.
        /// </summary>
        private int m_serviceMaxPct = 30;
        private int m_servicePowerPerPctKw = 60;
        private int m_serviceWorkersPerStep = 22;
        private int m_recallIdleSeconds = 20;

        /// <summary>
        /// Runs before RegisterPrototypes, so the static garage settings assigned at the end are
        /// already set when prototype data is registered.
        /// </summary>
        public GameplayPPMod(ModManifest manifest)
        {
            // Manifest is read-only, and RootDirectoryPath is used for the config file,
            // translations and the patches that take a mod path.
            Manifest = manifest;

            // Always (re)write the config spec on load so newly-added keys appear in
            // the in-game Mod Settings window.
            string configPath = Path.Combine(manifest.RootDirectoryPath, "config.json");
            // Overwrites config.json on every construction with a spec, not with saved values.
            // Each key gives a default, an integer flag and a min/max range. For example, the
            // service reduction accepts 0 to 90. The "message" entry has min and max both 0 and is
            // not read anywhere in this file. The file is written before ModJsonConfig is
            // constructed, so the spec is on disk by the time the config object exists.
            File.WriteAllText(configPath, "{\n    \"message\": { \"default\": 0, \"is_integer\": true, \"description\": \"Nothing to see here. Go build your island, Captain!\", \"min\": 0, \"max\": 0 },\n    \"service_reduction_max_pct\": { \"default\": 30, \"is_integer\": true, \"description\": \"Max maintenance reduction % the Serviced Garage slider can reach (Truck HQ / Excavator HQ).\", \"min\": 0, \"max\": 90 },\n    \"service_power_per_pct_kw\": { \"default\": 60, \"is_integer\": true, \"description\": \"Electricity (kW) the garage draws per 1% of service reduction.\", \"min\": 0, \"max\": 2000 },\n    \"service_workers_per_step\": { \"default\": 22, \"is_integer\": true, \"description\": \"Mechanics shown per 10% of service reduction (informational).\", \"min\": 0, \"max\": 200 },\n    \"parking_recall_idle_seconds\": { \"default\": 20, \"is_integer\": true, \"description\": \"Seconds a truck must stay continuously idle before Truck HQ recalls it (prevents recalling trucks during the brief idle between vanilla haul/dump cycles).\", \"min\": 0, \"max\": 120 }\n}");

            // Needs the spec file above to exist and takes this mod instance.
            JsonConfig = new ModJsonConfig(this);

            // The reads run in order, so a throw keeps whatever was already read. If the third
            // GetInt throws, the max percent and power keep their config values, while workers and
            // idle seconds keep 22 and 20, and the check for values of zero or below is skipped.
            try
            {
                // The second argument of each GetInt call repeats the field's default.
                m_serviceMaxPct = JsonConfig.GetInt("service_reduction_max_pct", 30);
                m_servicePowerPerPctKw = JsonConfig.GetInt("service_power_per_pct_kw", 60);
                m_serviceWorkersPerStep = JsonConfig.GetInt("service_workers_per_step", 22);
                m_recallIdleSeconds = JsonConfig.GetInt("parking_recall_idle_seconds", 20);

                // A zero or negative maximum falls back to 30, so the slider cap can't be 0 even
                // though the spec allows it. Power and workers are left as read, so 0 is kept for
                // them.
                if (m_serviceMaxPct <= 0)
                    m_serviceMaxPct = 30;
            }
            catch
            {
                /* config defaults work well enough. */
            }

            // Wire the slider config into the Truck HQ and Excavator HQ data.
            ParkingHouseData.ServiceReductionMaxPct = m_serviceMaxPct;
            // Both garage data classes get identical settings. Later changes to the fields don't
            // reach them, because they are copied once here.
            ParkingHouseData.ServicePowerPerPctKw = m_servicePowerPerPctKw;
            ParkingHouseData.ServiceWorkersPerStep = m_serviceWorkersPerStep;
            // Excavator HQ gets the same slider cap, power and worker values as Truck HQ.
            ExcavatorParkingData.ServiceReductionMaxPct = m_serviceMaxPct;
            ExcavatorParkingData.ServicePowerPerPctKw = m_servicePowerPerPctKw;
            ExcavatorParkingData.ServiceWorkersPerStep = m_serviceWorkersPerStep;
        }

        // ── Prototype Registration ──
        // Called during the double-registration validation sequence.
        // Must NOT sort lazy collections.

        public void RegisterPrototypes(ProtoRegistrator registrator)
        {
            // Harmony patches apply ONCE (static Harmony instance).
            // Data registration happens EVERY call — needed for validation.
            if (!s_patchesApplied)
            {
                // Set before any patch is applied. If an Apply call below throws, later calls
                // still skip this whole block and don't retry the remaining patches.
                s_patchesApplied = true;
                // Loads translations first, so ModTranslation.Get in Initialize (the overlay
                // title) has them.
                ModTranslation.Initialize(Manifest.RootDirectoryPath);
                // This ID must match the string passed to UnpatchAll in Dispose, or those patches
                // would stay in place.
                m_harmony = new Harmony("com.gameplay-plus-plus.mod");

                // Must run FIRST.
                VehiclesConnectivityCompatPatch.Apply(m_harmony);

                // Custom entity icons.
                BuildingIconPatch.SetModPath(Manifest.RootDirectoryPath);
                // SetModPath is called before Apply here, and in each other pair that takes the
                // root directory path.
                BuildingIconPatch.Apply(m_harmony);

                // Heavy Hauler 3D model override.
                HeavyHaulerVisualPatch.SetModPath(Manifest.RootDirectoryPath);
                // Only this visual patch and the icon, Truck HQ entity and bridge-port host
                // patches are given the mod path.
                HeavyHaulerVisualPatch.Apply(m_harmony);

                // Huge Excavator 3D model override.
                HugeExcavatorVisualPatch.Apply(m_harmony);

                // Terex transport truck 3D model override.
                TerexTruckVisualPatch.Apply(m_harmony);
                // Heavy Tanker 3D model override.
                HeavyTankerVisualPatch.Apply(m_harmony);

                // Bridge-belt access + flip support.
                BridgeAccessPatch.Apply(m_harmony);

                // Steam Heater.
                SteamHeaterData.ApplyPatches(m_harmony);
                // Warehouse — storage for mining trucks with a programmable dump filter.
                WarehouseVisualPatch.Apply(m_harmony);
                // The three warehouse visual patches (standard, fluid, loose) are applied together
                // before WarehouseData's own patches.
                WarehouseFluidVisualPatch.Apply(m_harmony);
                WarehouseLooseVisualPatch.Apply(m_harmony);
                // Warehouse data patches follow their visual patches.
                WarehouseData.ApplyPatches(m_harmony);

                // Pipe Sorter / Fluid Routing — smart pipe-based product routing.
                PipeSorterData.ApplyPatches(m_harmony);

                // Pipe Balancer — dispatches fluids per a configurable ratio (e.g. 3:1).
                PipeBalancerData.ApplyPatches(m_harmony);
                // The balancer's inspector patch is applied right after its data patches.
                PipeBalancerInspectorPatch.ApplyPatches(m_harmony);
 
                // Gas/Liquid Sorter.
                GasLiquidSorterData.ApplyPatches(m_harmony);
 
                // Mixed Fluid Pipe — carries two fluid types through one pipe.
                MixedFluidPipeBlueprintPatch.Apply(m_harmony);
                // MixedPipePushPatch keeps a proto cache that Initialize resets each session.
                MixedPipePushPatch.Apply(m_harmony);

                // Molten Storage T2.
                MoltenStorageT2Data.Apply(m_harmony);
                // Molten storage data is patched before its visuals. Its products are patched
                // later, in RegisterDependencies, once ProtosDb is available.
                MoltenStorageVisualPatch.Apply(m_harmony);

                // Serviced Garage — electric maintenance reduction slider for trucks AND heavy excavators.
                ServiceGaragePatch.SetMaxPct(m_serviceMaxPct);
                // The cap is set before Apply. Initialize sets it again with the same value and
                // adds the entities manager and an optional workers manager.
                ServiceGaragePatch.Apply(m_harmony);

                // Truck HQ — heavy hauler parking garage (entity + toggle patch).
                ParkingHQEntityPatch.SetModPath(Manifest.RootDirectoryPath);
                // The Truck HQ patches below run in this order: entity, freeze, queue entry,
                // inspector redirect, then the Excavator HQ entity patch.
                ParkingHQEntityPatch.Apply(m_harmony);
                ParkingHQFreezePatch.Apply(m_harmony);
                ParkingQueueEntryPatch.Apply(m_harmony);
                ParkingInspectorRedirect.Apply(m_harmony);
                // The Excavator HQ entity patch is grouped with the Truck HQ patches; its visual
                // patch only receives ProtosDb later.
                ExcavatorParkingEntityPatch.Apply(m_harmony);

                // Bridge Inspector — shows belt direction and lets player reverse it.
                BridgeInspectorPatch.Apply(m_harmony);

                // Mine Tower speed panel — collapsed by default for all towers/drills.
                MineTowerPanelCollapsePatch.Apply(m_harmony);

                // Bridge Port Hosting — listed hosts can carry a second bridge port.
                BridgePortHostData.ApplyPatches(m_harmony);
                // Path first, then Apply, then the highlighter and vehicle-access patches, which
                // Initialize later gives entities and buffer services.
                BridgePortHostVisualPatch.SetModPath(Manifest.RootDirectoryPath);
                BridgePortHostVisualPatch.Apply(m_harmony);
                BridgeHubHighlighter.ApplyPatches(m_harmony);
                // BridgeHubVehicleAccess is patched here, initialized in Initialize and updated in
                // each sim Update.
                BridgeHubVehicleAccess.ApplyPatches(m_harmony);

                // Heliport HQ — drone depot (entity + toggle-modifier).
                HeliportHQPatches.Apply(m_harmony);

                // Config persistence.
                ModJsonConfigSavePatch.Apply(m_harmony);

                // Block mod internal proto IDs from orders UI.
                SupportedTrucksWrapPatch.Apply();

                // Buffer storage slider compat (for Improvedbufferstoragewithslider mod).
                BufferSliderCompatPatch.Apply(m_harmony);
            }

            // Runs on every call, outside the guard, because the existing comments say
            // registration must repeat for validation. The list order is kept as written: the
            // fluid and loose warehouse data register before WarehouseData.
            registrator.RegisterData<HeavyHaulerData>();
            registrator.RegisterData<HugeExcavatorData>();
            registrator.RegisterData<TerexTruckData>();
            registrator.RegisterData<HeavyTankerData>();
            registrator.RegisterData<BridgeBeltData>();
            registrator.RegisterData<BridgePortHostData>();
            registrator.RegisterData<DistrictHeatingData>();
            registrator.RegisterData<SteamHeaterData>();
            registrator.RegisterData<MoltenLiftData>();
            // These two classes received the service slider settings in the constructor before
            // being registered here.
            registrator.RegisterData<ParkingHouseData>();
            registrator.RegisterData<ExcavatorParkingData>();
            registrator.RegisterData<HeliportHQData>();
            registrator.RegisterData<WarehouseFluidData>();
            registrator.RegisterData<WarehouseLooseData>();
            registrator.RegisterData<WarehouseData>();
            registrator.RegisterData<PipeSorterData>();
            registrator.RegisterData<MixedFluidPipeData>();
            registrator.RegisterData<PipeBalancerData>();
            registrator.RegisterData<GasLiquidSorterData>();
            // MoltenStorageT2Data is both patched above and registered here; its products are
            // patched in RegisterDependencies.
            registrator.RegisterData<MoltenStorageT2Data>();
        }

        // ── Dependency Registration ──
        // Called ONCE after all mods loaded.

        public void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded)
        {
            // The two HQ managers are registered as concrete types. Initialize drives them through
            // static Initialize calls and doesn't resolve them.
            depBuilder.RegisterDependency<ParkingHQManager>().AsSelf();
            depBuilder.RegisterDependency<ExcavatorParkingManager>().AsSelf();
            // Registered as itself so Initialize can resolve the same instance and attach the
            // ticker and save hooks to it.
            depBuilder.RegisterDependency<BridgeTransportManager>().AsSelf();
            // Exposed through its interfaces rather than its own type.
            depBuilder.RegisterDependency<BridgePortHostPlacementValidator>().AsAllInterfaces(false);

            // These patches keep ProtosDb statically for use after registration ends.
            WarehouseVisualPatch.SetProtosDb(protosDb);
            WarehouseFluidVisualPatch.SetProtosDb(protosDb);
            WarehouseLooseVisualPatch.SetProtosDb(protosDb);
            MoltenStorageVisualPatch.SetProtosDb(protosDb);
            // The Excavator HQ visual patch only gets ProtosDb; no Harmony Apply call for it
            // appears in RegisterPrototypes.
            ExcavatorParkingVisualPatch.SetProtosDb(protosDb);

            // Bridge-belt access + optional vehicle lane join.
            BridgeAccessPatch.PatchVehicleLaneMasks(protosDb);
            // Lane masks are always patched, but lanes are shifted toward the center only when
            // BridgeVehicleScaler reports center driving enabled.
            if (BridgeVehicleScaler.IsCenterDrivingEnabled())
            {
                // The 0.9 offset is a float converted to the game's Fix32 type before it is
                // passed.
                BridgeAccessPatch.ShiftBridgeLanesToCenter(protosDb, 0.9f.ToFix32());
            }


            // Ship synthetic fuel, molten storage products and molten transport.
            ShipSyntheticFuelPatch.PatchShipFuels(protosDb);
            // The product edits run after the ship fuel patch and before the molten transport
            // patch.
            MoltenStorageT2Data.PatchProducts(protosDb);
            MoltenTransportPatch.Patch(protosDb);
        }

        // ── EarlyInit ──
        // Called after dependencies are resolved, before game saves.

        public void EarlyInit(DependencyResolver resolver) { }

        // ── MigrateJsonConfig ──
        // No migration is needed.

        public void MigrateJsonConfig(VersionSlim savedVersion, Dict<string, object> savedValues) { }

        // ── Dispose ──
        // Cleanup when mod is unloaded.

        public void Dispose()
        {
            // The null-conditional covers the case where RegisterPrototypes never ran. UnpatchAll
            // with this ID removes only patches made under it.
            m_harmony?.UnpatchAll("com.gameplay-plus-plus.mod");
            m_harmony = null;
            // Clearing the flag means the next RegisterPrototypes call creates a new Harmony
            // instance and applies every patch again.
            s_patchesApplied = false;
        }

        // ── Initialize ──
        // Called after game registry is instantiated, before save/load.

        public void Initialize(DependencyResolver resolver, bool gameWasLoaded)
        {
            // These three resets run first in each session, before any service is resolved.
            KeybindReader.Refresh();
            ShipyardResolver.Reset();
            MixedPipePushPatch.ResetProtoCache();

            // Inject IProductsManager so WarehouseData can decode cargo IDs.
            try
            {
                // Both setters share one Resolve. If it throws, neither is called and
                // the failure is swallowed.
                IProductsManager pm = resolver.Resolve<IProductsManager>();
                // One IProductsManager instance goes to both WarehouseData and BridgePortHostData.
                WarehouseData.SetProductsManager(pm);
                BridgePortHostData.SetProductsManager(pm);
                if (gameWasLoaded)
                {
                    // The reconcile component is created only when a save was loaded, and it
                    // receives its managers as properties after AddComponent. Unlike the HUD guard
                    // and ticker, no earlier object with this name is destroyed first.
                    WarehouseReconcileDeferred reconcile = new GameObject("WarehouseReconcileDeferred").AddComponent<WarehouseReconcileDeferred>();
                    reconcile.ProductsManager = pm;
                    reconcile.EntitiesManager = resolver.Resolve<IEntitiesManager>();
                }
            }
            catch { }

            // Inject LooseProductMaterialManager for Steam Heater visuals.
            try
            {
                SteamHeaterData.SetMaterialManager(resolver.Resolve<LooseProductMaterialManager>());
            }
            catch { }

            // Wire save name for warehouse persistence + auto-save on save + swap.
            try
            {
                // If any Resolve or setter in this block throws, the save hooks that follow it are
                // not attached.
                ISaveManager sm = resolver.Resolve<ISaveManager>();
                ProtosDb db = resolver.Resolve<ProtosDb>();
                WarehouseData.SetSaveName(sm.GameName, db);
                WarehouseData.SetVehicleBuffersRegistry(resolver.Resolve<IVehicleBuffersRegistry>());
                WarehouseData.SetEntitiesManager(resolver.Resolve<IEntitiesManager>());
                // Multicast handlers run in subscription order: warehouse data is saved, then
                // removed from the global pool and from trucks.
                sm.OnSaveStart += WarehouseData.SaveNow;
                sm.OnSaveStart += WarehouseData.UnregisterAllFromGlobalPool;
                sm.OnSaveStart += WarehouseData.UnregisterAllFromTrucks;
                // OnSaveDone exists only on the concrete SaveManager, so re-registration is wired
                // only when the resolved ISaveManager is that type.
                if (sm is SaveManager saveManager)
                {
                    saveManager.OnSaveDone += _ => WarehouseData.ReregisterAllWithGlobalPool();
                    saveManager.OnSaveDone += _ => WarehouseData.ReregisterAllWithTrucks();
                }
                // Same save-name and SaveNow pattern as the warehouse block, reusing the same save
                // manager and ProtosDb.
                BridgePortHostData.SetSaveName(sm.GameName, db);
                sm.OnSaveStart += BridgePortHostData.SaveNow;
            }
            catch { }

            // Initialize parking HQ manager (Truck HQ + Excavator HQ + Heliport HQ).
            try
            {
                // All resolves happen up front, so a failure in any of them skips the whole
                // manager setup. CargoDeliveryJob.Factory alone is optional and stays null when it
                // can't be resolved.
                IEntitiesManager em = resolver.Resolve<IEntitiesManager>();
                IVehiclesManager vm = resolver.Resolve<IVehiclesManager>();
                VehicleGoalsFactory vgf = resolver.Resolve<VehicleGoalsFactory>();
                NavigateToJob.Factory ntj = resolver.Resolve<NavigateToJob.Factory>();
                ProtosDb pdb = resolver.Resolve<ProtosDb>();
                ISaveManager smgr = resolver.Resolve<ISaveManager>();
                IVehicleBuffersRegistry vbr = resolver.Resolve<IVehicleBuffersRegistry>();
                VehicleQueueJobFactory queueJobFactory = resolver.Resolve<VehicleQueueJobFactory>();
                CargoDeliveryJob.Factory cargoDeliveryFactory = null;
                try { cargoDeliveryFactory = resolver.Resolve<CargoDeliveryJob.Factory>(); } catch { }
                // Repeats the cap set in RegisterPrototypes and adds the entities manager.
                ServiceGaragePatch.SetMaxPct(m_serviceMaxPct);
                ServiceGaragePatch.SetEntitiesManager(em);

                // WorkersManager is optional.
                try
                {
                    // WorkersManager is looked up by full name in the assembly that defines
                    // IEntitiesManager. If the type is missing or unresolved, the workers manager
                    // is simply not set.
                    Type workersManagerType = typeof(IEntitiesManager).Assembly.GetType("Mafi.Core.Population.WorkersManager");
                    if (workersManagerType != null)
                    {
                        Option<object> wm = resolver.TryResolve(workersManagerType);
                        if (wm.HasValue) ServiceGaragePatch.SetWorkersManager(wm.Value);
                    }
                }
                catch { }

                // Only the Truck HQ manager gets the recall idle seconds and the cargo delivery
                // factory. The Excavator HQ and Heliport HQ calls take fewer arguments.
                ParkingHQManager.Initialize(em, vm, vgf, ntj, pdb, vbr, queueJobFactory, m_serviceMaxPct, m_servicePowerPerPctKw, m_serviceWorkersPerStep, m_recallIdleSeconds, cargoDeliveryFactory);
                ParkingHQManager.SetSaveName(smgr.GameName, pdb);
                smgr.OnSaveStart += ParkingHQManager.SaveNow;
                ExcavatorParkingManager.Initialize(em, vm, vgf, ntj, pdb, vbr, queueJobFactory, m_serviceMaxPct, m_servicePowerPerPctKw, m_serviceWorkersPerStep);
                ExcavatorParkingManager.SetSaveName(smgr.GameName, pdb);
                smgr.OnSaveStart += ExcavatorParkingManager.SaveNow;
                HeliportHQManager.Initialize(em, vbr, pdb, m_serviceMaxPct, m_servicePowerPerPctKw, m_serviceWorkersPerStep);
                // Unlike the other two managers, the heliport's SetSaveName takes no ProtosDb.
                HeliportHQManager.SetSaveName(smgr.GameName);
                smgr.OnSaveStart += HeliportHQManager.SaveNow;
                // These unregister handlers are added after all three SaveNow handlers, so every
                // manager's state is saved before any manager unregisters.
                smgr.OnSaveStart += ParkingHQManager.UnregisterAllFromVehicleRegistry;
                smgr.OnSaveStart += ExcavatorParkingManager.UnregisterAllFromVehicleRegistry;
                smgr.OnSaveStart += HeliportHQManager.UnregisterAllFromVehicleRegistry;
                // As with the warehouses, re-registration after a save is wired only when the save
                // manager is a concrete SaveManager.
                if (smgr is SaveManager saveManager)
                {
                    saveManager.OnSaveDone += _ => ParkingHQManager.ReregisterAllWithVehicleRegistry();
                    saveManager.OnSaveDone += _ => ExcavatorParkingManager.ReregisterAllWithVehicleRegistry();
                    saveManager.OnSaveDone += _ => HeliportHQManager.ReregisterAllWithVehicleRegistry();
                }
            }
            catch { }

            // Wire resolver for TruckParkingCompat.
            try
            {
                // Receives the whole resolver rather than individual services.
                TruckParkingCompat.SetDependencyResolver(resolver);
            }
            catch { }

            // Subscribe parking manager to the sim loop (do this every game session so HQ parking keeps working).
            try
            {
                // The events are kept in fields so OnParkingSimTerminate can unsubscribe later.
                m_simLoopEvents = resolver.Resolve<ISimLoopEvents>();
                m_gameLoopEvents = resolver.Resolve<IGameLoopEvents>();
                // If the previous session never reached Terminate, its handlers are removed first
                // so Update doesn't run twice per step. Each removal has its own catch.
                if (m_parkingSimSubscribed)
                {
                    try { m_simLoopEvents.Update.RemoveNonSaveable<GameplayPPMod>(this, OnParkingSimUpdate); } catch { }
                    try { m_simLoopEvents.UpdateEnd.RemoveNonSaveable<GameplayPPMod>(this, OnParkingSimUpdateEnd); } catch { }
                    try { m_gameLoopEvents.Terminate.RemoveNonSaveable<GameplayPPMod>(this, OnParkingSimTerminate); } catch { }
                }
                // Both throttles count from the moment of subscription, not from a step stored in
                // an earlier session.
                m_lastTickStep = m_simLoopEvents.CurrentStep;
                m_lastReconcileStep = m_simLoopEvents.CurrentStep;
                // Added as non-saveable handlers, so they are never stored in the save, which is
                // why they are added again in every session.
                m_simLoopEvents.Update.AddNonSaveable<GameplayPPMod>(this, OnParkingSimUpdate);
                m_simLoopEvents.UpdateEnd.AddNonSaveable<GameplayPPMod>(this, OnParkingSimUpdateEnd);
                m_gameLoopEvents.Terminate.AddNonSaveable<GameplayPPMod>(this, OnParkingSimTerminate);
                // Cleared in OnParkingSimTerminate, so the removal branch above runs only when
                // Terminate was skipped.
                m_parkingSimSubscribed = true;
            }
            catch { }

            // Subscribe entity-removed handler to auto-deregister / unlock when any
            // warehouse is demolished. Subscribed once per session.
            try
            {
                // Stored for OnAnyEntityRemoved. Both entity handlers are added as non-saveable,
                // like the sim-loop ones.
                m_entitiesManager = resolver.Resolve<IEntitiesManager>();
                m_entitiesManager.EntityRemoved.AddNonSaveable<GameplayPPMod>(this, OnAnyEntityRemoved);
                m_entitiesManager.EntityAdded.AddNonSaveable<GameplayPPMod>(this, OnAnyEntityAdded);

                // Re-register existing warehouses with trucks.
                WarehouseData.ReregisterAllWithTrucks();
            }
            catch { }

            // Parking HQ context-button overlay. Built once per session.
            try
            {
                // If UiRoot can't be resolved, the whole overlay block is skipped.
                IEntitiesManager em = resolver.Resolve<IEntitiesManager>();
                UiRoot uiRoot = resolver.Resolve<UiRoot>();
                // Remember the UiContext for ParkingInspectorRedirect.
                try { ParkingInspectorRedirect.SetContext(resolver.Resolve<UiContext>()); } catch { }
                // Both values stay null if the camera lookup fails, and the overlay is then built
                // with nulls.
                object cameraController = null;
                System.Reflection.MethodInfo panToMethod = null;
                try
                {
                    // Scans loaded assemblies for the camera type by full name. The first assembly
                    // that defines it ends the search, whether or not resolving it succeeds.
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        var cct = asm.GetType("Mafi.Unity.Camera.CameraController");
                        if (cct == null) continue;
                        Option<object> resolvedCamera = resolver.TryResolve(cct);
                        if (!resolvedCamera.HasValue) break;
                        cameraController = resolvedCamera.Value;
                        // If PanTo has overloads, GetMethod throws AmbiguousMatchException. The
                        // catch then leaves cameraController set and panToMethod null.
                        panToMethod = cct.GetMethod("PanTo", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                        break;
                    }
                }
                catch { }
                m_parkingHqOverlay = new ParkingHqHudOverlay(em, cameraController, panToMethod);
                // Added on the toolbar layer of the UI root.
                uiRoot.AddComponent(m_parkingHqOverlay.Component, UiLayer.TOOLBAR);

                // The key "parkingHqOverlay" is also passed to the visibility guard below. The
                // lambda reads the field each time it is invoked.
                TweaksHudBridge.TryRegister("parkingHqOverlay",
                    ModTranslation.Get("Parking HQ Overlay"),
                    m_parkingHqOverlay.RootElement,
                    () => m_parkingHqOverlay.DisableDrag());

                // Guard that tracks the overlay visibility.
                object gameSpeedController = null;
                // Same lookup pattern as the camera: find the type by name, try to resolve it, and
                // stop at the first assembly that defines it. The controller stays null on
                // failure.
                try
                {
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        var gscType = asm.GetType("Mafi.Unity.InputControl.GameSpeedController");
                        if (gscType == null) continue;
                        Option<object> resolvedSpeed = resolver.TryResolve(gscType);
                        if (!resolvedSpeed.HasValue) break;
                        gameSpeedController = resolvedSpeed.Value;
                        break;
                    }
                }
                catch { }
                // Destroys every leftover guard from an earlier session. DestroyImmediate is
                // needed because Unity's deferred Destroy would leave the object findable, and
                // this loop would never end.
                GameObject guardOld;
                while ((guardOld = GameObject.Find("GP_ParkingHudGuard")) != null)
                {
                    GameObject.DestroyImmediate(guardOld);
                }
                GameObject guardHost = new GameObject("GP_ParkingHudGuard");
                // The guard survives scene loads, so the loop above is what clears the old one.
                UnityEngine.Object.DontDestroyOnLoad(guardHost);
                var guard = guardHost.AddComponent<ParkingHudVisibilityGuard>();
                // Begin receives the overlay, the UI root, the speed controller (possibly null)
                // and the same key used for TweaksHudBridge.
                guard.Begin(m_parkingHqOverlay, uiRoot, gameSpeedController, "parkingHqOverlay");
            }
            catch { /* HUD failure shouldn't break the vehicles/parking patches. */ }

            // Recreate the Terex scaler healer for this session.
            try
            {
                // Same destroy-then-create pattern, but the new healer is not marked
                // DontDestroyOnLoad.
                GameObject healerOld;
                while ((healerOld = GameObject.Find("TerexScalerHealer")) != null) UnityEngine.Object.DestroyImmediate(healerOld);
                GameObject healerHost = new GameObject("TerexScalerHealer");
                healerHost.AddComponent<TerexScalerHealer>();
            }
            catch { }

            // Bridge hub access vehicle count.
            try
            {
                // Initialized with the entities manager and buffers registry. The same class's
                // SimUpdate runs first in each sim Update.
                BridgeHubVehicleAccess.Initialize(
                    resolver.Resolve<IEntitiesManager>(),
                    resolver.Resolve<IVehicleBuffersRegistry>());
            }
            catch { }

            // Bridge-port host visual tinting patch.
            try
            {
                // The highlighter takes the rendering manager, the entities manager and game loop
                // events.
                BridgeHubHighlighter.Initialize(
                    resolver.Resolve<EntitiesRenderingManager>(),
                    resolver.Resolve<IEntitiesManager>(),
                    resolver.Resolve<IGameLoopEvents>());
            }
            catch { }
            // Bridge Transport: initialize rate limits from ProtosDb.
            try
            {
                // Resolves the single instance registered in RegisterDependencies. The inspector
                // patch gets it before rate limits are set.
                BridgeTransportManager btm = resolver.Resolve<BridgeTransportManager>();
                BridgeInspectorPatch.SetManager(btm);
                btm.InitRateLimits(resolver.Resolve<ProtosDb>());

                // Wire save name + auto-save on save.
                ISaveManager smgr = resolver.Resolve<ISaveManager>();
                // The save name and SaveNow hook follow the warehouse and HQ pattern, and entity
                // tracking starts before the ticker exists.
                btm.SetSaveName(smgr.GameName, resolver.Resolve<ProtosDb>());
                smgr.OnSaveStart += btm.SaveNow;
                btm.StartEntityTracking();
                GameObject btmOld;
                while ((btmOld = GameObject.Find("BridgeTransportTicker")) != null)
                {
                    UnityEngine.Object.DestroyImmediate(btmOld);
                }
                GameObject btmGo = new GameObject("BridgeTransportTicker");
                // The ticker is created after earlier ones are destroyed, so only one ticker per
                // session holds the manager.
                btmGo.AddComponent<BridgeTransportTicker>().Manager = btm;
            }
            catch { }
        }

        // ── Parking HQ sim-step hooks ──

        private ISimLoopEvents m_simLoopEvents;
        /// <summary>
        /// Kept separately because Terminate comes from game loop events, not sim loop events.
        /// </summary>
        private IGameLoopEvents m_gameLoopEvents;
        private bool m_parkingSimSubscribed;
        /// <summary>
        /// The two step markers below are the last steps at which the one-second and two-second
        /// work ran.
        /// </summary>
        private Mafi.SimStep m_lastTickStep;
        private Mafi.SimStep m_lastReconcileStep;

        /// <summary>
        /// Runs on every sim step. Each call has its own catch so one manager's failure doesn't
        /// skip the others. The order is bridge access, then the approach updates, then power for
        /// all three HQs, then the throttled work.
        /// </summary>
        private void OnParkingSimUpdate()
        {
            try
            {
                BridgeHubVehicleAccess.SimUpdate();
            }
            catch { }

            try
            {
                ParkingHQManager.UpdateApproach();
            }
            catch { }

            try
            {
                ExcavatorParkingManager.UpdateApproach();
            }
            catch { }

            try
            {
                ParkingHQManager.PumpServicePower();
            }
            catch { }

            try
            {
                ExcavatorParkingManager.PumpServicePower();
            }
            catch { }

            try
            {
                HeliportHQManager.PumpServicePower();
            }
            catch { }

            try
            {
                Mafi.SimStep current = m_simLoopEvents.CurrentStep;
                // The elapsed steps are converted to a duration and compared against one second.
                // The marker moves only when the block fires, so work runs about once per
                // simulated second, not once per step.
                if ((current.Value - m_lastTickStep.Value).Ticks() >= 1.Seconds())
                {
                    m_lastTickStep = current;

                    try { HeliportHQManager.Tick(); } catch { }
                    try { ParkingHQManager.Tick(); } catch { }
                    try { ExcavatorParkingManager.Tick(); } catch { }
                    // The HUD snapshot is built after the three Ticks so it reflects this second's
                    // updates.
                    try { ParkingHQManager.BuildHudSnapshot(); } catch { }
                    // Keep warehouse extra capacities in sync.
                    try { WarehouseData.SyncExtraCapacities(); } catch { }
                }

                // Has its own marker, so reconciling runs about every two simulated seconds,
                // independent of the one-second block.
                if ((current.Value - m_lastReconcileStep.Value).Ticks() >= 2.Seconds())
                {
                    m_lastReconcileStep = current;

                    try { ParkingHQManager.ReconcilePhysicallyParkedSlots(); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs at the end of each sim step, after Update. The Truck HQ teleport-park queue is
        /// processed before either manager's inside-restore queue.
        /// </summary>
        private void OnParkingSimUpdateEnd()
        {
            try { ParkingHQManager.ProcessPendingTeleportPark(); } catch { }
            try { ParkingHQManager.ProcessPendingInsideRestore(); } catch { }
            try { ExcavatorParkingManager.ProcessPendingInsideRestore(); } catch { }
        }

        /// <summary>
        /// The three removals are guarded separately, so one failure doesn't leave the other
        /// handlers attached.
        /// </summary>
        private void OnParkingSimTerminate()
        {
            // Unsubscribe from the sim loop when the game session ends so that a fresh
            // session in the same process doesn't double-register (which would run the
            // handlers twice per tick).
            try
            {
                if (m_simLoopEvents != null)
                    m_simLoopEvents.Update.RemoveNonSaveable<GameplayPPMod>(this, OnParkingSimUpdate);
            }
            catch { }
            try
            {
                if (m_simLoopEvents != null)
                    m_simLoopEvents.UpdateEnd.RemoveNonSaveable<GameplayPPMod>(this, OnParkingSimUpdateEnd);
            }
            catch { }
            try
            {
                if (m_gameLoopEvents != null)
                    m_gameLoopEvents.Terminate.RemoveNonSaveable<GameplayPPMod>(this, OnParkingSimTerminate);
            }
            catch { }
            // Cleared unconditionally, so the next Initialize skips its removal branch even if a
            // removal above threw.
            m_parkingSimSubscribed = false;
        }


        // ── EntityRemoved handler (global, per session) ──

        /// <summary>
        /// Fires whenever any entity is removed from the world. We check whether it
        /// was one of our warehouses or bridge-port hosts and, if so, deregister it.
        /// </summary>
        private void OnAnyEntityRemoved(IEntity entity)
        {
            try
            {
                // Entities with no prototype are ignored, since the checks below compare prototype
                // IDs.
                if (entity == null || entity.Prototype == null) return;

                // Matching is by the string value of the prototype ID.
                string id = entity.Prototype.Id.Value;
                // All three warehouse variants go to the same WarehouseData handler, together with
                // the stored entities manager.
                if (id == WarehouseData.WarehouseId.Value ||
                    id == WarehouseFluidData.WarehouseFluidId.Value ||
                    id == WarehouseLooseData.WarehouseLooseId.Value)
                {
                    WarehouseData.OnWarehouseRemoved(entity.Id.Value, m_entitiesManager);
                }
                else if (id == BridgePortHostData.BridgePortHostId.Value)
                {
                    // Only the entity ID is passed here, unlike the warehouse handler.
                    BridgePortHostData.OnHostRemoved(entity.Id.Value);
                }
            }
            catch { }
        }

        private void OnAnyEntityAdded(IEntity entity)
        {
            try
            {
                // Every static entity is passed on, whatever its prototype, unlike the removal
                // handler, which matches prototype IDs first.
                if (entity is Mafi.Core.Entities.Static.IStaticEntity staticEntity)
                {
                    WarehouseData.OnWarehouseAdded(staticEntity);
                }
            }
            catch { }
        }
    }
}
