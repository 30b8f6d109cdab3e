/*
 * Checks Truck HQ behaviour that only shows over many steps: a hauler called in takes no delivery
 * until it has parked, loses the Serviced Garage maintenance discount once it leaves, and, when
 * stranded with cargo, hands that cargo to a shipyard unless a TweaksPP switch turns this off.
 * Each test builds its own game and ends it in a finally block. Waits are loops that step until a
 * condition holds or a step cap is reached, and an assertion then fails the test instead of
 * letting it hang.
 */
using System;
using System.IO;
using CargoHelicopter;
using Mafi;
using Mafi.Base;
using Mafi.Core;
using Mafi.Core.Buildings.Shipyard;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Unity.UiToolkit.Library;
using StandIn;
using TweaksPP;
using Xunit;
using static GameplayPP.Tests.GameActions;

namespace GameplayPP.Tests
{
    /// <summary>The Truck HQ at work in the loaded game: the trucks it has called in.</summary>
    [Collection("ParkingHQManager")]
    public class TruckhqHqTests
    {
        [Fact]
        public void A_truck_on_its_way_into_the_hq_takes_no_delivery_until_it_has_parked_and_leaves_the_garage_discount_behind()
        {
            // The class has no Dispose, so the game is ended in the finally block below even when
            // an assertion throws.
            var game = NewGame("gpp-truckhq-", "truckhq-" + Guid.NewGuid().ToString("N"));
            try
            {
                Storage hq = game.Build<Storage>(game.ProtosDb.GetOrThrow<StorageProto>(ParkingHouseData.ParkingHQId), new Tile2i(50, 50));
                // A service setting of 15 lowers a parked truck's maintenance multiplier to 100 −
                // 15 = 85 %.
                Control<Slider>(game, hq, "Serviced Garage").Value(15f);
                Truck truck = game.Build<Truck>(game.ProtosDb.GetOrThrow<TruckProto>(HeavyHaulerData.HeavyHaulerId), new Tile2i(10, 10));
                // Steps until the HQ has called the truck in, at most 400 times.
                for (int i = 0; i < 400 && !ParkingHQManager.IsTruckCommittedToHq(truck); i++) game.Step();
                Assert.True(ParkingHQManager.IsTruckCommittedToHq(truck));

                // Steel is offered and asked for beside the truck while it drives in.
                foreach (var (x, offers) in new[] { (10, true), (20, false) })
                {
                    // The source at (10,20) and the target at (20,20) sit right beside the truck,
                    // so a delivery is on offer during the whole drive in.
                    Storage storage = Build<Storage>(game, Ids.Buildings.StorageUnit, x, 20);
                    if (offers) Stock(game, storage, Ids.Products.Steel);
                    else PickProduct(game, storage, Ids.Products.Steel);
                    DragTruckSlider(game, storage, offers, offers ? 0 : 10);
                }
                int stepsIn = 0;
                // Every step spent committed is checked for no true job, and the count measures
                // how long the drive in lasted.
                for (; stepsIn < 400 && ParkingHQManager.IsTruckCommittedToHq(truck); stepsIn++)
                {
                    Assert.False(truck.HasTrueJob);
                    game.Step();
                }
                // More than ten such steps shows the delivery was really on offer while the truck
                // was committed, not merely that it parked at once.
                Assert.True(stepsIn > 10);
                // Inside, it is free again and takes the delivery; out at work, it has no garage discount.
                Assert.Equal(Percent.FromPercentVal(85), truck.Maintenance.DynamicExtraMultiplier);
                // Twenty steps after parking, the freed truck has taken the delivery.
                game.Step(20);
                Assert.True(truck.HasTrueJob);
                for (int i = 0; i < 400 && truck.HasTrueJob; i++) game.Step();
                // After the delivery the truck is no longer parked, and its multiplier is back to
                // 100 %, so the discount applies only inside the HQ.
                Assert.Equal((0, Percent.Hundred), (ParkingHQManager.GetParkedCount(hq.Id.Value), truck.Maintenance.DynamicExtraMultiplier));
            }
            finally { game.Terminate(); }
        }

