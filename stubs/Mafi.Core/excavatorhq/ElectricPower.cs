// Stand-in for the host game's electricity consumers (namespace Mafi.Core.Factory.ElectricPower) as the service garages reach them.
namespace Mafi.Core.Factory.ElectricPower
{
    /// <summary>An entity's link to the power grid: it re-reads the entity's demand when told and draws it each step.</summary>
    public partial interface IElectricityConsumer
    {
        /// <summary>Re-reads the owner's power demand.</summary>
        void OnPowerRequiredChanged();
        /// <summary>Draws the demand from the grid; true when it was met.</summary>
        bool TryConsume(bool simulateOnly);
    }
}
