// Stand-in for the host game's vehicle depots (Mafi.Core.Buildings.VehicleDepots): buildings that build the vehicles their proto lists, one at a time.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Ports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles;

namespace Mafi.Core.Entities.Static
{
    public partial interface IStaticEntityProto : IEntityProto { }

    public partial class StaticEntityProto : IStaticEntityProto { }

    public abstract partial class StaticEntity
    {
        /// <summary>The middle of the centre tile.</summary>
        public Tile2f Position2f => CenterTile.Xy.CenterTile2f;
    }
}

namespace Mafi.Core.Buildings.VehicleDepots
{
    /// <summary>
    /// A depot keeps a queue of vehicles to build (new ones, or replacements of old vehicles); the
    /// first one is built, and once done it leaves the depot into the world.
    /// </summary>
    public abstract partial class VehicleDepotBase : StaticEntity, IEntityWithPorts
    {
        /// <summary>Simulation steps a depot takes to build one vehicle.</summary>
        public const int VEHICLE_BUILD_STEPS = 20;

        private readonly List<(Proto Proto, Vehicle Replaced)> m_buildQueue = new List<(Proto, Vehicle)>();
        private int m_buildStepsDone;

        protected VehicleDepotBase(EntityId id, VehicleDepotProto proto) : base(id, proto) { }

        /// <summary>A depot placed in the world: its layout's ports around the centre tile.</summary>
        protected VehicleDepotBase(EntityId id, VehicleDepotProto proto, Tile3i centerTile, Direction90 rotation = default) : base(id, proto)
        {
            Ports = PlaceLayout(proto, centerTile, this, rotation);
        }

        public ImmutableArray<IoPort> Ports { get; } = ImmutableArray<IoPort>.Empty;

        public new VehicleDepotProto Prototype => (VehicleDepotProto)base.Prototype;
        public bool IsNotEnabled => !IsEnabled;
        public IReadOnlyList<(Proto Proto, Vehicle Replaced)> BuildQueue => m_buildQueue;
        /// <summary>True once the first vehicle of the queue is built.</summary>
        public bool IsCurrentVehicleBuilt { get; private set; }

        /// <summary>Queues a new vehicle; false when this depot does not build it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool AddVehicleToBuildQueue(Proto vehicleProto)
        {
            if (!Prototype.BuildableEntities.Contains(vehicleProto)) return false;
            m_buildQueue.Add((vehicleProto, null));
            return true;
        }

        /// <summary>A depot takes a vehicle for replacement when it is enabled and builds that kind of vehicle.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanAcceptForUpgrade(Vehicle vehicle) =>
            IsEnabled && vehicle != null && Prototype.BuildableEntities.Any(p => p.Id == vehicle.Prototype.Id);

        /// <summary>Queues the building of a replacement of the vehicle; false when the depot cannot take it or already has it queued.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryAddVehicleToReplaceQueue(Vehicle vehicle)
        {
            if (!CanAcceptForUpgrade(vehicle) || m_buildQueue.Any(q => q.Replaced == vehicle)) return false;
            m_buildQueue.Add((vehicle.Prototype, vehicle));
            return true;
        }

        /// <summary>Finishes the current vehicle at once; false when nothing is queued or it is already built.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryQuickBuildCurrentVehicle()
        {
            if (m_buildQueue.Count == 0 || IsCurrentVehicleBuilt) return false;
            IsCurrentVehicleBuilt = true;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanFinalizeVehicleBuildAndAddToWorld() => IsEnabled && IsCurrentVehicleBuilt;

        /// <summary>
        /// One simulation step: while enabled, the first queued vehicle is built on; once built and the
        /// depot can finalize it, it leaves the queue and is returned (with the vehicle it replaces, if
        /// any) for the world to add.
        /// </summary>
        public bool SimUpdate(out Proto built, out Vehicle replaced)
        {
            built = null;
            replaced = null;
            if (IsEnabled && m_buildQueue.Count > 0 && !IsCurrentVehicleBuilt && ++m_buildStepsDone >= VEHICLE_BUILD_STEPS)
                IsCurrentVehicleBuilt = true;
            if (m_buildQueue.Count == 0 || !CanFinalizeVehicleBuildAndAddToWorld()) return false;
            (built, replaced) = m_buildQueue[0];
            m_buildQueue.RemoveAt(0);
            IsCurrentVehicleBuilt = false;
            m_buildStepsDone = 0;
            return true;
        }

        /// <summary>A depot takes nothing in through its ports.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        Quantity IEntityWithPorts.ReceiveAsMuchAsFromPort(ProductQuantity pq, IoPortData sourcePort) => pq.Quantity;
    }

    public partial class VehicleDepot : VehicleDepotBase
    {
        public VehicleDepot(EntityId id, VehicleDepotProto proto) : base(id, proto) { }
        public VehicleDepot(EntityId id, VehicleDepotProto proto, Tile3i centerTile, Direction90 rotation = default) : base(id, proto, centerTile, rotation) { }
    }
}
