// Stand-in for the host game's saving and loading: the world and the mods' settings go into a save; a game made with that save rebuilds its world.
using System.Collections.Generic;
using System.Linq;
using Mafi;
using Mafi.Core;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Mods;
using Mafi.Core.PathFinding;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Trucks;

namespace StandIn
{
    public partial class StandInGame
    {
        /// <summary>The stand-in map's size in terrain chunks (8 x 8).</summary>
        private const int MAP_CHUNKS = 64;

        private readonly GameSave m_save;
        private VehiclesConnectivityManager m_connectivity;

        /// <summary>Loads the save: the game of its name whose world <see cref="Load"/> rebuilds before the mods initialize.</summary>
        public StandInGame(string modFolder, GameSave save) : this(modFolder, save.GameName)
        {
            m_save = save;
        }

        /// <summary>The player's own value of a mod's setting, kept by the game apart from the mod's config.json; read when the mod is made.</summary>
        public void SetModSetting(string modId, string key, object value) => PlayerModSettings.Set(modId, key, value);

        /// <summary>
        /// Saves the game: between the save's start and its end the world (each entity as the game stores it)
        /// and each mod's JsonConfig are written into the save.
        /// </summary>
        public GameSave Save()
        {
            var save = new GameSave(SaveManager.GameName, m_connectivity?.DirtyChunksCount ?? 0);
            SaveManager.Save(() =>
            {
                foreach (Entity e in EntitiesManager.GetAllEntitiesOfType<Entity>())
                {
                    var products = new List<(Proto.ID, Quantity)>();
                    if (e is StorageBase s && s.Buffer.HasValue) products.Add(((Proto.ID)s.Buffer.Value.Product.Id, s.CurrentQuantity));
                    var cargo = new Mafi.Collections.Lyst<ProductQuantity>();
                    if (e is Truck t) t.Cargo.GetCargoProducts(cargo);
                    products.AddRange(cargo.Select(pq => ((Proto.ID)pq.Product.Id, pq.Quantity)));
                    Vehicle v = e as Vehicle;
                    Tile2i tile = e is StaticEntity se ? se.CenterTile.Xy : default;
                    save.Entities.Add(new SavedEntity(e.Prototype.Id, e.Id.Value, tile, products, v?.IsSpawned ?? false, v?.Position2f ?? default,
                        v?.Direction ?? default, v != null && v.FuelTank.HasValue ? v.FuelTank.Value.Quantity : Quantity.Zero, v?.ZoneMask ?? 0UL,
                        (e as Transport)?.Trajectory, (e as Transport)?.TransportedProducts.Select(p => ((Proto.ID)p.Product.Id, p.Quantity, p.Waypoint)).ToList(),
                        (e as StaticEntity)?.Rotation ?? default, e is Storage st && st.Buffer.HasValue ? (st.Buffer.Value.ImportUntilPercent, st.Buffer.Value.ExportFromPercent) : default,
                        e is Storage io ? (io.LogisticsInputControl, io.LogisticsOutputControl) : default, e is StorageBase picked && picked.IsProductPicked));
                }
                save.Zones.AddRange(m_zones);
                save.WorkersWithheld = m_workers.NumberOfWorkersWithheld;
                foreach (IMod mod in m_mods)
                    if (mod.JsonConfig != null) save.ModConfigs[mod.Name] = mod.JsonConfig.Serialize();
            });
            return save;
        }

        /// <summary>
        /// The world once the mods' protos are in: the vehicle connectivity, one dirty-chunk bit per chunk and
        /// vehicle pathability (a loaded game keeps the saved map), the saved zones and entities with their ids.
        /// </summary>
        private List<Entity> MakeWorld()
        {
            int capabilities = ProtosDb.All<DrivingEntityProto>().Select(p => p.PathFindingParams.PathabilityQueryMask).Distinct().Count();
            m_connectivity = new VehiclesConnectivityManager(Roads.Pathability, capabilities,
                m_save?.ConnectivityDirtyBits ?? MAP_CHUNKS * capabilities);
            var loaded = new List<Entity>();
            m_zones.AddRange(m_save?.Zones ?? new List<(ulong, Tile2i, Tile2i)>());
            foreach (SavedEntity saved in m_save?.Entities ?? new List<SavedEntity>())
            {
                Entity entity = saved.Trajectory != null
                    ? NewTransport(ProtosDb.GetOrThrow<TransportProto>(saved.Proto), saved.Trajectory, new EntityId(saved.Id))
                    : Create(ProtosDb.GetOrThrow<EntityProto>(saved.Proto), saved.Tile, new EntityId(saved.Id), saved.Rotation);
                foreach ((Proto.ID id, Quantity quantity) in saved.Products)
                {
                    var pq = new ProductQuantity(ProtosDb.GetOrThrow<ProductProto>(id), quantity);
                    if (entity is StorageBase s) s.StoreAsMuchAs(pq);
                    if (entity is Truck t) t.Cargo.StoreAsMuchAs(pq);
                }
                if (saved.ProductPicked) ((StorageBase)entity).SetProduct(ProtosDb.GetOrThrow<ProductProto>(saved.Products[0].Product));
                if (entity is Storage storage)
                {
                    (storage.LogisticsInputControl, storage.LogisticsOutputControl) = saved.Logistics;
                    if (storage.Buffer.HasValue)
                    {
                        storage.Buffer.Value.SetImportStep(saved.Levels.Import.DivAsFix32(LogisticsBuffer.SingleStep).ToIntRounded());
                        storage.Buffer.Value.SetExportStep(saved.Levels.Export.DivAsFix32(LogisticsBuffer.SingleStep).ToIntRounded());
                    }
                }
                if (entity is Vehicle v)
                {
                    v.Spawn(saved.Position, saved.Direction);
                    if (!saved.IsSpawned) v.Despawn();
                    if (v.FuelTank.HasValue) v.AddFuelAsMuchAs(new ProductQuantity(v.FuelTank.Value.Proto.Product, saved.Fuel));
                    v.ZoneMask = saved.ZoneMask;
                }
                foreach ((Proto.ID id, Quantity quantity, int waypoint) in saved.Transported ?? new List<(Proto.ID, Quantity, int)>())
                    ((Transport)entity).LoadTransportedProduct(ProtosDb.GetOrThrow<ProductProto>(id), quantity, waypoint);
                AddToWorld(entity);
                loaded.Add(entity);
            }
            return loaded;
        }
    }
}
