// Stand-in for the host game's mine towers at work: a tower calls in the vehicles assigned to it.
using Mafi.Core.Buildings.Mine;
using Mafi.Core.PathFinding.Goals;
using Mafi.Core.Vehicles.Jobs;
using Mafi.Core.Vehicles;

namespace StandIn
{
    public partial class StandInGame
    {
        /// <summary>Each idle vehicle assigned to a mine tower drives to the tower.</summary>
        private void MineTowersSimUpdate()
        {
            foreach (MineTower tower in EntitiesManager.GetAllEntitiesOfType<MineTower>())
                foreach (Vehicle vehicle in VehiclesManager.AllVehicles)
                    if (vehicle.AssignedTo.HasValue && vehicle.AssignedTo.Value == tower && vehicle.IsIdle && vehicle.Position2f != tower.CenterTile.Xy.CenterTile2f)
                        vehicle.GoTo(tower.CenterTile.Xy, Resolver.Resolve<VehicleGoalsFactory>(), Resolver.Resolve<NavigateToJob.Factory>());
        }
    }
}
