// Stand-in for the host game's registry of the buffers vehicles serve (namespace Mafi.Core.Vehicles): only the clean-up the bridge hub calls.
using System.Collections.Generic;
using Mafi.Core.Entities.Static;

namespace Mafi.Core.Vehicles
{
    public partial interface IVehicleBuffersRegistry
    {
        /// <summary>Cancels every vehicle job that goes to or from the entity.</summary>
        void ClearAndCancelAllJobs(IStaticEntity entity);
        /// <summary>Drops every buffer of the entity from the registry.</summary>
        void UnregisterAllBuffers(IStaticEntity entity);
    }

    public partial class VehicleBuffersRegistry : IVehicleBuffersRegistry
    {
        private readonly Dictionary<IStaticEntity, List<object>> m_buffers = new Dictionary<IStaticEntity, List<object>>();
        private readonly Dictionary<IStaticEntity, List<object>> m_jobs = new Dictionary<IStaticEntity, List<object>>();

        public void ClearAndCancelAllJobs(IStaticEntity entity) => m_jobs.Remove(entity);
        public void UnregisterAllBuffers(IStaticEntity entity) => m_buffers.Remove(entity);
    }
}
