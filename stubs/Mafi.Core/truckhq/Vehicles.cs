// Stand-in for the host game's vehicles (namespaces Mafi.Core.Vehicles*, Mafi.Core.PathFinding.Goals): vehicles, trucks, their cargo, fuel, jobs and goals.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mafi.Collections;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static;
using Mafi.Core.Maintenance;
using Mafi.Core.PathFinding.Goals;
using Mafi.Core.Roads;
using Mafi.Core.Products;
using Mafi.Core.Vehicles.Jobs;

namespace Mafi.Core.Vehicles
{
    /// <summary>All vehicles of the world; they are entities of the entities manager.</summary>
    public partial interface IVehiclesManager
    {
        IEnumerable<Vehicle> AllVehicles { get; }
    }

    public partial class VehiclesManager : IVehiclesManager
    {
        private readonly IEntitiesManager m_entitiesManager;
        private readonly RoadsManager m_roads;

        /// <param name="roads">The roads vehicles keep to; without them vehicles drive straight.</param>
        public VehiclesManager(IEntitiesManager entitiesManager, RoadsManager roads = null)
        {
            m_entitiesManager = entitiesManager;
            m_roads = roads;
        }

        public IEnumerable<Vehicle> AllVehicles => m_entitiesManager.GetAllEntitiesOfType<Vehicle>();

        /// <summary>The vehicles' part of a simulation step: each vehicle runs its current job on the world's roads.</summary>
        public void SimUpdate()
        {
            foreach (Vehicle vehicle in AllVehicles)
            {
                vehicle.Roads = m_roads;
                vehicle.SimUpdate();
            }
        }
    }

    /// <summary>A driving entity: a position on the map, a queue of jobs run one per simulation step.</summary>
    public abstract partial class Vehicle : Entity
    {
        /// <summary>Distance driven per simulation step.</summary>
        private static readonly Fix32 s_stepDistance = Fix32.One;

        private readonly Lyst<VehicleJob> m_jobs = new Lyst<VehicleJob>();

        public Tile2f Position2f { get; private set; }
        public AngleDegrees1f Direction { get; private set; }
        public bool IsSpawned { get; private set; }
        /// <summary>The entity that owns the vehicle (a mine tower, a depot...), if any.</summary>
        public Option<IEntity> AssignedTo { get; private set; }
        /// <summary>The building the vehicle is inside of, if any.</summary>
        public Option<IStaticEntity> LayoutEntity { get; set; }
        public ulong ZoneMask { get; set; } = LogisticsZone.DEFAULT_ZONE_MASK;
        private FuelTank m_fuelTank;
        /// <summary>The tank made from <see cref="FuelTankProto"/>; none for a vehicle that burns no fuel.</summary>
        public Option<FuelTank> FuelTank => FuelTankProto == null ? Option<FuelTank>.None : (m_fuelTank ??= new FuelTank(FuelTankProto));
        public VehicleMaintenance Maintenance { get; } = new VehicleMaintenance();

        public bool HasJobs => m_jobs.IsNotEmpty;
        public bool IsIdle => m_jobs.IsEmpty;
        /// <summary>A job other than plain driving.</summary>
        public bool HasTrueJob => m_jobs.Any(j => j.IsTrueJob);
        public bool IsNavigating => m_jobs.IsNotEmpty && m_jobs.First.IsNavigating;

        public void AssignTo(IEntity owner) => AssignedTo = Option.Create(owner);
        public void Unassign() => AssignedTo = Option<IEntity>.None;

        public void Spawn(Tile2f position, AngleDegrees1f direction)
        {
            m_route = null;
            Position2f = position;
            Direction = direction;
            IsSpawned = true;
        }

        public void Despawn() => IsSpawned = false;

        /// <summary>Drives to the tile, after the jobs already queued.</summary>
        public void GoTo(Tile2i goal, VehicleGoalsFactory goalsFactory, NavigateToJob.Factory navJobFactory) =>
            navJobFactory.EnqueueJob(this, goalsFactory.CreateGoal(goal));

