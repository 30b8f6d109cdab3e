// Stand-in for the host game's electricity consumers (namespace Mafi.Core.Factory.ElectricPower) as the service garages reach them, and the entity context that makes them.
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

    /// <summary>The stand-in grid has no limit: every demand is met and added up.</summary>
    public partial class ElectricityConsumer : IElectricityConsumer
    {
        private readonly IElectricityConsumingEntity m_owner;

        public ElectricityConsumer(IElectricityConsumingEntity owner)
        {
            m_owner = owner;
            OnPowerRequiredChanged();
        }

        public Electricity PowerDemanded { get; private set; }
        public Electricity ConsumedTotal { get; private set; }

        public void OnPowerRequiredChanged() => PowerDemanded = m_owner.PowerRequired;

        public bool TryConsume(bool simulateOnly)
        {
            if (!simulateOnly) ConsumedTotal += PowerDemanded;
            return true;
        }
    }

    public partial class ElectricityConsumerFactory
    {
        public IElectricityConsumer CreateConsumer(IElectricityConsumingEntity owner) => new ElectricityConsumer(owner);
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
