// Stand-in for the host game's workers (namespace Mafi.Core.Population): the settlements' population and workers held back from it.
using System;
using Mafi.Core.Buildings.Settlements;

namespace Mafi.Core.Population
{
    /// <summary>Hands out workers from the population; withheld workers are kept back from every job.</summary>
    public partial class WorkersManager
    {
        private readonly SettlementsManager m_settlementsManager;

        public WorkersManager(SettlementsManager settlementsManager) { m_settlementsManager = settlementsManager; }

        public int NumberOfWorkersWithheld { get; private set; }

        public void WithholdWorkers(int count) => NumberOfWorkersWithheld += Math.Max(0, count);
        public void ReturnWithheldWorkers(int count) => NumberOfWorkersWithheld = Math.Max(0, NumberOfWorkersWithheld - Math.Max(0, count));
    }
}

namespace Mafi.Core.Buildings.Settlements
{
    public partial class SettlementsManager
    {
        /// <summary>People living in settlements (the homeless are not counted).</summary>
        public int Population { get; set; }
        public int GetTotalPopulationWithoutHomeless() => Population;
    }
}
