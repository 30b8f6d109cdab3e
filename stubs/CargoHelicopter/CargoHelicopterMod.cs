// Stand-in for the cargo helicopter mod, loaded before Gameplay++: it registers the helicopter protos and tracks helicopters as they are built.
using System.Linq;
using CargoHelicopter.Api;
using CargoHelicopter.Heliport;
using Mafi;
using Mafi.Collections;
using Mafi.Core;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Mods;
using Mafi.Core.PathFinding.Goals;
using Mafi.Core.Products;
using Mafi.Core.Simulation;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Jobs;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Collections.ImmutableCollections;

namespace CargoHelicopter
{
    public sealed class CargoHelicopterMod : IMod
    {
        /// <summary>The helicopter tiers, as truck protos: id, cargo capacity, fuel tank.</summary>
        public static readonly (string Id, string Name, int Capacity, int Tank)[] Tiers =
        {
            ("CargoHelicopter", "Cargo helicopter", 40, 200),
            ("CargoHelicopterT2", "Cargo helicopter II", 80, 300),
            ("CargoHelicopterT3", "Cargo helicopter III", 120, 400),
        };

        /// <summary>The mod's own heliport, the Open Heliport: a vehicle depot that builds the helicopters.</summary>
        public static readonly StaticEntityProto.ID OpenHeliportId = new StaticEntityProto.ID("OpenHeliport");

        /// <summary>Landing stands of each heliport (any vehicle depot that builds helicopters).</summary>
        public const int StandsPerPort = 40;

        /// <summary>Id of the fuel the helicopters burn.</summary>
        public static readonly Proto.ID FuelProductId = Mafi.Base.Ids.Products.Diesel;

        public CargoHelicopterMod(ModManifest manifest) { Manifest = manifest; }

        public string Name => "CargoHelicopter";
        public int Version => 1;
        public bool IsUiOnly => false;
        public Option<IConfig> ModConfig => Option<IConfig>.None;
        public ModManifest Manifest { get; }
        public ModJsonConfig JsonConfig => null;

        /// <summary>Adds the helicopter protos; called again on validation, it adds nothing twice.</summary>
        public void RegisterPrototypes(ProtoRegistrator registrator)
        {
            ProtosDb db = registrator.PrototypesDb;
            db.TryGetProto(FuelProductId, out ProductProto fuel);
            foreach (var tier in Tiers)
            {
                var id = new Proto.ID(tier.Id);
                if (db.TryGetProto(id, out TruckProto _)) continue;
                Option<FuelTankProto> tank = fuel != null ? new FuelTankProto(fuel, new Quantity(tier.Tank)) : Option<FuelTankProto>.None;
                db.Add(new TruckProto(id, Proto.CreateStr(id, tier.Name), tank, Fix32.FromInt(1),
                    "Assets/CargoHelicopter/" + tier.Id + ".prefab", new Quantity(tier.Capacity), ImmutableArray<System.Numerics.Vector3>.Empty));
            }
            if (db.TryGetProto(OpenHeliportId, out VehicleDepotProto _)) return;
            VehicleDepotProto heliport = registrator.VehicleDepotProtoBuilder.Start("Open Heliport", OpenHeliportId)
                .SetLayout("[2][2][2]", "[2][2][2]", "[2][2][2]")
                .SetPrefabPath("Assets/OpenHeliport/Prefabs/open_heliport.prefab")
                .BuildAndAdd();
            foreach (var tier in Tiers) heliport.AddBuildableEntity(db.GetOrThrow<TruckProto>(new Proto.ID(tier.Id)));
        }

        public void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded) { }

        public void EarlyInit(DependencyResolver resolver) { }

        /// <summary>
        /// Starts a fresh dispatcher and follows the heliports and helicopters as they are built and
        /// removed (a helicopter built gets its home); the dispatcher runs once per simulation step.
        /// </summary>
        public void Initialize(DependencyResolver resolver, bool gameWasLoaded)
        {
            HeliportDispatch.Reset(resolver.Resolve<VehicleGoalsFactory>(), resolver.Resolve<NavigateToJob.Factory>());
            IEntitiesManager entities = resolver.Resolve<IEntitiesManager>();
            // A loaded game's world is already there: its heliports first, then its helicopters.
            foreach (IEntity e in entities.GetAllEntitiesOfType<IEntity>().OrderBy(e => IsHeliport(e) ? 0 : 1).ToList()) OnEntityAdded(e);
            entities.EntityAdded.AddNonSaveable(this, OnEntityAdded);
            entities.EntityRemoved.AddNonSaveable(this, e =>
            {
                if (IsHeliport(e)) HeliportDispatch.RemovePort(e.Id.Value);
                else HeliportDispatch.Forget(e.Id.Value);
            });
            Option<ISimLoopEvents> sim = resolver.TryResolve<ISimLoopEvents>();
            if (sim.HasValue) sim.Value.Update.AddNonSaveable(this, HeliportDispatch.SimUpdate);
        }

        private static void OnEntityAdded(IEntity e)
        {
            if (e is Truck t && IsHelicopterProto(t.Prototype as TruckProto))
            {
                HeliApi.Track(t);
                HeliportDispatch.HomeAtNearestPort(t);
            }
            else if (IsHeliport(e)) HeliportDispatch.AddPort(e.Id.Value, ((StaticEntity)e).Position2f, StandsPerPort);
        }

        private static bool IsHeliport(IEntity e) =>
            e.Prototype is VehicleDepotProto depot && depot.BuildableEntities.Any(p => IsHelicopterProto(p as TruckProto));

        public void MigrateJsonConfig(VersionSlim savedVersion, Dict<string, object> savedValues) { }

        public static bool IsHelicopterProto(TruckProto proto) => proto != null && Tiers.Any(t => t.Id == proto.Id.Value);
    }
}
