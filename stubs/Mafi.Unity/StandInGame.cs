// Stand-in for the host game's loop: creates the game's services, loads mods in the game's order and runs steps, frames, builds, saves and the end.
using System;
using System.Collections.Generic;
using Mafi;
using Mafi.Base;
using Mafi.Core;
using Mafi.Core.Buildings.Mine;
using Mafi.Core.Buildings.Settlements;
using Mafi.Core.Buildings.Shipyard;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.ElectricPower;
using Mafi.Core.Factory.Lifts;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Factory.Zippers;
using Mafi.Core.Ports;
using Mafi.Core.Game;
using Mafi.Core.GameLoop;
using Mafi.Core.Mods;
using Mafi.Core.PathFinding.Goals;
using Mafi.Core.Roads;
using Mafi.Core.Population;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.SaveGame;
using Mafi.Core.Simulation;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Excavators;
using Mafi.Core.Vehicles.Jobs;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Unity;
using Mafi.Unity.Camera;
using Mafi.Unity.Entities;
using Mafi.Unity.Entities.Dynamic;
using Mafi.Unity.Entities.Static;
using Mafi.Unity.InputControl;
using Mafi.Unity.Terrain;
using Mafi.Unity.Ui;
using Mafi.Unity.Ui.Inspectors;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.Vehicles;
using UnityEngine;

namespace StandIn
{
    /// <summary>
    /// The game's part of running mods, plainly: one world (entities, vehicles, buffers), its
    /// views and UI, and the loop that steps the simulation and renders frames.
    /// </summary>
    public partial class StandInGame
    {
        private readonly List<IMod> m_mods = new List<IMod>();
        private readonly DependencyResolverBuilder m_builder = new DependencyResolverBuilder();
        private readonly Dictionary<IEntity, EntityMb> m_views = new Dictionary<IEntity, EntityMb>();
        private readonly StorageMbFactory m_storageMbFactory;
        private readonly MachineMbFactory m_machineMbFactory;
        private readonly ZipperMbFactory m_zipperMbFactory;
        private readonly TruckMbFactory m_truckMbFactory = new TruckMbFactory();
        private readonly ExcavatorMbFactory m_excavatorMbFactory = new ExcavatorMbFactory();
        private readonly EntityContext m_entityContext;
        private readonly AssetsDb m_assetsDb;
        private readonly UiContext m_uiContext = new UiContext();
        private readonly VehicleBuffersRegistry m_vehicleBuffers = new VehicleBuffersRegistry();
        private readonly CargoDeliveryJob.Factory m_cargoDeliveryJobs = new CargoDeliveryJob.Factory();
        private readonly ElectricityConsumerFactory m_electricity = new ElectricityConsumerFactory();
        private readonly WorkersManager m_workers;
        private bool m_loaded;

        /// <param name="modFolder">The folder of the mod being run; the stand-in game's own art is only blank icons (GameArt), so asset paths are looked up there first.</param>
        public StandInGame(string modFolder, string gameName = "StandInGame")
        {
            ModFolder = modFolder;
            ProtosDb = new ProtosDb();
            Registrator = new ProtoRegistrator(ProtosDb);
            Registrator.RegisterData<BaseData>();
            EntitiesManager = new EntitiesManager();
            Roads = new RoadsManager(MAP_CHUNKS);
            VehiclesManager = new VehiclesManager(EntitiesManager, Roads);
            SimLoopEvents = new SimLoopEvents();
            GameLoopEvents = new GameLoopEvents();
            SaveManager = new SaveManager(gameName);
            UiRoot = new UiRoot();
            InspectorsManager = new InspectorsManager(UiRoot);
            m_entityContext = new EntityContext(ProtosDb, EntitiesManager) { ElectricityConsumerFactory = m_electricity };
            m_assetsDb = new AssetsDb(modFolder);
            var modelFactory = new LayoutEntityModelFactory(m_assetsDb);
            m_storageMbFactory = new StorageMbFactory(m_assetsDb);
            m_machineMbFactory = new MachineMbFactory(modelFactory);
            m_zipperMbFactory = new ZipperMbFactory(modelFactory);
            var settlements = new SettlementsManager { Population = STARTING_POPULATION };
            foreach (object service in new object[] {
                ProtosDb, Registrator, m_entityContext, EntitiesManager, VehiclesManager, Roads, Roads.Pathability, m_vehicleBuffers, SimLoopEvents, GameLoopEvents,
                SaveManager, m_electricity, new VehicleGoalsFactory(), new NavigateToJob.Factory(), new VehicleQueueJobFactory(), m_cargoDeliveryJobs,
                settlements, m_workers = new WorkersManager(settlements), m_assetsDb, modelFactory, m_storageMbFactory, m_machineMbFactory,
                m_truckMbFactory, m_excavatorMbFactory, new LooseProductMaterialManager(), new EntitiesRenderingManager(),
                UiRoot, m_uiContext, InspectorsManager, new CameraController(), m_gameSpeed })
                m_builder.RegisterInstance(service);
            // The products are numbered once every mod has registered its protos, so the resolver makes them on first use.
            m_builder.RegisterDependency<ProductsManager>().AsAllInterfaces();
        }

