using System;
using System.IO;
using CargoHelicopter;
using Mafi;
using Mafi.Base;
using Mafi.Core;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles.Trucks;
using StandIn;
using Xunit;
using static GameplayPP.Tests.GameActions;

namespace GameplayPP.Tests
{
    /// <summary>The Truck HQ at work in the loaded game: the trucks it has called in.</summary>
    [Collection("ParkingHQManager")]
    public class TruckhqHqTests
    {
        [Fact]
        public void A_truck_on_its_way_into_the_hq_takes_no_delivery_until_it_has_parked()
        {
            var game = NewGame("gpp-truckhq-", "truckhq-" + Guid.NewGuid().ToString("N"));
            try
            {
                game.Build<Storage>(game.ProtosDb.GetOrThrow<StorageProto>(ParkingHouseData.ParkingHQId), new Tile2i(50, 50));
                Truck truck = game.Build<Truck>(game.ProtosDb.GetOrThrow<TruckProto>(HeavyHaulerData.HeavyHaulerId), new Tile2i(10, 10));
                for (int i = 0; i < 400 && !ParkingHQManager.IsTruckCommittedToHq(truck); i++) game.Step();
                Assert.True(ParkingHQManager.IsTruckCommittedToHq(truck));

                // Steel is offered and asked for beside the truck while it drives in.
                foreach (var (x, offers) in new[] { (10, true), (20, false) })
                {
                    Storage storage = Build<Storage>(game, Ids.Buildings.StorageUnit, x, 20);
                    if (offers) Stock(game, storage, Ids.Products.Steel);
                    else PickProduct(game, storage, Ids.Products.Steel);
                    DragTruckSlider(game, storage, offers, offers ? 0 : 10);
                }
                int stepsIn = 0;
                for (; stepsIn < 400 && ParkingHQManager.IsTruckCommittedToHq(truck); stepsIn++)
                {
                    Assert.False(truck.HasTrueJob);
                    game.Step();
                }
                Assert.True(stepsIn > 10);
                // Inside, it is free again and takes the delivery.
                game.Step(20);
                Assert.True(truck.HasTrueJob);
            }
            finally { game.Terminate(); }
        }
    }
}
