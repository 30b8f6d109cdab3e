// Stand-in for the host game's vehicles (Mafi.Core.Vehicles*): the vehicle entities built from the driving-entity protos.
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;

namespace Mafi.Core.Vehicles
{
    public abstract partial class Vehicle : Entity
    {
        protected Vehicle(EntityId id, DynamicEntityProto proto, FuelTankProto fuelTank = null) : base(id, proto) { FuelTankProto = fuelTank; }
        public FuelTankProto FuelTankProto { get; }
    }
}

namespace Mafi.Core.Vehicles.Trucks
{
    public partial class Truck : Vehicle
    {
        public Truck(EntityId id, DynamicEntityProto proto, Quantity cargoCapacity, FuelTankProto fuelTank = null) : base(id, proto, fuelTank)
        {
            CargoCapacity = cargoCapacity;
        }

        public Quantity CargoCapacity { get; }
    }
}

namespace Mafi.Core.Vehicles.Excavators
{
    public partial class Excavator : Vehicle
    {
        public Excavator(EntityId id, DynamicEntityProto proto, FuelTankProto fuelTank = null) : base(id, proto, fuelTank) { }
    }
}