        public string ModFolder { get; }
        public ProtosDb ProtosDb { get; }
        public ProtoRegistrator Registrator { get; }
        public EntitiesManager EntitiesManager { get; }
        public VehiclesManager VehiclesManager { get; }
        public SimLoopEvents SimLoopEvents { get; }
        public GameLoopEvents GameLoopEvents { get; }
        public SaveManager SaveManager { get; }
        public InspectorsManager InspectorsManager { get; }
        public UiRoot UiRoot { get; }
        /// <summary>Serves the game's services and the mods' own dependencies; made by <see cref="Load"/>.</summary>
        public DependencyResolver Resolver { get; private set; }
        public IReadOnlyList<IMod> Mods => m_mods;

        /// <summary>
        /// The game's loading sequence, each phase for every mod in order: prototypes twice (the
        /// game validates; then the game maps port shapes to transports), dependencies, early init, init. A game made with a save rebuilds its world
        /// before init, then makes the loaded entities' views and runs the game's after-load steps.
        /// </summary>
        public void Load(params IMod[] mods)
        {
            if (m_loaded) throw new InvalidOperationException("Mods are loaded once per game.");
            m_loaded = true;
            m_mods.AddRange(mods);
            // The validation pass registers everything into a throwaway ProtosDb first.
            var validation = new ProtoRegistrator(new ProtosDb());
            validation.RegisterData<BaseData>();
            foreach (IMod mod in mods) mod.RegisterPrototypes(validation);
            foreach (IMod mod in mods) mod.RegisterPrototypes(Registrator);
            MapTransportsByShape();
            foreach (IMod mod in mods) mod.RegisterDependencies(m_builder, ProtosDb, m_save != null);
            Resolver = m_builder.Build();
            foreach (IMod mod in mods) mod.EarlyInit(Resolver);
            List<Entity> loaded = MakeWorld();
            foreach (IMod mod in mods) mod.Initialize(Resolver, m_save != null);
            // The game's UI, and with it the inspectors, is made once the mods are in, so their patches on it apply.
            InspectorsManager.RegisterInspector(typeof(Storage), new StorageInspector(m_uiContext));
            InspectorsManager.RegisterInspector(typeof(Zipper), new ZipperInspector(m_uiContext));
            InspectorsManager.RegisterInspector(typeof(MineTower), new MineTowerInspector(m_uiContext));
            InspectorsManager.RegisterInspector(typeof(BridgeRoadEntity), new BridgeInspector(m_uiContext));
            InspectorsManager.RegisterInspector(typeof(VehicleDepotBase), new VehicleDepotInspector(m_uiContext, VehiclesManager));
            InspectorsManager.RegisterInspector(typeof(Vehicle), new VehicleInspector(m_uiContext, EntitiesManager));
            foreach (Entity entity in loaded) MakeView(entity);
            if (m_save == null) return;
            // The workers manager's saved state comes back after the mods' Initialize, which the mod reads as "before save/load".
            m_workers.WithholdWorkers(m_save.WorkersWithheld);
            m_connectivity.OnGameLoaded();
        }

        /// <summary>Runs n simulation steps: Update, then the entities' own work, then UpdateEnd.</summary>
        public void Step(int n = 1)
        {
            for (int i = 0; i < n; i++) SimLoopEvents.RunStep(EntitiesSimUpdate);
        }

        /// <summary>The entities' own work in a step: mine towers call their vehicles, vehicles get and run their jobs, consumers draw power, belts and pipes move their products, storages send theirs out, machines run their recipes, depots build vehicles.</summary>
        private void EntitiesSimUpdate()
        {
            MineTowersSimUpdate();
            VehiclesSimUpdate();
            m_electricity.SimUpdate();
            foreach (Transport transport in EntitiesManager.GetAllEntitiesOfType<Transport>()) transport.SimUpdate();
            foreach (StorageBase storage in EntitiesManager.GetAllEntitiesOfType<StorageBase>()) storage.SimUpdate();
            foreach (Machine machine in EntitiesManager.GetAllEntitiesOfType<Machine>()) machine.SimUpdate();
            BuildDepotVehicles();
        }

        /// <summary>Runs n engine frames of the given length: the live behaviours' Start/Update/LateUpdate, then SyncUpdate.</summary>
        public void Frame(int n = 1, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < n; i++)
            {
                SyncVehicleViews();
                MonoBehaviourRunner.RunFrame(deltaTime);
                UiRoot.Panel.Update((long)(Time.unscaledTime * 1000));
                GameLoopEvents.InvokeSyncUpdate(new GameTime(deltaTime, Time.time, 1));
            }
        }

        private readonly Dictionary<IEntity, Vector3> m_syncedPositions = new Dictionary<IEntity, Vector3>();

