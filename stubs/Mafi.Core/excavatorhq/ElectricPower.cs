// Stand-in for the host game's electricity consumers and grid (namespace Mafi.Core.Factory.ElectricPower) as the service garages reach them, and the entity context that makes them.
using System.Collections.Generic;
using Mafi.Core.Entities;
using Mafi.Core.Factory.ElectricPower;

namespace Mafi.Core.Factory.ElectricPower
{
    /// <summary>An entity that draws power: what it needs now.</summary>
    public partial interface IElectricityConsumingEntity : IEntity
    {
        Electricity PowerRequired { get; }
    }

    /// <summary>An entity's link to the power grid: it re-reads the entity's demand when told and draws it each step.</summary>
    public partial interface IElectricityConsumer
    {
        /// <summary>Re-reads the owner's power demand.</summary>
        void OnPowerRequiredChanged();
        /// <summary>Draws the demand from the grid; true when it was met.</summary>
        bool TryConsume(bool simulateOnly);
    }

    /// <summary>The stand-in grid has no limit: every demand is met.</summary>
    public partial class ElectricityConsumer : IElectricityConsumer
    {
        private readonly IElectricityConsumingEntity m_owner;

        public ElectricityConsumer(IElectricityConsumingEntity owner)
        {
            m_owner = owner;
            OnPowerRequiredChanged();
        }

        public IElectricityConsumingEntity Owner => m_owner;
        public Electricity PowerDemanded { get; private set; }
        /// <summary>What the consumer drew the last time it consumed.</summary>
        public Electricity PowerDrawn { get; private set; }

        public void OnPowerRequiredChanged() => PowerDemanded = m_owner.PowerRequired;

        public bool TryConsume(bool simulateOnly)
        {
            if (!simulateOnly) PowerDrawn = PowerDemanded;
            return true;
        }
    }

    /// <summary>Makes the consumers and, as the grid, draws what each asks for every simulation step.</summary>
    public partial class ElectricityConsumerFactory
    {
        private readonly List<ElectricityConsumer> m_consumers = new List<ElectricityConsumer>();

        /// <summary>The power all consumers drew in the last step.</summary>
        public Electricity DrawnLastStep { get; private set; }

        public IElectricityConsumer CreateConsumer(IElectricityConsumingEntity owner)
        {
            var consumer = new ElectricityConsumer(owner);
            m_consumers.Add(consumer);
            return consumer;
        }

        /// <summary>The grid's step: each consumer of a live entity draws its demand.</summary>
        public void SimUpdate()
        {
            m_consumers.RemoveAll(c => c.Owner.IsDestroyed);
            Electricity drawn = Electricity.Zero;
            foreach (ElectricityConsumer consumer in m_consumers)
            {
                consumer.TryConsume(false);
                drawn += consumer.PowerDrawn;
            }
            DrawnLastStep = drawn;
        }
    }
}

namespace Mafi.Core.Entities
{
    /// <summary>The services an entity reaches through its context.</summary>
    public partial class EntityContext
    {
        public ElectricityConsumerFactory ElectricityConsumerFactory { get; set; }
    }

    public abstract partial class Entity
    {
        /// <summary>Given by the host when it makes the entity.</summary>
        public EntityContext Context { get; set; }
    }
}