        /// <summary>Every job a vehicle gets passes here; false when the vehicle refuses it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryEnqueueJob(VehicleJob job)
        {
            if (job == null || job.Vehicle != this) return false;
            m_jobs.Add(job);
            return true;
        }

        public void CancelAllJobsAndResetState()
        {
            foreach (VehicleJob job in m_jobs.ToList()) CancelJob(job);
        }

        public void CancelJob(VehicleJob job)
        {
            if (m_jobs.Remove(job)) job.OnCancel();
        }

        /// <summary>One simulation step: the first job does its step and leaves the queue once done.</summary>
        public void SimUpdate()
        {
            if (!IsSpawned || m_jobs.IsEmpty) return;
            VehicleJob job = m_jobs.First;
            if (job.DoStep())
            {
                m_jobs.Remove(job);
                job.OnDone();
            }
        }

        /// <summary>The roads of the world the vehicle drives in; set by the vehicles manager.</summary>
        internal RoadsManager Roads { get; set; }
        /// <summary>True while the vehicle drives on a road lane.</summary>
        public bool IsOnRoad { get; private set; }
        private List<(Tile2f Point, bool OnRoad)> m_route;
        private int m_routeIndex;
        private Tile2f m_routeTarget;

        /// <summary>
        /// Drives one step towards the target, along the route the roads give for the lanes its proto allows
        /// (straight without roads); true once there. Stays put while there is no route.
        /// </summary>
        internal bool DriveTowards(Tile2f target)
        {
            if (m_route == null || m_routeTarget != target)
            {
                byte lanes = (Prototype as DrivingEntityProto)?.PathFindingParams.RoadLaneTypeMask ?? 0;
                m_route = Roads != null ? Roads.FindRoute(Position2f, target, lanes) : new List<(Tile2f, bool)> { (target, false) };
                m_routeTarget = target;
                m_routeIndex = 0;
                if (m_route == null) return false;
            }
            Fix32 left = s_stepDistance;
            while (m_routeIndex < m_route.Count)
            {
                (Tile2f point, bool onRoad) = m_route[m_routeIndex];
                IsOnRoad = onRoad;
                RelTile2f d = point - Position2f;
                Fix32 dist = Position2f.DistanceTo(point);
                if (dist > left)
                {
                    double k = left.ToDouble() / dist.ToDouble();
                    Position2f = new Tile2f(Position2f.X + Fix32.FromDouble(d.X.ToDouble() * k), Position2f.Y + Fix32.FromDouble(d.Y.ToDouble() * k));
                    Direction = AngleDegrees1f.FromDegrees((float)(Math.Atan2(d.Y.ToDouble(), d.X.ToDouble()) * 180 / Math.PI));
                    return false;
                }
                Position2f = point;
                left -= dist;
                m_routeIndex++;
            }
            m_route = null;
            IsOnRoad = false;
            return true;
        }

        /// <summary>Fills the fuel tank; returns what did not fit (everything when the vehicle has no tank or burns another fuel).</summary>
        public Quantity AddFuelAsMuchAs(ProductQuantity fuel) => FuelTank.HasValue ? FuelTank.Value.AddAsMuchAs(fuel) : fuel.Quantity;
    }

    public partial class FuelTank
    {
        public FuelTank(FuelTankProto proto) { Proto = proto; }
        public FuelTankProto Proto { get; }
        public Quantity Quantity { get; private set; }

        public Quantity AddAsMuchAs(ProductQuantity fuel)
        {
            if (fuel.Product != Proto.Product) return fuel.Quantity;
            Quantity added = fuel.Quantity.Min(Proto.Capacity - Quantity).Max(Quantity.Zero);
            Quantity += added;
            return fuel.Quantity - added;
        }
    }

    /// <summary>What a vehicle carries, product by product, within its capacity.</summary>
    public partial class VehicleCargo
    {
        private readonly Lyst<ProductQuantity> m_products = new Lyst<ProductQuantity>();

        public VehicleCargo(Quantity capacity) { Capacity = capacity; }

        public Quantity Capacity { get; }
        public Quantity TotalQuantity => new Quantity(m_products.Sum(p => p.Quantity.Value));
        public bool IsEmpty => m_products.IsEmpty;
        /// <summary>The first product carried, or the phantom product with no quantity.</summary>
        public ProductQuantity FirstOrPhantom => m_products.IsEmpty ? new ProductQuantity(ProductProto.Phantom, Quantity.Zero) : m_products.First;

