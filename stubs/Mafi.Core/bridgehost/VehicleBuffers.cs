// Stand-in for the host game's registry of the buffers vehicles serve (namespace Mafi.Core.Vehicles): the clean-up of all of one entity's buffers and jobs.
using System.Linq;
using Mafi.Core.Entities.Static;

namespace Mafi.Core.Vehicles
{
    public partial interface IVehicleBuffersRegistry
    {
        /// <summary>Cancels every delivery on its way to the entity's buffers.</summary>
        void ClearAndCancelAllJobs(IStaticEntity entity);
        /// <summary>Drops every buffer of the entity from the registry.</summary>
        void UnregisterAllBuffers(IStaticEntity entity);
    }

    public partial class VehicleBuffersRegistry
    {
        public void ClearAndCancelAllJobs(IStaticEntity entity)
        {
            foreach (RegisteredInputBuffer registered in m_inputBuffers.Where(r => r.Entity == entity).ToList())
                foreach (Jobs.CargoDeliveryJob job in registered.PendingDeliveries.ToList())
                    job.Vehicle.CancelJob(job);
        }

        public void UnregisterAllBuffers(IStaticEntity entity)
        {
            m_inputBuffers.RemoveAll(r => r.Entity == entity);
            m_outputBuffers.RemoveAll(r => r.Entity == entity);
        }
    }
}