        /// <summary>A parked truck takes the delivery; the player fills its target by cheat mode on the way, so the truck is
        /// stranded with its steel and comes back into the HQ. Returns what the shipyard got and what the truck still holds.</summary>
        private static (int Shipyard, int Truck) StrandedSteel()
        {
            var game = NewGame("gpp-truckhq-", "truckhq-" + Guid.NewGuid().ToString("N"));
            try
            {
                // The shipyard is the building that receives the stranded cargo.
                Shipyard shipyard = Build<Shipyard>(game, new Proto.ID("Shipyard"), 80, 80);
                int hq = game.Build<Storage>(game.ProtosDb.GetOrThrow<StorageProto>(ParkingHouseData.ParkingHQId), new Tile2i(50, 50)).Id.Value;
                Truck truck = game.Build<Truck>(game.ProtosDb.GetOrThrow<TruckProto>(HeavyHaulerData.HeavyHaulerId), new Tile2i(10, 10));
                // Up to 800 steps for the idle hauler to park before any work is offered.
                for (int i = 0; i < 800 && ParkingHQManager.GetParkedCount(hq) == 0; i++) game.Step();
                Storage target = null;
                foreach (var (x, offers) in new[] { (50, true), (10, false) })
                {
                    // The source at (50,40) is near the HQ and the target at (10,40) is far from
                    // it; the target is recorded as part of the PickProduct call.
                    Storage storage = Build<Storage>(game, Ids.Buildings.StorageUnit, x, 40);
                    if (offers) Stock(game, storage, Ids.Products.Steel);
                    else PickProduct(game, target = storage, Ids.Products.Steel);
                    DragTruckSlider(game, storage, offers, offers ? 0 : 10);
                }
                // Waits until the parked truck has loaded steel, and therefore has left for the
                // delivery.
                for (int i = 0; i < 400 && truck.Cargo.IsEmpty; i++) game.Step();
                Assert.False(truck.Cargo.IsEmpty);
                Assert.True(game.Inspect(target));
                ((StorageInspector)game.InspectorsManager.ActiveInspector.Value).CheatMode.SetValue(Storage.StorageCheatMode.PlaceFull);
                // Filling the target by cheat makes delivery impossible, and the notification
                // marks that the truck is stranded.
                for (int i = 0; i < 800 && !truck.IsCannotDeliverNotificationActive; i++) game.Step();
                Assert.True(truck.IsCannotDeliverNotificationActive);
                // A generous 1500-step cap gives the truck time to drive back and park.
                for (int i = 0; i < 1500 && ParkingHQManager.GetParkedCount(hq) == 0; i++) game.Step();
                Assert.Equal(1, ParkingHQManager.GetParkedCount(hq));
                ProductProto steel = Product(game, Ids.Products.Steel);
                // Returns both amounts, so the caller can check where the steel ended up.
                return (shipyard.StoredQuantityOf(steel).Value, truck.Cargo.TotalQuantity.Value);
            }
            finally { game.Terminate(); }
        }

        [Fact]
        public void A_stranded_truck_hands_its_cargo_to_the_shipyard_in_the_hq_unless_the_player_turned_that_off_in_tweaks()
        {
            (int shipyard, int onTruck) = StrandedSteel();
            // With offloading on, the shipyard received steel and the truck is empty.
            Assert.True(shipyard > 0);
            Assert.Equal(0, onTruck);
            // The flag is static, so it is restored in the finally block below, keeping the
            // default on for every other test.
            TweaksPPManager.ParkingHqOffloadToShipyardEnabled = false;
            // With offloading off, the shipyard gets nothing and the truck keeps exactly the
            // amount the shipyard received in the first run.
            try { Assert.Equal((0, shipyard), StrandedSteel()); }
            finally { TweaksPPManager.ParkingHqOffloadToShipyardEnabled = true; }
        }
    }
}