        public void GetCargoProducts(Lyst<ProductQuantity> result) => result.AddRange(m_products);

        /// <summary>Loads what fits; returns the rest.</summary>
        public Quantity StoreAsMuchAs(ProductQuantity pq)
        {
            Quantity added = pq.Quantity.Min(Capacity - TotalQuantity).Max(Quantity.Zero);
            if (added.IsPositive)
            {
                int i = m_products.FindIndex(p => p.Product == pq.Product);
                if (i < 0) m_products.Add(new ProductQuantity(pq.Product, added));
                else m_products[i] = new ProductQuantity(pq.Product, m_products[i].Quantity + added);
            }
            return pq.Quantity - added;
        }

        /// <summary>Unloads up to the quantity of the product; returns what was unloaded.</summary>
        public Quantity RemoveAsMuchAs(ProductProto product, Quantity quantity)
        {
            int i = m_products.FindIndex(p => p.Product == product);
            if (i < 0) return Quantity.Zero;
            Quantity removed = quantity.Min(m_products[i].Quantity);
            Quantity left = m_products[i].Quantity - removed;
            if (left.IsPositive) m_products[i] = new ProductQuantity(product, left);
            else m_products.RemoveAt(i);
            return removed;
        }

        /// <summary>Empties the cargo without telling anyone where it went.</summary>
        public void ClearAllProductsDoNotReport() => m_products.Clear();
    }
}

namespace Mafi.Core.Vehicles.Trucks
{
    public partial class Truck : Vehicle
    {
        private VehicleCargo m_cargo;
        public VehicleCargo Cargo => m_cargo ??= new VehicleCargo(CargoCapacity);
        /// <summary>Raised when a delivery found no room for the cargo.</summary>
        public bool IsCannotDeliverNotificationActive { get; private set; }

        internal void ActivateCannotDeliver() => IsCannotDeliverNotificationActive = true;
        public void DeactivateCannotDeliver() => IsCannotDeliverNotificationActive = false;
    }
}

namespace Mafi.Core.Vehicles.Jobs
{
    using Mafi.Core.Vehicles.Trucks;

    public abstract partial class VehicleJob
    {
        protected VehicleJob(Vehicle vehicle) { Vehicle = vehicle; }
        public Vehicle Vehicle { get; }
        /// <summary>False for plain driving.</summary>
        public virtual bool IsTrueJob => true;
        /// <summary>True while the step drives the vehicle.</summary>
        public virtual bool IsNavigating => false;
        /// <summary>One simulation step; true when the job is done.</summary>
        protected internal abstract bool DoStep();
        protected internal virtual void OnCancel() { }
        protected internal virtual void OnDone() { }
    }

    /// <summary>Drives the vehicle to its goal.</summary>
    public partial class NavigateToJob : VehicleJob
    {
        private NavigateToJob(Vehicle vehicle, TileGoal goal) : base(vehicle) { Goal = goal; }

        public TileGoal Goal { get; }
        public override bool IsTrueJob => false;
        public override bool IsNavigating => true;
        protected internal override bool DoStep() => Vehicle.DriveTowards(Goal.TargetPosition);

        public partial class Factory
        {
            public Option<NavigateToJob> EnqueueJob(Vehicle vehicle, TileGoal goal)
            {
                var job = new NavigateToJob(vehicle, goal);
                return vehicle.TryEnqueueJob(job) ? job : Option<NavigateToJob>.None;
            }
        }
    }

    /// <summary>Makes the jobs of vehicles waiting in a queue at a building.</summary>
    public partial class VehicleQueueJobFactory { }

    /// <summary>Vehicles waiting in line at their owner (a building), first come first served.</summary>
    public partial class VehicleQueue<TVehicle, TOwner> where TVehicle : Vehicle
    {
        public VehicleQueue(TOwner owner) { Owner = owner; }
        public TOwner Owner { get; }
    }

