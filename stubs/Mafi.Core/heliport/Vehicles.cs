// Stand-in for the host game's vehicles (Mafi.Core.Vehicles*): the vehicle entities built from the driving-entity protos.
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Vehicles.Excavators;
using Mafi.Core.Vehicles.Trucks;

namespace Mafi.Core.Vehicles
{
    public abstract partial class Vehicle : Entity
    {
        protected Vehicle(EntityId id, DrivingEntityProto proto) : base(id, proto) { }
    }
}

namespace Mafi.Core.Vehicles.Trucks
{
    public partial class Truck : Vehicle
    {
        public Truck(EntityId id, TruckProto proto) : base(id, proto) { }
        public new TruckProto Prototype => (TruckProto)base.Prototype;
    }
}

namespace Mafi.Core.Vehicles.Excavators
{
    public partial class Excavator : Vehicle
    {
        public Excavator(EntityId id, ExcavatorProto proto) : base(id, proto) { }
        public new ExcavatorProto Prototype => (ExcavatorProto)base.Prototype;
    }
}
