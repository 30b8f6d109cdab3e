// Stand-in for the host game's storages (namespace Mafi.Core.Buildings.Storages) as service garages draw power: the power of the products exchange.
using System.Runtime.CompilerServices;
using Mafi.Core.Factory.ElectricPower;

namespace Mafi.Core.Buildings.Storages
{
    public partial class Storage : IElectricityConsumingEntity
    {
        /// <summary>Made from the context's factory the first time the storage needs power.</summary>
        private Option<IElectricityConsumer> m_electricityConsumer;

        /// <summary>The power of the products exchange while enabled, none otherwise.</summary>
        public Electricity PowerRequired
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => IsEnabled ? Prototype.PowerConsumedForProductsExchange : Electricity.Zero;
        }
    }
}

namespace Mafi
{
    public readonly partial struct Option<T>
    {
        public static Option<T> Some(T value) => Option.Some(value);
    }
}
