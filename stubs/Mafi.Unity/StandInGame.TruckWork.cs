// Stand-in for the host game's truck logistics, power grid, starting settlement, port product questions and logistics zones: idle trucks get deliveries between the registered buffers, storages offer theirs, consumers draw each step, an attached belt or pipe asks its port's products, drawn zones tag the buildings and vehicles inside.
using System.Collections.Generic;
using System.Linq;
using Mafi;
using Mafi.Core;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Jobs;
using Mafi.Core.Vehicles.Trucks;

namespace StandIn
{
    public partial class StandInGame
    {
        /// <summary>The priority storages ask and offer at: after the buildings' own buffers, which ask at 8.</summary>
        private const int STORAGE_PRIORITY = 10;
        /// <summary>The people of the settlement a new game starts with.</summary>
        public const int STARTING_POPULATION = 100;

        private readonly Dictionary<Storage, LogisticsBuffer> m_offeredStorageBuffers = new Dictionary<Storage, LogisticsBuffer>();
        private readonly List<(ulong Mask, Tile2i Min, Tile2i Max)> m_zones = new List<(ulong, Tile2i, Tile2i)>();

        /// <summary>The vehicles' step: storages offer their buffers, idle trucks get work, then every vehicle runs its job.</summary>
        private void VehiclesSimUpdate()
        {
            OfferStorageBuffers();
            DispatchIdleTrucks();
            VehiclesManager.SimUpdate();
        }

        /// <summary>
        /// A built storage's buffer, once it holds a product, is offered both ways to trucks; it
        /// asks for and gives its product within its import and export levels while its logistics
        /// input and output are on. A buffer that the storage no longer has is withdrawn.
        /// </summary>
        private void OfferStorageBuffers()
        {
            foreach (var (storage, buffer) in m_offeredStorageBuffers.ToList())
            {
                if (!storage.IsDestroyed && storage.Buffer.HasValue && storage.Buffer.Value == buffer) continue;
                m_vehicleBuffers.TryUnregisterInputBuffer(buffer, true);
                m_vehicleBuffers.TryUnregisterOutputBuffer(buffer);
                m_offeredStorageBuffers.Remove(storage);
            }
            foreach (Storage storage in EntitiesManager.GetAllEntitiesOfType<Storage>())
            {
                if (!storage.IsConstructed || !storage.Buffer.HasValue || m_offeredStorageBuffers.ContainsKey(storage)) continue;
                var priority = new StorageBufferPriority(storage);
                if (!m_vehicleBuffers.TryRegisterInputBuffer(storage, storage.Buffer.Value, priority)) continue;
                m_vehicleBuffers.TryRegisterOutputBuffer(storage, storage.Buffer.Value, priority);
                m_offeredStorageBuffers[storage] = storage.Buffer.Value;
            }
        }

        private sealed class StorageBufferPriority : IInputBufferPriorityProvider, IOutputBufferPriorityProvider
        {
            private readonly Storage m_storage;
            public StorageBufferPriority(Storage storage) { m_storage = storage; }

            public BufferStrategy GetInputPriority(IProductBuffer buffer, Quantity pendingQuantity) =>
                m_storage.IsLogisticsInputDisabled ? BufferStrategy.Ignore : ((LogisticsBuffer)buffer).GetInputPriority(STORAGE_PRIORITY, pendingQuantity);

            public BufferStrategy GetOutputPriority(OutputPriorityRequest request) =>
                m_storage.IsLogisticsOutputDisabled ? BufferStrategy.Ignore : ((LogisticsBuffer)request.Buffer).GetOutputPriority(STORAGE_PRIORITY, request);
        }

        /// <summary>
        /// Each free truck without a true job (one only driving is free too): with cargo, it takes the cargo to the input buffer that wants it
        /// first; empty, it fetches for the first input buffer that wants a product it may carry,
        /// from the first output buffer of another building that offers it. First is the lowest
        /// priority the buffer's provider gives, then the nearest.
        /// </summary>
        private void DispatchIdleTrucks()
        {
            foreach (Truck truck in VehiclesManager.AllVehicles.OfType<Truck>())
            {
                if (!truck.IsSpawned || truck.HasTrueJob || truck.AssignedTo.HasValue || truck.LayoutEntity.HasValue) continue;
                if (truck.Cargo.IsEmpty) Fetch(truck);
                else Deliver(truck);
            }
        }

        private void Deliver(Truck truck)
        {
            ProductQuantity cargo = truck.Cargo.FirstOrPhantom;
            foreach (var (input, wanted) in Wanting(truck, p => p == cargo.Product))
            {
                // A truck that found where to take its cargo no longer shows that it cannot deliver it.
                if (m_cargoDeliveryJobs.EnqueueJob(truck, new ProductQuantity(cargo.Product, cargo.Quantity.Min(wanted)), input, null).HasValue)
                    truck.DeactivateCannotDeliver();
                return;
            }
        }

