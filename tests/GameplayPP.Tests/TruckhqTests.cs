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