        /// <summary>Hands each vehicle view the simulation's pose: its position and how far it moved since the last frame.</summary>
        private void SyncVehicleViews()
        {
            foreach (var (entity, view) in m_views)
            {
                if (!(entity is Vehicle vehicle) || !(view is DynamicGroundEntityMb ground)) continue;
                var position = new Vector3(vehicle.Position2f.X.ToFloat(), 0f, vehicle.Position2f.Y.ToFloat());
                float moved = m_syncedPositions.TryGetValue(entity, out Vector3 last) ? (position - last).magnitude : 0f;
                m_syncedPositions[entity] = position;
                ground.SyncUpdate(new DynamicEntitySyncPose { Position = position, SpeedTpt = moved }, vehicle.IsOnRoad);
            }
        }

        /// <summary>
        /// What the game does when the player builds: the placement validators are asked (a refusal throws
        /// with its message), the entity is made from its proto at the tile, turned so that its layout's +X
        /// side faces <paramref name="rotation"/> (a vehicle comes out there),
        /// constructed, added to the world (EntityAdded; a road piece joins the roads), and its view is
        /// made by its factory and initialized with it.
        /// </summary>
        public T Build<T>(EntityProto proto, Tile2i at, Direction90 rotation = default) where T : Entity
        {
            CheckPlacement(proto, at, rotation);
            Entity entity = Create(proto, at, default, rotation);
            AddToWorld(entity);
            MakeView(entity);
            return (T)entity;
        }

        /// <summary>The entity enters the world (EntityAdded): its ports join the facing ones, a road piece joins the roads.</summary>
        private void AddToWorld(Entity entity)
        {
            EntitiesManager.AddEntity(entity);
            if (entity is IEntityWithPorts withPorts) JoinPorts(withPorts);
            if (entity is RoadEntity road) Roads.Add(road);
        }

        /// <summary>Makes the entity from its proto at the tile with the id (default: a new one), turned to the rotation; a vehicle comes out there.</summary>
        private Entity Create(EntityProto proto, Tile2i at, EntityId id, Direction90 rotation = default)
        {
            var tile = new Tile3i(at.X, at.Y, 0);
            Entity entity = proto switch
            {
                StorageProto p => new Storage(id, p, tile, m_entityContext, rotation),
                MachineProto p => new Machine(id, p, tile, rotation),
                ZipperProto p => new Zipper(id, p, tile, rotation),
                LiftProto p => new Lift(id, p, tile, rotation),
                MineTowerProto p => new MineTower(id, p),
                ShipyardProto p => new Shipyard(id, p),
                VehicleDepotProto p => new VehicleDepot(id, p, tile, rotation),
                TruckProto p => new Truck(id, p, p.CapacityBase, p.FuelTank.ValueOrNull),
                ExcavatorProto p => new Excavator(id, p, p.FuelTank.ValueOrNull),
                RoadEntityProtoBase p => p is BridgeRoadProto b ? new BridgeRoadEntity(id, b, tile) : new RoadEntity(id, p, tile),
                _ => throw new NotSupportedException($"The stand-in game cannot build a {proto.GetType().Name}."),
            };
            entity.Context = m_entityContext;
            if (entity is StaticEntity se)
            {
                se.CenterTile = tile;
                se.IsConstructed = true;
            }
            if (entity is Vehicle vehicle) vehicle.Spawn(at.CenterTile2f, default);
            PlaceInZones(entity);
            return entity;
        }

        /// <summary>The entity's view: made by its factory and initialized with it; a building's view stands at its centre tile, turned as the building is.</summary>
        private void MakeView(Entity entity)
        {
            EntityMb view = entity switch
            {
                Storage s => m_storageMbFactory.Create(s),
                Machine m => m_machineMbFactory.Create(m),
                Zipper z => m_zipperMbFactory.Create(z),
                Truck t => m_truckMbFactory.Create(t),
                Excavator x => m_excavatorMbFactory.Create(x),
                RoadEntity r => CreateRoadView(r),
                _ => null,
            };
            if (view != null)
            {
                if (entity is StaticEntity building)
                {
                    RelTile3i facing = building.Rotation.ToTileDirection();
                    view.transform.position = UnityExtensions.ToCenterVector3(building.CenterTile);
                    view.transform.rotation = Quaternion.Euler(0f, -Mathf.Atan2(facing.Y, facing.X) * Mathf.Rad2Deg, 0f);
                }
                view.Initialize(entity);
                m_views[entity] = view;
            }
        }

        /// <summary>Demolishes the entity: it leaves the world (EntityRemoved) and its view is destroyed.</summary>
        public void Remove(Entity entity)
        {
            EntitiesManager.RemoveAndDestroyEntity(entity);
            if (m_views.Remove(entity, out EntityMb view)) UnityEngine.Object.Destroy(view.gameObject);
        }

        /// <summary>The player clicks the entity: the inspector registered for it opens; false when none is.</summary>
        public bool Inspect(IEntity entity) => InspectorsManager.Inspect(entity);

        /// <summary>The end of the game session: Terminate, then each mod is disposed and the world's views go.</summary>
        public void Terminate()
        {
            GameLoopEvents.InvokeTerminate();
            foreach (IMod mod in m_mods) (mod as IDisposable)?.Dispose();
            foreach (EntityMb view in m_views.Values) UnityEngine.Object.Destroy(view.gameObject);
        }
    }
}
