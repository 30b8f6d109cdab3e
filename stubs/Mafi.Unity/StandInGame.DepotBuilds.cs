// Stand-in for the host game's loop, the vehicle depots' part: each depot builds on its queue and the vehicles it finishes come out into the world.
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles;

namespace StandIn
{
    public partial class StandInGame
    {
        /// <summary>
        /// The depots' part of a step: a vehicle a depot finished is built at the depot's spawn tile as
        /// the player's builds are; the vehicle it replaces leaves the world.
        /// </summary>
        private void BuildDepotVehicles()
        {
            foreach (VehicleDepotBase depot in EntitiesManager.GetAllEntitiesOfType<VehicleDepotBase>())
            {
                if (!depot.SimUpdate(out Proto built, out Vehicle replaced)) continue;
                Build<Vehicle>((EntityProto)built, (depot.Position2f + depot.Prototype.SpawnPosition).Tile2i);
                if (replaced != null) Remove(replaced);
            }
        }
    }
}