        private void Fetch(Truck truck)
        {
            TruckProto proto = truck.Prototype as TruckProto;
            foreach (var (input, wanted) in Wanting(truck, p => proto == null || proto.CanCarry(p)))
            {
                var offers = m_vehicleBuffers.OutputBuffers
                    .Where(o => o.Buffer.Product == input.Buffer.Product && o.Entity != input.Entity)
                    .Select(o => (Output: o, Strategy: o.GetPriority(Pending(o.PendingPickups)), Left: o.Buffer.Quantity - Pending(o.PendingPickups)))
                    .Where(o => !o.Strategy.IsIgnored && o.Left.IsPositive)
                    .OrderBy(o => o.Strategy.Priority).ThenBy(o => DistanceTo(truck, o.Output.Entity));
                foreach (var (output, strategy, left) in offers)
                {
                    Quantity quantity = truck.CargoCapacity.Min(wanted).Min(strategy.Quantity.HasValue ? strategy.Quantity.Value.Min(left) : left);
                    m_cargoDeliveryJobs.EnqueueJob(truck, new ProductQuantity(input.Buffer.Product, quantity), output, input);
                    return;
                }
            }
        }

        /// <summary>The input buffers that want a product the filter lets through, first first, with the quantity each wants.</summary>
        private IEnumerable<(RegisteredInputBuffer Input, Quantity Wanted)> Wanting(Truck truck, System.Func<ProductProto, bool> filter) =>
            m_vehicleBuffers.InputBuffers
                .Where(i => filter(i.Buffer.Product))
                .Select(i => (Input: i, Strategy: i.GetPriority(Pending(i.PendingDeliveries)), Room: i.Buffer.Capacity - i.Buffer.Quantity - Pending(i.PendingDeliveries)))
                .Where(i => !i.Strategy.IsIgnored && i.Room.IsPositive && (!i.Strategy.Quantity.HasValue || i.Strategy.Quantity.Value.IsPositive))
                .OrderBy(i => i.Strategy.Priority).ThenBy(i => DistanceTo(truck, i.Input.Entity))
                .Select(i => (i.Input, i.Strategy.Quantity.HasValue ? i.Strategy.Quantity.Value.Min(i.Room) : i.Room))
                .ToList();

        private static Quantity Pending(List<CargoDeliveryJob> jobs) => new Quantity(jobs.Sum(j => j.Cargo.Quantity.Value));

        private static Fix32 DistanceTo(Truck truck, IStaticEntity entity) =>
            entity is StaticEntity se ? truck.Position2f.DistanceTo(se.Position2f) : Fix32.Zero;

        private readonly Storage.StoragePortProductResolver m_storagePortProducts = new Storage.StoragePortProductResolver();
        private PortProductsResolver m_portProducts;

        /// <summary>When an end of a belt or pipe is attached to a building's port, it asks the building what the port passes: a storage through its own resolver, any other building through the ports' resolver.</summary>
        private void AskPortProducts(IoPort port, IoPort facing)
        {
            IoPort buildingPort = port.OwnerEntity is Transport ? facing : port, end = buildingPort == port ? facing : port;
            if (!(end.OwnerEntity is Transport transport) || buildingPort.OwnerEntity is Transport) return;
            transport.SetPortProducts(end, buildingPort.OwnerEntity is StorageBase
                ? m_storagePortProducts.GetPortProduct(buildingPort.OwnerEntity, buildingPort)
                : (m_portProducts ??= new PortProductsResolver(ProtosDb)).GetPortProducts(buildingPort));
        }

        /// <summary>
        /// The player draws a logistics zone over the tiles from min to max (both included): the
        /// zone gets the next bit of the zone mask, and the buildings and vehicles inside it, now and
        /// when built later, belong to it. One in no drawn zone is in the default zone.
        /// </summary>
        public ulong DrawLogisticsZone(Tile2i min, Tile2i max)
        {
            ulong mask = LogisticsZone.DEFAULT_ZONE_MASK << (m_zones.Count + 1);
            m_zones.Add((mask, min, max));
            foreach (Entity entity in EntitiesManager.GetAllEntitiesOfType<Entity>()) PlaceInZones(entity);
            return mask;
        }

        private void PlaceInZones(Entity entity)
        {
            var vehicle = entity as Vehicle;
            if (vehicle == null && !(entity is StaticEntity)) return;
            Tile2i at = vehicle?.Position2f.ToTile2i() ?? ((StaticEntity)entity).CenterTile.Xy;
            ulong mask = 0UL;
            foreach (var (zone, min, max) in m_zones)
                if (at.X >= min.X && at.X <= max.X && at.Y >= min.Y && at.Y <= max.Y) mask |= zone;
            mask = mask == 0UL ? LogisticsZone.DEFAULT_ZONE_MASK : mask;
            if (vehicle != null) vehicle.ZoneMask = mask;
            else ((StaticEntity)entity).ZoneMask = mask;
        }
    }
}
