// Stand-in for the host game's vehicle prototypes: driving entities, trucks, excavators, their fuel tanks and flat-bed graphics.
using System.Numerics;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles;

namespace Mafi.Core.Vehicles
{
    /// <summary>The fuel a vehicle burns and how much of it its tank holds.</summary>
    public partial class FuelTankProto
    {
        public FuelTankProto(ProductProto product, Quantity capacity) { Product = product; Capacity = capacity; }
        public ProductProto Product { get; }
        public Quantity Capacity { get; }
    }
}

namespace Mafi.Core.Entities.Dynamic
{
    /// <summary>A vehicle that drives: its fuel tank, its speed and the 3D model its view shows.</summary>
    public partial class DrivingEntityProto : DynamicEntityProto
    {
        public DrivingEntityProto(Proto.ID id, Str strings, Option<FuelTankProto> fuelTank, Fix32 maxSpeed, string prefabPath)
            : base(id, strings)
        {
            FuelTank = fuelTank;
            MaxSpeed = maxSpeed;
            PrefabPath = prefabPath;
            // Ground vehicles drive on the ordinary road lanes (lane bit 1) and need 2 tiles of room.
            PathFindingParams = new Mafi.Core.PathFinding.VehiclePathFindingParams(2, new RelTile1f(2), default, default, default);
        }

        public Option<FuelTankProto> FuelTank { get; }
        /// <summary>Tiles per simulation step.</summary>
        public Fix32 MaxSpeed { get; }
        public string PrefabPath { get; }
    }
}

namespace Mafi.Core.Vehicles.Trucks
{
    public partial class TruckProto : DrivingEntityProto
    {
        public TruckProto(Proto.ID id, Str strings, Option<FuelTankProto> fuelTank, Fix32 maxSpeed, string prefabPath,
            Quantity capacityBase, ImmutableArray<Vector3> productOffsets)
            : base(id, strings, fuelTank, maxSpeed, prefabPath)
        {
            CapacityBase = capacityBase;
            ProductOffsets = productOffsets;
        }

        /// <summary>How much cargo the truck carries.</summary>
        public Quantity CapacityBase { get; }
        /// <summary>Where the loaded products sit on the truck's bed.</summary>
        public ImmutableArray<Vector3> ProductOffsets { get; }
    }

    /// <summary>The flat bed that carries unit products on a truck.</summary>
    public partial class FlatBedAttachmentProto
    {
        public static partial class Gfx
        {
            /// <summary>Product places on the T2 truck's flat bed: two rows of three along the bed, in model units.</summary>
            public static ImmutableArray<Vector3> ProductOffsetsTruckT2()
            {
                var offsets = new Vector3[6];
                for (int i = 0; i < 6; i++) offsets[i] = new Vector3(i % 2 == 0 ? -0.6f : 0.6f, 1.2f, -1.5f + 1.5f * (i / 2));
                return offsets.ToImmutableArray();
            }
        }
    }
}

namespace Mafi.Core.Vehicles.Excavators
{
    public partial class ExcavatorProto : DrivingEntityProto
    {
        public ExcavatorProto(Proto.ID id, Str strings, Option<FuelTankProto> fuelTank, Fix32 maxSpeed, string prefabPath, Quantity capacity)
            : base(id, strings, fuelTank, maxSpeed, prefabPath)
        {
            Capacity = capacity;
        }

        /// <summary>How much the bucket holds per dig.</summary>
        public Quantity Capacity { get; }
    }
}

namespace Mafi.Core.Vehicles
{
    /// <summary>Variants of one vehicle (e.g. its diesel and hydrogen versions) shown as one entry.</summary>
    public partial class VehicleGroupProto : Proto
    {
        public VehicleGroupProto(ID id, Str strings, ImmutableArray<DrivingEntityProto> vehicles) : base(id, strings) { Vehicles = vehicles; }
        public ImmutableArray<DrivingEntityProto> Vehicles { get; }
    }
}