    /// <summary>
    /// Drives a truck to a registered input buffer and unloads its cargo there; with a source, the
    /// truck first drives to the source's entity and loads the cargo from its buffer.
    /// </summary>
    public partial class CargoDeliveryJob : VehicleJob
    {
        private readonly Truck m_truck;
        private readonly Action m_onDelivered;
        private RegisteredOutputBuffer m_source;

        private CargoDeliveryJob(Truck truck, ProductQuantity cargo, RegisteredInputBuffer target, Action onDelivered, RegisteredOutputBuffer source) : base(truck)
        {
            m_truck = truck;
            Cargo = cargo;
            Target = target;
            m_onDelivered = onDelivered;
            m_source = source;
            target.PendingDeliveries.Add(this);
            source?.PendingPickups.Add(this);
        }

        public ProductQuantity Cargo { get; }
        public RegisteredInputBuffer Target { get; }

        protected internal override bool DoStep()
        {
            if (m_source != null)
            {
                if (m_source.Entity.IsDestroyed) return true;
                if (m_source.Entity is StaticEntity from && !m_truck.DriveTowards(from.GetVehicleTargetTile().CenterTile2f)) return false;
                Quantity taken = m_source.Buffer.RemoveAsMuchAs(Cargo.Quantity);
                m_source.Buffer.StoreAsMuchAs(m_truck.Cargo.StoreAsMuchAs(new ProductQuantity(Cargo.Product, taken)));
                m_source.PendingPickups.Remove(this);
                m_source = null;
                if (taken.IsZero) return true;
            }
            if (Target.Entity is StaticEntity se && !m_truck.DriveTowards(se.GetVehicleTargetTile().CenterTile2f)) return false;
            Quantity unloaded = m_truck.Cargo.RemoveAsMuchAs(Cargo.Product, Cargo.Quantity);
            Quantity notStored = Target.Buffer.StoreAsMuchAs(unloaded);
            if (notStored.IsPositive)
            {
                m_truck.Cargo.StoreAsMuchAs(new ProductQuantity(Cargo.Product, notStored));
                m_truck.ActivateCannotDeliver();
            }
            else
            {
                m_onDelivered?.Invoke();
            }
            return true;
        }

        protected internal override void OnCancel() => OnDone();

        protected internal override void OnDone()
        {
            Target.PendingDeliveries.Remove(this);
            m_source?.PendingPickups.Remove(this);
        }

        public partial class Factory
        {
            public Option<CargoDeliveryJob> EnqueueJob(Truck truck, ProductQuantity cargo, RegisteredInputBuffer target, Action onDelivered) =>
                Enqueue(new CargoDeliveryJob(truck, cargo, target, onDelivered, null));

            /// <summary>The truck fetches the cargo from the source, then delivers it to the target.</summary>
            public Option<CargoDeliveryJob> EnqueueJob(Truck truck, ProductQuantity cargo, RegisteredOutputBuffer source, RegisteredInputBuffer target) =>
                Enqueue(new CargoDeliveryJob(truck, cargo, target, null, source));

            private static Option<CargoDeliveryJob> Enqueue(CargoDeliveryJob job)
            {
                if (job.m_truck.TryEnqueueJob(job)) return job;
                job.OnCancel();
                return Option<CargoDeliveryJob>.None;
            }
        }
    }
}

namespace Mafi.Core.PathFinding.Goals
{
    /// <summary>A tile a vehicle drives to.</summary>
    public partial class TileGoal
    {
        public TileGoal(Tile2i tile) { Tile = tile; }
        public Tile2i Tile { get; }
        public Tile2f TargetPosition => Tile.CenterTile2f;
    }

    public partial class VehicleGoalsFactory
    {
        public TileGoal CreateGoal(Tile2i tile) => new TileGoal(tile);
    }
}

namespace Mafi.Core.Maintenance
{
    /// <summary>A vehicle's maintenance needs, scaled by an extra multiplier that others may set.</summary>
    public partial class VehicleMaintenance
    {
        public Percent DynamicExtraMultiplier { get; private set; } = Percent.Hundred;
        public void SetDynamicExtraMultiplier(Percent multiplier) => DynamicExtraMultiplier = multiplier;
    }
}
