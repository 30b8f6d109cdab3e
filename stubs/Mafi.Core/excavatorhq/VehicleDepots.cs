// Stand-in for the host game's vehicle depots (namespace Mafi.Core.Buildings.VehicleDepots): depot protos with their spawn and despawn tiles, and depot entities drawing power.
using System.Runtime.CompilerServices;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Factory.ElectricPower;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Buildings.VehicleDepots
{
    /// <summary>
    /// What every depot proto has: where a new vehicle appears inside (SpawnPosition) and drives out
    /// to (SpawnDriveTargetPosition), and where a returning vehicle drives to at the door
    /// (DespawnDriveTargetPosition) before it goes inside (DespawnPosition); relative to the depot.
    /// </summary>
    public abstract partial class VehicleDepotBaseProto : LayoutEntityProto
    {
        public RelTile2f SpawnPosition;
        public RelTile2f SpawnDriveTargetPosition;
        public RelTile2f DespawnDriveTargetPosition;
        public RelTile2f DespawnPosition;

        protected VehicleDepotBaseProto(Proto.ID id, Str strings, EntityLayout layout, EntityCosts costs, Gfx graphics) : base(id, strings, layout, costs, graphics) { }
    }

    /// <summary>A depot building: draws its proto's power through its electricity consumer while enabled.</summary>
    public abstract partial class VehicleDepotBase : StaticEntity, IElectricityConsumingEntity
    {
        private IElectricityConsumer m_electricityConsumer;

        /// <summary>The power the depot needs now: its proto's power while enabled, none otherwise.</summary>
        public Electricity PowerRequired
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => IsEnabled ? Prototype.ConsumedPower : Electricity.Zero;
        }

        /// <summary>A built depot joins the grid through its context's factory; the consumer asks <see cref="PowerRequired"/> for its demand.</summary>
        protected internal override void OnAdded()
        {
            if (Context?.ElectricityConsumerFactory != null) m_electricityConsumer = Context.ElectricityConsumerFactory.CreateConsumer(this);
        }
    }
}
