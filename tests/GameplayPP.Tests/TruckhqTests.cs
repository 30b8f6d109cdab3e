using System.Collections.Generic;
using Mafi;
using Mafi.Core;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Trucks;
using Xunit;

namespace GameplayPP.Tests
{
    public class TruckhqTests
    {
        private sealed class SlotProvider : TruckParkingCompat.ISlotProvider
        {
            public readonly HashSet<Vehicle> Parked = new HashSet<Vehicle>();
            public bool IsVehicleParkedInSlot(Vehicle vehicle) => Parked.Contains(vehicle);
        }

        private static Truck NewTruck(int id) =>
            new Truck(new EntityId(id), new DynamicEntityProto(new Proto.ID("TruckT1"), Proto.Str.Empty), new Quantity(20));

        [Fact]
        public void Third_party_slots_are_asked_of_the_registered_provider_and_none_means_not_parked()
        {
            Truck parked = NewTruck(1), free = NewTruck(2);
            var provider = new SlotProvider();
            provider.Parked.Add(parked);
            var builder = new DependencyResolverBuilder();
            builder.RegisterInstance(provider);
            TruckParkingCompat.SetDependencyResolver(builder.Build());
            Assert.True(TruckParkingCompat.IsVehicleParkedInThirdPartySlot(parked));
            Assert.False(TruckParkingCompat.IsVehicleParkedInThirdPartySlot(free));

            // A new session without the parking mod: nobody is parked in its slots.
            TruckParkingCompat.SetDependencyResolver(new DependencyResolverBuilder().Build());
            Assert.False(TruckParkingCompat.IsVehicleParkedInThirdPartySlot(parked));
        }

        [Fact]
        public void Cargo_sink_buffer_takes_cargo_up_to_its_capacity_and_gives_it_back_for_the_shipyard()
        {
            var product = new ProductProto(new Proto.ID("Cargo"), Proto.Str.Empty);
            var sink = new ParkingHQCargoSinkBuffer(new Quantity(100), product);
            Assert.Equal(Quantity.Zero, sink.StoreAsMuchAs(new Quantity(70)));
            Assert.Equal(new Quantity(20), sink.StoreAsMuchAs(new Quantity(50)));
            Assert.Equal(new Quantity(100), sink.Quantity);
            Assert.Equal(new Quantity(100), sink.RemoveAsMuchAs(new Quantity(150)));
            Assert.True(sink.Quantity.IsZero);
        }
    }
}
