// Stand-in for the host game's tree planters and tree harvesters (namespaces Mafi.Core.Vehicles.TreePlanters, .TreeHarvesters): vehicles like the excavators.
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;

namespace Mafi.Core.Vehicles.TreePlanters
{
    public partial class TreePlanter : Vehicle
    {
        public TreePlanter(EntityId id, DynamicEntityProto proto) : base(id, proto) { }
    }
}

namespace Mafi.Core.Vehicles.TreeHarvesters
{
    public partial class TreeHarvester : Vehicle
    {
        public TreeHarvester(EntityId id, DynamicEntityProto proto) : base(id, proto) { }
    }
}
