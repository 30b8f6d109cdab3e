// Stand-in for the host game's vehicle view factories (Mafi.Unity.Vehicles): each makes the view of a vehicle from its proto's prefab.
using System.Runtime.CompilerServices;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Vehicles.Excavators;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Unity.Entities;
using UnityEngine;

namespace Mafi.Unity.Entities
{
    public partial class EntityMb : MonoBehaviour { }
}

namespace Mafi.Unity.Vehicles
{
    public partial class TruckMbFactory
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public EntityMb Create(Truck entity) => VehicleViews.Build((DrivingEntityProto)entity.Prototype);
    }

    public partial class ExcavatorMbFactory
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public EntityMb Create(Excavator entity) => VehicleViews.Build((DrivingEntityProto)entity.Prototype);
    }

    internal static class VehicleViews
    {
        /// <summary>The view of a ground vehicle: a GameObject named after the proto's prefab, whose "Body" child carries the vehicle's renderer.</summary>
        public static EntityMb Build(DrivingEntityProto proto)
        {
            var root = new GameObject(proto.PrefabPath ?? proto.Id.Value);
            var body = new GameObject("Body");
            body.transform.SetParent(root.transform, false);
            body.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            body.AddComponent<MeshRenderer>();
            return root.AddComponent<Mafi.Unity.Entities.Dynamic.DynamicGroundEntityMb>();
        }
    }
}
